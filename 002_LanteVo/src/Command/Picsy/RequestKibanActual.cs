/*
 * Checks with PICSY that the board identified by the stored kiban ID is known, and records success
 * in JigStoreCmdResponse.Common.IsBoardExist. CreateRequestData sends only the kiban ID.
 * JudgeResponseData logs the chip unique ID, SMCU ID and sub kiban ID from the reply without
 * storing them, then sets the flag. Both methods are exposed through the delegate properties.
 */
using LanteVo.Common;
using Newtonsoft.Json;
using System;

namespace LanteVo.Command.Picsy
{
    /// <summary>
    /// PICSYに基盤IDを送信して基盤存在チェックを行うクラス
    /// </summary>
    internal class RequestKibanActual : PicsyBase
    {
        #region 変数
        #endregion

        #region コンストラクタ
        public RequestKibanActual(PicsyCommand picsy) : base(picsy)
        { }
        #endregion

        #region プロパティ
        protected override RequestDataSetDelegate RequestDataSet => CreateRequestData;

        protected override ResponseDataSetDelegate ResponseDataSet => JudgeResponseData;
        #endregion

        #region 関数
        private string CreateRequestData(JigJsonPicsy.RequestData request)
        {
            try
            {
                string kibanId = string.Empty;
                // An empty kiban ID is logged and raised as ArgumentException, which the general
                // catch then wraps in JigCustomException. Unlike in RequestInitialIDpsCert, the ID
                // is sent here without upper-casing.
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
                {
                    kibanId = JigStoreCmdResponse.Common.KibanId.Data;
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set in kiban id.");
                    throw new ArgumentException("Data is not set in kiban id.");
                }

                var data = new RequestData { KibanId = kibanId };

                return CreateXmlData(request.FactoryCodeNumber, data);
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

        private void JudgeResponseData(XmlData xmlData)
        {
            try
            {
                // エラーの場合は残りの処理は行わない
                if (ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, false))
                {
                    return;
                }

                // The untyped data is round-tripped through JSON and parsed again as ResponseData
                // on every access below.
                var data = JsonConvert.SerializeObject(xmlData.Id.Data);

                // These values are only logged here. RequestActual is the request that stores the
                // chip unique ID and the sub kiban ID.
                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(data).ChipUniqId))
                {
                    JigLogManager.Instance.SetDebugAsync($"Chip-UniqueID:{JsonConvert.DeserializeObject<ResponseData>(data).ChipUniqId}");
                }
                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(data).SmcuId))
                {
                    JigLogManager.Instance.SetDebugAsync($"SMCU ID:{JsonConvert.DeserializeObject<ResponseData>(data).SmcuId}");
                }

                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(data).SubKibanId))
                {
                    JigLogManager.Instance.SetInfoAsync($"Sub Kiban ID:{JsonConvert.DeserializeObject<ResponseData>(data).SubKibanId}");
                }

                // This line is reached only when the error check reported no error and parsing
                // succeeded. On an error reply the method returns early and leaves the flag as it
                // was; it is not set to false.
                JigStoreCmdResponse.Common.IsBoardExist.Data = true;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Parse failures are logged with the exception and then wrapped, while a
                // JigCustomException from the error check passes through untouched.
                JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");
                throw new JigCustomException(ex);
            }
        }
        #endregion

        #region 共通列挙子
        #endregion

        #region データクラス
        /// <summary>
        /// PICSYに送信するリクエストクラス
        /// </summary>
        [JsonObject]
        protected sealed class RequestData : Data
        {
            #region 変数
            #endregion

            #region プロパティ
            [JsonProperty("kiban-id")]
            public string KibanId { get; set; }
            #endregion

            #region コンストラクタ
            public RequestData()
            { }
            #endregion

            #region 関数
            #endregion
        }

        /// <summary>
        /// PICSYから受信するレスポンスクラス
        /// </summary>
        [JsonObject]
        protected sealed class ResponseData : Data
        {
            #region 変数
            #endregion

            #region プロパティ
            [JsonProperty("chip-uniqueid")]
            public string ChipUniqId { get; set; }

            [JsonProperty("smcu-id")]
            public string SmcuId { get; set; }

            [JsonProperty("sub-kiban-id")]
            public string SubKibanId { get; set; }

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
