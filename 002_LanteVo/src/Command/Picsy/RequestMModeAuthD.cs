/*
 * Gets M-mode authentication dongle data from PICSY for the challenge already held in the store,
 * and keeps the reply's auth data in JigStoreCmdResponse.Picsy.MModeAuthDongle. It does not use
 * the delegate properties. RequestMModeAuthDRequestAndResponse builds the request with
 * RequestMModeAuthDDataSet, writes it, reads and parses the reply, and passes it to
 * ResponseMModeAuthDDataSet. The challenge must be set in the store before the call.
 */
using LanteVo.Common;
using Newtonsoft.Json;
using System;

namespace LanteVo.Command.Picsy
{
    /// <summary>
    /// PICSYからMモード用認証Dongle用のリクエストデータを生成するクラス
    /// </summary>
    internal class RequestMModeAuthD : PicsyBase
    {
        #region コンストラクタ
        public RequestMModeAuthD(PicsyCommand picsy)
            : base(picsy)
        { }
        #endregion

        #region プロパティ
        /// <summary>
        /// Reading either property throws NotSupportedException, so this class can only be driven
        /// through its own request method below.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => throw new NotSupportedException();

        protected override ResponseDataSetDelegate ResponseDataSet => throw new NotSupportedException();
        #endregion

        #region 関数
        public async System.Threading.Tasks.Task RequestMModeAuthDRequestAndResponse(JigJsonPicsy.RequestAuthDongleRequestData requestData
            , JigJsonPicsy.ResponseData responseData)
        {
            string className = this.GetType().Name;
            string funcName = nameof(RequestMModeAuthDRequestAndResponse);

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            string xmlData = string.Empty;

            // The steps run in a fixed order: build, write, read, parse, store. A failure at any
            // step skips the rest, including the final result log line.
            try
            {
                // PICSYのリクエストデータを作成
                xmlData = RequestMModeAuthDDataSet(requestData);
                JigLogManager.Instance.SetInfoAsync($"Request xml data : {xmlData}");

                // PICSYとデータの送信を行う
                await PicsyCommand.DataWriteAsync(xmlData);

                // PICSYからのレスポンスデータを受信する
                var readValue = await PicsyCommand.DataReadAsync();

                var data = XmlDataParse(readValue);

                // PICSYからのレスポンスデータをデシリアライズする
                ResponseMModeAuthDDataSet(data);

                // 結果を出力する
                JigLogManager.Instance.SetInfoAsync($"<RequestCommand>:{data.Id.Header.Command}" +
                    $"<ErrCode>:{data.Id.Header.ErrCode}<ErrMessage>:{data.Id.Header.ErrMessage}");

                return;
            }
            catch (Exception ex)
            {
                // Every exception is wrapped in a new JigCustomException, including a
                // JigCustomException from the helpers, so one can end up nested inside another. A
                // failure while building the request is also logged as "Reading and writing
                // failed".
                JigLogManager.Instance.SetErrorAsync($"{ex} / Reading and writing failed.");
                throw new JigCustomException(ex);
            }
            finally
            {
                // The End line is logged on both success and failure.
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        public string RequestMModeAuthDDataSet(JigJsonPicsy.RequestAuthDongleRequestData request)
        {
            try
            {
                RequestData data;

                // The challenge taken from the store must be non-empty; without it the request is
                // not built and nothing is sent.
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.SochoDiagMModeChallenge.Data))
                {
                    var message = "Data is not set request data.";
                    JigLogManager.Instance.SetErrorAsync(message);
                    throw new ArgumentException(message);
                }

                // Version is left-padded with zeros to eight characters, so "12" becomes
                // "00000012". A longer value is sent unchanged, and a null one throws
                // NullReferenceException, which is wrapped below.
                data = new RequestData
                {
                    Version = request.Version.PadLeft(8, '0'),
                    RequestChallengeData = JigStoreCmdResponse.Common.SochoDiagMModeChallenge.Data,
                };

                // The factory code number comes from the caller's request object, while the
                // challenge comes from the shared store.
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

        protected void ResponseMModeAuthDDataSet(XmlData xmlData)
        {
            try
            {
                var data = JsonConvert.SerializeObject(xmlData.Id.Data);

                // add-info is logged before the error check, so it appears in the log even for an
                // error reply.
                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(data).Addinfo))
                {
                    JigLogManager.Instance.SetInfoAsync($"Add-info:{JsonConvert.DeserializeObject<ResponseData>(data).Addinfo}");
                }

                ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                // This line is reached only if the error check did not throw. A reply without
                // auth-data stores null.
                JigStoreCmdResponse.Picsy.MModeAuthDongle.Data = JsonConvert.DeserializeObject<ResponseData>(data).AuthData;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");
                // Parse failures and other non-custom exceptions are logged here and then wrapped
                // again by the outer method's catch.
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
            #region プロパティ
            [JsonProperty("version")]
            public string Version { get; set; }

            [JsonProperty("request-data")]
            public string RequestChallengeData { get; set; }
            #endregion

            #region コンストラクタ
            public RequestData() { }
            #endregion
        }

        [JsonObject]
        protected sealed class ResponseData : Data
        {
            #region プロパティ
            [JsonProperty("auth-data")]
            public string AuthData { get; set; }

            [JsonProperty("add-info")]
            public string Addinfo { get; set; }
            #endregion

            #region コンストラクタ
            public ResponseData() { }
            #endregion
        }
        #endregion
    }
}
