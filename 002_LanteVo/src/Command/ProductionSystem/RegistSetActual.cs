/*
 * Writes one set-actual record through SetActualLog, choosing its content and file type from the
 * configured factory name. The record is built from values that earlier commands left in the
 * shared JigStoreCmdResponse stores, such as the kiban ID and the drive ID that RequestActualCS
 * stores, so those steps must run first. One factory gets a serialized JSON object with a .json
 * type, and the other gets a comma-separated line with a .txt type. A missing required value stops
 * the method before anything is written.
 */
using System;
using System.Threading.Tasks;
using LanteVo.Common;
using Newtonsoft.Json;
using static LanteVo.Common.JigJsonProductionSystem;
using static LanteVo.Common.JigText;
using static LanteVo.Common.JigStoreCmdResponse.Common;
using static LanteVo.Common.JigFactoryIni;
using LanteVo.Common.Log;
using static LanteVo.Common.JigStoreCmdResponse.Barcode;
using static LanteVo.Common.JigStoreCmdResponse.Diag;
using static LanteVo.Common.JigStoreCmdResponse.Drive;

namespace LanteVo.Command.ProductionSystem
{
    /// <summary>
    /// コマンドRegistSetActualの内容を実装する。
    /// </summary>
    internal class RegistSetActual : ProductionSystemBase
    {
        public RegistSetActual(ProductionSystemCommand productionSystemCommand) : base(productionSystemCommand)
        {
        }

        /// <summary>
        /// Every exception raised inside, including the checks' own ArgumentExceptions, is wrapped
        /// in a JigCustomException.
        /// </summary>
        public async Task RegistSetActualOutputFile(NonRequestData req, NonResponseData res)
        {
            try
            {
                await Task.Delay(0);

                string logPattern = GetType().Name;

                //1.準備
                string locationMethod = Reflection.GetCallerMethodName();
                JigLogManager.Instance.SetDebugAsync($"{(logPattern)}.{locationMethod} Start");


                string outString = string.Empty;
                string outFileType = string.Empty;

                // Both factory formats need the kiban ID, so it is checked once before the switch.
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
                {
                    string msg = "Data is not set in kiban id.";
                    JigLogManager.Instance.SetErrorAsync(msg);
                    throw new ArgumentException(msg);
                }



                // Any factory name other than the two constants falls to default and throws, so no
                // file is written.
                switch (JigFactoryIni.LineSettings.FactoryName)
                {
                    // This branch needs the barcode's product code and serial number and a model
                    // type other than Unknown.
                    case FactorySkz:
                        JigLogManager.Instance.SetInfoAsync($"Set Actual for {FactorySkz}.");
                        string function = Command.PDM_OUT.ToString();

                        if (string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.ProductCode.Data))
                        {
                            string msg = "Data is not set in product code.";
                            JigLogManager.Instance.SetErrorAsync(msg);
                            throw new ArgumentException(msg);
                        }

                        if (string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.SerialNo.Data))
                        {
                            string msg = "Data is not set in serial no.";
                            JigLogManager.Instance.SetErrorAsync(msg);
                            throw new ArgumentException(msg);
                        }

                        // Unknown means the model type was never read. Without this check
                        // the category below would silently take the non-CEX value.
                        if (JigStoreCmdResponse.Diag.ModelType.Data == JigStoreCmdResponse.Diag.ModelTypeEnum.Unknown)
                        {
                            string msg = "Data is not set in model type.";
                            JigLogManager.Instance.SetErrorAsync(msg);
                            throw new ArgumentException(msg);
                        }

                        // CEX maps to the first category string, and any other known model type
                        // maps to the second.
                        string category = JigStoreCmdResponse.Diag.ModelType.Data == JigStoreCmdResponse.Diag.ModelTypeEnum.CEX ? "PS5" : "P5T";

                        // Line keeps only the first three characters of the configured line code
                        // (for example, ABC01 gives ABC), so the line code must have at least
                        // three characters; the time stamp uses the local clock.
                        RegistSetActualRequestData data = new RegistSetActualRequestData
                        {
                            Function = function,
                            Category = category,
                            Line = JigFactoryIni.LineSettings.LineCode.Substring(0, 3),
                            DateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                            ProductCode = JigStoreCmdResponse.Barcode.ProductCode.Data,
                            SerialNo = JigStoreCmdResponse.Barcode.SerialNo.Data,
                            KeypId = JigStoreCmdResponse.Common.KibanId.Data,
                        };

                        // The data is wrapped in ProductionSystemRequestJson before serializing,
                        // so the file holds that outer object, not the bare fields.
                        outString = JsonConvert.SerializeObject(new ProductionSystemRequestJson { ProductionSystemData = data });
                        outFileType = ".json";

                        break;

                    // This branch needs the product serial from the Barcode store (not the Common
                    // one) and the SDK version.
                    case FactoryFyt:
                        JigLogManager.Instance.SetInfoAsync($"Set Actual for {FactoryFyt}.");
                        if (string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.ProductSerial.Data))
                        {
                            string msg = "Data is not set in product serial.";
                            JigLogManager.Instance.SetErrorAsync(msg);
                            throw new ArgumentException(msg);
                        }

                        if (string.IsNullOrEmpty(JigStoreCmdResponse.Diag.SdkVersion.Data))
                        {
                            string msg = "Data is not set in sdk version.";
                            JigLogManager.Instance.SetErrorAsync(msg);
                            throw new ArgumentException(msg);
                        }

                        // The drive field is chosen in this order: first Drive.OpSerial as stored
                        // by RequestActualCS; then Diag.DriveOpSerial without its first five
                        // characters (ABCDE9876 gives 9876); otherwise an empty string, so the
                        // field count stays fixed.
                        string spendID = JigStoreCmdResponse.Drive.OpSerial.Data
                                          ?? (JigStoreCmdResponse.Diag.DriveOpSerial.Data == null
                                              ? null : JigStoreCmdResponse.Diag.DriveOpSerial.Data?.Substring(5))
                                          ?? string.Empty;

                        // Six comma-separated fields ending in a semicolon: line code, kiban ID,
                        // product serial, drive field, SDK version, and a compact local time
                        // stamp.
                        outString = $"{JigFactoryIni.LineSettings.LineCode},{JigStoreCmdResponse.Common.KibanId.Data},{JigStoreCmdResponse.Barcode.ProductSerial.Data},{spendID},{JigStoreCmdResponse.Diag.SdkVersion.Data},{DateTime.Now.ToString("yyyyMMddHHmmss")};";

                        outFileType = ".txt";
                        break;

                    default:
                        string errorMessage = "Factory Name is incorrect.";
                        JigLogManager.Instance.SetErrorAsync(errorMessage);
                        throw new ArgumentException();
                }

                // Reached only after a branch has filled both the text and its file type; the
                // saved path is logged afterwards.
                SetActualLog.Instance.Apply(outString, outFileType);

                JigLogManager.Instance.SetInfoAsync($"Output File:{SetActualLog.Instance.SavedFilePath}");
            }
            catch (Exception ex)
            {
                //4.例外処理
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Request fields serialized under upper-case JSON names; Function and Category are set
        /// through the inherited RequestBaseData.
        /// </summary>
        [JsonObject]
        protected sealed class RegistSetActualRequestData : RequestBaseData
        {
            /// <summary>
            /// ライン
            /// </summary>
            [JsonProperty("LINE")]
            public string Line { get; set; }

            /// <summary>
            /// 日時
            /// </summary>
            [JsonProperty("DATETIME")]
            public string DateTime { get; set; }

            /// <summary>
            /// 製品型番/出荷型番
            /// </summary>
            [JsonProperty("PRODUCT_CODE")]
            public string ProductCode { get; set; }

            /// <summary>
            /// SerialNo
            /// </summary>
            [JsonProperty("SERIAL_NO")]
            public string SerialNo { get; set; }

            /// <summary>
            /// 記号ID
            /// </summary>
            [JsonProperty("KEYP_ID")]
            public string KeypId { get; set; }
        }
    }
}
