/*
 * Requests SMCU data for the current image package over PICSY. It saves the returned binary under
 * tmp/ and keeps the MAC value from the reply. Unlike the IDPS and individual-image classes, it
 * hands CreateRequestData and JudgeResponseData to the base class through the overridden delegate
 * properties instead of doing the write and read itself. Its inputs come from the shared Common
 * store (ImagePackageId, KibanId), and its results go to Picsy.SmcuData and Picsy.SmcuMac.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;
using Newtonsoft.Json;

namespace LanteVo.Command.Picsy
{
    using Common = LanteVo.Common.JigStoreCmdResponse.Common;
    using Picsy = LanteVo.Common.JigStoreCmdResponse.Picsy;
    using JigJsonPicsy = LanteVo.Common.JigJsonPicsy;

    internal class RequestSMCUData : PicsyBase
    {
        private string basePath = "tmp/";
        /// <summary>
        /// Vendor, device and revision are fixed at 0001 for every request; only the image package
        /// id changes.
        /// </summary>
        private string vendorId = "0001";
        private string deviceId = "0001";
        private string revision = "0001";

        public RequestSMCUData(PicsyCommand picsy)
            : base(picsy)
        {

        }

        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return CreateRequestData;
            }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return JudgeResponseData;
            }
        }

        /// <summary>
        /// Common.ImagePackageId must be set first. An empty or null value is logged, thrown as
        /// ArgumentException and then wrapped as JigCustomException by the catch below.
        /// </summary>
        private string CreateRequestData(JigJsonPicsy.RequestData request)
        {
            try
            {
                if (string.IsNullOrEmpty(Common.ImagePackageId.Data))
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set ImagePackageID.");
                    throw new System.ArgumentException("Data is not set ImagePackageID.");
                }

                //Make request data
                var d = new RequestData
                {
                    VendorId = vendorId,
                    DeviceId = deviceId,
                    Revision = revision,
                    ImagePackageId = Common.ImagePackageId.Data
                };

                //Make XML
                return CreateXmlData(request.FactoryCodeNumber, d);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        private void JudgeResponseData(XmlData xmlData)
        {
            try
            {
                //Parse XML
                string dataJson = JsonConvert.SerializeObject(xmlData.Id.Data);
                // Add-info is logged before the header error check, so it is recorded whatever
                // that check decides.
                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(dataJson).AddInfo))
                {
                    JigLogManager.Instance.SetInfoAsync("Add-info:" + JsonConvert.DeserializeObject<ResponseData>(dataJson).AddInfo);
                }

                //Judge Data
                this.ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                // smcu-data-size is a decimal byte count and the data is hex text with two
                // characters per byte, so a size of 64 needs exactly 128 characters. A size that
                // is not a number fails here and is wrapped below.
                if (System.Convert.ToUInt32(JsonConvert.DeserializeObject<ResponseData>(dataJson).SmcuDataSize) * 2 != JsonConvert.DeserializeObject<ResponseData>(dataJson).SmcuData.Length)
                {
                    throw new System.ArgumentException("Response SMCU data from PICSY was error.");
                }

                //Make SMCU data file
                string fileName = string.Empty;
                // KibanId is checked only at this point, after the reply has passed its checks, so
                // a missing id fails after the server has already answered. The file is named
                // KibanId_smcudata.bin and is overwritten on a repeat run.
                if (!string.IsNullOrEmpty(Common.KibanId.Data))
                {
                    fileName = Common.KibanId.Data + "_smcudata.bin";
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set kiban id.");
                    throw new System.ArgumentException("Data is not set kiban id.");
                }
                using (System.IO.FileStream fs = new System.IO.FileStream(basePath + fileName, System.IO.FileMode.Create))
                {
                    System.IO.BinaryWriter bw = new System.IO.BinaryWriter(fs);
                    byte[] imageData = JigExtensions.HexChange2Byte(JsonConvert.DeserializeObject<ResponseData>(dataJson).SmcuData);
                    bw.Write(imageData);
                }

                //Set store command response
                Picsy.SmcuData.Data = basePath + fileName;
                // Unlike the individual image, the store holds the full path including tmp/.
                JigLogManager.Instance.SetInfoAsync("Get SMCU Data:" + Picsy.SmcuData.Data);
                // mac is copied as given, with no format check; it is null when the reply has no
                // mac key.
                Picsy.SmcuMac.Data = JsonConvert.DeserializeObject<ResponseData>(dataJson).Mac;
                JigLogManager.Instance.SetInfoAsync("Get MAC:" + Picsy.SmcuMac.Data);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        [JsonObject]
        protected sealed class RequestData : Data
        {
            [JsonProperty("vendor-id")]
            public string VendorId { get; set; }

            [JsonProperty("device-id")]
            public string DeviceId { get; set; }

            [JsonProperty("revision")]
            public string Revision { get; set; }

            [JsonProperty("image-package-id")]
            public string ImagePackageId { get; set; }
        }

        /// <summary>
        /// Reply payload. All fields are strings, and the size is converted only at the length
        /// check.
        /// </summary>
        [JsonObject]
        protected sealed class ResponseData : Data
        {
            [JsonProperty("smcu-data-size")]
            public string SmcuDataSize { get; set; }

            [JsonProperty("smcu-data")]
            public string SmcuData { get; set; }

            [JsonProperty("mac")]
            public string Mac { get; set; }

            [JsonProperty("add-info")]
            public string AddInfo { get; set; }
        }
    }
}
