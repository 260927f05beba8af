/*
 * Requests drive pairing data from the Picsy server and stores it in
 * JigStoreCmdResponse.Picsy.AuthPairing. CreateRequestData and JudgeResponseData are handed to
 * PicsyBase through the delegate properties. The request sends the drive's pairing-key challenge,
 * converted with ToByteString, and adds the image package id when the PicsyServer setting names
 * the production server. The pairing data in the reply is checked against its declared size before
 * it is stored.
 */
using System;
using LanteVo.Common;
using Newtonsoft.Json;

namespace LanteVo.Command.Picsy
{
    internal class RequestDriveAuthPairing : PicsyBase
    {
        #region Constructor
        public RequestDriveAuthPairing(PicsyCommand picsy)
            : base(picsy)
        {
        }
        #endregion

        #region Overrides Protected Property

        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return new RequestDataSetDelegate(CreateRequestData);
            }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return new ResponseDataSetDelegate(JudgeResponseData);
            }
        }
        #endregion

        #region Commit Specific Methods

        /// <summary>
        /// RequestDriveAuthPairing request data set.
        /// </summary>
        /// <param name="requestData">Request Data</param>
        /// <returns>XML data</returns>
        private string CreateRequestData(LanteVo.Common.JigJsonPicsy.RequestData request)
        {
            try
            {
                string requestPairingData = string.Empty;
                // The challenge must already be stored in Diag.DrivePairingKeyChallengeData before
                // this request is built.
                if (LanteVo.Common.JigStoreCmdResponse.Diag.DrivePairingKeyChallengeData.Data.ToByteString() == null)
                {
                    LanteVo.Common.JigLogManager.Instance.SetErrorAsync("Data is not set drive pairing key challenge data.");
                    throw new System.ArgumentException("Data is not set in drive pairing key challenge data.");
                }

                // Verification is tested before production, so a setting containing both uses the
                // verification form. A setting containing neither throws an ArgumentException,
                // which is wrapped in JigCustomException below.
                if (LanteVo.Properties.Settings.Default.PicsyServer.Contains(Verification))
                {
                    VerificateRequestData data = new VerificateRequestData()
                    {
                        RequestChallengeData = LanteVo.Common.JigStoreCmdResponse.Diag.DrivePairingKeyChallengeData.Data.ToByteString(),
                    };
                    requestPairingData = CreateXmlData(request.FactoryCodeNumber, data);
                }
                else if (LanteVo.Properties.Settings.Default.PicsyServer.Contains(Production))
                {
                    // Production requires a non-empty image package id; the verification form
                    // sends only the challenge.
                    if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Common.ImagePackageId.Data))
                    {
                        LanteVo.Common.JigLogManager.Instance.SetErrorAsync("Data is not set ImagePackageID.");
                        throw new System.ArgumentException("Data is not set ImagePackageID.");
                    }

                    ProductionRequestData data = new ProductionRequestData()
                    {
                        RequestChallengeData = LanteVo.Common.JigStoreCmdResponse.Diag.DrivePairingKeyChallengeData.Data.ToByteString(),
                        ImagePackageId = LanteVo.Common.JigStoreCmdResponse.Common.ImagePackageId.Data,
                    };
                    requestPairingData = CreateXmlData(request.FactoryCodeNumber, data);
                }
                else
                {
                    throw new System.ArgumentException("Data is not set PicsyServer in config.");
                }


                return requestPairingData;
            }
            catch (LanteVo.Common.JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new LanteVo.Common.JigCustomException(e);
            }
        }

        /// <summary>
        /// RequestDriveAuthPairing judge response data.
        /// </summary>
        /// <param name="xmlData">Response Data</param>
        private void JudgeResponseData(XmlData xmlData)
        {
            try
            {
                // The body is read by round-tripping xmlData.Id.Data through JSON into
                // ResponseData. Add-info is logged before the header error check, so it is kept
                // even when the server reports an error.
                string serializeData = JsonConvert.SerializeObject(xmlData.Id.Data);
                if (string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(serializeData).Addinfo) == false)
                {
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Add-info:" + JsonConvert.DeserializeObject<ResponseData>(serializeData).Addinfo);
                }
                ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);
                //PICSYより返却されているデータは、サイズ×2の長さになるようにチェックする。

                if (Convert.ToUInt32(JsonConvert.DeserializeObject<ResponseData>(serializeData).PairingDataSize) * 2 !=
                    JsonConvert.DeserializeObject<ResponseData>(serializeData).PairingData.Length)
                {
                    // A pairing-data-size of "64" requires exactly 128 characters. A mismatch, a
                    // non-numeric size or missing pairing-data ends in JigCustomException, and
                    // nothing is stored.
                    throw new System.ArgumentException("Response AuthPairing data from PICSY was error.");
                }
                // The pairing data is stored only after both the header check and the length check
                // pass.
                LanteVo.Common.JigStoreCmdResponse.Picsy.AuthPairing.Data = JsonConvert.DeserializeObject<ResponseData>(serializeData).PairingData;
            }
            catch (LanteVo.Common.JigCustomException)
            {
                // A JigCustomException, including one from the header check, passes through
                // unchanged.
                throw;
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
        /// RequestDriveAuthPairing request ( verification ) XML data.
        /// </summary>
        [JsonObject]
        protected sealed class VerificateRequestData : Data
        {
            /// <summary>
            /// CHUクエストデータ
            /// [value] 16Byte
            /// </summary>
            [JsonProperty("request-data")]
            public string RequestChallengeData { get; set; }
        }

        /// <summary>
        /// RequestDriveAuthPairing request ( production ) XML data.
        /// </summary>
        [JsonObject]
        protected sealed class ProductionRequestData : Data
        {
            /// <summary>
            /// CHUクエストデータ
            /// [value] 16Byte
            /// </summary>
            [JsonProperty("request-data")]
            public string RequestChallengeData { get; set; }
            /// <summary>
            /// Image package id
            /// </summary>
            [JsonProperty("image-package-id")]
            public string ImagePackageId { get; set; }
        }
        /// <summary>
        /// RequestDriveAuthPairing Response XML data.
        /// </summary>
        [JsonObject]
        protected sealed class ResponseData : Data
        {
            /// <summary>
            /// Decimal text giving the byte count that PairingData's length must be twice of.
            /// </summary>
            [JsonProperty("pairing-data-size")]
            public string PairingDataSize { get; set; }
            [JsonProperty("pairing-data")]
            public string PairingData { get; set; }
            [JsonProperty("add-info")]
            public string Addinfo { get; set; }
        }

        #endregion
    }

}
