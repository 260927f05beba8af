/*
 * Requests a drive authentication host key from the Picsy server and stores the returned key in
 * JigStoreCmdResponse.Picsy.AuthHostKey. Its delegate properties throw NotSupportedException, so
 * DriveAuthHostKeyRequestAndResponse runs the exchange itself. That method picks the verification
 * or production request from the PicsyServer setting, writes the XML through PicsyCommand, reads
 * and parses the reply, and then validates it in ResponseAuthHostKeyCertDataSet. Both request
 * builders take the kiban id and SocCuid from JigStoreCmdResponse.Common, and the production
 * builder also needs ImagePackageId.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace LanteVo.Command.Picsy
{
    internal class RequestDriveAuthHostKey : PicsyBase
    {
        #region Constructor
        public RequestDriveAuthHostKey(PicsyCommand picsy)
            : base(picsy)
        {
        }
        #endregion

        #region Protected Property
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                // Not supported: the exchange goes through DriveAuthHostKeyRequestAndResponse
                // rather than through delegates.
                throw new NotSupportedException();
            }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                throw new NotSupportedException();
            }
        }
        #endregion

        #region public function
        /// <summary>
        /// Request DriveAuthHostKey.
        /// </summary>
        /// <param name="requestData">Request Data</param>
        /// <param name="responseData">Reaponse Data</param>
        /// <exception cref="LanteVo.Common.JigCustomException">Create failed DriveAuthHostKey data.</exception>
        /// <exception cref="LanteVo.Common.JigCustomException">Create failed Xml data.</exception>
        public async Task DriveAuthHostKeyRequestAndResponse(LanteVo.Common.JigJsonPicsy.AuthHostKeyRequestData requestData, LanteVo.Common.JigJsonPicsy.ResponseData responseData)
        {
            // className and funcName label the Start and End log lines. End is written in finally,
            // so it also appears when the exchange fails.
            string className = this.GetType().Name;
            string funcName = "DriveAuthHostKeyRequestAndResponse";
            LanteVo.Common.JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            string dataSet = string.Empty;
            // Every exception in the exchange is logged and wrapped in a new JigCustomException.
            // That includes a JigCustomException raised by the builders or by the response check.
            try
            {
                List<string> res = new List<string>();
                //XMLデータ生成
                if (LanteVo.Properties.Settings.Default.PicsyServer.Contains(Verification))
                {
                    dataSet = RequestAuthHostKeyVerificateDataSet(requestData);
                }
                else if (LanteVo.Properties.Settings.Default.PicsyServer.Contains(Production))
                {
                    dataSet = RequestAuthHostKeyProductionDataSet(requestData);
                }
                else
                {
                    throw new ArgumentException("Data is not set PicsyServer in config.");
                }

                LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Request xml data : " + dataSet);
                // The write completes before the read, and the reply is taken from the next data
                // read from PicsyCommand.
                await this.PicsyCommand.DataWriteAsync(dataSet);
                string resData = await this.PicsyCommand.DataReadAsync();
                XmlData res_xml = XmlDataParse(resData);

                // Validates the reply and stores the host key; the log line below runs only if
                // that succeeds.
                ResponseAuthHostKeyCertDataSet(res_xml);
                res.Add(res_xml.Id.Header.ErrMessage);

                LanteVo.Common.JigLogManager.Instance.SetInfoAsync("<RequestCommand>:" + res_xml.Id.Header.Command + "<ErrCode>:" + res_xml.Id.Header.ErrCode + "<ErrMessage>:" + res_xml.Id.Header.ErrMessage);
            }
            catch (Exception e)
            {
                LanteVo.Common.JigLogManager.Instance.SetErrorAsync(e + " / " + "Reading and writing failed.");
                throw new LanteVo.Common.JigCustomException(e);
            }
            finally
            {
                LanteVo.Common.JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// DriveAuthHostKey request for verification data set.
        /// </summary>
        /// <param name="requestData">Request Data</param>
        /// <returns></returns>
        public string RequestAuthHostKeyVerificateDataSet(LanteVo.Common.JigJsonPicsy.AuthHostKeyRequestData request)
        {
            // Only JigCustomException is caught and rethrown here. The ArgumentExceptions below
            // therefore reach DriveAuthHostKeyRequestAndResponse unwrapped and are wrapped there.
            try
            {
                string kibanId = string.Empty;
                if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Common.KibanId.Data) == false)
                {
                    kibanId = LanteVo.Common.JigStoreCmdResponse.Common.KibanId.Data;
                }
                else
                {
                    LanteVo.Common.JigLogManager.Instance.SetErrorAsync("Data is not set kiban id.");
                    throw new System.ArgumentException("Data is not set in kiban id.");
                }

                // Only a null SocCuid is rejected; an empty string is sent as the challenge.
                if (LanteVo.Common.JigStoreCmdResponse.Common.SocCuid.Data == null)
                {
                    LanteVo.Common.JigLogManager.Instance.SetErrorAsync("Data is not set requestData of drive auth host key.");
                    throw new System.ArgumentException("Data is not set in requestData of drive auth host key.");
                }

                // Verification requests carry Version and Type from the caller's request data,
                // plus the SocCuid as request-data. The kiban id is upper-cased with the current
                // culture.
                VerificateRequestData data = new VerificateRequestData()
                {
                    KibanId = kibanId.ToUpper(),
                    Version = request.Version,
                    Type = request.Type,
                    ChallengeData = LanteVo.Common.JigStoreCmdResponse.Common.SocCuid.Data,
                };
                return CreateXmlData(request.FactoryCodeNumber, data);
            }
            catch (LanteVo.Common.JigCustomException)
            {
                throw;
            }

        }

        /// <summary>
        /// DriveAuthHostKey request for production data set.
        /// </summary>
        /// <param name="requestData">Request Data</param>
        /// <returns></returns>
        public string RequestAuthHostKeyProductionDataSet(LanteVo.Common.JigJsonPicsy.AuthHostKeyRequestData request)
        {
            try
            {
                string kibanId = string.Empty;
                if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Common.KibanId.Data) == false)
                {
                    kibanId = LanteVo.Common.JigStoreCmdResponse.Common.KibanId.Data;
                }
                else
                {
                    LanteVo.Common.JigLogManager.Instance.SetErrorAsync("Data is not set kiban id.");
                    throw new System.ArgumentException("Data is not set in kiban id.");
                }


                if (LanteVo.Common.JigStoreCmdResponse.Common.SocCuid.Data == null)
                {
                    LanteVo.Common.JigLogManager.Instance.SetErrorAsync("Data is not set requestData of drive auth host key.");
                    throw new System.ArgumentException("Data is not set in requestData of drive auth host key.");
                }

                // Production requests also need a non-empty image package id, and they send no
                // version or type.
                if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Common.ImagePackageId.Data))
                {
                    LanteVo.Common.JigLogManager.Instance.SetErrorAsync("Data is not set ImagePackageID.");
                    throw new System.ArgumentException("Data is not set ImagePackageID.");
                }

                ProductionRequestData data = new ProductionRequestData()
                {
                    KibanId = kibanId.ToUpper(),
                    ChallengeData = LanteVo.Common.JigStoreCmdResponse.Common.SocCuid.Data,
                    ImagePackageId = LanteVo.Common.JigStoreCmdResponse.Common.ImagePackageId.Data,
                };
                return CreateXmlData(request.FactoryCodeNumber, data);
            }
            catch (LanteVo.Common.JigCustomException)
            {
                throw;
            }

        }

        /// <summary>
        /// Reads the body by serializing xmlData.Id.Data to JSON and deserializing it into
        /// ResponseData. Add-info is logged before the header check, so it is recorded even when
        /// the server reports an error.
        /// </summary>
        protected void ResponseAuthHostKeyCertDataSet(XmlData xmlData)
        {
            try
            {
                string serializeData = JsonConvert.SerializeObject(xmlData.Id.Data);
                if (string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(serializeData).Addinfo) == false)
                {
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Add-info:" + JsonConvert.DeserializeObject<ResponseData>(serializeData).Addinfo);
                }
                ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                // host-key-size is a byte count and host-key holds two characters per byte, so a
                // size of "128" requires 256 characters. A null size converts to 0 and a
                // non-numeric size throws FormatException. A mismatch throws ArgumentException,
                // and all of these end as JigCustomException.
                if (Convert.ToUInt32(JsonConvert.DeserializeObject<ResponseData>(serializeData).HostKeySize) * 2 !=
                    JsonConvert.DeserializeObject<ResponseData>(serializeData).HostKey.Length)
                {
                    throw new System.ArgumentException("Response DriveAuthHostkey data from PICSY was error.");
                }
                // The key is stored only after both the header check and the length check pass.
                LanteVo.Common.JigStoreCmdResponse.Picsy.AuthHostKey.Data = JsonConvert.DeserializeObject<ResponseData>(serializeData).HostKey;
            }
            catch (Common.JigCustomException e)
            {
                // A JigCustomException from the header check is wrapped in another
                // JigCustomException rather than rethrown as-is.
                throw new Common.JigCustomException(e);
            }
            catch (Exception e)
            {
                LanteVo.Common.JigLogManager.Instance.SetErrorAsync(e + " / " + "Can not parse.");
                throw new LanteVo.Common.JigCustomException(e);
            }
        }
        #endregion

        #region Protected Class
        /// <summary>
        /// DriveAuthHostKey request ( verification ) XML data.
        /// </summary>
        [JsonObject]
        protected sealed class VerificateRequestData : Data
        {
            /// <summary>
            /// KibanID
            /// [value] up to 34 under alphanumeric character.
            /// </summary>
            [JsonProperty("kiban-id")]
            public string KibanId { get; set; }

            /// <summary>
            /// Version of Request data.
            /// 0xvvuu : Decimal number (integer) of 2 digits excluding 0. vv and uu are integers between 01 and 09.
            /// </summary>
            [JsonProperty("version")]
            public string Version { get; set; }
            /// <summary>
            /// Type of Request data.
            /// 0xtt : Decimal number (integer) of 2 digits.
            /// </summary>
            [JsonProperty("type")]
            public string Type { get; set; }
            /// <summary>
            /// CHUクエストデータ
            /// [value] 16Byte
            /// </summary>
            [JsonProperty("request-data")]
            public string ChallengeData { get; set; }
        }

        /// <summary>
        /// DriveAuthHostKey request ( production ) XML data.
        /// </summary>
        [JsonObject]
        protected sealed class ProductionRequestData : Data
        {
            /// <summary>
            /// KibanID
            /// [value] up to 34 under alphanumeric character.
            /// </summary>
            [JsonProperty("kiban-id")]
            public string KibanId { get; set; }
            /// <summary>
            /// CHUクエストデータ
            /// [value] 16Byte
            /// </summary>
            [JsonProperty("request-data")]
            public string ChallengeData { get; set; }
            /// <summary>
            /// Image package id
            /// </summary>
            [JsonProperty("image-package-id")]
            public string ImagePackageId { get; set; }
        }

        /// <summary>
        /// DriveAuthHostKey Response XML data.
        /// </summary>
        [JsonObject]
        protected sealed class ResponseData : Data
        {
            /// <summary>
            /// Decimal text giving the key's length in bytes; it is compared with HostKey's
            /// character count.
            /// </summary>
            [JsonProperty("host-key-size")]
            public string HostKeySize { get; set; }
            [JsonProperty("host-key")]
            public string HostKey { get; set; }
            /// <summary>
            /// Optional server note, logged when non-empty.
            /// </summary>
            [JsonProperty("add-info")]
            public string Addinfo { get; set; }
        }
        #endregion
    }

}
