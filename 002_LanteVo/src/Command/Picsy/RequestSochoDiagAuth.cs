/*
 * Sends a SochoDiag authentication request to PICSY and stores the returned auth data in
 * JigStoreCmdResponse.Picsy.SochoDiagAuth. RequestSochoDiagAuthRequestAndResponse chooses the
 * verification or production builder from the PicsyServer setting. Both builders read the
 * challenge from JigStoreCmdResponse.Common.SochoDiagMModeChallenge and differ only in the version
 * they send. The request is written through PicsyCommand, and the reply is read, parsed by
 * XmlDataParse and passed to ResponseSochoDiagAuthDataSet. Failures are logged and rethrown as
 * JigCustomException.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Command.Picsy
{
    /// <summary>
    /// PICSYと通信コマンドを行うクラスです。
    /// </summary>
    internal class RequestSochoDiagAuth : LanteVo.Command.Picsy.PicsyBase
    {
        /// <summary>
        /// クラスインスタンスを初期化します。
        /// </summary>
        /// <param name="picsy">PICSY通信のクラスインスタンス</param>
        public RequestSochoDiagAuth(PicsyCommand picsy) : base(picsy)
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
                // No request builder delegate is supplied, because the public method calls one of
                // the two builders itself.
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
                // No response delegate is supplied, because ResponseSochoDiagAuthDataSet is called
                // directly after parsing.
                return null;
            }
        }
        #endregion

        #region パブリックメソッド

        /// <summary>
        /// ソチョー診断認証要求の送受信を行います。
        /// </summary>
        /// <param name="requestData">要求判定データ</param>
        /// <param name="responseData">応答返却データ</param>
        public async Task RequestSochoDiagAuthRequestAndResponse(RequestAuthRequestData requestData, LanteVo.Common.JigJsonPicsy.ResponseData responseData)
        {
            // Tags the Start and End log lines with the runtime type name and this method name.
            string className = GetType().Name;
            string funcName = "RequestSochoDiagAuthRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            // Stays empty until a builder returns, because the branch below either assigns it or
            // throws.
            string SochoDiagAuthString = string.Empty;

            try
            {
                //PICSYに送信する判定データの作成を行います。
                if (Properties.Settings.Default.PicsyServer.Contains(Verification))
                {
                    // Verification is tested first, so a setting that contains both markers uses
                    // the verification format.
                    SochoDiagAuthString = RequestSochoDiagAuthVerificateDataSet(requestData);
                }
                else if (Properties.Settings.Default.PicsyServer.Contains(Production))
                {
                    SochoDiagAuthString = RequestSochoDiagAuthProductionDataSet(requestData);
                }
                else
                {
                    // A setting that contains neither marker sends nothing, and the catch below
                    // wraps this exception in JigCustomException.
                    throw new ArgumentException($"Data is not set PicsyServer in config.");
                }

                // The full request XML is logged before the write.
                JigLogManager.Instance.SetInfoAsync($"Request xml data : {SochoDiagAuthString}");
                // The write is awaited before the read, keeping request and reply paired on the
                // PicsyCommand link.
                await PicsyCommand.DataWriteAsync(SochoDiagAuthString);

                //PICSYからの応答を受信します。
                //受信したデータをxmlのデータにパースします。
                string responseDataText = await PicsyCommand.DataReadAsync();
                // The parsed header and data are used by the response handler and by the summary
                // log line.
                XmlData parsedXmlData = XmlDataParse(responseDataText);

                //PICSYからの応答データ処理を行います。
                ResponseSochoDiagAuthDataSet(parsedXmlData);

                // Logged only when the response handler returned normally.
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
        /// ソチョー診断認証要求のリクエスト要求のデータを作成します。
        /// </summary>
        /// <param name="request">認証データ</param>
        /// <returns>ソチョー診断認証リクエスト文字列</returns>
        public string RequestSochoDiagAuthVerificateDataSet(RequestAuthRequestData request)
        {
            try
            {
                // REQ-DATAの設定を行います。
                if (String.IsNullOrEmpty(JigStoreCmdResponse.Common.SochoDiagMModeChallenge.Data))
                {
                    // A null or empty challenge stops the request, so SochoDiagMModeChallenge must
                    // be stored before this call.
                    JigLogManager.Instance.SetErrorAsync($"Data is not set SochoDiagChallenge Data.");
                    throw new ArgumentException($"Data is not set SochoDiagChallenge Data.");
                }

                // The verification format sends request.Version unchanged, together with the
                // stored challenge.
                VerificateRequestData data = new VerificateRequestData
                {
                    Version = request.Version,
                    RequestChallengeData = JigStoreCmdResponse.Common.SochoDiagMModeChallenge.Data
                };

                // CreateXmlData from the base class combines the factory code number and the data
                // object into the text that is written to PICSY.
                return CreateXmlData(request.FactoryCodeNumber, data);
            }
            catch (JigCustomException)
            {
                // A JigCustomException is rethrown unchanged.
                throw;
            }

            catch (Exception ex)
            {
                // Any other exception is wrapped here, including the ArgumentException above, and
                // the public method's catch then wraps it again.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// ソチョー診断認証要求リクエストの量産状態の場合のリクエスト要求となるデータを作成します。
        /// </summary>
        /// <param name="request">認証データ</param>
        /// <returns>ソチョー診断認証リクエスト文字列</returns>
        public string RequestSochoDiagAuthProductionDataSet(RequestAuthRequestData request)
        {
            try
            {
                // REQ-DATAの設定を行います。
                if (String.IsNullOrEmpty(JigStoreCmdResponse.Common.SochoDiagMModeChallenge.Data))
                {
                    // Applies the same challenge check as the verification builder, so both
                    // formats need the stored challenge.
                    JigLogManager.Instance.SetErrorAsync($"Data is not set SochoDiagChallenge Data.");
                    throw new ArgumentException($"Data is not set SochoDiagChallenge Data.");
                }

                // The version comes from request.BboxVersion, left-padded with '0' to eight
                // characters, so "4567" becomes "00004567". A longer value is kept whole, and a
                // null value throws, which the catch below wraps.
                ProductionRequestData data = new ProductionRequestData
                {
                    // 量産版版数は8桁に左を0埋めする。
                    Version = request.BboxVersion.PadLeft(8, '0'),
                    RequestChallengeData = JigStoreCmdResponse.Common.SochoDiagMModeChallenge.Data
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
                // Wraps every other failure, as the verification builder does.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// ソチョー診断認証要求の応答データ処理を行います。
        /// </summary>
        /// <param name="xmlData">XMLデータ</param>
        protected void ResponseSochoDiagAuthDataSet(XmlData xmlData)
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
                JigStoreCmdResponse.Picsy.SochoDiagAuth.Data = JsonConvert.DeserializeObject<ResponseData>(dataJson).AuthData;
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
        /// ソチョー診断認証に使用するリクエスト要求のデータを定義します。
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
            /// SochoDiagChallengeを取得および設定します。
            /// </summary>
            [JsonProperty("request-data")]
            public string RequestChallengeData { get; set; }
        }

        /// <summary>
        /// ソチョー診断認証に使用する量産状態リクエスト要求のデータを定義します。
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
            /// SochoDiagChallengeを取得および設定します。
            /// </summary>
            [JsonProperty("request-data")]
            public string RequestChallengeData { get; set; }
        }

        /// <summary>
        /// ソチョー診断認証に使用するデータを定義します。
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
