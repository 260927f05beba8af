/*
 * Builds the actual-data request from the stored kiban ID and, when the reply is successful,
 * copies the returned fields into the shared JigStoreCmdResponse stores that later commands read.
 * The base class gets CreateRequestData through RequestDataSet to build the outgoing request
 * string, and JudgeResponseData through ResponseDataSet to handle the parsed reply. A kiban ID
 * must therefore be stored before the request is built. The reply data is mapped onto the nested
 * classes by serializing it to JSON and reading it back as ResponseData, and failures reach the
 * caller as JigCustomException.
 */
using System;

using LanteVo.Common;

using Newtonsoft.Json;
using static LanteVo.Common.JigText;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse.Common;
using static LanteVo.Common.JigStoreCmdResponse.Diag;

namespace LanteVo.Command.Picsy
{
    /// <summary>
    /// コマンドRequestActualCSの内容を実装する。
    /// </summary>
    internal class RequestActualCS : PicsyBase
    {
        /// <summary>
        /// JSON REQUEST
        /// </summary>
        [JsonObject]
        protected sealed class RequestData : Data
        {
            /// <summary>
            /// キバン記号
            /// </summary>
            [JsonProperty("kiban-id")]
            public string KibanId { get; set; }
        }

        /// <summary>
        /// Shape of the reply data. Every field is a string except the MAC address group. Apart
        /// from the kiban ID, a field that is empty in the reply leaves the matching stored value
        /// as it was.
        /// </summary>
        [JsonObject]
        protected sealed class ResponseData : Data
        {
            /// <summary>
            /// キバン記号
            /// </summary>
            [JsonProperty("kiban-id")]
            public string KibanId { get; set; }

            /// <summary>
            /// シリアルナンバー
            /// </summary>
            [JsonProperty("product-serial")]
            public string ProductSerial { get; set; }

            /// <summary>
            /// CUID
            /// </summary>
            [JsonProperty("chip-uniqueid")]
            public string ChipUniqueId { get; set; }

            /// <summary>
            /// HDCP KSV
            /// </summary>
            [JsonProperty("hdcp-ksv")]
            public string HdcpKsv { get; set; }

            /// <summary>
            /// The group may be absent from the reply, which JudgeResponseData allows for with a
            /// null-conditional check.
            /// </summary>
            [JsonProperty("mac-address-group")]
            public MacAddressGroup MacAddressGroup { get; set; }

            /// <summary>
            /// ホストCKPインデックス番号
            /// </summary>
            [JsonProperty("host-ckp-index")]
            public string HostCkpIndex { get; set; }



            /// <summary>
            /// ドライブCKPインデックス番号
            /// </summary>
            [JsonProperty("drive-ckp-index")]
            public string DriveCkpIndex { get; set; }

            /// <summary>
            /// IDPS
            /// </summary>
            [JsonProperty("idps")]
            public string Idps { get; set; }

            /// <summary>
            /// Open-PSID
            /// </summary>
            [JsonProperty("open-psid")]
            public string OpenPsid { get; set; }

            /// <summary>
            /// 規格記号
            /// </summary>
            [JsonProperty("model-name")]
            public string ModelName { get; set; }

            /// <summary>
            /// ドライブID
            /// </summary>
            [JsonProperty("drive-id")]
            public string DriveId { get; set; }

            /// <summary>
            /// サブキバン記号
            /// </summary>
            [JsonProperty("sub-kiban-id")]
            public string SubKibanId { get; set; }
        }

        /// <summary>
        /// Wrapper object for the list of MAC address entries under mac-address-group.
        /// </summary>
        [JsonObject]
        protected sealed class MacAddressGroup
        {
            /// <summary>
            /// Read as an array, but the entries are only written to the debug log and never
            /// stored.
            /// </summary>
            [JsonProperty("mac-address")]
            public MacAddress[] MacAddress { get; set; }
        }

        /// <summary>
        /// One MAC address entry; the '#text' and '@' property names match how Json.NET's
        /// XML-to-JSON conversion names an element's text and its attributes.
        /// </summary>
        [JsonObject]
        protected sealed class MacAddress
        {
            [JsonProperty("#text")]
            public string Address { get; set; }

            [JsonProperty("@port")]
            public string Port { get; set; }

            [JsonProperty("@type")]
            public string Type { get; set; }
        }






        /// <summary>
        /// Passes the Picsy command object straight to PicsyBase; this class keeps no state of its
        /// own.
        /// </summary>
        public RequestActualCS(PicsyCommand picsy) : base(picsy) { }

        protected override RequestDataSetDelegate RequestDataSet => CreateRequestData;
        private string CreateRequestData(JigJsonPicsy.RequestData request)
        {
            // Only the kiban ID goes into the request body; the factory code number comes from the
            // caller's request, and CreateXmlData's string is returned as is.
            try
            {
                //ボードを取得
                string kibanId = JigStoreCmdResponse.Common.KibanId.Data;

                //ボードが設定されていない場合はエラー
                if (string.IsNullOrEmpty(kibanId))
                {
                    // Stops before anything is sent when no earlier step has stored a kiban ID;
                    // the ArgumentException is wrapped by the catch below.
                    throw new ArgumentException("Data is not set in KibanId.");
                }

                //要求用データ
                RequestData requestData = new RequestData
                {
                    //ボード
                    KibanId = kibanId
                };

                return CreateXmlData(request.FactoryCodeNumber, requestData);
            }
            catch (JigCustomException)
            {
                // A JigCustomException is rethrown unchanged so it is not wrapped twice; any other
                // exception is wrapped once.
                throw;
            }
            catch (Exception ex)
            {
                //4.例外処理
                throw new JigCustomException(ex);
            }
        }

        protected override ResponseDataSetDelegate ResponseDataSet => JudgeResponseData;

        private void JudgeResponseData(XmlData xmlData)
        {
            try
            {
                // The header's error code and message decide between the error branch and the data
                // branch below.
                string errCode = xmlData.Id.Header.ErrCode;
                string errLocation = xmlData.Id.Header.ErrMessage;

                // When the check returns true, the reply is handled as an error: the code and
                // message are logged and no data field is read.
                if (ReponseDataErrorCheck(errCode, errLocation, false))
                {
                    //JSON解析用のコードログ
                    JigLogManager.Instance.SetInfoAsync($"{errCode}, {errLocation}");

                    // Only for this one error code is the sequence-skip flag set in the shared
                    // store; for every other error code this method only logs.
                    if(errCode == "ERR1401CC604454")
                    {
                        JigLogManager.Instance.SetInfoAsync($"SKIP Flag ON");
                        JigStoreCmdResponse.Common.IsSeqSkip.Data = true;
                    }

                }
                else
                {
                    // Round-trips the reply data through JSON so it can be read as ResponseData
                    // with the property names declared above; every field below is read back from
                    // this string.
                    string serialJsonString = JsonConvert.SerializeObject(xmlData.Id.Data);

                    // Set on a kiban ID mismatch so the throw waits until all the other fields
                    // have been stored and logged.
                    bool kibanIdError = false;

                    JigLogManager.Instance.SetInfoAsync($"KibanID:{JsonConvert.DeserializeObject<ResponseData>(serialJsonString).KibanId}");

                    // If a kiban ID is already stored, the reply must carry one and it must match;
                    // if none is stored, the reply's ID is taken and stored.
                    if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
                    {
                        // An empty ID in the reply fails at once, before any field is copied. A
                        // mismatch is only flagged, and the comparison is ordinal and
                        // case-sensitive, so a stored AB12 against ab12 in the reply counts as a
                        // mismatch.
                        if (string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(serialJsonString).KibanId))
                        {
                            string msg = "Responsed Kiban ID is empty.";
                            JigLogManager.Instance.SetErrorAsync(msg);
                            throw new ArgumentException(msg);
                        }
                        else if(JigStoreCmdResponse.Common.KibanId.Data != JsonConvert.DeserializeObject<ResponseData>(serialJsonString).KibanId)
                        {
                            //後のキバンIDが違いますのエラーのために記号はスルー
                            kibanIdError = true;
                        }
                    }
                    else
                    {
                        // Upper-casing happens only here, when the ID is first taken from the
                        // reply; an ID that is already stored is compared as it stands.
                        JigStoreCmdResponse.Common.KibanId.Data = JsonConvert.DeserializeObject<ResponseData>(serialJsonString).KibanId.ToUpper();
                    }





                    // Each field below is copied only when it is non-empty, so a field missing
                    // from the reply keeps whatever an earlier step stored.
                    if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(serialJsonString).ProductSerial))
                    {
                        JigStoreCmdResponse.Common.ProductSerial.Data = JsonConvert.DeserializeObject<ResponseData>(serialJsonString).ProductSerial;
                        JigLogManager.Instance.SetDebugAsync($"ProductSerial:{JigStoreCmdResponse.Common.ProductSerial.Data}");
                    }

                    if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(serialJsonString).ChipUniqueId))
                    {
                        JigStoreCmdResponse.Common.SocCuid.Data = JsonConvert.DeserializeObject<ResponseData>(serialJsonString).ChipUniqueId;
                        JigLogManager.Instance.SetDebugAsync($"Chip-UniqueID:{JigStoreCmdResponse.Common.SocCuid.Data}");
                    }

                    if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(serialJsonString).HdcpKsv))
                    {
                        JigStoreCmdResponse.Diag.HdcpKsv.Data = JsonConvert.DeserializeObject<ResponseData>(serialJsonString).HdcpKsv;
                        JigLogManager.Instance.SetDebugAsync($"HDCP KSV:{JigStoreCmdResponse.Diag.HdcpKsv.Data}");
                    }

                    if (JsonConvert.DeserializeObject<ResponseData>(serialJsonString).MacAddressGroup?.MacAddress != null)
                    {
                        var dataArray = JsonConvert.DeserializeObject<ResponseData>(serialJsonString).MacAddressGroup.MacAddress;

                        foreach (var item in dataArray)
                        {
                            JigLogManager.Instance.SetDebugAsync($"MacAddress:{item.Address} / Port:{item.Port} / Type:{item.Type}");
                        }
                    }

                    if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(serialJsonString).HostCkpIndex))
                    {
                        JigStoreCmdResponse.Diag.HostCkpIndex.Data = JsonConvert.DeserializeObject<ResponseData>(serialJsonString).HostCkpIndex;
                        JigLogManager.Instance.SetDebugAsync($"HOST CKP Index:{JigStoreCmdResponse.Diag.HostCkpIndex.Data}");
                    }

                    if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(serialJsonString).DriveCkpIndex))
                    {
                        JigStoreCmdResponse.Diag.DriveCkpIndex.Data = JsonConvert.DeserializeObject<ResponseData>(serialJsonString).DriveCkpIndex;
                        JigLogManager.Instance.SetDebugAsync($"Drive CKP Index:{JigStoreCmdResponse.Diag.DriveCkpIndex.Data}");
                    }

                    if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(serialJsonString).ModelName))
                    {
                        JigStoreCmdResponse.Common.ModelName.Data = JsonConvert.DeserializeObject<ResponseData>(serialJsonString).ModelName;
                        JigLogManager.Instance.SetDebugAsync($"Model Name:{JigStoreCmdResponse.Common.ModelName.Data}");
                    }

                    // The drive ID is stored in Drive.OpSerial, which RegistSetActual reads first
                    // when it builds its drive field.
                    if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(serialJsonString).DriveId))
                    {
                        JigStoreCmdResponse.Drive.OpSerial.Data = JsonConvert.DeserializeObject<ResponseData>(serialJsonString).DriveId;
                        JigLogManager.Instance.SetInfoAsync($"Drive ID:{JigStoreCmdResponse.Drive.OpSerial.Data}");
                    }

                    if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(serialJsonString).SubKibanId))
                    {
                        JigStoreCmdResponse.Common.SubKibanId.Data = JsonConvert.DeserializeObject<ResponseData>(serialJsonString).SubKibanId;
                        JigLogManager.Instance.SetInfoAsync($"Sub Kiban ID:{JigStoreCmdResponse.Common.SubKibanId.Data}");
                    }

                    // The deferred mismatch is raised only after all the other fields are stored,
                    // so those values stay in the shared stores even though the command fails; the
                    // message shows the reply's ID and then the stored one.
                    if (kibanIdError)
                    {
                        string msg = $"Registered Kiban ID is difference from taken." +
                            $"{JsonConvert.DeserializeObject<ResponseData>(serialJsonString).KibanId} / {JigStoreCmdResponse.Common.KibanId.Data}";
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new ArgumentException(msg);
                    }

                }


            }
            catch (JigCustomException)
            {
                // Errors that are already wrapped pass through. Anything else, including the
                // ArgumentExceptions above and JSON read failures, is logged and wrapped once.
                throw;
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");
                throw new JigCustomException(ex);
            }
        }
    }
}
