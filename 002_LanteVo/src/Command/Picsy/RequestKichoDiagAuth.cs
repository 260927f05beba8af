/*
 * Obtains authentication data for the diagnostic program from the Picsy server, sending the
 * challenge held in JigStoreCmdResponse.Common.KichoDiagChallenge. The returned auth-data is
 * placed in JigStoreCmdResponse.Picsy.KichoDiagAuth. The public method builds a verification or
 * production request according to the PicsyServer setting, writes it through PicsyCommand, then
 * reads and parses the reply and passes it to the response method. That method logs add-info,
 * checks the header error and stores the result. The challenge must already be stored, or no
 * request is built.
 */
using System;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using Newtonsoft.Json;

namespace LanteVo.Command.Picsy
{
    /// <summary>
    /// Camera DIAGPGM認証サーバー情報取得
    /// </summary>
    internal class RequestKichoDiagAuth : PicsyBase
    {
        #region Constructor region
        /// <summary>
        /// Constructor
        /// </summary>
        public RequestKichoDiagAuth(PicsyCommand picsy) : base(picsy)
        {
        }
        // This class sends and reads its request itself, not through the base delegates.
        protected override RequestDataSetDelegate RequestDataSet { get { return null; } }
        /// <summary>
        /// The response delegate is null as well. The reply is handled by
        /// ResponseKichoDiagAuthDataSet, which the public method calls after reading.
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet { get { return null; } }
        #endregion ~Constructor region

        #region Public method region

        /// <summary>
        /// カメラ写像プログラム一時ファイル認証サーバー情報リクエスト・レスポンス
        /// </summary>
        /// <param name="requestData">request data.</param>
        /// <param name="responseData">response data.</param>
        public async Task RequestKichoDiagAuthRequestAndResponse(
            RequestAuthRequestData requestData, LanteVo.Common.JigJsonPicsy.ResponseData responseData)
        {
            var className = GetType().Name;
            var funcName = "RequestKichoDiagAuthRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            // writeXml is replaced by exactly one builder. Without a matching server setting the
            // method throws before writing.
            var writeXml = string.Empty;
            try
            {
                // The setting is searched for Verification before Production, so a value
                // containing both is sent as a verification request.
                if (Properties.Settings.Default.PicsyServer.Contains(Verification))
                {
                    // Create picsy request xmldata for verification
                    writeXml = RequestKichoDiagAuthVerificateDataSet(requestData);
                }
                else if (Properties.Settings.Default.PicsyServer.Contains(Production))
                {
                    // Create picsy request xmldata for production
                    writeXml = RequestKichoDiagAuthProductionDataSet(requestData);
                }
                else
                {
                    // Thrown inside the try, so it is logged by the catch below and reaches the
                    // caller as a JigCustomException.
                    throw new ArgumentException("Data is not set PicsyServer in config.");
                }

                // ログ記録
                JigLogManager.Instance.SetInfoAsync("Request xml data : " + writeXml);

                // PicsyサーバーにXMLを書き込む
                await PicsyCommand.DataWriteAsync(writeXml);

                // Picsyサーバーから戻りをクラスに変換する
                var readXml = await PicsyCommand.DataReadAsync();
                // Parsing comes before the error check in ResponseKichoDiagAuthDataSet. When that
                // check throws, the header log below does not run and only the catch logs.
                var xmlData = XmlDataParse(readXml);

                // Picsyから戻ってきた情報をデータセットに格納する
                ResponseKichoDiagAuthDataSet(xmlData);

                // PICSYのRsponseXMLの中にあるエラー値もログ表示する
                JigLogManager.Instance.SetInfoAsync("<RequestCommand>:" + xmlData.Id.Header.Command +
                                                    "<ErrCode>:" + xmlData.Id.Header.ErrCode +
                                                    "<ErrMessage>:" + xmlData.Id.Header.ErrMessage);
            }
            catch (Exception ex)
            {
                // Every failure is logged with its full text and wrapped in a new
                // JigCustomException. A JigCustomException from a helper therefore ends up nested
                // inside another.
                JigLogManager.Instance.SetErrorAsync(ex + " / Reading and writing failed.");
                throw new JigCustomException(ex);
            }
            finally
            {
                // Always runs, so each Start entry in the log is followed by an End entry.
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
        public string RequestKichoDiagAuthVerificateDataSet(RequestAuthRequestData request)
        {
            // The challenge string is used as stored. If it is null or empty the builder throws
            // before creating a body, and the general catch wraps that ArgumentException.
            try
            {
                // Challenge files are written? Check
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.KichoDiagChallenge.Data))
                {
                    JigLogManager.Instance.SetErrorAsync("Data is not set KichoDiagChallenge Data.");
                    throw new ArgumentException("Data is not set KichoDiagChallenge Data.");
                }

                // KICHO DIAGPGMの認証サーバー情報取得クラスに設定値を格納 
                var requestData = new VerificateRequestData
                {
                    Version = request.Version,
                    RequestChallengeData = JigStoreCmdResponse.Common.KichoDiagChallenge.Data
                };
                // The verification body keeps request.Version as passed in. CreateXmlData is given
                // it with FactoryCodeNumber, and its result is the XML that is logged and sent.
                return CreateXmlData(request.FactoryCodeNumber, requestData);
            }
            catch (JigCustomException)
            {
                // An already wrapped JigCustomException is rethrown unchanged, so this level adds
                // no second wrapper.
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
        public string RequestKichoDiagAuthProductionDataSet(RequestAuthRequestData request)
        {
            // Identical checks to the verification builder. The version is BboxVersion padded on
            // the left with '0' to eight characters, so "20" becomes "00000020" and a longer value
            // is left unchanged. A null BboxVersion throws and is wrapped.
            try
            {
                // Challenge files are written? Check
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.KichoDiagChallenge.Data))
                {
                    // Logged before the throw, so the missing challenge is visible in the log as
                    // well as in the wrapped exception.
                    JigLogManager.Instance.SetErrorAsync("Data is not set KichoDiagChallenge Data.");
                    throw new ArgumentException("Data is not set KichoDiagChallenge Data.");
                }

                // KICHO DIAGPGMの認証サーバー情報取得クラスに設定値を格納 
                var requestData = new ProductionRequestData
                {
                    Version = request.BboxVersion.PadLeft(8, '0'),
                    RequestChallengeData = JigStoreCmdResponse.Common.KichoDiagChallenge.Data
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
        protected void ResponseKichoDiagAuthDataSet(XmlData xmlData)
        {
            // Stores the auth-data only after ReponseDataErrorCheck returns. A rejected reply
            // leaves JigStoreCmdResponse.Picsy.KichoDiagAuth.Data unchanged.
            try
            {
                // The parsed Id.Data is serialized and read back as the nested ResponseData to
                // reach auth-data and add-info by name. Here ResponseData names the nested type,
                // not the JigJsonPicsy one.
                var data = JsonConvert.SerializeObject(xmlData.Id.Data);

                // add-info 情報があったらログに出す
                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(data).Addinfo))
                {
                    // Logged before the header check, so add-info is kept even when the reply is
                    // rejected.
                    JigLogManager.Instance.SetInfoAsync("Add-info:" + JsonConvert.DeserializeObject<ResponseData>(data).Addinfo);
                }

                // ReponseDataのエラーをチェック
                ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                // リスポンス情報から認証サーバー情報を取得
                JigStoreCmdResponse.Picsy.KichoDiagAuth.Data = JsonConvert.DeserializeObject<ResponseData>(data).AuthData;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Conversion failures and other non-JigCustomException errors are logged as parse
                // failures and wrapped. The public method then logs and wraps them again.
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
