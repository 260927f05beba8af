/*
 * Requests MAC addresses for the board identified by the stored kiban ID and saves them as a
 * string array in JigStoreCmdResponse.Picsy.MacAddressList. RequestMACRequestAndResponse builds
 * the request with RequestMACDataSet, writes it to PicsyCommand, reads and parses the reply, and
 * passes the result to ResponseMACDataSet. The response handler turns a single-address reply into
 * an array before deserializing, so the stored list has the same shape for one address or many.
 * There is no verification or production split here, and a JigCustomException passes through the
 * public method unwrapped.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace LanteVo.Command.Picsy
{
    /// <summary>
    /// PICSYと通信コマンドを行うクラスです。
    /// </summary>
    internal class RequestMAC : PicsyBase
    {
        /// <summary>
        /// クラスインスタンスを初期化します。
        /// </summary>
        /// <param name="picsy">PICSY通信のクラスインスタンス</param>
        public RequestMAC(PicsyCommand picsy) : base(picsy)
        {

        }

        #region デリゲートの実装
        /// <summary>
        /// デリゲート RequestDataSet のインスタンスです。
        /// このクラスでは使用しません。
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                // No request delegate is supplied, because RequestMACRequestAndResponse calls
                // RequestMACDataSet itself.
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
                // No response delegate is supplied, because ResponseMACDataSet is called directly
                // after parsing.
                return null;
            }
        }
        #endregion

        #region パブリック関数

        /// <summary>
        /// キー一情報MAC-ADDER情報の送受信を行います。
        /// </summary>
        /// <param name="requestData">要求判定データ</param>
        /// <param name="responseData">応答返却データ</param>
        public async Task RequestMACRequestAndResponse(RequestMacRequestData requestData, LanteVo.Common.JigJsonPicsy.ResponseData responseData)
        {
            // Tags the Start and End log lines with the runtime type name and this method name.
            string className = GetType().Name;
            string funcName = "RequestMACRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            
            try
            {
                //PICSYに送信する判定データの作成を行います。
                string requestMacString = RequestMACDataSet(requestData);
                // The request XML is logged in full before it is sent.
                JigLogManager.Instance.SetInfoAsync($"Request xml data : {requestMacString}");
                // The write is awaited before the read, so the reply read next answers this
                // request.
                await PicsyCommand.DataWriteAsync(requestMacString);

                //PICSYからの応答を受信します。
                //受信したデータをxmlのデータにパースします。
                string responseDataText = await PicsyCommand.DataReadAsync();
                // The parsed structure is used by both the response handler and the summary log
                // line.
                XmlData parsedXmlData = XmlDataParse(responseDataText);

                //PICSYからの応答データ処理を行います。
                ResponseMACDataSet(parsedXmlData);


                // Logged only after the MAC list has been stored.
                JigLogManager.Instance.SetInfoAsync($"<RequestCommand>:{parsedXmlData.Id.Header.Command}" +
                    $"<ErrCode>:{parsedXmlData.Id.Header.ErrCode}" +
                    $"<ErrMessage>:{parsedXmlData.Id.Header.ErrMessage}");
            }
            catch (JigCustomException)
            {
                // ResponseMACDataSet converts all its failures to JigCustomException, so they pass
                // through here without another wrap.
                throw;
            }
            catch (Exception ex)
            {
                // The ArgumentException from RequestMACDataSet and other failures, such as those
                // from the read or write, are logged here and wrapped.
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
        /// キー一情報MAC-ADDERのリクエストデータを作成します。
        /// </summary>
        /// <param name="request">認証データ</param>
        /// <returns>キー一情報MAC-ADDERデータリクエスト文字列</returns>
        public string RequestMACDataSet(RequestMacRequestData request)
        {
            // REQ-DATAの設定を行います。
            string kibanId = string.Empty;
            // The kiban ID in JigStoreCmdResponse.Common must be non-empty. This method has no
            // try, so its exception goes straight to the caller.
            if (!String.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
            {
                kibanId = JigStoreCmdResponse.Common.KibanId.Data;
            }
            else
            {
                // Not logged here, because the caller's catch logs and wraps it.
                throw new ArgumentException($"Data is not set in drive kiban id.");
            }

            // The kiban ID is upper-cased, so "ab12cd" becomes "AB12CD", while Num is sent as the
            // caller's string.
            RequestData data = new RequestData
            {
                KibanId = kibanId.ToUpper(),
                Num = request.Num
            };

            // CreateXmlData from the base class combines the factory code number with the kiban-id
            // and num payload.
            return CreateXmlData(request.FactoryCodeNumber, data);

        }

        /// <summary>
        /// キー一情報MAC-ADDERの応答データ処理を行います。
        /// </summary>
        /// <param name="xmlData">XMLデータ</param>
        protected void ResponseMACDataSet(XmlData xmlData)
        {
            try
            {
                // The header is checked first, before the data is touched.
                ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);

                // The data is serialized to JSON and read as a JObject, so the group can be
                // reshaped before typed deserialization.
                string dataJson = JsonConvert.SerializeObject(xmlData.Id.Data);

                JObject dataTemp = JsonConvert.DeserializeObject<JObject>(dataJson);

                // A reply without mac-address-group gives null here, indexing it then throws, and
                // the catch wraps that exception.
                JToken macAddress = dataTemp["mac-address-group"];
                // Only the spellings "01" and "1" count as a single address. For those,
                // mac-address is treated as one value, which would not fit the string[] property.
                if((string)macAddress["@num"] == "01" || (string)macAddress["@num"] == "1")
                {
                    // Builds the text ["value"] from the single address and parses it, so
                    // 001122334455 becomes a one-element array.
                    macAddress["mac-address"] = JArray.Parse("[\"" + macAddress["mac-address"] + "\"]");
                    dataTemp["mac-address-group"] = macAddress;
                    // The reshaped object is serialized again, so the typed deserialization below
                    // reads the array form.
                    dataJson = JsonConvert.SerializeObject(dataTemp);
                }
                
                // The new list replaces whatever list was stored before.
                JigStoreCmdResponse.Picsy.MacAddressList.Data = JsonConvert.DeserializeObject<ResponseData>(dataJson).MacAddressGroup.MacAddress;

                // Each address is logged on its own line.
                foreach (var mac in JigStoreCmdResponse.Picsy.MacAddressList.Data)
                {
                    JigLogManager.Instance.SetInfoAsync($"MacAddress:" + mac);
                }
            }
            catch (Exception ex)
            {
                // There is no separate JigCustomException catch here, so any JigCustomException
                // raised inside is wrapped once more along with every other failure.
                JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");
                throw new JigCustomException(ex);
            }
        }
        #endregion

        #region データセット

        /// <summary>
        /// キー一情報MAC-ADDERに使用するリクエスト要求のデータを定義します。
        /// </summary>
        [JsonObject]
        protected sealed class RequestData : Data
        {
            /// <summary>
            /// 基板IDを取得および設定します。
            /// </summary>
            [JsonProperty("kiban-id")]
            public string KibanId { get; set; }

            /// <summary>
            /// indexの数を取得および設定します。
            /// </summary>
            [JsonProperty("num")]
            public string Num { get; set; }
        }

        /// <summary>
        /// キー一情報MAC-ADDERに使用するデータを定義します。
        /// </summary>
        [JsonObject]
        protected sealed class ResponseData : Data
        {
            /// <summary>
            /// キー一情報MAC-ADDERの情報を取得および設定します。
            /// </summary>
            [JsonProperty("mac-address-group")]
            public MacAddressGroup MacAddressGroup { get; set; }
        }

        /// <summary>
        /// キー一情報MAC-ADDERに使用するデータを定義します。
        /// </summary>
        [JsonObject]
        protected sealed class MacAddressGroup
        {
            /// <summary>
            /// キー一情報MAC-ADDERの情報を取得および設定します。
            /// </summary>
            [JsonProperty("@num")]
            public string Num { get; set; }

            /// <summary>
            /// キー一情報MAC-ADDERの情報を取得および設定します。
            /// </summary>
            [JsonProperty("mac-address")]
            public string[] MacAddress { get; set; }
        }
        #endregion
    }
}
