/*
 * Sends the product serial read from the barcode to PICSY and copies the returned board data into
 * the shared JigStoreCmdResponse store. CreateRequestData builds the XML request and
 * JudgeResponseData reads the reply; both are exposed through the two delegate properties. The
 * reply's Data object is serialized to JSON and read back as the nested ResponseData type, whose
 * JsonProperty names match the reply's hyphenated keys. If the store already holds a kiban ID, the
 * reply is checked against it. If the store slot is empty, it is filled from the reply, and
 * RequestInitialIDpsCert later reads that value.
 */
using LanteVo.Common;
using Newtonsoft.Json;
using System;

namespace LanteVo.Command.Picsy
{
    /// <summary>
    /// PICSYにシリアルを送信して実績取得するためのクラス
    /// </summary>
    internal class RequestActual : PicsyBase
    {
        #region 変数
        #endregion

        #region コンストラクタ
        public RequestActual(PicsyCommand picsy) : base(picsy)
        { }
        #endregion

        #region プロパティ
        /// <summary>
        /// Each read returns a delegate bound to this instance's method, so a subclass supplies its
        /// request and response steps by overriding these two properties.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => CreateRequestData;

        protected override ResponseDataSetDelegate ResponseDataSet => JudgeResponseData;
        #endregion

        #region 関数
        private string CreateRequestData(JigJsonPicsy.RequestData request)
        {
            try
            {
                string productSerial = null;
                // A null or empty serial fails here with ArgumentException, which the general
                // catch below wraps in JigCustomException. The serial is the only field placed in
                // the request body.
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.ProductSerial.Data))
                {
                    productSerial = JigStoreCmdResponse.Barcode.ProductSerial.Data;
                }
                else
                {
                    throw new ArgumentException("Data is not set in product serial.");
                }

                var data = new RequestData { ProductSerial = productSerial };

                // The factory code number comes from the caller's request object, while the serial
                // comes from the shared store.
                return CreateXmlData(request.FactoryCodeNumber, data);
            }
            catch (JigCustomException)
            {
                // JigCustomException is rethrown as is, so it is never wrapped twice. Every other
                // exception becomes the inner exception of a new JigCustomException.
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

                // Round-trips the untyped reply data through JSON so it can be read as
                // ResponseData. Every DeserializeObject call below parses this same string again
                // and yields a fresh object.
                var data = JsonConvert.SerializeObject(xmlData.Id.Data);

                // The mismatch is recorded here rather than thrown at once, so every field below
                // is still stored and logged before the error at the end.
                var hasDifferenceFromAppliedKibanID = false;
                // The reply's kiban ID is logged before any check, so it reaches the log even when
                // validation then fails.
                JigLogManager.Instance.SetInfoAsync($"KibanID:{JsonConvert.DeserializeObject<ResponseData>(data).KibanId}");
                // When a kiban ID is already stored, the reply must carry a non-empty one that
                // equals it exactly. The == comparison is case-sensitive, so a stored "ABC1" and a
                // returned "abc1" count as different.
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
                {
                    // A stored ID paired with an empty reply ID is an immediate error, logged and
                    // thrown before any reply field is stored.
                    if (string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(data).KibanId))
                    {
                        var errorMessage = "Responsed Kiban ID is empty.";
                        JigLogManager.Instance.SetErrorAsync(errorMessage);
                        throw new ArgumentException(errorMessage);
                    }

                    if (JigStoreCmdResponse.Common.KibanId.Data != JsonConvert.DeserializeObject<ResponseData>(data).KibanId)
                    {
                        hasDifferenceFromAppliedKibanID = true;
                    }
                }
                else
                {
                    // With no stored ID, the reply's ID is stored upper-cased, so "ab12" becomes
                    // "AB12". A null kiban-id here throws NullReferenceException, which the catch
                    // below logs and wraps.
                    JigStoreCmdResponse.Common.KibanId.Data = JsonConvert.DeserializeObject<ResponseData>(data).KibanId.ToUpper();
                }
                // Each optional field below is copied into its store slot only when the reply has
                // it non-empty. An absent field leaves whatever value the store already held.
                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(data).ChipUniqueId))
                {
                    JigStoreCmdResponse.Common.SocCuid.Data = JsonConvert.DeserializeObject<ResponseData>(data).ChipUniqueId;
                    JigLogManager.Instance.SetDebugAsync($"Chip-UniqueID:{JigStoreCmdResponse.Common.SocCuid.Data}");
                }
                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(data).HdcpKsv))
                {
                    JigStoreCmdResponse.Diag.HdcpKsv.Data = JsonConvert.DeserializeObject<ResponseData>(data).HdcpKsv;
                    JigLogManager.Instance.SetDebugAsync($"HDCP KSV:{JigStoreCmdResponse.Diag.HdcpKsv.Data}");
                }
                // MAC addresses are only logged, never stored. A missing mac-address-group makes
                // MacAddressGroup null, and then nothing is logged.
                if (JsonConvert.DeserializeObject<ResponseData>(data).MacAddressGroup?.MacAddress != null)
                {
                    foreach (var addr in JsonConvert.DeserializeObject<ResponseData>(data).MacAddressGroup.MacAddress)
                    {
                        JigLogManager.Instance.SetDebugAsync($"MacAddress:{addr.Address} / Port:{addr.Port} / Type:{addr.Type}");
                    }
                }
                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(data).HostCkpIndex))
                {
                    JigStoreCmdResponse.Diag.HostCkpIndex.Data = JsonConvert.DeserializeObject<ResponseData>(data).HostCkpIndex;
                    JigLogManager.Instance.SetDebugAsync($"HOST CKP Index:{JigStoreCmdResponse.Diag.HostCkpIndex.Data}");
                }
                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(data).DriveCkpIndex))
                {
                    JigStoreCmdResponse.Diag.DriveCkpIndex.Data = JsonConvert.DeserializeObject<ResponseData>(data).DriveCkpIndex;
                    JigLogManager.Instance.SetDebugAsync($"Drive CKP Index:{JigStoreCmdResponse.Diag.DriveCkpIndex.Data}");
                }
                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(data).ModelName))
                {
                    JigStoreCmdResponse.Common.ModelName.Data = JsonConvert.DeserializeObject<ResponseData>(data).ModelName;
                    JigLogManager.Instance.SetDebugAsync($"Model Name:{JigStoreCmdResponse.Common.ModelName.Data}");
                }
                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(data).DriveId))
                {
                    // The reply's drive-id is stored in the Drive.OpSerial slot.
                    JigStoreCmdResponse.Drive.OpSerial.Data = JsonConvert.DeserializeObject<ResponseData>(data).DriveId;
                    JigLogManager.Instance.SetInfoAsync($"Drive ID:{JigStoreCmdResponse.Drive.OpSerial.Data}");
                }
                if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(data).SubKibanId))
                {
                    JigStoreCmdResponse.Common.SubKibanId.Data = JsonConvert.DeserializeObject<ResponseData>(data).SubKibanId;
                    JigLogManager.Instance.SetInfoAsync($"Sub Kiban ID:{JigStoreCmdResponse.Common.SubKibanId.Data}");
                }

                // By the time this throws, every field above has already been written, so the
                // store keeps the reply's values next to the kiban ID it already held.
                if (hasDifferenceFromAppliedKibanID)
                {
                    // The message lists the reply's ID first and the stored ID second, with no
                    // space after the sentence.
                    var message = "Registered Kiban ID is difference from taken."
                        + $"{JsonConvert.DeserializeObject<ResponseData>(data).KibanId} / {JigStoreCmdResponse.Common.KibanId.Data}";

                    JigLogManager.Instance.SetErrorAsync(message);
                    throw new ArgumentException(message);
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Every exception other than JigCustomException, including the ArgumentExceptions
                // thrown above, is logged with "Can not parse." and then wrapped. As a result, the
                // kiban ID errors appear in the log twice.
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
            [JsonProperty("product-serial")]
            public string ProductSerial { get; set; }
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
            [JsonProperty("kiban-id")]
            public string KibanId { get; set; }

            [JsonProperty("chip-uniqueid")]
            public string ChipUniqueId { get; set; }

            [JsonProperty("hdcp-ksv")]
            public string HdcpKsv { get; set; }

            /// <summary>
            /// This is a nested object rather than a string, and it stays null when the reply has
            /// no mac-address-group key.
            /// </summary>
            [JsonProperty("mac-address-group")]
            public MacAddressGroup MacAddressGroup { get; set; }

            [JsonProperty("host-ckp-index")]
            public string HostCkpIndex { get; set; }

            [JsonProperty("drive-ckp-index")]
            public string DriveCkpIndex { get; set; }

            [JsonProperty("idps")]
            public string Idps { get; set; }

            [JsonProperty("open-psid")]
            public string OpenPsid { get; set; }

            [JsonProperty("model-name")]
            public string ModelName { get; set; }

            [JsonProperty("drive-id")]
            public string DriveId { get; set; }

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

        [JsonObject]
        protected sealed class MacAddressGroup
        {
            [JsonProperty("mac-address")]
            public MacAddress[] MacAddress { get; set; }
        }

        [JsonObject]
        protected sealed class MacAddress
        {
            /// <summary>
            /// These names follow Json.NET's XML-to-JSON form, in which attribute names get an @
            /// prefix and an element's text sits under #text. Each entry therefore reads the
            /// address from element text and the port and type from attributes.
            /// </summary>
            [JsonProperty("#text")]
            public string Address { get; set; }

            [JsonProperty("@port")]
            public string Port { get; set; }

            [JsonProperty("@type")]
            public string Type { get; set; }
        }
        #endregion
    }
}
