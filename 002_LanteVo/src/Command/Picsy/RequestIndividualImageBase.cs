using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using Newtonsoft.Json;
using System.IO;
using static LanteVo.Common.JigJsonPicsy;

namespace LanteVo.Command.Picsy
{
    /// <summary>
    /// contain RequestIndvidualImageBase class
    /// In this class, it can request the imagechip data with request command to Picsy like individual data.
    /// And Image binary data are created from that.
    /// </summary>
    internal abstract class RequestIndividualImageBase : PicsyBase
    {
        /// <summary>define basePath for file path.</summary>
        private string basePath = "tmp/";
        /// <summary>define datatype string but It is judged in manufacturing image.</summary>
        private string manuJudge = "ManufacturingImage";
        /// <summary>define datatype string but It is judged in kerneltype.</summary>
        private string kernelJudge = "KernelImage";
        /// <summary>
        /// The constructor of RequestIndvidualImageBase class.
        /// </summary>
        /// <param name="picsy">Communication method object of Picsy.</param>
        public RequestIndividualImageBase(PicsyCommand picsy)
            : base(picsy)
        {
        }

        /// <summary>
        /// This param is not used in this class.
        /// </summary>
        protected override PicsyBase.RequestDataSetDelegate RequestDataSet
        {
            // The individual image flow builds its own request and reads its own response in
            // IndividualRequestAndResponse, so the base delegate path must never be used for this
            // command.
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// This param is not used in this class.
        /// </summary>
        protected override PicsyBase.ResponseDataSetDelegate ResponseDataSet
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// In this function, Request command is sent to Picsy and Individual and Bootimage binary files are generated from Response data of Picsy.
        /// </summary>
        /// <param name="requestData">IndividualRequestData object.</param>
        /// <param name="responseData">responseData object. Not used.</param>
        /// <returns>none.</returns>
        public async Task IndividualRequestAndResponse(IndividualRequestData requestData, LanteVo.Common.JigJsonPicsy.ResponseData responseData)
        {
            string className = this.GetType().Name, funcName = "IndividualRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start"); 
            
            try
            {
                List<string> res = new List<string>();
                string imageFilePath = string.Empty;

                // Only the two DataName values below select a source image; any other value leaves
                // imageFilePath empty and MakeImageMerge then writes no image.
                if (requestData.DataName.Equals(kernelJudge))
                {
                    //boardkernel
                    string fileType = "COMMON2_KERNEL";
                    imageFilePath = await GetImageFilePath(requestData.FactoryCodeNumber, fileType);
                }
                if (requestData.DataName.Equals(manuJudge))
                {
                    string fileType = "COMMON1";
                    imageFilePath = await GetImageFilePath(requestData.FactoryCodeNumber, fileType);
                }

                // The server is asked only when no individual image path is stored yet. Once
                // ResponseIndividualDataSet stores a path, later calls skip the request and merge
                // with the stored file.
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Picsy.IndividualImage.Data) && !File.Exists(JigStoreCmdResponse.Picsy.IndividualImage.Data))
                {
                    string postData = this.RequestIndividualDataSet(requestData);
                    JigLogManager.Instance.SetInfoAsync("Request xml data : " + postData);

                    await PicsyCommand.DataWriteAsync(postData);

                    string strData = await PicsyCommand.DataReadAsync();
                    XmlData xmlData = this.XmlDataParse(strData);

                    // This call checks the error code and writes the individual bin, and must run
                    // before MakeImageMerge, which reads the path it stores.
                    this.ResponseIndividualDataSet(xmlData, requestData);

                    // The error message is collected here, but the list is never returned.
                    res.Add(xmlData.Id.Header.ErrMessage);
                    JigLogManager.Instance.SetInfoAsync("<RequestCommand>:" + xmlData.Id.Header.Command + "<ErrCode>:" + xmlData.Id.Header.ErrCode + "<ErrMessage>:" + xmlData.Id.Header.ErrMessage);
                }

                // The merge runs on both paths, whether the individual image was just fetched or
                // already stored.
                this.MakeImageMerge(requestData, imageFilePath);
                JigLogManager.Instance.SetInfoAsync("Image Merge was Completed.");
            }
            catch (JigCustomException)
            {
                // Exceptions already wrapped are rethrown unchanged so they are not wrapped twice.
                throw;
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync(e + " / Reading and writing failed.");
                throw new JigCustomException(e);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// This function is called from IndividualRequestAndResponse.
        /// Generate the xml data for the code request command.
        /// </summary>
        /// <param name="request">IndividualRequestData class value.</param>
        /// <returns>Request XML Data type is string.</returns>
        protected string RequestIndividualDataSet(IndividualRequestData request)
        {
            try
            {
                // All four identifiers are required; a null or empty value stops the request
                // before anything is sent to the server.
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.SocCuid.Data))
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set Chip Unique Id.");
                    throw new ArgumentException("Data is not set Chip Unique Id.");
                }
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Emc.SmcuId.Data))
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set SMCU ID.");
                    throw new ArgumentException("Data is not set SMCU ID.");
                }
                string kibanId = string.Empty;
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
                {
                    kibanId = JigStoreCmdResponse.Common.KibanId.Data;
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set kiban id.");
                    throw new ArgumentException("Data is not set kiban id.");
                }
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.ImagePackageId.Data))
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set ImagePackageID.");
                    throw new ArgumentException("Data is not set ImagePackageID.");
                }
                var data = new RequestData()
                {
                    ChipUniqId = JigStoreCmdResponse.Common.SocCuid.Data,
                    SmcuId = JigStoreCmdResponse.Emc.SmcuId.Data,
                    KibanId = kibanId,
                    ImagePackageId = JigStoreCmdResponse.Common.ImagePackageId.Data
                };

                return this.CreateXmlData(request.FactoryCodeNumber, data);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// This function is called from IndividualRequestAndResponse.
        /// Set the smallimage data from response data to Stored Repodata in Jiglib.
        /// In additon, image bin file is created from actual image data.
        /// </summary>
        /// <param name="xmlData">Response XML Data received from Picsy.</param>
        /// <param name="request">IndividualRequestData class value.</param>
        /// <returns>none.</returns>
        protected void ResponseIndividualDataSet(XmlData xmlData, IndividualRequestData request)
        {
            string imagechipDataName = string.Empty;

            try
            {
                // The response data is round-tripped through JSON so the generic payload can be
                // read as the typed ResponseData below.
                string data = JsonConvert.SerializeObject(xmlData.Id.Data);
                ResponseData res = JsonConvert.DeserializeObject<ResponseData>(data);
                // Add-info is logged before the error check, so it is still recorded when the
                // server reports an error.
                if (!string.IsNullOrEmpty(res.Addinfo)) { JigLogManager.Instance.SetInfoAsync("Add-info:" + res.Addinfo); }
                this.ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                string imagesmallchipDataName = string.Empty;
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
                {
                    imagesmallchipDataName = JigStoreCmdResponse.Common.KibanId.Data;
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set kiban id.");
                    throw new ArgumentException("Data is not set kiban id.");
                }

                // The file is named after the board ID, e.g. board ID "AB12" gives
                // tmp\AB12_individual.bin.
                imagechipDataName = imagesmallchipDataName + "_individual.bin";
                string fileString = basePath + imagechipDataName;
                // The image arrives as a hex string with two characters per byte, so a size of 256
                // must come with 512 characters; any other length is rejected before a file is
                // written.
                if (Convert.ToUInt32(res.IndividualImageSize) * 2 != res.IndividualImage.Length)
                {
                    throw new ArgumentException("Response IndividualImage data from PICSY was error.");
                }
                // FileMode.Create overwrites any earlier file for the same board.
                using (var fs = new FileStream(fileString, FileMode.Create))
                {
                    var bw = new BinaryWriter(fs);
                    byte[] data8 = JigExtensions.HexChange2Byte(res.IndividualImage);
                    bw.Write(data8);
                }
                // The path is stored only after the file is written, so a failure leaves no path
                // pointing at a partial file.
                JigStoreCmdResponse.Picsy.IndividualImage.Data = fileString;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                // On failure, any partly written individual bin is removed before the error is
                // wrapped and rethrown.
                JigExtensions.DeleteTmpFile(basePath + imagechipDataName);
                JigLogManager.Instance.SetErrorAsync(e + " / Can not parse.");
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// This function is called from IndividualRequestAndResponse.
        /// Ecah type image data are created from individual image image and original image.
        /// </summary>
        /// <param name="request">IndividualRequestData class value.</param>
        /// <param name="imageFilePath">file path of the original image.</param>
        /// <returns>none.</returns>
        protected void MakeImageMerge(IndividualRequestData request, string imageFilePath)
        {
            try
            {
                var imageMerge = new LanteVo.Library.ImageMerge();
                if (request.DataName.Equals(manuJudge))
                {
                    string file = basePath + "manufacturing_image.bin";
                    // The manufacturing merge is passed a fixed zero value as its last argument.
                    const uint zero_value = 0x00000000;
                    // The output path is stored before the merge runs, so it is set even if the
                    // merge then throws.
                    JigStoreCmdResponse.Picsy.ManufacturingImage.Data = file;
                    imageMerge.MakeManuImageFile(JigStoreCmdResponse.Picsy.IndividualImage.Data, imageFilePath, file, zero_value);
                    JigLogManager.Instance.SetInfoAsync("Create Manufacturing Image:" + JigStoreCmdResponse.Picsy.ManufacturingImage.Data);
                }
                else if (request.DataName.Equals(kernelJudge))
                {
                    string file = basePath + "secure_boot_image.bin";
                    JigStoreCmdResponse.Picsy.KernelImage.Data = file;
                    imageMerge.MakeBoardKernelImageFile(JigStoreCmdResponse.Picsy.IndividualImage.Data, imageFilePath, file);
                    JigLogManager.Instance.SetInfoAsync("Create Kernel Image:" + JigStoreCmdResponse.Picsy.KernelImage.Data);
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync(e + " / Can not parse.");
                throw new JigCustomException(e);
            }
        }

        //request command target data for json data is serialize.
        [JsonObject]
        protected sealed class RequestData : PicsyBase.Data
        {
            [JsonProperty("chip-uniqueid")]
            public string ChipUniqId { get; set; }
            [JsonProperty("smcu-id")]
            public string SmcuId { get; set; }
            [JsonProperty("kiban-id")]
            public string KibanId { get; set; }
            [JsonProperty("image-package-id")]
            public string ImagePackageId { get; set; }
        }

        //response command target data for json data is deserialize.
        [JsonObject]
        protected sealed class ResponseData : PicsyBase.Data
        {
            [JsonProperty("individual-image-size")]
            public string IndividualImageSize { get; set; }
            [JsonProperty("individual-image")]
            public string IndividualImage { get; set; }
            [JsonProperty("add-info")]
            public string Addinfo { get; set; }
        }
    }
}
