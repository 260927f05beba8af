/*
 * Sends the product serial from the barcode to PICSY and stores the returned product code and its
 * branch in JigStoreCmdResponse.Picsy. There are two request paths. CreateRequestData, exposed
 * through the delegate property, accepts serials of 10 or 17 characters. RequestAndResponseProto
 * builds its own request with RequestDataSetProto, which accepts only 10 characters, and then runs
 * the same reply handling through ResponseDataSet. Both paths send the same product-serial body
 * and need the serial to be set in the store beforehand.
 */
using LanteVo.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LanteVo.Command.Picsy
{
    /// <summary>
    /// PICSYにシリアルを送信して設計ロットと枝番を取得するためのクラス
    /// </summary>
    internal class RequestProductCode : PicsyBase
    {
        #region 変数
        /// <summary>
        /// The proto path requires exactly this length, and the normal path accepts it as one of
        /// its two lengths.
        /// </summary>
        private readonly int sirasLength = 10;
        /// <summary>
        /// The second accepted length, used only by CreateRequestData.
        /// </summary>
        private readonly int normalLength = 17;
        #endregion

        #region コンストラクタ
        public RequestProductCode(PicsyCommand picsy)
            : base(picsy)
        { }
        #endregion

        #region プロパティ
        protected override RequestDataSetDelegate RequestDataSet => CreateRequestData;

        protected override ResponseDataSetDelegate ResponseDataSet => JudgeResponseData;
        #endregion

        #region 関数
        /// <summary>
        /// Runs the full exchange itself: it builds the request with the 10-character-only builder,
        /// writes it, reads the reply, parses it, and then hands it to JudgeResponseData.
        /// </summary>
        public async System.Threading.Tasks.Task RequestAndResponseProto(JigJsonPicsy.RequestData requestData, JigJsonPicsy.ResponseData responseData)
        {
            string className = this.GetType().Name;
            string funcName = nameof(RequestAndResponseProto);

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                var res = new List<string>();

                string data = RequestDataSetProto(requestData);

                JigLogManager.Instance.SetInfoAsync($"Request xml data : {data}");

                await PicsyCommand.DataWriteAsync(data);

                // PICSYからのレスポンスデータを受信する
                var readValue = await PicsyCommand.DataReadAsync();

                var xmlData = XmlDataParse(readValue);

                // Calls JudgeResponseData through the delegate property, so the product code and
                // branch are stored exactly as on the normal path.
                this.ResponseDataSet(xmlData);

                res.Add(xmlData.Id.Header.ErrMessage);

                // 結果を出力する
                JigLogManager.Instance.SetInfoAsync($"<RequestCommand>:{xmlData.Id.Header.Command}" +
                    $"<ErrCode>:{xmlData.Id.Header.ErrCode}<ErrMessage>:{xmlData.Id.Header.ErrMessage}");

                return;
            }
            catch (JigCustomException)
            {
                // A JigCustomException from the builder or the reply handling passes through
                // unchanged. Anything else, such as a read or write failure, is logged and
                // wrapped.
                throw;
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync($"{ex} / Reading and writing failed.");
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        private string RequestDataSetProto(JigJsonPicsy.RequestData request)
        {
            try
            {
                string productSerial = string.Empty;
                RequestData data;
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.ProductSerial.Data))
                {
                    productSerial = JigStoreCmdResponse.Barcode.ProductSerial.Data;
                }
                else
                {
                    var errMessage = "Data is not set product serial.";
                    JigLogManager.Instance.SetErrorAsync(errMessage);
                    throw new ArgumentException(errMessage);
                }

                // Only a 10-character serial passes here, so "AB12345678" is accepted. A
                // 17-character serial that CreateRequestData would accept is rejected here with
                // ArgumentException, which is wrapped below.
                if (productSerial.Length != this.sirasLength)
                {
                    var errMessage = $"Product serial is invalid. Result length:{productSerial.Length}({productSerial}) / Judge length:{this.sirasLength}";
                    JigLogManager.Instance.SetErrorAsync(errMessage);
                    throw new ArgumentException(errMessage);
                }

                data = new RequestData { ProductSerial = productSerial };

                // The factory code number comes from the caller's request object, while the serial
                // comes from the shared store.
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

        private string CreateRequestData(JigJsonPicsy.RequestData request)
        {
            try
            {
                string productSerial = string.Empty;
                RequestData data;
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.ProductSerial.Data))
                {
                    productSerial = JigStoreCmdResponse.Barcode.ProductSerial.Data;
                }
                else
                {
                    var errMessage = "Data is not set product serial.";
                    JigLogManager.Instance.SetErrorAsync(errMessage);
                    throw new ArgumentException(errMessage);
                }

                // A serial is rejected only when its length matches neither value. Serials of 10
                // or 17 characters pass, while a 12-character one fails, with both the length and
                // the serial in the message.
                if (productSerial.Length != this.sirasLength && productSerial.Length != this.normalLength)
                {
                    var errMessage = $"Product serial is invalid. Result length:{productSerial.Length}({productSerial}) / Judge length:{this.sirasLength} or {this.normalLength}";
                    JigLogManager.Instance.SetErrorAsync(errMessage);
                    throw new ArgumentException(errMessage);
                }

                data = new RequestData { ProductSerial = productSerial };

                return CreateXmlData(request.FactoryCodeNumber, data);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any non-custom failure while building the request, such as one from
                // CreateXmlData, is wrapped without being logged here.
                throw new JigCustomException(ex);
            }
        }

        private void JudgeResponseData(XmlData xmlData)
        {
            try
            {
                // The error check runs first. If the call returns without throwing, the two values
                // are then read from the reply.
                this.ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                var data = JsonConvert.SerializeObject(xmlData.Id.Data);
                // Each value is stored as received. A reply without product-code or
                // product-code-branch stores null, replacing any earlier value.
                JigStoreCmdResponse.Picsy.ProductCode.Data = JsonConvert.DeserializeObject<ResponseData>(data).ProductCode;
                JigLogManager.Instance.SetInfoAsync($"Get ProductCode:{JigStoreCmdResponse.Picsy.ProductCode.Data}");

                JigStoreCmdResponse.Picsy.ProductCodeBranch.Data = JsonConvert.DeserializeObject<ResponseData>(data).ProductCodeBranch;
                JigLogManager.Instance.SetInfoAsync($"Get ProductCodeBranch:{JigStoreCmdResponse.Picsy.ProductCodeBranch.Data}");
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Parse failures are logged with "Can not parse." and wrapped, while a
                // JigCustomException from the error check passes through unchanged.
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
            #region プロパティ
            [JsonProperty("product-serial")]
            public string ProductSerial { get; set; }
            #endregion

            #region コンストラクタ
            public RequestData() { }
            #endregion
        }

        /// <summary>
        /// PICSYから受信するレスポンスクラス
        /// </summary>
        [JsonObject]
        protected sealed class ResponseData : Data
        {
            #region プロパティ
            [JsonProperty("product-code")]
            public string ProductCode { get; set; }

            [JsonProperty("product-code-branch")]
            public string ProductCodeBranch { get; set; }
            #endregion

            #region コンストラクタ
            public ResponseData() { }
            #endregion
        }
        #endregion
    }
}
