/*
 * Sends an EMC-UART authentication request to PICSY and stores the returned auth data in
 * JigStoreCmdResponse.Picsy.EmcUartAuth. RequestEmcUartAuthRequestAndResponse chooses the
 * verification or production builder from the PicsyServer setting. Both builders take the
 * challenge from JigStoreCmdResponse.Emc.EmcUartChallenge and differ only in where the version
 * comes from. The built XML goes out through PicsyCommand.DataWriteAsync, and the reply is read
 * back, parsed by XmlDataParse and passed to ResponseEmcUartAuthDataSet. Failures at any stage are
 * logged and rethrown as JigCustomException.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Command.Picsy
{
    /// <summary>
    /// PICSYと通信コマンドEMC-UART認証を行うクラスです。
    /// </summary>
    internal class RequestEMCUARTAuth : PicsyBase
    {
        /// <summary>
        /// クラスインスタンスを初期化します。
        /// </summary>
        /// <param name="picsy">PICSY通信のクラスインスタンス</param>
        public RequestEMCUARTAuth(PicsyCommand picsy) : base(picsy)
        { }

        #region デリゲートの実装
        /// <summary>
        /// デリゲート RequestDataSet のインスタンスです。
        /// このクラスでは使用しません。
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                // No request builder delegate is supplied, because
                // RequestEmcUartAuthRequestAndResponse calls one of the two public builders
                // itself.
                return null;
            }
        }

        /// <summary>
        /// デリゲート ResponseDataSet のインスタンスです。
        /// このクラスでは使用しません。
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                // No response delegate is supplied, because ResponseEmcUartAuthDataSet is called
                // directly once the reply is parsed.
                return null;
            }
        }
        #endregion

        #region パブリックメソッド
        /// <summary>
        /// EMC-UART認証のリクエストの送受信を行います。
        /// </summary>
        /// <param name="requestData">要求判定データ</param>
        /// <param name="responseData">応答返却データ</param>
        public async Task RequestEmcUartAuthRequestAndResponse(RequestAuthRequestData requestData, LanteVo.Common.JigJsonPicsy.ResponseData responseData)
        {
            // Tags the Start and End log lines with the runtime type name and this method name.
            string className = GetType().Name;
            string funcName = "RequestEmcUartAuthRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            string requestEmcUartAuthString = string.Empty;

            try
            {
                //PICSYに送信する判定データの作成を行います。
                if(Properties.Settings.Default.PicsyServer.Contains(Verification))
                {
                    // Verification is tested first, so a setting that contains both markers uses
                    // the verification format.
                    requestEmcUartAuthString = RequestEmcUartAuthVerificateDataSet(requestData);
                }
                else if (Properties.Settings.Default.PicsyServer.Contains(Production))
                {
                    requestEmcUartAuthString = RequestEmcUartAuthProductionDataSet(requestData);
                }
                else
                {
                    // Nothing is sent when the setting contains neither marker, and the catch
                    // below wraps this exception in JigCustomException.
                    throw new ArgumentException($"Data is not set PicsyServer in config.");
                }
                
                // The request XML is logged in full before the write, so it stays on record even
                // if the exchange fails.
                JigLogManager.Instance.SetInfoAsync($"Request xml data : {requestEmcUartAuthString}");
                // Awaiting the write before the read keeps the reply paired with this request on
                // the PicsyCommand link.
                await PicsyCommand.DataWriteAsync(requestEmcUartAuthString);

                //PICSYからの応答を受信します。
                //受信したデータをxmlのデータにパースします。
                string responseDataText = await PicsyCommand.DataReadAsync();
                // The parsed header and data feed both the response handler and the summary log
                // line below.
                XmlData parsedXmlData = XmlDataParse(responseDataText);

                //PICSYからの応答データ処理を行います。
                ResponseEmcUartAuthDataSet(parsedXmlData);

                // Logged only when the response handler returned without throwing.
                JigLogManager.Instance.SetInfoAsync($"<RequestCommand>:{parsedXmlData.Id.Header.Command}" +
                    $"<ErrCode>:{parsedXmlData.Id.Header.ErrCode}" +
                    $"<ErrMessage>:{parsedXmlData.Id.Header.ErrMessage}");
            }
            catch (Exception ex)
            {
                // Every exception is logged and wrapped here, so a JigCustomException from a
                // builder or from the handler is wrapped once more.
                JigLogManager.Instance.SetErrorAsync($"{ex} / Reading and writing failed.");
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on every path, pairing each Start line with an End line.
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// EMC-UART認証のリクエストデータを作成す内容です。
        /// </summary>
        /// <param name="request">要求判定データ</param>
        /// <returns>EMC-UART認証のリクエスト文字列</returns>
        public string RequestEmcUartAuthVerificateDataSet(RequestAuthRequestData request)
        {
            try
            {
                // REQ-DATAの設定を行います。
                if (String.IsNullOrEmpty(JigStoreCmdResponse.Emc.EmcUartChallenge.Data))
                {
                    // A null or empty challenge stops the request here, so
                    // JigStoreCmdResponse.Emc.EmcUartChallenge must be set before this call.
                    JigLogManager.Instance.SetErrorAsync($"Data is not set EmcUartChallenge Data.");
                    throw new ArgumentException($"Data is not set EmcUartChallenge Data.");
                }

                // The verification format sends request.Version unchanged, together with the
                // stored challenge text.
                VerificateRequestData data = new VerificateRequestData
                {
                    Version = request.Version,
                    RequestChallengeData = JigStoreCmdResponse.Emc.EmcUartChallenge.Data
                };

                // CreateXmlData from the base class combines the factory code number and the data
                // object into the text that is written to PICSY.
                return CreateXmlData(request.FactoryCodeNumber, data);
            }
            catch (JigCustomException)
            {
                // A JigCustomException is rethrown as it is.
                throw;
            }

            catch (Exception ex)
            {
                // Any other exception is wrapped here, including the ArgumentException above, and
                // the public method's catch then wraps it once more.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Production builder that applies the same challenge check as the verification builder but
        /// takes the version from request.BboxVersion instead of request.Version.
        /// </summary>
        public string RequestEmcUartAuthProductionDataSet(RequestAuthRequestData request)
        {
            try
            {
                // REQ-DATAの設定を行います。
                if (String.IsNullOrEmpty(JigStoreCmdResponse.Emc.EmcUartChallenge.Data))
                {
                    JigLogManager.Instance.SetErrorAsync($"Data is not set EmcUartChallenge Data.");
                    throw new ArgumentException($"Data is not set EmcUartChallenge Data.");
                }

                // The version is left-padded with '0' to eight characters, so "123" becomes
                // "00000123". A value of eight or more characters is kept as is, and a null
                // BboxVersion throws, which the catch below wraps.
                ProductionRequestData data = new ProductionRequestData
                {
                    // 量産版版数は8桁に左を0埋めする。
                    Version = request.BboxVersion.PadLeft(8, '0'),
                    RequestChallengeData = JigStoreCmdResponse.Emc.EmcUartChallenge.Data
                };

                // Uses the same CreateXmlData call as the verification builder, so the two formats
                // differ only in the version field.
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
        /// EMC-UART認証の応答データ処理を行います。
        /// </summary>
        /// <param name="xmlData">XMLデータ</param>
        protected void ResponseEmcUartAuthDataSet(LanteVo.Command.Picsy.PicsyBase.XmlData xmlData)
        {
            try
            {
                // The reply data is serialized back to JSON so it can be read into this class's
                // ResponseData type.
                string dataJson = JsonConvert.SerializeObject(xmlData.Id.Data);

                // Add-info is logged before the error check, so it is recorded even when the check
                // rejects the reply.
                if (!String.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(dataJson).Addinfo))
                {
                    JigLogManager.Instance.SetInfoAsync($"Add-info:" + JsonConvert.DeserializeObject<ResponseData>(dataJson).Addinfo);
                }


                // The header error code and message are checked before the auth data is stored.
                ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                // AuthData is stored without further checks, so a reply with no auth-data field
                // leaves null in the store.
                JigStoreCmdResponse.Picsy.EmcUartAuth.Data = JsonConvert.DeserializeObject<ResponseData>(dataJson).AuthData;
            }
            catch (JigCustomException)
            {
                // A JigCustomException passes through without a second log line.
                throw;
            }

            catch (Exception ex)
            {
                // All other failures, such as JSON conversion errors, are logged as parse failures
                // and wrapped.
                JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");
                throw new JigCustomException(ex);
            }
        }
        #endregion

        #region データセット
        /// <summary>
        /// EMC-UART認証に使用するリクエスト要求のデータを定義します。
        /// </summary>
        [JsonObject]
        protected sealed class VerificateRequestData : Data
        {
            /// <summary>
            /// バージョンを取得および設定します。
            /// </summary>
            [JsonProperty("version")]
            public string Version { get; set; }

            /// <summary>
            /// EmcUartChallengeを取得および設定します。
            /// </summary>
            [JsonProperty("request-data")]
            public string RequestChallengeData { get; set; }
        }

        /// <summary>
        /// Emc認証に使用する量産状態リクエスト要求のデータを定義します。
        /// </summary>
        [JsonObject]
        protected sealed class ProductionRequestData : Data
        {
            /// <summary>
            /// バージョンを取得および設定します。
            /// </summary>
            [JsonProperty("version")]
            public string Version { get; set; }

            /// <summary>
            /// EmcUartChallengeを取得および設定します。
            /// </summary>
            [JsonProperty("request-data")]
            public string RequestChallengeData { get; set; }
        }

        /// <summary>
        /// EMC-UART認証に使用するデータを定義します。
        /// </summary>
        [JsonObject]
        protected sealed class ResponseData : Data
        {
            /// <summary>
            /// 認証データを取得および設定します。
            /// </summary>
            [JsonProperty("auth-data")]
            public string AuthData { get; set; }

            /// <summary>
            /// Add-Infoを取得および設定します。
            /// </summary>
            [JsonProperty("add-info")]
            public string Addinfo { get; set; }
        }
        #endregion
    }
}
