/*
 * Collects traceability values for one unit and checks them against each other. Most handlers copy
 * one value from JigStoreCmdResponse into TraceabilityDataJson under the request key, rejecting
 * empty values and keys the store refuses. Two handlers parse the SoC or EAP log file with regular
 * expressions and write each field to TraceabilityDataLog and TraceabilityDataJson, storing an
 * empty string for any field that fails to parse. The serial handlers load stored product serials,
 * cut out their numeric serial part, and compare or advance it. isCompareDic is the only
 * per-instance state; it remembers key pairs that already passed DataCompare.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonArbitrary;
using LanteVo.Common.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Command.Arbitrary
{
    internal class TraceabilityCommon : ArbitraryBase
    {
        /// <summary>
        /// Keyed by the ordered pair (Key1, Key2), so (A, B) and (B, A) are separate entries.
        /// DataCompare adds an entry only after a passing comparison with FirstTimeOnly set, and
        /// every stored value is true.
        /// </summary>
        private Dictionary<Tuple<string, string>, bool> isCompareDic = new Dictionary<Tuple<string, string>, bool>();

        public TraceabilityCommon(ArbitraryCommand arbitraryCommand) : base(arbitraryCommand) { }

        /// <summary>
        /// Parses the SoC log at SocLog.Instance.TempFilePath with nandIdFileLoad left true, so the
        /// NAND ID log named by JigStoreCmdResponse.Soc.NandFilePath must also exist.
        /// </summary>
        public async Task ConvertFromSocLogExecuted(NonRequestData req, NonResponseData res)
        {
            try
            {
                // A missing file or a read failure surfaces here; a field that fails to parse only
                // stores an empty value and logs a warning.
                await ConvertFromSocLog(SocLog.Instance.TempFilePath);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Parses the EAP log at EapLog.Instance.TempFilePath into the efc_revision, efc_uniquid
        /// and efc_rcx1 keys.
        /// </summary>
        public async Task ConvertFromEapLogExecuted(NonRequestData req, NonResponseData res)
        {
            try
            {
                await ConvertFromEapLog(EapLog.Instance.TempFilePath);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Stores the scanned product serial barcode under req.Key. It fails when the barcode data
        /// is null or empty, or when the store reports the key as already registered.
        /// </summary>
        public async Task SetSerialSet(KeyRequestData req, NonResponseData res)
        {
            try
            {
                TraceabilityDataSet("Set Serial", req.Key, JigStoreCmdResponse.Barcode.ProductSerial.Data);
                // All the work above is synchronous; Task.Delay(0) completes at once and only
                // gives the async method an await. The same holds in the other setters.
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        public async Task DiagVersionSet(KeyRequestData req, NonResponseData res)
        {
            try
            {
                TraceabilityDataSet("Diag Version", req.Key, JigStoreCmdResponse.Diag.DiagVersion.Data);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        public async Task ImagePackageIdSet(KeyRequestData req, NonResponseData res)
        {
            try
            {
                TraceabilityDataSet("Image Package ID", req.Key, JigStoreCmdResponse.Common.ImagePackageId.Data);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        public async Task SocCuidSet(KeyRequestData req, NonResponseData res)
        {
            try
            {
                TraceabilityDataSet("SoC Cuid", req.Key, JigStoreCmdResponse.Common.SocCuid.Data);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        public async Task SdkVersionSet(KeyRequestData req, NonResponseData res)
        {
            try
            {
                TraceabilityDataSet("SDK Version", req.Key, JigStoreCmdResponse.Diag.SdkVersion.Data);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        public async Task EmcVersionSet(KeyRequestData req, NonResponseData res)
        {
            try
            {
                TraceabilityDataSet("EMC Version", req.Key, JigStoreCmdResponse.Diag.EmcVersion.Data);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// ModelType data is turned into text with ToString before the empty check. A null Data
        /// throws at this point and is wrapped like any other failure.
        /// </summary>
        public async Task ModelTypeSet(KeyRequestData req, NonResponseData res)
        {
            try
            {
                TraceabilityDataSet("Model Type", req.Key, JigStoreCmdResponse.Diag.ModelType.Data.ToString());
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        public async Task OsBootModeSet(KeyRequestData req, NonResponseData res)
        {
            try
            {
                TraceabilityDataSet("OS Boot Mode", req.Key, JigStoreCmdResponse.Diag.OsBootMode.Data);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        public async Task EtherLinkSet(KeyRequestData req, NonResponseData res)
        {
            try
            {
                TraceabilityDataSet("Ether Link", req.Key, JigStoreCmdResponse.Diag.EtherLink.Data);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Takes only the first entry of the WLAN MAC address data. An empty list throws an index
        /// error, which the catch below wraps.
        /// </summary>
        public async Task WLanMacAddressSet(KeyRequestData req, NonResponseData res)
        {
            try
            {
                TraceabilityDataSet("Wireless LAN MAC Address", req.Key, JigStoreCmdResponse.Diag.WLanMacAddress.Data[0]);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Uses entry 0 of the BD address data; BdMacAddress2Set uses entry 1 of the same list, so
        /// that setter needs at least two entries.
        /// </summary>
        public async Task BdMacAddress1Set(KeyRequestData req, NonResponseData res)
        {
            try
            {
                TraceabilityDataSet("Bluetooth Device Address1", req.Key, JigStoreCmdResponse.Diag.BdMacAddress.Data[0]);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        public async Task BdMacAddress2Set(KeyRequestData req, NonResponseData res)
        {
            try
            {
                TraceabilityDataSet("Bluetooth Device Address2", req.Key, JigStoreCmdResponse.Diag.BdMacAddress.Data[1]);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Stores the WeightHv60Kgv reading. Weight2Set stores the WeightCg6000 reading under its
        /// own key but uses the same "Weight" name in its error message.
        /// </summary>
        public async Task WeightSet(KeyRequestData req, NonResponseData res)
        {
            try
            {
                TraceabilityDataSet("Weight", req.Key, JigStoreCmdResponse.MeasureWeight.WeightHv60Kgv.Data);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        public async Task Weight2Set(KeyRequestData req, NonResponseData res)
        {
            try
            {
                TraceabilityDataSet("Weight", req.Key, JigStoreCmdResponse.MeasureWeight.WeightCg6000.Data);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        public async Task OpSerialSet(KeyRequestData req, NonResponseData res)
        {
            try
            {
                TraceabilityDataSet("OP Serial", req.Key, JigStoreCmdResponse.Drive.OpSerial.Data);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Checks that the scanned serial for req.Key and the serial already stored under req.Key
        /// share the same numeric part. The stored serial is then advanced by ConsecutiveNum and
        /// written back as the scanned serial. ParseSerialNo rejects either string if its length is
        /// not one of the two accepted ones.
        /// </summary>
        public async Task SerialNoConsecutive(TraceabilitySerialConsecutiveRequestData req, NonResponseData res)
        {
            try
            {
                // The source is the temporary scan setting, while the destination comes from the
                // traceability JSON, and both use the same key.
                var productSerial = JigTraceabilityTempSetting.ScanSerial(req.Key);
                var serial = ParseSerialNo(req.Key, productSerial);
                var destProductSerial = TraceabilityDataJson.Instance.Load(req.Key);
                var destSerial = ParseSerialNo(req.Key, destProductSerial);
                var logInfo = $"Traceability \"{req.Key}\" Serial Source : {serial} / Dest : {destSerial}";

                if (serial == destSerial)
                {
                    JigLogManager.Instance.SetInfoAsync("OK " + logInfo);
                    // A null ConsecutiveNum counts as 0, so the serial is written back unchanged.
                    var consecutive = req.ConsecutiveNum ?? 0;
                    JigLogManager.Instance.SetInfoAsync($"Traceability Consecutive : {consecutive}");
                    var resultSerial = (uint)(destSerial + consecutive);
                    // Only the numeric part is rewritten, zero-padded to SerialLen on both sides.
                    // For example, a stored number 123 plus 2 gives 125, so the padded 123 becomes
                    // the padded 125 in the serial. PadLeft only adds zeros, so a sum wider than
                    // SerialLen keeps all its digits and lengthens the serial.
                    var resultProductSerial = destProductSerial.Replace(destSerial.ToString().PadLeft(SerialLen, '0'), resultSerial.ToString().PadLeft(SerialLen, '0'));
                    JigTraceabilityTempSetting.SetScanSerial(req.Key, resultProductSerial);
                }
                else
                {
                    logInfo = "NG " + logInfo;
                    JigLogManager.Instance.SetErrorAsync(logInfo);
                    // The error is logged first; the FormatException then goes through the catch
                    // below and leaves as a JigCustomException.
                    throw new FormatException(logInfo);
                }
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Passes when the destination serial number is exactly DiffNum ahead of the source. For
        /// example, source 100, destination 103 and DiffNum 3 give 100 == 103 - 3, which passes. A
        /// null DiffNum requires the two numbers to be equal.
        /// </summary>
        public async Task SerialNoCompare(TraceabilitySerialCompareRequestData req, NonResponseData res)
        {
            try
            {
                var productSerial = TraceabilityDataJson.Instance.Load(req.SourceKey);
                var serial = ParseSerialNo(req.SourceKey, productSerial);
                var destProductSerial = TraceabilityDataJson.Instance.Load(req.DestKey);
                var destSerial = ParseSerialNo(req.DestKey, destProductSerial);
                var diffNum = req.DiffNum ?? 0;
                var logInfo = $"Traceability Serial Source : {serial} / Dest : {destSerial} / DiffNum : {diffNum}";

                if (serial == destSerial - diffNum)
                {
                    JigLogManager.Instance.SetInfoAsync("OK " + logInfo);
                }
                else
                {
                    logInfo = "NG " + logInfo;
                    JigLogManager.Instance.SetErrorAsync(logInfo);
                    throw new FormatException(logInfo);
                }

                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// Compares the two stored values for Key1 and Key2 and throws when they differ. With
        /// FirstTimeOnly set, a pair that already passed once on this instance is skipped and only
        /// logged.
        /// </summary>
        public async Task DataCompare(CompareRequestData req, NonResponseData res)
        {
            try
            {
                // FirstTimeOnly is read through .Value, so it must be set on the request; an unset
                // one throws, and the exception is wrapped like the others.
                if (req.FirstTimeOnly.Value)
                {
                    if (isCompareDic.TryGetValue(Tuple.Create(req.Key1, req.Key2), out var value))
                    {
                        if (value == true)
                        {
                            JigLogManager.Instance.SetInfoAsync("Compare check skipped. / Key1:" + req.Key1 + ", Key2:" + req.Key2);
                            return;
                        }
                    }
                }

                var data1 = TraceabilityDataJson.Instance.Load(req.Key1);
                JigLogManager.Instance.SetInfoAsync("Load data1 / " + req.Key1 + ":" + data1);
                var data2 = TraceabilityDataJson.Instance.Load(req.Key2);
                JigLogManager.Instance.SetInfoAsync("Load data2 / " + req.Key2 + ":" + data2);

                // Equals is called on data1, so a missing first value throws rather than comparing
                // as unequal.
                if (data1.Equals(data2))
                {
                    JigLogManager.Instance.SetInfoAsync("Compare check OK. / " + data1);
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("Compare check NG. / " + req.Key1 + ":" + data1 + ", " + req.Key2 + ":" + data2);
                    throw new ArgumentException("Compare check NG. / " + req.Key1 + ":" + data1 + ", " + req.Key2 + ":" + data2);
                }
                // The pair is recorded only after a pass. Add cannot meet an existing key here:
                // any recorded pair has value true and returned early above.
                if (req.FirstTimeOnly.Value)
                {
                    isCompareDic.Add(Tuple.Create(req.Key1, req.Key2), true);
                }
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Reads the whole EAP log into memory and pulls three fields out of it. Each field has its
        /// own try block, so one bad field stores an empty string and the rest still run. Only a
        /// missing file or a read error aborts the method.
        /// </summary>
        private async Task ConvertFromEapLog(string filePath)
        {
            try
            {
                if (!System.IO.File.Exists(filePath))
                {
                    var msg = "Can not found EapLog. filepath: " + filePath;
                    JigLogManager.Instance.SetErrorAsync(msg);
                    // The FileNotFoundException is caught by the outer handler and leaves the
                    // method wrapped as a JigCustomException.
                    throw new System.IO.FileNotFoundException(msg);
                }
                List<string> logs = new List<string>();
                // log read
                using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                using (var sr = new System.IO.StreamReader(fs, System.Text.Encoding.GetEncoding("utf-8")))
                {
                    // FileShare.ReadWrite lets the file be opened even while another handle still
                    // has it open for writing. Lines are read until the end of the stream.
                    while (sr.EndOfStream == false)
                    {
                        logs.Add(await sr.ReadLineAsync());
                    }
                }

                // efc_revision
                var efc_revision = "efc_revision";
                try
                {
                    // For a line such as "EFUSE: REV_ID=x(12345678), CHIP_ID=0123456789abcdef",
                    // group 2 is "12345678" and group 4 is the 16 hex digits. efc_uniquid below
                    // reuses the same pattern with group 4.
                    var pattern = @"(EFUSE: REV_ID=.*\()([0-9]{8})(\), CHIP_ID=)([0-9a-fA-F]{16})";
                    var tgtGrpNo = 2;
                    var str_2 = logs.SearchOneLine(pattern).Extract(pattern, tgtGrpNo);
                    EapTraceabilityStore(efc_revision, str_2);
                }
                catch (Exception ex)
                {
                    JigLogManager.Instance.SetWarnAsync(efc_revision + " Parse Error. " + ex.Message);
                    EapTraceabilityStore(efc_revision, string.Empty);
                }

                // efc_uniquid
                var efc_uniquid = "efc_uniquid";
                try
                {
                    var pattern = @"(EFUSE: REV_ID=.*\()([0-9]{8})(\), CHIP_ID=)([0-9a-fA-F]{16})";
                    var tgtGrpNo = 4;
                    var str_4 = logs.SearchOneLine(pattern).Extract(pattern, tgtGrpNo);
                    EapTraceabilityStore(efc_uniquid, str_4);
                }
                catch (Exception ex)
                {
                    JigLogManager.Instance.SetWarnAsync(efc_uniquid + " Parse Error. " + ex.Message);
                    EapTraceabilityStore(efc_uniquid, string.Empty);
                }

                // efc_rcx1
                var efc_rcx1 = "efc_rcx1";
                try
                {
                    // Group 1 covers the whole match, from "RCx1 Lane0 EOM " to the end of the
                    // line.
                    var rcx1Pattern = @"(RCx1 Lane0 EOM .*)";
                    var rcx1Index = 1;
                    var rcx1 = logs.SearchOneLine(rcx1Pattern).Extract(rcx1Pattern, rcx1Index);
                    EapTraceabilityStore(efc_rcx1, rcx1);
                }
                catch (Exception ex)
                {
                    JigLogManager.Instance.SetWarnAsync(efc_rcx1 + " Parse Error. " + ex.Message);
                    EapTraceabilityStore(efc_rcx1, string.Empty);
                }
            }
            catch (JigCustomException)
            {
                // A JigCustomException from inside is rethrown as it is, so it is not wrapped a
                // second time.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Reads the SoC log, and optionally a separate NAND ID log, then extracts each
        /// traceability field. Every field goes to TraceabilityStore, or gets an empty string and a
        /// warning when parsing fails. nandIdFileLoad only decides which lines the NAND unique ID
        /// search uses; every other field is read from the SoC log.
        /// </summary>
        private async Task ConvertFromSocLog(string filePath, bool nandIdFileLoad = true)
        {
            try
            {
                if (!System.IO.File.Exists(filePath))
                {
                    var msg = "Can not found SocLog. filepath: " + filePath;
                    JigLogManager.Instance.SetErrorAsync(msg);
                    throw new System.IO.FileNotFoundException(msg);
                }
                JigLogManager.Instance.SetInfoAsync("SocLog read filepath : " + filePath);
                List<string> logs = new List<string>();
                // log read
                using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                using (var sr = new System.IO.StreamReader(fs, System.Text.Encoding.GetEncoding("utf-8")))
                {
                    while (sr.EndOfStream == false)
                    {
                        logs.Add(await sr.ReadLineAsync());
                    }
                }

                // Left empty when nandIdFileLoad is false; the NAND UID search then reads the SoC
                // log lines instead.
                List<string> nandIdLogs = new List<string>();
                if (nandIdFileLoad)
                {
                    var nandLogPath = JigStoreCmdResponse.Soc.NandFilePath.Data;
                    if (!System.IO.File.Exists(nandLogPath))
                    {
                        var msg = "Can not found Nand ID Log. filepath: " + nandLogPath;
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new System.IO.FileNotFoundException(msg);
                    }
                    JigLogManager.Instance.SetInfoAsync("Nand ID Log read filepath : " + nandLogPath);
                    // log read
                    using (var fs = new System.IO.FileStream(nandLogPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    using (var sr = new System.IO.StreamReader(fs, System.Text.Encoding.GetEncoding("utf-8")))
                    {
                        while (sr.EndOfStream == false)
                        {
                            nandIdLogs.Add(await sr.ReadLineAsync());
                        }
                    }
                }

                // main_soc_fuseid
                var main_soc_fuseid = "main_soc_fuseid";
                try
                {
                    // Group 2 is "0x" followed by exactly 16 hex digits, taken from a line that
                    // contains "SerialNum".
                    var pattern = @"(SerialNum.*)(0x[0-9a-fA-F]{16})";
                    var tgtGrpNo = 2;
                    var str_2 = logs.SearchOneLine(pattern).Extract(pattern, tgtGrpNo);
                    TraceabilityStore(main_soc_fuseid, str_2);
                }
                catch (Exception ex)
                {
                    JigLogManager.Instance.SetWarnAsync(main_soc_fuseid + " Parse Error. " + ex.Message);
                    TraceabilityStore(main_soc_fuseid, string.Empty);
                }

                // g6_vendor
                var g6_vendor = "g6_vendor";
                try
                {
                    // Both hex groups hold a single digit after "0x", and ", RevisionID:" must
                    // follow the vendor digit directly. For example, "G6 Memory Vendor: 0x1,
                    // RevisionID: 0x3" gives vendor "0x1"; g6_revision below takes group 4, which
                    // is "0x3".
                    var pattern = @"(G6 Memory Vendor:.*)(0x[0-9a-fA-F])(, RevisionID:.*)(0x[0-9a-fA-F])";
                    var tgtGrpNo = 2;
                    var str_2 = logs.SearchOneLine(pattern).Extract(pattern, tgtGrpNo);
                    TraceabilityStore(g6_vendor, str_2);
                }
                catch (Exception ex)
                {
                    JigLogManager.Instance.SetWarnAsync(g6_vendor + " Parse Error. " + ex.Message);
                    TraceabilityStore(g6_vendor, string.Empty);
                }

                // g6_revision
                var g6_revision = "g6_revision";
                try
                {
                    var pattern = @"(G6 Memory Vendor:.*)(0x[0-9a-fA-F])(, RevisionID:.*)(0x[0-9a-fA-F])";
                    var tgtGrpNo = 4;
                    var str_4 = logs.SearchOneLine(pattern).Extract(pattern, tgtGrpNo);
                    TraceabilityStore(g6_revision, str_4);
                }
                catch (Exception ex)
                {
                    JigLogManager.Instance.SetWarnAsync(g6_revision + " Parse Error. " + ex.Message);
                    TraceabilityStore(g6_revision, string.Empty);
                }

                // efc_epx4
                var efc_epx4 = "efc_epx4";
                try
                {
                    // Lanes i * 3 are read, so the loop looks for "EPx4 Lane0 EOM" and then "EPx4
                    // Lane3 EOM". The two lines are joined with " _ ". If either lane is missing,
                    // the exception stores an empty value for the whole key.
                    var count = 2;
                    var epxArr = new string[count];
                    for (var i = 0; i < count; i++)
                    {
                        var pattern = $@"(EPx4 Lane{i * 3} EOM .*)";
                        var index = 1;
                        string str_ = logs.SearchOneLine(pattern);
                        epxArr[i] = str_.Extract(pattern, index);
                    }
                    var epx = JoinString(epxArr);
                    TraceabilityStore(efc_epx4, epx);
                }
                catch (Exception ex)
                {
                    JigLogManager.Instance.SetWarnAsync(efc_epx4 + " Parse Error. " + ex.Message);
                    TraceabilityStore(efc_epx4, string.Empty);
                }

                // efc_rcx4
                var efc_rcx4 = "efc_rcx4";
                try
                {
                    // Reads lanes 0 to 3 in order and joins the four lines with " _ "; one missing
                    // lane empties the whole key.
                    var count = 4;
                    var rcxArr = new string[count];
                    for (var i = 0; i < count; i++)
                    {
                        var pattern = $@"(RCx4 Lane{i} EOM .*)";
                        var index = 1;
                        string str_ = logs.SearchOneLine(pattern);
                        rcxArr[i] = str_.Extract(pattern, index);
                    }
                    var rcx = JoinString(rcxArr);
                    TraceabilityStore(efc_rcx4, rcx);
                }
                catch (Exception ex)
                {
                    JigLogManager.Instance.SetWarnAsync(efc_rcx4 + " Parse Error. " + ex.Message);
                    TraceabilityStore(efc_rcx4, string.Empty);
                }

                // nand_uid_0 - 5
                var nand_uidCount = 6;
                // Handles channels 0 to 5, each stored under its own key (nand_uid_0 to
                // nand_uid_5). A failure on one channel empties only that channel's key.
                for (var nand_uidIndex = 0; nand_uidIndex <= nand_uidCount - 1; nand_uidIndex++)
                {
                    var nand_uidName = $"nand_uid_{nand_uidIndex}";
                    try
                    {
                        var pattern = $@"GetNandUniqueId ch{nand_uidIndex}";
                        var index = 4;
                        var index2 = 8;
                        // Finds the row holding the "GetNandUniqueId chN" header. Extract is then
                        // called with row + 4 and 8, and its result is read at indexes 0 to 7.
                        var row = (nandIdFileLoad ? nandIdLogs : logs).SearchOneLineIndex(pattern);
                        string[] str_ = (nandIdFileLoad ? nandIdLogs : logs).Extract(row + index, index2);
                        var vals = new string[index2];
                        for (var i = 0; i < index2; i++)
                        {
                            // In this interpolated verbatim string {{32}} becomes the regex
                            // quantifier {32}. Each of the eight lines must contain two 32-digit
                            // hex strings joined by " - ", or the whole channel fails.
                            var pattern2 = $@"([0-9a-fA-F]{{32}} - [0-9a-fA-F]{{32}})";
                            var index2_1 = 1;
                            vals[i] = str_[i].Extract(pattern2, index2_1);
                        }
                        var nand_val = JoinString(vals);
                        TraceabilityStore(nand_uidName, nand_val);
                    }
                    catch (Exception ex)
                    {
                        JigLogManager.Instance.SetWarnAsync(nand_uidName + " Parse Error. " + ex.Message);
                        TraceabilityStore(nand_uidName, string.Empty);
                    }
                }

                // nand_detect
                var nand_detect_start = "nand_detect_start";
                var nand_detect_end = "nand_detect_end";
                try
                {
                    // Eight slots cover 4 CEs times 2 planes, with slot k = i * 2 + j; for
                    // example, ce2 plane1 lands in slot 5. For each pair, the first matching line
                    // gives the start value and the second gives the end value.
                    var nandCeCount = 4;
                    var nandPlaneCount = 2;
                    var nand_detect_startArr = new string[nandCeCount * nandPlaneCount];
                    var nand_detect_endArr = new string[nandCeCount * nandPlaneCount];
                    for (var i = 0; i < nandCeCount; i++)
                    {
                        for (var j = 0; j < nandPlaneCount; j++)
                        {
                            var k = i * nandPlaneCount + j;
                            var pattern = $@"(DefectInfo \(ce{i} plane{j}\).*)";
                            // ce0 uses SearchMultiLine's default second argument, while ce1 to ce3
                            // pass false.
                            string[] str_ = i == 0 ? logs.SearchMultiLine(pattern) : logs.SearchMultiLine(pattern, false);
                            // A pair with no match leaves its two slots null, and JoinString drops
                            // them. A missing pair therefore shortens the joined text instead of
                            // failing. A pair with only one match throws on str_[1] and empties
                            // both keys.
                            if (str_ != null && str_.Length != 0)
                            {
                                nand_detect_startArr[k] = str_[0].Extract(pattern, 1);
                                nand_detect_endArr[k] = str_[1].Extract(pattern, 1);
                            }
                        }
                    }
                    var nand_detect_startVal = JoinString(nand_detect_startArr);
                    TraceabilityStore(nand_detect_start, nand_detect_startVal);
                    var nand_detect_endVal = JoinString(nand_detect_endArr);
                    TraceabilityStore(nand_detect_end, nand_detect_endVal);
                }
                catch (Exception ex)
                {
                    JigLogManager.Instance.SetWarnAsync(nand_detect_start + " & " + nand_detect_end + " Parse Error. " + ex.Message);
                    TraceabilityStore(nand_detect_start, string.Empty);
                    TraceabilityStore(nand_detect_end, string.Empty);
                }

                // nand_fw
                var nand_fw = "nand_fw";
                try
                {
                    // The label, including its run of spaces, must match exactly; group 2 is the
                    // rest of the line.
                    var pattern = @"(Firmware Revision     : )(.*)";
                    var tgtGrpNo = 2;
                    var str_2 = logs.SearchOneLine(pattern).Extract(pattern, tgtGrpNo);
                    TraceabilityStore(nand_fw, str_2);
                }
                catch (Exception ex)
                {
                    JigLogManager.Instance.SetWarnAsync(nand_fw + " Parse Error. " + ex.Message);
                    TraceabilityStore(nand_fw, string.Empty);
                }

                // nand_temp
                var nand_temp = "nand_temp";
                try
                {
                    // Group 2 runs greedily up to the last "C" on the line. The value comes from
                    // the second Temperature line, not the first.
                    var pattern = @"(Temperature               : )(.*C)";
                    var tgtGrpNo = 2;
                    var searchLogs = logs.SearchMultiLine(pattern);
                    if (searchLogs.Length < 2)
                    {
                        var msg = $"Can not found 2 count Temperature logs.";
                        JigLogManager.Instance.SetErrorAsync(msg);
                        // The error is logged, then caught just below, where it becomes a warning
                        // and an empty nand_temp.
                        throw new ArgumentException(msg);
                    }
                    var nand_temp_val = searchLogs[1].Extract(pattern, tgtGrpNo);
                    TraceabilityStore(nand_temp, nand_temp_val);
                }
                catch (Exception ex)
                {
                    JigLogManager.Instance.SetWarnAsync(nand_temp + " Parse Error. " + ex.Message);
                    TraceabilityStore(nand_temp, string.Empty);
                }

                // nssb_id
                var nssb_id = "nssb_id";
                try
                {
                    var pattern = @"(NSSB Chip-ID:.*)(0x[0-9a-fA-F]{16})";
                    var tgtGrpNo = 2;
                    var str_2 = logs.SearchOneLine(pattern).Extract(pattern, tgtGrpNo);
                    TraceabilityStore(nssb_id, str_2);
                }
                catch (Exception ex)
                {
                    JigLogManager.Instance.SetWarnAsync(nssb_id + " Parse Error. " + ex.Message);
                    TraceabilityStore(nssb_id, string.Empty);
                }

                // sf_ven_id
                var sf_ven_id = "sf_ven_id";
                try
                {
                    // Group 2 is "0x" plus two hex digits (vendor) and group 4 is "0x" plus four
                    // (device). sf_dev_id below uses the same pattern with group 4.
                    var pattern = @"(SFlash Vendor-ID:.*)(0x[0-9a-fA-F]{2})(.*, Device-ID:.*)(0x[0-9a-fA-F]{4})";
                    var tgtGrpNo = 2;
                    var str_2 = logs.SearchOneLine(pattern).Extract(pattern, tgtGrpNo);
                    TraceabilityStore(sf_ven_id, str_2);
                }
                catch (Exception ex)
                {
                    JigLogManager.Instance.SetWarnAsync(sf_ven_id + " Parse Error. " + ex.Message);
                    TraceabilityStore(sf_ven_id, string.Empty);
                }

                // sf_dev_id
                var sf_dev_id = "sf_dev_id";
                try
                {
                    var pattern = @"(SFlash Vendor-ID:.*)(0x[0-9a-fA-F]{2})(.*, Device-ID:.*)(0x[0-9a-fA-F]{4})";
                    var tgtGrpNo = 4;
                    var str_4 = logs.SearchOneLine(pattern).Extract(pattern, tgtGrpNo);
                    TraceabilityStore(sf_dev_id, str_4);
                }
                catch (Exception ex)
                {
                    JigLogManager.Instance.SetWarnAsync(sf_dev_id + " Parse Error. " + ex.Message);
                    TraceabilityStore(sf_dev_id, string.Empty);
                }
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
        /// Rejects a null or empty value, then asks TraceabilityDataJson to store it. A false
        /// result is treated as the key already being registered. Both failures leave as a
        /// JigCustomException.
        /// </summary>
        private void TraceabilityDataSet(string name, string key, string value)
        {
            try
            {
                if (string.IsNullOrEmpty(value))
                {
                    JigLogManager.Instance.SetErrorAsync(name + " is not set.");
                    throw new ArgumentException(name + " is not set.");
                }
                if (!TraceabilityDataJson.Instance.Store(key, value))
                {
                    throw new ArgumentException("Traceability key is already registered : " + key);
                }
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
        /// Cuts the numeric serial out of a product serial and parses it, accepting only two
        /// lengths. A full product serial of length ProductSerialLen has the digits after the
        /// factory, generation, year, month, color, product type and event code fields. A SiRAS
        /// code of length SiRasLen has them right after its header. Non-digit characters make
        /// uint.Parse throw, and a null serial throws on Length; callers wrap both failures.
        /// </summary>
        private uint ParseSerialNo(string key, string productSerial)
        {
            string serialNoStr;
            if (productSerial.Length == ProductSerialLen)
            {
                JigLogManager.Instance.SetInfoAsync("Traceability ProductSerial: " + productSerial + " (" + key + ")");
                serialNoStr = productSerial.Substring(
                    FactoryLen + GenerationLen + ManuYearLen + ManuMonthLen + ColorLen + ProductTypeLen + EventCodeLen,
                    SerialLen);
                JigLogManager.Instance.SetInfoAsync("Traceability SerialNo: " + serialNoStr);
                return uint.Parse(serialNoStr);
            }
            else if (productSerial.Length == SiRasLen)
            {
                JigLogManager.Instance.SetInfoAsync("Traceability Product Serial code is SiRAS code.");
                // Trimming to header plus serial changes only the serial that gets logged. The
                // substring taken next is the same as it would be from the untrimmed code.
                productSerial = productSerial.Substring(0, SiRasHeaderLen + SerialLen);
                JigLogManager.Instance.SetInfoAsync("Traceability ProductSerial: " + productSerial + " (" + key + ")");
                serialNoStr = productSerial.Substring(SiRasHeaderLen, SerialLen);
                JigLogManager.Instance.SetInfoAsync("Traceability SerialNo: " + serialNoStr);
                return uint.Parse(serialNoStr);
            }
            else
            {
                var msg = $"Traceability product serial is invalid. Result length:{productSerial.Length}({productSerial}) / Judge length:{SiRasLen} or {ProductSerialLen}";
                JigLogManager.Instance.SetErrorAsync(msg);
                throw new ArgumentException(msg);
            }
        }

        /// <summary>
        /// Writes one entry with KeyType "-" to TraceabilityDataLog, then the same key and value to
        /// TraceabilityDataJson. The bool from the JSON store is not checked, so unlike
        /// TraceabilityDataSet this raises no error for a key that is already present.
        /// </summary>
        internal static void EapTraceabilityStore(string key, string val)
        {
            var ep = new LanteVo.Common.Log.TraceabilityDataLog.StoreProcess()
            {
                KeyName = key,
                KeyType = "-",
                Value = val,
            };
            TraceabilityDataLog.Instance.Store(ep);
            TraceabilityDataJson.Instance.Store(key, val);
        }

        /// <summary>
        /// Null and empty entries are dropped before joining. For example, ["a", null, "b"] gives
        /// "a _ b", and an array with no non-empty entries gives an empty string.
        /// </summary>
        internal static string JoinString(string[] strs)
        {
            return string.Join(" _ ", strs.Where(item => string.IsNullOrEmpty(item) == false));
        }

        /// <summary>
        /// The body is the same as EapTraceabilityStore: a log entry with KeyType "-", then a JSON
        /// store whose result is not checked.
        /// </summary>
        internal static void TraceabilityStore(string key, string val)
        {
            var ep = new LanteVo.Common.Log.TraceabilityDataLog.StoreProcess()
            {
                KeyName = key,
                KeyType = "-",
                Value = val,
            };
            TraceabilityDataLog.Instance.Store(ep);
            TraceabilityDataJson.Instance.Store(key, val);
        }
    }
}
