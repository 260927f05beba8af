/*
 * Asks PICSY for an IDps certificate for the board and stores the returned certificate data in
 * JigStoreCmdResponse.Picsy.Idps. The request is built from three values that must already be in
 * the store: the chip unique ID, the kiban ID and the image package ID. RequestActual's reply
 * handling is one place that fills the first two. Before the certificate is stored, its length is
 * checked against the size declared in the reply.
 */
using LanteVo.Common;
using Newtonsoft.Json;
using System;

namespace LanteVo.Command.Picsy
{
    /// <summary>
    /// PICSYからIDps初期化CERT取得するためのクラス
    /// </summary>
    internal class RequestInitialIDpsCert : PicsyBase
    {
        #region 変数
        #endregion

        #region コンストラクタ
        public RequestInitialIDpsCert(PicsyCommand picsy)
            : base(picsy)
        { }
        #endregion

        #region プロパティ
        protected override RequestDataSetDelegate RequestDataSet => CreateRequestData;

        protected override ResponseDataSetDelegate ResponseDataSet => JudgeResponseData;
        #endregion

        #region 関数
        public string CreateRequestData(JigJsonPicsy.RequestData request)
        {
            try
            {
                // The three prerequisites are checked in this order, and the first empty one stops
                // the build with ArgumentException. This method has no general catch, so that
                // exception leaves unwrapped rather than as JigCustomException.
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.SocCuid.Data))
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set ChipUniqueID.");
                    throw new ArgumentException("Data is not set ChipUniqueID.");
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

                // Only the kiban ID is upper-cased, so "ab12" is sent as "AB12"; the chip ID and
                // the package ID are sent exactly as stored.
                var data = new RequestData
                {
                    ChipUniqId = JigStoreCmdResponse.Common.SocCuid.Data,
                    KibanId = kibanId.ToUpper(),
                    ImagePackageId = JigStoreCmdResponse.Common.ImagePackageId.Data
                };

                // The factory code number comes from the caller's request object.
                return CreateXmlData(request.FactoryCodeNumber, data);
            }
            catch (JigCustomException)
            {
                throw;
            }
        }

        protected void JudgeResponseData(XmlData xmlData)
        {
            try
            {
                var data = JsonConvert.SerializeObject(xmlData.Id.Data);
                // add-info is logged before the error check, so it reaches the log even for a
                // reply that fails the check.
                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(data).Addinfo))
                {
                    JigLogManager.Instance.SetInfoAsync($"Add-info:{JsonConvert.DeserializeObject<ResponseData>(data).Addinfo}");
                }

                // The check's return value is not used here. Processing goes on to the size check
                // unless the call itself throws.
                ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                // The certificate string must hold exactly two characters per unit of
                // idpscert-size, so a size of "16" needs a 32-character string. A uint times an
                // int is computed as long, so the product cannot wrap. A null size converts to 0,
                // a non-numeric size throws FormatException, and null data throws
                // NullReferenceException; the catch below wraps all of these.
                if ((Convert.ToUInt32(JsonConvert.DeserializeObject<ResponseData>(data).IdpscertSize) * 2) != JsonConvert.DeserializeObject<ResponseData>(data).IdpscertData.Length)
                {
                    throw new ArgumentException("Response IDPS data from PICSY was error.");
                }

                // The value is stored only after the length check passes, so a rejected reply
                // leaves the previous Idps value in place.
                JigStoreCmdResponse.Picsy.Idps.Data = JsonConvert.DeserializeObject<ResponseData>(data).IdpscertData;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");
                throw new JigCustomException(ex);
            }
        }
        #endregion

        #region 共通列挙子
        #endregion

        #region データクラス
        [JsonObject]
        protected sealed class RequestData : Data
        {
            #region 変数
            #endregion

            #region プロパティ
            [JsonProperty("chip-uniqueid")]
            public string ChipUniqId { get; set; }

            [JsonProperty("kiban-id")]
            public string KibanId { get; set; }

            [JsonProperty("image-package-id")]
            public string ImagePackageId { get; set; }
            #endregion

            #region コンストラクタ
            public RequestData()
            { }
            #endregion

            #region 関数
            #endregion

            #region 共通列挙子
            #endregion
        }

        [JsonObject]
        protected sealed class ResponseData : Data
        {
            #region 変数
            #endregion

            #region プロパティ
            [JsonProperty("idpscert-size")]
            public string IdpscertSize { get; set; }

            [JsonProperty("idpscert-data")]
            public string IdpscertData { get; set; }

            [JsonProperty("add-info")]
            public string Addinfo { get; set; }
            #endregion

            #region コンストラクタ
            public ResponseData()
            { }
            #endregion

            #region 関数
            #endregion

            #region 共通列挙子
            #endregion
        }
        #endregion
    }
}
