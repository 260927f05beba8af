/*
 * Requests a per-board individual image over the PICSY link and saves it under tmp/. It can then
 * merge that image with a common firmware image into a manufacturing image or a secure-boot kernel
 * image. IndividualRequestAndResponse runs one write-then-read exchange. RequestIndividualDataSet
 * picks the deliver version, and ResponseIndividualDataSet checks the reply, saves the binary and
 * chooses the merge from request.DataName. Both steps choose the deliver entry the same way, by
 * matching the first five characters of Common.KibanId against DeliverE and then DeliverI. File
 * names and paths are published through the Picsy store.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;
using LanteVo.Library;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LanteVo.Command.Picsy
{
    using Common = LanteVo.Common.JigStoreCmdResponse.Common;
    using Picsy = LanteVo.Common.JigStoreCmdResponse.Picsy;
    using JigJsonPicsy = LanteVo.Common.JigJsonPicsy;

    internal class RequestIndividualImageEval : PicsyBase
    {
        /// <summary>
        /// A relative folder, so files land in tmp/ under the process's current directory. The
        /// folder must already exist, because FileStream does not create directories.
        /// </summary>
        private string basePath = "tmp/";
        public RequestIndividualImageEval(PicsyCommand picsy)
            : base(picsy)
        {
        }
        // This class sends and reads its request itself, not through the base delegates.
        protected override RequestDataSetDelegate RequestDataSet { get { return null; } }
        protected override ResponseDataSetDelegate ResponseDataSet { get { return null; } }

        /// <summary>
        /// Writes one request and then reads one reply on the shared PicsyCommand. The request
        /// object is passed on to the response step because the merge choice and the common image
        /// names come from it.
        /// </summary>
        public async Task IndividualRequestAndResponse(IndividualEvalRequestData requestData, JigJsonPicsy.ResponseData responseData)
        {
            string className = this.GetType().Name;
            string funcName = nameof(IndividualRequestAndResponse);

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                List<string> res = new List<string>();

                //Request
                string requestXml = RequestIndividualDataSet(requestData);
                JigLogManager.Instance.SetInfoAsync("Request xml data : " + requestXml);
                await PicsyCommand.DataWriteAsync(requestXml);

                //Response
                string responseRawData = await PicsyCommand.DataReadAsync();
                XmlData responseXml = XmlDataParse(responseRawData);
                ResponseIndividualDataSet(responseXml, requestData);
                res.Add(responseXml.Id.Header.ErrMessage);
                JigLogManager.Instance.SetInfoAsync("<RequestCommand>:" + responseXml.Id.Header.Command + "<ErrCode>:" + responseXml.Id.Header.ErrCode + "<ErrMessage>:" + responseXml.Id.Header.ErrMessage);
            }
            catch (JigCustomException)
            {
                // Errors that are already JigCustomException pass through unchanged; all other
                // exceptions are logged and wrapped once below.
                throw;
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync(ex + " / Reading and writing failed.");
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs whether or not the exchange failed, so each Start log line is paired with
                // an End line.
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        protected string RequestIndividualDataSet(IndividualEvalRequestData request)
        {
            string socCuid = Common.SocCuid.Data;
            string devVer = string.Empty;
            // The key number is always sent as "0" and the serial as eight zeros.
            string keyno = "0";
            string idpsFactoryCode = request.IdpsFactoryCode;
            string idpsProductCode = request.IdpsProductCode;
            string idpsSubproductCode = request.IdpsSubProductCode;
            string idpsSerial = "00000000";
            // Substring(0, 5) throws when Common.KibanId is null or shorter than five characters.
            // Because this line is outside the try, that exception is not wrapped here and reaches
            // the caller's catch, which wraps it.
            var device = Common.KibanId.Data.Substring(0, 5);
            try
            {
                // The five-character prefix is used as a regex pattern that can match anywhere in
                // the deliver KibanId: with Common.KibanId ABCDE0123, the pattern ABCDE also
                // matches XABCDEY. DeliverE is tried first, so its version wins when both entries
                // match. If neither matches, ArgumentException is thrown and wrapped below.
                if ((request.DeliverE != null) && Regex.IsMatch(request.DeliverE.KibanId, device))
                {
                    devVer = request.DeliverE.DeliverVersion;
                }
                else if ((request.DeliverI != null) && Regex.IsMatch(request.DeliverI.KibanId, device))
                {
                    devVer = request.DeliverI.DeliverVersion;
                }
                else
                {
                    throw new System.ArgumentException("KibanID of deliver has not set.");
                }

                //Make request data
                var d = new RequestData
                {
                    ChipUniqId = socCuid,
                    DeliverVersion = devVer,
                    KeyNo = keyno,
                    IdpsFactoryCode = idpsFactoryCode,
                    IdpsProductCode = idpsProductCode,
                    IdpsSubproductCode = idpsSubproductCode,
                    IdpsSerial = idpsSerial
                };

                //Make XML
                return CreateXmlData(request.FactoryCodeNumber, d);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// The order of steps matters: the header check runs first, then the individual image is
        /// saved, and only after that are the common images resolved and merged, and the merges
        /// read the saved file.
        /// </summary>
        protected void ResponseIndividualDataSet(XmlData xmlData, IndividualEvalRequestData request)
        {
            string individualFile = string.Empty;
            try
            {
                //Judge Data
                this.ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                //Parse Data
                string dataJson = JsonConvert.SerializeObject(xmlData.Id.Data);
                // The name is KibanId plus _individual.bin, so a repeat run for the same board
                // overwrites the file through FileMode.Create. Picsy.IndividualImageEval.Data
                // receives this bare name, while file operations add basePath in front.
                individualFile = Common.KibanId.Data + "_individual.bin";
                // The size is a decimal byte count and the image is hex text with two characters
                // per byte, so individual-image-size 1024 needs 2048 characters.
                if (System.Convert.ToUInt32(JsonConvert.DeserializeObject<ResponseData>(dataJson).IndividualImageSize) * 2 != JsonConvert.DeserializeObject<ResponseData>(dataJson).IndividualImage.Length)
                {
                    throw new System.ArgumentException("Response IndividualImage data from PICSY was error.");
                }

                //Make individual image file
                using (System.IO.FileStream fs = new System.IO.FileStream(basePath + individualFile, System.IO.FileMode.Create))
                {
                    // JigExtensions.HexChange2Byte turns the hex text into bytes, which are
                    // written as they are; the stream closes when the using block ends.
                    System.IO.BinaryWriter bw = new System.IO.BinaryWriter(fs);
                    byte[] imageData = JigExtensions.HexChange2Byte(JsonConvert.DeserializeObject<ResponseData>(dataJson).IndividualImage);
                    bw.Write(imageData);
                }

                //Set store command response
                Picsy.IndividualImageEval.Data = individualFile;

                //Setting variable for each image
                string manufacturingImageData = "ManufacturingImage";
                // request.DataName is compared with these values using ordinal, case-sensitive
                // Equals. The merged output goes to fixed names under tmp/ that every board
                // shares.
                string kernelImageData = "KernelImage";
                string individualImageData = "IndividualImage";
                string manufacturingImageFile = basePath + "manufacturing_image.bin";
                string secureBootImageFile = basePath + "secure_boot_image.bin";
                // boardCode stays 0 and is passed as it is to the manufacturing merge.
                uint boardCode = 0;
                // FirmPath is joined to the image name by plain concatenation, so it must end with
                // its own separator: C:/firm/ plus common1.bin gives C:/firm/common1.bin.
                string comon1FilePath = Properties.Settings.Default.FirmPath;
                string comon2FilePath = Properties.Settings.Default.FirmPath;
                var device = Common.KibanId.Data.Substring(0, 5);

                // Uses the same DeliverE-then-DeliverI match as RequestIndividualDataSet. The
                // common images therefore come from the entry whose version was requested, as long
                // as the request object has not changed between the two calls.
                if ((request.DeliverE != null) && Regex.IsMatch(request.DeliverE.KibanId, device))
                {
                    comon1FilePath += request.DeliverE.Common1Image;
                    comon2FilePath += request.DeliverE.Common2Image;
                }
                else if ((request.DeliverI != null) && Regex.IsMatch(request.DeliverI.KibanId, device))
                {
                    comon1FilePath += request.DeliverI.Common1Image;
                    comon2FilePath += request.DeliverI.Common2Image;
                }
                else
                {
                    throw new System.ArgumentException("KibanID of common1/2 image has not set.");
                }
                JigLogManager.Instance.SetInfoAsync("Common1 Image:" + comon1FilePath);
                JigLogManager.Instance.SetInfoAsync("Common2 Image:" + comon2FilePath);



                var im = new ImageMerge();

                //Make manufacturing image file
                if (manufacturingImageData.Equals(request.DataName))
                {
                    // The store path is set before the merge runs, so if MakeManuImageFile fails,
                    // the store still names the intended file.
                    Picsy.ManufacturingImage.Data = manufacturingImageFile;
                    im.MakeManuImageFile(basePath + individualFile, comon1FilePath, manufacturingImageFile, boardCode);
                    JigLogManager.Instance.SetInfoAsync("Create Manufacturing Image:" + Picsy.ManufacturingImage.Data);
                }

                //Make kernel image file
                if (kernelImageData.Equals(request.DataName))
                {
                    // Kernel images merge with the Common2 image, not Common1, and are saved as
                    // secure_boot_image.bin.
                    Picsy.KernelImage.Data = secureBootImageFile;
                    im.MakeBoardKernelImageFile(basePath + individualFile, comon2FilePath, secureBootImageFile);
                    JigLogManager.Instance.SetInfoAsync("Create Kernel Image:" + Picsy.KernelImage.Data);
                }

                // The individual file is kept only when DataName is IndividualImage. For the merge
                // cases, and for any other or null DataName, the file is deleted after use, while
                // Picsy.IndividualImageEval.Data still names it.
                if (!individualImageData.Equals(request.DataName))
                {
                    JigExtensions.DeleteTmpFile(basePath + individualFile);
                    JigLogManager.Instance.SetInfoAsync("Delete Individual Image:" + basePath + individualFile);
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Exceptions other than JigCustomException delete the temporary individual file
                // before they are wrapped. A JigCustomException passes through the catch above
                // without this cleanup.
                JigExtensions.DeleteTmpFile(basePath + individualFile);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        [JsonObject]
        protected sealed class RequestData : Data
        {
            [JsonProperty("chip-uniqueid")]
            public string ChipUniqId { get; set; }

            [JsonProperty("deliver-version")]
            public string DeliverVersion { get; set; }

            [JsonProperty("keyno")]
            public string KeyNo { get; set; }

            [JsonProperty("idps-factory-code")]
            public string IdpsFactoryCode { get; set; }

            [JsonProperty("idps-product-code")]
            public string IdpsProductCode { get; set; }

            [JsonProperty("idps-subproduct-code")]
            public string IdpsSubproductCode { get; set; }

            [JsonProperty("idps-serial")]
            public string IdpsSerial { get; set; }
        }

        /// <summary>
        /// Reply payload. The size is kept as a string and is converted only for the length check.
        /// </summary>
        [JsonObject]
        protected sealed class ResponseData : Data
        {
            [JsonProperty("individual-image-size")]
            public string IndividualImageSize { get; set; }

            [JsonProperty("individual-image")]
            public string IndividualImage { get; set; }
        }
    }
}
