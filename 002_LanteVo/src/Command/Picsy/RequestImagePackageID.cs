/*
 * Asks PICSY for the Image-Package-ID of the board identified by the stored kiban ID and stores
 * the answer in JigStoreCmdResponse.Common.ImagePackageId, which the production drive-key builder
 * in RequestDriveAuthDriveKey requires. Unlike the other request classes shown, it has no send or
 * receive code of its own. It exposes CreateRequestData and JudgeResponseData only through the
 * base class delegate properties.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using Newtonsoft.Json;
using System;

namespace LanteVo.Command.Picsy
{
    /// <summary>
    /// PICSYと通信コマンドImage-Package-IDを行うクラスです。
    /// </summary>
    internal class RequestImagePackageID : PicsyBase
    {
        /// <summary>
        /// クラスインスタンスを初期化します。
        /// </summary>
        /// <param name="picsy">PICSY通信のクラスインスタンス</param>
        public RequestImagePackageID(PicsyCommand picsy) : base(picsy)
        { }

        #region デリゲートの実装
        /// <summary>
        /// デリゲート RequestDataSet のインスタンスです。
        /// 要求判定データセットを行います。
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                // Returns a new delegate bound to CreateRequestData each time the property is
                // read.
                return new RequestDataSetDelegate(this.CreateRequestData);
            }
        }

        /// <summary>
        /// デリゲート ResponseDataSet のインスタンスです。
        /// 応答データ判定を行います。
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                // Returns a new delegate bound to JudgeResponseData, which reads the reply and
                // stores the Image-Package-ID.
                return new ResponseDataSetDelegate(this.JudgeResponseData);
            }
        }
        #endregion

        #region プライベートメソッド

        /// <summary>
        /// Image-Package-IDのリクエスト要求のデータを作成します。
        /// </summary>
        /// <param name="request">認証データ</param>
        /// <returns>Image-Package-IDリクエスト文字列</returns>
        private string CreateRequestData(LanteVo.Common.JigJsonPicsy.RequestData request)
        {
            try
            {
                string kibanId = string.Empty;
                // The kiban ID must already be stored in JigStoreCmdResponse.Common. It is sent
                // unchanged, unlike in RequestMAC, which upper-cases it.
                if (!String.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
                {
                    kibanId = JigStoreCmdResponse.Common.KibanId.Data;
                }
                else
                {
                    // The catch (Exception) below wraps this exception in JigCustomException.
                    throw new ArgumentException($"Data is not set kiban id.");
                }

                // REQ-DATAの設定を行います。
                RequestData data = new RequestData
                {
                    KibanId = kibanId
                };

                // CreateXmlData from the base class combines the factory code number with the
                // kiban-id payload.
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

        /// <summary>
        /// Image-Package-IDのの応答データ処理を行います。
        /// </summary>
        /// <param name="xmlData">XMLデータ</param>
        private void JudgeResponseData(XmlData xmlData)
        {
            try
            {
                // The header is checked before the data is read, so if the check throws, the
                // stored ID is left unchanged.
                ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                // The reply data is serialized back to JSON so it can be read into this class's
                // ResponseData type.
                string dataJson = JsonConvert.SerializeObject(xmlData.Id.Data);

                // The value is stored as returned. A reply with no image-package-id field stores
                // null, which the production drive-key builder then rejects as empty.
                JigStoreCmdResponse.Common.ImagePackageId.Data = JsonConvert.DeserializeObject<ResponseData>(dataJson).ImagePackageId;
                // Logs the value that was just stored.
                JigLogManager.Instance.SetInfoAsync($"Get ImagePackageID:" +  JigStoreCmdResponse.Common.ImagePackageId.Data);
            }
            catch (JigCustomException)
            {
                // A JigCustomException passes through unchanged.
                throw;
            }

            catch (Exception ex)
            {
                // All other failures are logged as parse failures and wrapped.
                JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");
                throw new JigCustomException(ex);
            }
        }
        #endregion

        #region データセット

        /// <summary>
        /// Image-Package-IDに使用するリクエスト要求のデータを定義します。
        /// </summary>
        [JsonObject]
        protected sealed class RequestData : Data
        {
            /// <summary>
            /// kibanIdを取得および設定します。
            /// </summary>
            [JsonProperty("kiban-id")]
            public string KibanId { get; set; }
        }

        /// <summary>
        /// Image-Package-IDに使用するデータを定義します。
        /// </summary>
        [JsonObject]
        protected sealed class ResponseData : Data
        {
            /// <summary>
            /// Image-Package-IDを取得および設定します。
            /// </summary>
            [JsonProperty("image-package-id")]
            public string ImagePackageId { get; set; }
        }
        #endregion
    }
}
