/*
 * Builds the ReportCommit request for the Picsy server from device values already held in the
 * static JigStoreCmdResponse sections (Common, Diag, Drive and Barcode), and checks the server's
 * reply. CreateRequestData and JudgeResponseData are handed to PicsyBase through the
 * RequestDataSet and ResponseDataSet delegate properties. CreateXmlData serializes the request
 * from the nested JSON-attributed classes, whose property names become element names. The "#text",
 * "@port" and "@type" names follow the Json.NET XML-conversion convention for an element's text
 * and attributes. The store values must be filled before the request is built, and a missing
 * required value raises an exception that ends up wrapped in JigCustomException.
 */
using LanteVo.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace LanteVo.Command.Picsy
{
    internal class ReportCommit : PicsyBase
    {
        /// <summary>
        /// Port attribute values for the two wired addresses: the LAN address is sent as port "0"
        /// and the dev-LAN address as port "1", and both use type ether.
        /// </summary>
        private const string LanMacAddressPort = "0";
        private const string DevLanMacAddressPort = "1";

        /// <summary>
        /// Type attribute values that mark each mac-address entry as wired, wireless LAN or
        /// Bluetooth.
        /// </summary>
        private const string MacAddressTypeEther = "ether";
        private const string MacAddressTypeWLan = "wlan";
        private const string MacAddressTypeBt = "bt";



        #region Constructor
        public ReportCommit(PicsyCommand picsy)
            : base(picsy)
        {
        }
        #endregion

        #region Overrides Protected Property

        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                // Returns a new delegate to CreateRequestData on each read. The delegate receives
                // the JigJsonPicsy.RequestData whose FactoryCodeNumber goes into the XML.
                return new RequestDataSetDelegate(CreateRequestData);
            }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                // Returns a delegate to JudgeResponseData, which checks only the reply header
                // because ResponseData declares no fields of its own.
                return new ResponseDataSetDelegate(JudgeResponseData);
            }
        }
        #endregion

        #region Protected Class

        /// <summary>
        ///  ReportCommit Request XML data.
        /// </summary>
        [JsonObject]
        protected sealed class RequestData : Data
        {
            /// <summary>
            /// KibanID
            /// [value] up to 34 under alphanumeric character.
            /// </summary>
            [JsonProperty("kiban-id")]
            public string KibanId { get; set; }

            /// <summary>
            /// ProductSerial
            /// [value] 20Byte
            /// </summary>
            [JsonProperty("product-serial")]
            public string ProductSerial { get; set; }
            /// <summary>
            /// ChipUniqueId
            /// [value] 14 under hexadecimal character
            /// </summary>
            [JsonProperty("chip-uniqueid")]
            public string ChipUniqId { get; set; }

            /// <summary>
            /// HDCP Ksv
            /// [9 or 1024] under hexadecimal character
            /// </summary>
            [JsonProperty("hdcp-ksv")]
            public string HdcpKsv { get; set; }

            /// <summary>
            /// MacAddressGroup
            /// [value] MacAddress × up to 4 item.
            /// </summary>
            [JsonProperty("mac-address-group")]
            public MacAddressGroup MacAddressGroup { get; set; }

            /// <summary>
            /// HostCkpIndex
            /// ソフトウェアのデータイメージパッケージに含まれているホストプログラムのCKP/IDX
            /// [value] 16 under hexadecimal character
            /// </summary>
            [JsonProperty("host-ckp-index")]
            public string HostCkpIndex { get; set; }

            /// <summary>
            /// DriveCkpIndex
            /// ソフトウェアのデータイメージパッケージに含まれているドライブプログラムのCKP/IDX
            /// [value] 16 under hexadecimal character
            /// </summary>
            [JsonProperty("drive-ckp-index")]
            public string DriveCkpIndex { get; set; }

            /// <summary>
            /// Idps
            /// [value] 8 under hexadecimal character
            /// </summary>
            [JsonProperty("idps")]
            public string Idps { get; set; }

            /// <summary>
            /// OpenPsid
            /// [value] 10 under hexadecimal character
            /// </summary>
            [JsonProperty("open-psid")]
            public string OpenPsid { get; set; }

            /// <summary>
            /// 機種名
            /// [value] 0～64Byteまで入力可能。
            /// </summary>
            [JsonProperty("model-name")]
            public string ModelName { get; set; }
            /// <summary>
            /// ドライブ用R-Firmウェアバージョンに含まれている、ドライブ機器登録番号
            /// </summary>
            [JsonProperty("drive-id")]
            public string DriveId { get; set; }

            /// <summary>
            /// Sub kiban id
            /// [value] 34 byte
            /// </summary>
            [JsonProperty("sub-kiban-id")]
            public string SubKibanId { get; set; }

            /// <summary>
            /// traceability data
            /// [value] 0～4079
            /// </summary>
            [JsonProperty("traceability-data")]
            public string TraceabilityData { get; set; }
        }

        /// <summary>
        /// MacAddressGroup
        /// </summary>
        [JsonObject]
        protected sealed class MacAddressGroup
        {
            /// <summary>
            /// MacAddress
            /// </summary>
            [JsonProperty("mac-address")]
            public MacAddress[] MacAddress { get; set; }
        }
        /// <summary>
        /// MacAddress
        /// </summary>
        [JsonObject]
        protected sealed class MacAddress
        {
            /// <summary>
            /// Address
            /// [#text] 17 byte
            /// </summary>
            [JsonProperty("#text")]
            public string Address { get; set; }
            /// <summary>
            /// Port
            /// [@port] 0 or 1
            /// </summary>
            [JsonProperty("@port")]
            public string Port { get; set; }
            /// <summary>
            /// Type
            /// [@type] "ether" or "wlan or "bt"
            /// </summary>
            [JsonProperty("@type")]
            public string Type { get; set; }
        }

        /// <summary>
        /// ReportCommit Response XML data.
        /// </summary>
        [JsonObject]
        protected sealed class ResponseData : Data
        {
        }

        #endregion

        #region Commit Specific Methods
        /// <summary>
        /// ReportCommit request data set.
        /// </summary>
        /// <param name="requestData">Request Data</param>
        /// <returns>XML data</returns>
        private string CreateRequestData(LanteVo.Common.JigJsonPicsy.RequestData request)
        {
            // Any exception other than JigCustomException raised in this block is rethrown wrapped
            // in JigCustomException, so callers see one exception type. That includes the
            // ArgumentExceptions for missing required values.
            try
            {
                string kibanId = string.Empty;
                // Kiban id is required: a null or empty store value is logged and rejected before
                // any other value is read.
                if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Common.KibanId.Data) == false)
                {
                    kibanId = LanteVo.Common.JigStoreCmdResponse.Common.KibanId.Data;
                }
                else
                {
                    LanteVo.Common.JigLogManager.Instance.SetErrorAsync("Data is not set in kiban id.");
                    throw new System.ArgumentException("Data is not set in kiban id.");
                }

                // Drive id prefers Drive.OpSerial. If that is empty, it falls back to
                // Diag.DriveOpSerial with its first five characters dropped. Either value is
                // right-padded with '0' to 20 characters, so a 12-character fallback keeps its
                // last 7 characters followed by 13 zeros. Padding never shortens a longer value. A
                // fallback shorter than five characters throws, and that exception is wrapped. If
                // both sources are empty, driveId stays null and its tag is removed after
                // serialization.
                string driveId = null; // ドライブ機器登録番号は「選択」項目なので未指定でもOK。
                if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Drive.OpSerial.Data) == false)
                {
                    driveId = LanteVo.Common.JigStoreCmdResponse.Drive.OpSerial.Data.PadRight(20, '0');
                }
                else if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Diag.DriveOpSerial.Data) == false)
                {
                    driveId = LanteVo.Common.JigStoreCmdResponse.Diag.DriveOpSerial.Data.Substring(5).PadRight(20, '0');
                }

                // MACアドレスは、必須のはず……。
                List<MacAddress> macAddresses = new List<MacAddress>();
                // At least one wired address must be present. Entries are appended in the order
                // LAN, dev-LAN, WLAN, Bluetooth, and that order is the order they are sent in.
                if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Diag.LanMacAddress.Data) == false)
                {
                    // Lan Mac
                    MacAddress lanMac = new MacAddress()
                    {
                        Address = LanteVo.Common.JigStoreCmdResponse.Diag.LanMacAddress.Data,
                        Port = LanMacAddressPort,
                        Type = MacAddressTypeEther
                    };
                    macAddresses.Add(lanMac);
                }
                if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Diag.DevLanMacAddress.Data) == false)
                {
                    // Dev-Lan Mac
                    MacAddress devLanMac = new MacAddress()
                    {
                        Address = LanteVo.Common.JigStoreCmdResponse.Diag.DevLanMacAddress.Data,
                        Port = DevLanMacAddressPort,
                        Type = MacAddressTypeEther
                    };
                    macAddresses.Add(devLanMac);
                }
                // Only the two wired entries can exist at this point, so WLAN and Bluetooth
                // addresses, added afterwards, cannot satisfy this check.
                if (macAddresses.Count < 1)
                {
                    LanteVo.Common.JigLogManager.Instance.SetErrorAsync("Data is not set in mac address.");
                    throw new System.ArgumentException("Data is not set in mac address.");
                }

                // Each WLAN address gets its array index as its port, so two WLAN addresses become
                // ports "0" and "1" with type wlan. A null array adds nothing, and an empty one
                // adds nothing either.
                if (LanteVo.Common.JigStoreCmdResponse.Diag.WLanMacAddress.Data != null)
                {
                    for (int i = 0; i < LanteVo.Common.JigStoreCmdResponse.Diag.WLanMacAddress.Data.Length; i++)
                    {
                        MacAddress wlanMac = new MacAddress()
                        {
                            Address = LanteVo.Common.JigStoreCmdResponse.Diag.WLanMacAddress.Data[i],
                            Port = i.ToString(),
                            Type = MacAddressTypeWLan
                        };
                        macAddresses.Add(wlanMac);
                    }
                }
                // Bluetooth addresses are numbered the same way from "0", independently of the
                // WLAN indices, so port "0" can appear once per type.
                if (LanteVo.Common.JigStoreCmdResponse.Diag.BdMacAddress.Data != null)
                {
                    for (int i = 0; i < LanteVo.Common.JigStoreCmdResponse.Diag.BdMacAddress.Data.Length; i++)
                    {
                        MacAddress btMac = new MacAddress()
                        {
                            Address = LanteVo.Common.JigStoreCmdResponse.Diag.BdMacAddress.Data[i],
                            Port = i.ToString(),
                            Type = MacAddressTypeBt
                        };
                        macAddresses.Add(btMac);
                    }
                }

                // The HDCP KSV is required; a null or empty value aborts the request.
                if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Diag.HdcpKsv.Data))
                {
                    LanteVo.Common.JigLogManager.Instance.SetErrorAsync("Data is not set in hdcp ksv.");
                    throw new System.ArgumentException("Data is not set in hdcp ksv.");
                }

                // The kiban id is upper-cased with ToUpper, which uses the current culture.
                // HostCkpIndex is cut to at most its first 16 characters, so a 20-character value
                // keeps 16 and a 10-character value is unchanged; a missing value becomes an empty
                // string. A null model name becomes an empty string; otherwise its UTF-8 bytes go
                // through ToByteString. DriveCkpIndex, DriveId and SubKibanId may be null here.
                RequestData data = new RequestData()
                {
                    KibanId = kibanId.ToUpper(),
                    ProductSerial = LanteVo.Common.JigStoreCmdResponse.Barcode.ProductSerial.Data,
                    ChipUniqId = LanteVo.Common.JigStoreCmdResponse.Common.SocCuid.Data,
                    HdcpKsv = LanteVo.Common.JigStoreCmdResponse.Diag.HdcpKsv.Data,
                    MacAddressGroup = new MacAddressGroup { MacAddress = macAddresses.ToArray() },
                    HostCkpIndex = string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Diag.HostCkpIndex.Data) ? string.Empty : LanteVo.Common.JigStoreCmdResponse.Diag.HostCkpIndex.Data.Substring(0, Math.Min(16, LanteVo.Common.JigStoreCmdResponse.Diag.HostCkpIndex.Data.Length)),
                    DriveCkpIndex = LanteVo.Common.JigStoreCmdResponse.Diag.DriveCkpIndex.Data,
                    Idps = LanteVo.Common.JigStoreCmdResponse.Diag.Idps.Data,
                    OpenPsid = LanteVo.Common.JigStoreCmdResponse.Diag.OpenPsid.Data,
                    ModelName = LanteVo.Common.JigStoreCmdResponse.Common.ModelName.Data == null ? string.Empty : Encoding.UTF8.GetBytes(LanteVo.Common.JigStoreCmdResponse.Common.ModelName.Data).ToByteString(),
                    DriveId = driveId,
                    SubKibanId = LanteVo.Common.JigStoreCmdResponse.Common.SubKibanId.Data,
                };
                // XMLデータ生成
                string XmlData = CreateXmlData(request.FactoryCodeNumber, data);
                // When an optional source value is empty, its empty self-closing element is cut
                // out of the serialized XML, so the server receives no such element. The match is
                // the exact text of that element.
                if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Diag.HostCkpIndex.Data))
                {
                    Regex reg = new Regex("<host-ckp-index />"); //省略したときにタグを消す
                    XmlData = reg.Replace(XmlData, string.Empty);
                }
                if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Diag.DriveCkpIndex.Data))
                {
                    Regex reg = new Regex("<drive-ckp-index />"); //省略したときにタグを消す
                    XmlData = reg.Replace(XmlData, string.Empty);
                }
                // This tests the computed driveId, so the tag is removed only when neither serial
                // source was set.
                if (string.IsNullOrEmpty(driveId))
                {
                    Regex reg = new Regex("<drive-id />"); //省略したときにタグを消す
                    XmlData = reg.Replace(XmlData, string.Empty);
                }
                if (string.IsNullOrEmpty(LanteVo.Common.JigStoreCmdResponse.Common.SubKibanId.Data))
                {
                    Regex reg = new Regex("<sub-kiban-id />"); //省略したときにタグを消す
                    XmlData = reg.Replace(XmlData, string.Empty);
                }
                // This tests the built object rather than a store value. TraceabilityData is not
                // assigned in the initializer above, so this branch runs on every call.
                if (string.IsNullOrEmpty(data.TraceabilityData))
                {
                    Regex reg = new Regex("<traceability-data />"); //省略したときにタグを消す
                    XmlData = reg.Replace(XmlData, string.Empty);
                }
                return XmlData;
            }
            catch (LanteVo.Common.JigCustomException)
            {
                // A JigCustomException passes through unchanged, so it is not wrapped a second
                // time.
                throw;
            }
            catch (Exception e)
            {
                throw new LanteVo.Common.JigCustomException(e);
            }
        }

        /// <summary>
        /// ReportCommit judge response data.
        /// </summary>
        /// <param name="xmlData">Response Data</param>
        private void JudgeResponseData(XmlData xmlData)
        {
            try
            {
                // Only the header's ErrCode and ErrMessage are judged, through
                // ReponseDataErrorCheck with true; nothing from the body is read.
                ReponseDataErrorCheck(xmlData.Id.Header.ErrCode, xmlData.Id.Header.ErrMessage, true);
            }
            catch (LanteVo.Common.JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Failures that are not JigCustomException, such as a reply without Id or Header,
                // are logged as "Can not parse." and wrapped.
                LanteVo.Common.JigLogManager.Instance.SetErrorAsync(e + " / " + "Can not parse.");
                throw new LanteVo.Common.JigCustomException(e);
            }
        }
        #endregion
    }
}
