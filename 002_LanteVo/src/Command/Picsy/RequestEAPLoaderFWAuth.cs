/*
 * Builds one authentication request for the Picsy server from the EAP challenge already held in
 * JigStoreCmdResponse, sends it, and keeps the returned auth-data in
 * JigStoreCmdResponse.Picsy.EapLoaderFwAuth. The public method picks the verification or
 * production builder from the PicsyServer setting, then writes the XML through PicsyCommand, reads
 * the reply and parses it. It then passes the reply to the response method, which checks the
 * header error and stores the result. The challenge must be stored before the call, or the builder
 * throws. The production body differs from the verification body only in its zero-padded version.
 */
using System;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using Newtonsoft.Json;

namespace LanteVo.Command.Picsy
{
    /// <summary>
    /// カメラ EAPLoader.bin認証サーバー情報取得
    /// </summary>
    internal class RequestEAPLoaderFWAuth : PicsyBase
    {
        #region Constructor region
        /// <summary>
        /// Constructor
        /// </summary>
        public RequestEAPLoaderFWAuth(PicsyCommand picsy) : base(picsy)
        {
        }
        // This class sends and reads its request itself, not through the base delegates.
        protected override RequestDataSetDelegate RequestDataSet { get { return null; } }
        /// <summary>
        /// Returning null here as well means the reply is not handled by the base class.
        /// ResponseEapLoaderFwAuthDataSet handles it after the read in the public method.
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet { get { return null; } }
        #endregion ~Constructor region

        #region Public method region

        /// <summary>
        /// カメラ写像プログラム一時ファイル認証サーバー情報リクエスト・レスポンス
        /// </summary>
        /// <param name="requestData">request data.</param>
        /// <param name="responseData">response data.</param>
        public async Task RequestEapLoaderFwAuthRequestAndResponse(
            RequestAuthRequestData requestData, LanteVo.Common.JigJsonPicsy.ResponseData responseData)
        {
            var className = GetType().Name;
            var funcName = "RequestEapLoaderFwAuthRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            // writeXml starts empty and only one of the two builders replaces it. If neither
            // branch matches, the method throws before anything is written.
            var writeXml = string.Empty;
            try
            {
                // The server kind is found by substring, and Verification is tested first. A
                // setting that contains both markers therefore takes the verification path.
                if (Properties.Settings.Default.PicsyServer.Contains(Verification))
                {
                    // Create picsy request xmldata for verification
                    writeXml = RequestEapLoaderFwAuthVerificateDataSet(requestData);
                }
                else if (Properties.Settings.Default.PicsyServer.Contains(Production))
                {
                    // Create picsy request xmldata for production
                    writeXml = RequestEapLoaderFwAuthProductionDataSet(requestData);
                }
                else
                {
                    throw new ArgumentException("Data is not set PicsyServer in config.");
                }

                // ログ記録
                JigLogManager.Instance.SetInfoAsync("Request xml data : " + writeXml);

                // PicsyサーバーにXMLを書き込む
                await PicsyCommand.DataWriteAsync(writeXml);

                // Picsyサーバーから戻りをクラスに変換する
                var readXml = await PicsyCommand.DataReadAsync();
                // Parsing, the error check inside ResponseEapLoaderFwAuthDataSet and the header
                // log run in that order. If the check throws, the header log below is skipped and
                // only the catch records the failure.
                var xmlData = XmlDataParse(readXml);

                // Picsyから戻ってきた情報をデータセットに格納する
                ResponseEapLoaderFwAuthDataSet(xmlData);

                // PICSYのRsponseXMLの中にあるエラー値もログ表示する
                JigLogManager.Instance.SetInfoAsync("<RequestCommand>:" + xmlData.Id.Header.Command +
                                                    "<ErrCode>:" + xmlData.Id.Header.ErrCode +
                                                    "<ErrMessage>:" + xmlData.Id.Header.ErrMessage);
            }
            catch (Exception ex)
            {
                // Every failure lands here, including the ArgumentException for an unknown server
                // setting. It is logged in full, then wrapped in a new JigCustomException, so a
                // JigCustomException raised by a helper reaches the caller nested one level
                // deeper.
                JigLogManager.Instance.SetErrorAsync(ex + " / Reading and writing failed.");
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on success and on failure, so every Start line in the log has a matching
                // End line.
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        #endregion ~Public method region

        #region Protected method region

        /// <summary>
        /// Create picsy request xmldata for verification
        /// </summary>
        /// <param name="request">request data</param>
        /// <returns>picsy request xmldata</returns>
        public string RequestEapLoaderFwAuthVerificateDataSet(RequestAuthRequestData request)
        {
            // The challenge is the stored EAP challenge bytes turned into a string by
            // ToByteString. A null or empty string stops the request before any XML is built, and
            // the ArgumentException is wrapped in JigCustomException by the general catch below.
            try
            {
                // Challenge files are written? Check
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Eap.ChallengeData.Data.ToByteString()))
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set EAPLoaderChallenge Data.");
                    throw new ArgumentException("Data is not set EAPLoaderChallenge Data.");
                }

                // 認証サーバー情報取得クラスに設定値を格納 
                var requestData = new VerificateRequestData
                {
                    Version = request.Version,
                    RequestChallengeData = JigStoreCmdResponse.Eap.ChallengeData.Data.ToByteString()
                };
                // The verification body carries request.Version unchanged. CreateXmlData receives
                // it with FactoryCodeNumber, and the public method logs and sends the string it
                // returns.
                return CreateXmlData(request.FactoryCodeNumber, requestData);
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
        /// Create picsy request xmldata for production
        /// </summary>
        /// <param name="request">request data</param>
        /// <returns>picsy request xmldata</returns>
        public string RequestEapLoaderFwAuthProductionDataSet(RequestAuthRequestData request)
        {
            // Works like the verification builder, but the version is BboxVersion left-padded with
            // '0' to eight characters. For example "1234" becomes "00001234", and a value of eight
            // or more characters is kept as is. A null BboxVersion throws, and the exception is
            // wrapped in JigCustomException.
            try
            {
                // Challenge files are written? Check
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Eap.ChallengeData.Data.ToByteString()))
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set EAPLoaderChallenge Data.");
                    throw new ArgumentException("Data is not set EAPLoaderChallenge Data.");
                }

                // 認証サーバー情報取得クラスに設定値を格納 
                var requestData = new ProductionRequestData
                {
                    Version = request.BboxVersion.PadLeft(8, '0'),
                    RequestChallengeData = JigStoreCmdResponse.Eap.ChallengeData.Data.ToByteString()
                };
                return CreateXmlData(request.FactoryCodeNumber, requestData);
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
        /// Create response.data dataset.
        /// </summary>
        /// <param name="xmlData">xml data class.</param>
        protected void ResponseEapLoaderFwAuthDataSet(XmlData xmlData)
        {
            // The stored auth-data is written only after ReponseDataErrorCheck returns. A rejected
            // reply therefore leaves JigStoreCmdResponse.Picsy.EapLoaderFwAuth.Data unchanged.
            try
            {
                // Id.Data is written as JSON and read back as the nested ResponseData, which picks
                // out auth-data and add-info by name. Inside this class ResponseData means the
                // nested type, which is why the public method spells out the JigJsonPicsy type in
                // full.
                var data = JsonConvert.SerializeObject(xmlData.Id.Data);

                // add-info 情報があったらログに出す
                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(data).Addinfo))
                {
                    // add-info is logged before the header check, so it stays in the log even when
                    // the check rejects the reply.
                    JigLogManager.Instance.SetInfoAsync("Add-info:" + JsonConvert.DeserializeObject<ResponseData>(data).Addinfo);
                }

                // ReponseDataのエラーをチェック
                ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                // リスポンス情報から認証サーバー情報を取得
                JigStoreCmdResponse.Picsy.EapLoaderFwAuth.Data = JsonConvert.DeserializeObject<ResponseData>(data).AuthData;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Errors other than JigCustomException, such as JSON conversion failures, are
                // logged as a parse failure and wrapped. The public method then logs them and
                // wraps them again.
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        #endregion ~Protected method region

        #region Private class region

        /// <summary>
        /// request dataに指定する墨撮り用の認証サーバー情報リクエスト用クラス
        /// </summary>
        [JsonObject]
        protected sealed class VerificateRequestData : Data
        {
            /// <summary>
            /// バージョン
            /// 検証サーバーは不要な項目であるため、改造行わずブランクで送信してOK
            /// </summary>
            [JsonProperty("version")]
            public string Version { get; set; }

            /// <summary>
            /// 認証（challenge）データ
            /// </summary>
            [JsonProperty("request-data")]
            public string RequestChallengeData { get; set; }
        }

        /// <summary>
        /// request dataに指定する墨撮り用の認証サーバー情報リクエスト用クラス
        /// </summary>
        [JsonObject]
        protected sealed class ProductionRequestData : Data
        {
            /// <summary>
            /// バージョン
            /// </summary>
            [JsonProperty("version")]
            public string Version { get; set; }

            /// <summary>
            /// 認証（challenge）データ
            /// </summary>
            [JsonProperty("request-data")]
            public string RequestChallengeData { get; set; }
        }

        /// <summary>
        /// response dataに指定する墨撮り用の認証サーバー情報回答用クラス
        /// </summary>
        [JsonObject]
        protected sealed class ResponseData : Data
        {
            /// <summary>
            /// 認証情報
            /// </summary>
            [JsonProperty("auth-data")]
            public string AuthData { get; set; }

            /// <summary>
            /// 付加情報
            /// </summary>
            [JsonProperty("add-info")]
            public string Addinfo { get; set; }
        }

        #endregion ~Private class region
    }
}
