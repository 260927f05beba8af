/*
 * Builds and writes an 8192-byte V-EEPROM image for a drive, then verifies it. SetupNDrive or
 * SetupTDrive pairs request and response settings by model name, and the one matching the drive
 * type must run before RequestAndResponse. RequestAndResponse first enables VU commands and
 * initializes the V-EEPROM. It then reads the current buffer and overlays a table file, the drive
 * serial, firmware and software revisions and checked OP data. It writes the image back, reads it
 * again to compare, and ends with an adjustment command. Its finally block uploads the data-log
 * entries, and a BU code mismatch leaves ErrorDetail for PasswordLock.
 */
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Common;
using LanteVo.Common.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LanteVo.Command.Drive
{
    /// <summary>V-EEPROM Initial</summary>
    class VEepromInit3 : DriveBase
    {
        #region PROPERTY
        /// <summary>
        /// Size of the image in bytes; the three-byte length 0x00 0x20 0x00 used for the buffer
        /// read and write is 0x002000, which is also 8192.
        /// </summary>
        private const int VeprLen = 8192;
        /// <summary>
        /// Fill value for bytes that nothing overwrites; it is also XORed into the two stored OP
        /// checksum bytes.
        /// </summary>
        private const int VeprPadding = 0xFF;
        /// <summary>
        /// Key passed to JigExtensions.FileExistenceCheck when the request gives no table file
        /// name.
        /// </summary>
        private const string VeepromDataIndex = "BD_VEEPROM_DATA";

        /// <summary>
        /// Set only when the BU code check fails; PasswordLock shows it and then clears it.
        /// </summary>
        protected string ErrorDetail { get; set; }

        /// <summary>
        /// Built by SetupNDrive and read by RequestAndResponse when IsNDrive is true; stays null
        /// until SetupNDrive runs.
        /// </summary>
        private Dictionary<string, Tuple<JigJsonDrive.RequestVeepromInit,
            JigJsonDrive.ResponseVeepromInit>> fwModeDicNDrive;

        /// <summary>
        /// Built by SetupTDrive and used when IsNDrive is false; stays null until SetupTDrive runs.
        /// </summary>
        private Dictionary<string, Tuple<JigJsonDrive.RequestVeepromInit,
        JigJsonDrive.ResponseVeepromInit>> fwModeDicTDrive;

        /// <summary>
        /// Read once when the object is built; it selects the request and response pair in
        /// RequestAndResponse.
        /// </summary>
        private readonly string buModelName = JigFactoryIni.DriveSettings.BuModelName;

        /// <summary>
        /// Each entry holds a name, a unit and a value, and only the value at index 2 changes. The
        /// values persist in the instance between calls, so a later run keeps earlier values until
        /// it overwrites them. UploadDriveResults sends all entries.
        /// </summary>
        private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>()
        {
            { DataLogKey.VEepromWrite, new string[] { "V.EEPROM WRITE", "[N/A]", "NG" } },
            { DataLogKey.LddMemWriteCount, new string[] { "LDD Memory Write Count", "[dec]", "-" } },
            { DataLogKey.DriveSerial, new string[] { "DRIVE SERIAL", "[N/A]", "-" } },
            { DataLogKey.OpuSerial, new string[] { "OPU SERIAL", "[N/A]", "-" } },
            { DataLogKey.OpReadData, new string[] { "OP_READ_DATA", "[N/A]", "-" } },
        };

        /// <summary>
        /// Keys into dataLogDic, one per uploaded result row.
        /// </summary>
        private enum DataLogKey
        {
            VEepromWrite,
            LddMemWriteCount,
            DriveSerial,
            OpuSerial,
            OpReadData,
        }
        #endregion

        public VEepromInit3(DiagCommand diagCommand) : base(diagCommand) { }

        /// <summary>Nドライブ、設定情報登録</summary>
        public async Task SetupNDrive(Dictionary<string, JigJsonDrive.RequestVeepromInit> reqData,
            Dictionary<string, JigJsonDrive.ResponseVeepromInit> resData)
        {
            try
            {
                // Rebuilt on every call, so earlier settings are dropped; a key is kept only if it
                // appears in both reqData and resData.
                fwModeDicNDrive = new Dictionary<string, Tuple<JigJsonDrive.RequestVeepromInit, JigJsonDrive.ResponseVeepromInit>>();
                foreach (var req in reqData)
                {
                    if (resData.ContainsKey(req.Key))
                    {
                        var res = resData[req.Key];
                        fwModeDicNDrive.Add(req.Key, new Tuple<JigJsonDrive.RequestVeepromInit, JigJsonDrive.ResponseVeepromInit> (req.Value, res));
                    }
                }
                // Awaits an already completed task, so the method runs synchronously.
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                // Any failure, such as a null argument, is rethrown wrapped in JigCustomException.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>Tドライブ、設定情報登録</summary>
        public async Task SetupTDrive(Dictionary<string, JigJsonDrive.RequestVeepromInit> reqData,
            Dictionary<string, JigJsonDrive.ResponseVeepromInit> resData)
        {
            try
            {
                // Same pairing as SetupNDrive but stored for T drives; keys missing from resData
                // are skipped silently.
                fwModeDicTDrive = new Dictionary<string, Tuple<JigJsonDrive.RequestVeepromInit, JigJsonDrive.ResponseVeepromInit>>();
                foreach (var req in reqData)
                {
                    if (resData.ContainsKey(req.Key))
                    {
                        var res = resData[req.Key];
                        fwModeDicTDrive.Add(req.Key, new Tuple<JigJsonDrive.RequestVeepromInit, JigJsonDrive.ResponseVeepromInit>(req.Value, res));
                    }
                }
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>パスワードロック</summary>
        public async Task PasswordLock(Dictionary<string, JigJsonDrive.RequestData> reqData,
            Dictionary<string, JigJsonDrive.ResponseData> resData)
        {
            try
            {
                // Does nothing unless the BU code check in RequestAndResponse failed since the
                // last call.
                if (ErrorDetail != null)
                {
                    JigForm.Instance.PasswordLock(ErrorDetail, "<ADMIN_PASSWORD>");
                    // Cleared so that the lock is shown only once per mismatch.
                    ErrorDetail = null;
                }
               
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>リクエスト&レスポンス処理</summary>
        public async Task RequestAndResponse(Dictionary<string, JigJsonDrive.RequestData> reqData, 
            Dictionary<string, JigJsonDrive.ResponseData> resData)
        {
            // Names used in the start and end debug log lines; the end line is written from
            // finally.
            var className = this.GetType().Name;
            var funcName = "RequestAndResponse";
            JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " Start");

            // Image assembled in memory and written to the drive in one transfer later on.
            var buff_vepr = new byte[VeprLen];

            try
            {
                #region 事前準備
                JigLogManager.Instance.SetInfoAsync("$$$$$ Drive Type : " + DriveTypeString);
                // The matching Setup method must have run first; otherwise the field is null and
                // ContainsKey throws, which is wrapped like any other failure.
                var fwModeDic = IsNDrive ? fwModeDicNDrive : fwModeDicTDrive;
                if (!fwModeDic.ContainsKey(buModelName))
                {
                    var errMsg = "Can not found request BUModelName : " + buModelName;
                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new FormatException(errMsg);
                }
                var buReq = fwModeDic[buModelName].Item1;
                if (!fwModeDic.ContainsKey(buModelName))
                {
                    var errMsg = "Can not found response BUModelName : " + buModelName;
                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new FormatException(errMsg);
                }
                var buRes = fwModeDic[buModelName].Item2;
                JigLogManager.Instance.SetInfoAsync(string.Format("Buff_VEPR Memory. Length : {0} / Padding : {1}", VeprLen, VeprPadding));
                // Pads every byte with 0xFF, so any byte that no later step sets is written as
                // 0xFF.
                for (int i = 0; i < buff_vepr.Length; i++) { buff_vepr[i] = VeprPadding; }
                #endregion

                #region VU Command 受付許可設定
                JigLogManager.Instance.SetInfoAsync("VU Command receiving permit.");
                var vuInit = new VuInit();

                // Sends the First and then the Second VU command; their responses are not
                // inspected.
                var cdbReq1 = vuInit.GetRequestCdbData(VuInit.CdbName.First);
                var diagReq1 = CdbRequestToDiagRequest(cdbReq1);
                var diagRes1 = await DiagIf.TransportDriveAtapiCommand(diagReq1);

                var cdbReq2 = vuInit.GetRequestCdbData(VuInit.CdbName.Second);
                var diagReq2 = CdbRequestToDiagRequest(cdbReq2);
                var diagRes2 = await DiagIf.TransportDriveAtapiCommand(diagReq2);
                #endregion

                #region V-EEPROM 初期化同期
                JigLogManager.Instance.SetInfoAsync("V-EEPROM Initialize.");
                var veepromInit = new VuEepromInitialize();
                var initTableHex = string.Empty;

                // Hex string from the request settings; its decoded bytes supply the initialize
                // sub-function codes.
                initTableHex = buReq.Initialize;

                JigLogManager.Instance.SetInfoAsync("V-EEPROM Initialize BUModelName : "
                    + buModelName + " / InitTable : " + initTableHex);
                var initTable = JigExtensions.HexChange2Byte(initTableHex);

                // The first four table bytes become codes 1 to 4 and bytes 4 to 7 become code 5. A
                // table shorter than four bytes throws on indexing, and a shorter tail gives code
                // 5 fewer than four bytes.
                var request = new VuEepromInitialize.RequestData
                {
                    SubFunctionCode1 = initTable[0],
                    SubFunctionCode2 = initTable[1],
                    SubFunctionCode3 = initTable[2],
                    SubFunctionCode4 = initTable[3],
                    SubFunctionCode5 = initTable.Skip(4).Take(4).ToArray(),
                };
                request = veepromInit.GetRequestCdbData(request);
                var reqNew = CdbRequestToDiagRequest(request);
                var response = await DiagIf.TransportDriveAtapiCommand(reqNew);
                var resultCode = veepromInit.ExtractResponseCdbData(response.TransferData);
                // Joins two result bytes big-endian: for example 0x12 and 0x34 give 0x1234, logged
                // as "1234". Any value other than zero stops the run.
                var errorCode = (ushort)(resultCode.ErrorCodeData.ResultData[0] << 8 | resultCode.ErrorCodeData.ResultData[1]);
                var vepInitMsg = "V-EEPROM Initialize ErrorCode : " + errorCode.ToString("X4");
                if (errorCode == 0)
                {
                    vepInitMsg = "OK " + vepInitMsg;
                    JigLogManager.Instance.SetInfoAsync(vepInitMsg);
                }
                else
                {
                    vepInitMsg = "NG " + vepInitMsg;
                    JigLogManager.Instance.SetErrorAsync(vepInitMsg);
                    throw new FormatException(vepInitMsg);
                }
                #endregion

                #region Request InitTable
                JigLogManager.Instance.SetInfoAsync("InitTable read and check.");
                var veepromBuff = new ReadBuff();
                // Reads 8192 bytes from buffer 0x80 at offset 0, in mode 2, which is the current
                // V-EEPROM content.
                var requestBuff = new ReadBuff.RequestData
                {
                    Mode = 2,
                    BufferId = 0x80,
                    BufferOffset = new byte[3],
                    AllocationLen = new byte[] { 0x00, 0x20, 0x00 }
                };
                requestBuff = veepromBuff.GetRequestCdbData(requestBuff);
                var diagRequestBuff = CdbRequestToDiagRequest(requestBuff);
                var diagResponseBuff = await DiagIf.TransportDriveAtapiCommand(diagRequestBuff);
                var responseBuff = veepromBuff.ExtractResponseCdbData(diagResponseBuff.TransferData);

                veepromBuff.CurrentCheckSum(responseBuff);

                // The read-back becomes the base image, and a shorter response leaves its tail at
                // 0xFF. The table file, serial, revisions and OP data are then written over it in
                // that order, so later writes win at shared addresses.
                Buffer.BlockCopy(responseBuff.TransferData, 0, buff_vepr, 0, responseBuff.TransferData.Length);

                var vepDataPath = string.Empty;

                // With no VepData name, the path comes from FileExistenceCheck. Otherwise it is
                // built under the assembly's folder by joining FirmPath and VepData with plain
                // string concatenation, and a missing file stops the run.
                if (string.IsNullOrEmpty(buReq.VepData))
                {
                    vepDataPath = JigExtensions.FileExistenceCheck(VeepromDataIndex);
                }
                else
                {
                    vepDataPath = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(typeof(JigMain).Assembly.Location),
                        Properties.Settings.Default.FirmPath + buReq.VepData);

                    if (!System.IO.File.Exists(vepDataPath))
                    {
                        JigLogManager.Instance.SetErrorAsync(vepDataPath + " File not found.");
                        throw new System.IO.FileNotFoundException(vepDataPath + " File not found.");
                    }
                }

                JigLogManager.Instance.SetInfoAsync("Additional table writing to Buff_VEPR. " + vepDataPath);
                var vepData = new System.IO.StreamReader(vepDataPath);
                // Each non-empty line must be "address<TAB>value" in hex. For example, "1A\tFF"
                // sets buff_vepr[0x1A] to 0xFF. A line with no tab or more than one tab throws,
                // and an address past 0x1FFF fails on the array index.
                while(vepData.Peek() != -1)
                {
                    var line = vepData.ReadLine();
                    if (line == string.Empty) { continue; }
                    var dataArray = line.Split('\t');
                    if (dataArray.Count() != 2)
                    {
                        var errMsg = "VEEPROM additional table data format is incorrect. [" + line + "]";
                        JigLogManager.Instance.SetErrorAsync(errMsg);
                        throw new FormatException(errMsg);
                    }
                    JigLogManager.Instance.SetInfoAsync("VEP ADDR:" + dataArray[0] + " DATA:" + dataArray[1]);
                    buff_vepr[Convert.ToInt32(dataArray[0], 16)] = Convert.ToByte(dataArray[1], 16);
                }
               
                JigLogManager.Instance.SetInfoAsync("DriveSerial writing to Buff_VEPR.");
                // With no scanned serial, the serial area keeps its earlier bytes and the DRIVE
                // SERIAL log value stays "-".
                if (JigStoreCmdResponse.Common.DriveSerial.Data == null)
                {
                    // ドライブシリアルが取得できていない場合は書かない。
                    JigLogManager.Instance.SetWarnAsync("Drive serial is not scan.");
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("Drive serial: " + JigStoreCmdResponse.Common.DriveSerial.Data);
                    dataLogDic[DataLogKey.DriveSerial][2] = JigStoreCmdResponse.Common.DriveSerial.Data;
                    var ds = System.Text.Encoding.ASCII.GetBytes(JigStoreCmdResponse.Common.DriveSerial.Data);
                    for (int i = 0; i < ds.Length; i++)
                    {
                        // ASCII bytes of the serial start at address 0x00; any that reach 0x20
                        // onward are later replaced by the software revision.
                        buff_vepr[0x00 + i] = ds[i];
                    }
                }

                JigLogManager.Instance.SetInfoAsync("FW Rev writing to Buff_VEPR.");
                var inquiry = new Inquiry();
                // The last four bytes of the inquiry result data are taken as the firmware
                // revision and placed at 0x24 to 0x27.
                var cdb1 = inquiry.GetRequestCdbData(InquriyDataSize);
                var diag1 = CdbRequestToDiagRequest(cdb1);
                var res1 = await DiagIf.TransportDriveAtapiCommand(diag1);
                var inq = inquiry.ExtractResponseCdbData(res1.TransferData);
                var fwrev = inq.InquiryData.ResultData.Skip(inq.InquiryData.ResultData.Length - 4).ToArray();
                for (int i = 0; i < fwrev.Length; i++)
                {
                    buff_vepr[0x24 + i] = fwrev[i];
                }
                JigLogManager.Instance.SetInfoAsync("FW Rev: " + JigExtensions.ToByteString(fwrev));

                JigLogManager.Instance.SetInfoAsync("Soft Rev writing to Buff_VEPR.");
                var softRev = new byte[4];
                var appVer = JigCommon.ApplicationVersion;
                softRev[0] = BitConverter.GetBytes(appVer.FileMajorPart)[0];
                softRev[1] = BitConverter.GetBytes(appVer.FileMinorPart)[0];
                softRev[2] = BitConverter.GetBytes(appVer.FileBuildPart)[0];
                softRev[3] = BitConverter.GetBytes(appVer.FilePrivatePart)[0];
                for (int i = 0; i < softRev.Length; i++)
                {
                    buff_vepr[0x20 + i] = softRev[i];
                }
                JigLogManager.Instance.SetInfoAsync("Soft Rev: " + JigExtensions.ToByteString(softRev));
                #endregion


                #region OP取得
                // Preset to NG so that a failure before these values are filled uploads NG instead
                // of an earlier value.
                dataLogDic[DataLogKey.LddMemWriteCount][2] = "NG";
                dataLogDic[DataLogKey.OpReadData][2] = "NG";

                JigLogManager.Instance.SetInfoAsync("OP Data Read.");
                var lddMemory = new ReadLddMemory();
               
                byte[] opData;

                // LDD Memory
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Barcode.OpData.Data))
                {
                    // With no OP data from the barcode, the OP data and the write count come from
                    // the drive's LDD memory.
                    var reqOpData = lddMemory.GetRequestCdbData();
                    var diagOpData = CdbRequestToDiagRequest(reqOpData);
                    var resOpData = await DiagIf.TransportDriveAtapiCommand(diagOpData);
                    var res = lddMemory.ExtractResponseCdbData(resOpData.TransferData);
                    var lddMemWriteCount = res.LddMemoryWriteCountData.ResultData[0];
                    // The count and OP data are logged and stored before the range check, so a
                    // failed run still uploads them.
                    dataLogDic[DataLogKey.LddMemWriteCount][2] = lddMemWriteCount.ToString("N");
                    JigLogManager.Instance.SetInfoAsync("LDD Memory Write Count: " + dataLogDic[DataLogKey.LddMemWriteCount][2]);
                    JigLogManager.Instance.SetInfoAsync("OP Data has read from LDD Memory.");
                    opData = res.OpDataData.ResultData;
                    JigStoreCmdResponse.Drive.OpData.Data = BitConverter.ToString(opData).Replace("-", string.Empty);
                    dataLogDic[DataLogKey.OpReadData][2] = JigStoreCmdResponse.Drive.OpData.Data;
                    JigLogManager.Instance.SetInfoAsync("OP Data: " + dataLogDic[DataLogKey.OpReadData][2]);
                    // Accepted write counts are 1 to 6; 0 or 7 stops the run.
                    if (lddMemWriteCount < 1 || lddMemWriteCount > 6)
                    {
                        throw new FormatException("Out of range LDD Memory Write Count. LDDMemoryWriteCount : " + lddMemWriteCount);
                    }
                    var rd = res.ResultData.ResultData;
                    var errorCodeData = res.ErrorCodeData.ResultData[0];
                    // A result other than ResultOk, or a non-zero error byte, goes to tryCatch.
                    // tryCatch always throws, so each switch branch ends the run; the branches
                    // differ only in the message text.
                    if (!rd.SequenceEqual(ResultOk) || errorCodeData != 0)
                    {
                        var errorCodeStr = Convert.ToString(errorCodeData);
                        switch (errorCodeData)
                        {
                            case 1:
                                var specUnsupported = JigNgDialogMsgMaker.Common.SpecJudge(
                                    "Unsupported OP. ErrorCode", errorCodeStr, "0x00");
                                tryCatch(rd, "Unsupported OP. ErrorCode: " + errorCodeStr, specUnsupported, ref res);
                                break;
                            case 2:
                                var specLdMode = JigNgDialogMsgMaker.Common.SpecJudge(
                                    "LD Mode NG. ErrorCode", errorCodeStr, "0x00");
                                tryCatch(rd, "LD Mode NG. ErrorCode: " + errorCodeStr, specLdMode, ref res);
                                break;
                            case 3:
                                var specCheckSum = JigNgDialogMsgMaker.Common.SpecJudge(
                                    "LDD Memory CheckSum NG. ErrorCode", errorCodeStr, "0x00");
                                tryCatch(rd, "LDD Memory CheckSum NG. ErrorCode: " + errorCodeStr, specCheckSum, ref res);
                                break;
                            default:
                                var specUnknown = JigNgDialogMsgMaker.Common.SpecJudge(
                                    "Unknown Error. ErrorCode", errorCodeStr, "0x00");
                                tryCatch(rd, "Unknown Error. ErrorCode: " + errorCodeStr, specUnknown, ref res);
                                break;
                        }
                    }
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("OP Data has read from barcode reader.");
                    JigStoreCmdResponse.Drive.OpData.Data = JigStoreCmdResponse.Barcode.OpData.Data;
                    // The barcode text is used as hex OP data, and the Drive store gets the same
                    // string.
                    opData = JigExtensions.HexChange2Byte(JigStoreCmdResponse.Drive.OpData.Data);
                    dataLogDic[DataLogKey.OpReadData][2] = JigStoreCmdResponse.Drive.OpData.Data;
                    JigLogManager.Instance.SetInfoAsync("OP Data: " + JigStoreCmdResponse.Barcode.OpData.Data);
                }

                // OPU Serial
                var opuSerial = BitConverter.ToUInt64(opData.Take(8).Reverse().ToArray(), 0).ToString();
                JigStoreCmdResponse.Drive.OpSerial.Data = opuSerial;
                dataLogDic[DataLogKey.OpuSerial][2] = opuSerial;
                JigLogManager.Instance.SetInfoAsync("OP Serial: " + opuSerial);

                // OPID Check
                JigLogManager.Instance.SetInfoAsync("OPID Check.");
                // Byte 8 as two hex digits, for example 0x0A gives "0A". The expected OpId is used
                // as a regular expression, so an unanchored pattern matches anywhere in that text.
                var resOpId = opData[8].ToString("X2");
                var exOpId = buRes.OpId;
                JigStoreCmdResponse.Drive.OpId.Data = resOpId;
                var opIdLog = "OPID Check ResOPID : " + resOpId + " / CheckOPID : " + exOpId;
                if (!Regex.IsMatch(resOpId, exOpId))
                {
                    opIdLog = "NG " + opIdLog;
                    JigLogManager.Instance.SetErrorAsync(opIdLog);
                    throw new FormatException(opIdLog);
                }
                JigLogManager.Instance.SetInfoAsync("OK " + opIdLog);

                // OP CheckSum
                JigLogManager.Instance.SetInfoAsync("OP Data CheckSum.");
                // Sums every byte except the last two into a 16-bit value that wraps past 0xFFFF.
                ushort opSum = 0;
                for (byte i = 0; i < opData.Length - 2; i++)
                {
                    opSum += opData[i];
                }
                // The stored sum is the last two bytes, each XORed with 0xFF and read big-endian.
                // For example, FE F0 gives 01 0F, which is 0x010F. A mismatch stops the run.
                var opCheckSum = (ushort)(((opData[opData.Length - 2] ^ VeprPadding) << 8) | ((opData[opData.Length - 1] ^ VeprPadding) & 0xFF));
                // These values are only address ranges for the log message, shown as four hex
                // digits.
                var opDataSumStr = (opData.Length - 3).ToString("X4");
                var calcSumStr = opSum.ToString("X4");
                var opCheckSumStr = (opData.Length - 2).ToString("X4");
                var opCheckMsgStr = (opData.Length - 1).ToString("X4");
                var opCsStr = opCheckSum.ToString("X4");
                var opCheckSumLogMsg = "OP Data 0x0000~" + opDataSumStr  + " DataSum : " + calcSumStr + " / " + opCheckSumStr + "~" + opCheckMsgStr + " CheckSum : " + opCsStr;
                if (opSum != opCheckSum)
                {
                    opCheckSumLogMsg = "NG " + opCheckSumLogMsg;
                    JigLogManager.Instance.SetErrorAsync(opCheckSumLogMsg);
                    throw new FormatException(opCheckSumLogMsg);
                }
                JigLogManager.Instance.SetInfoAsync("OK " + opCheckSumLogMsg);

                // BU Code
                var buCodeStr = opuSerial.Substring(0, 3);
                JigStoreCmdResponse.Drive.BuModelCode.Data = buCodeStr;
                JigLogManager.Instance.SetInfoAsync("Safety check. BuCode : "
                    + buCodeStr + " / Judge : " + string.Join(" ,", buRes.BuCode));
                var buResult = false;
                foreach(var data in buRes.BuCode)
                {
                    if (buCodeStr == data)
                    {
                        buResult = true;
                        break;
                    }
                }
                // On a mismatch the message is kept in ErrorDetail, so a later PasswordLock call
                // can show it.
                if (!buResult)
                {
                    ErrorDetail = "BU Code is not match Error.\nBU code("
                        + string.Join(",", buRes.BuCode) + ") : " + buCodeStr;
                    throw new FormatException(ErrorDetail);
                };

                // V-EEPROMに書込むOPデータをバッファに設定
                JigLogManager.Instance.SetInfoAsync("OP Data writing to Buff_VEPR.");
                // OP data starts at 0x100, and it is written only after the OPID, checksum and BU
                // code checks pass.
                for (int i = 0; i < opData.Length; i++)
                {
                    buff_vepr[0x100 + i] = opData[i];
                }
                #endregion

                // V-EEPROMにBuffer 書込

                JigLogManager.Instance.SetInfoAsync("Buff_VEPR write to V-EEPROM.");
                var writeBuffer = new WriteBuffer();
                // Writes the whole image to buffer 0x80 at offset 0, with the same mode and length
                // as the earlier read.
                var requestW = new WriteBuffer.RequestData
                {
                    Mode = 2,
                    BufferId = 0x80,
                    BufferOffset = new byte[] { 0x00, 0x00, 0x00 },
                    ParameterLen = new byte[] { 0x00, 0x20, 0x00 },
                    TransferData = buff_vepr,
                };
                requestW = writeBuffer.GetRequestCdbData(requestW);
                var diagRequestW = CdbRequestToDiagRequest(requestW);
                // The write response is not checked; the read-back compare that follows serves as
                // the check.
                await DiagIf.TransportDriveAtapiCommand(diagRequestW);

                JigLogManager.Instance.SetInfoAsync("V-EEPROM write data check.");
                veepromBuff = new ReadBuff();
                requestBuff = new ReadBuff.RequestData
                {
                    Mode = 2,
                    BufferId = 0x80,
                    BufferOffset = new byte[3],
                    AllocationLen = new byte[] { 0x00, 0x20, 0x00 }
                };
                var requestBuffNew = veepromBuff.GetRequestCdbData(requestBuff);
                var diagRequestBuffCheck = CdbRequestToDiagRequest(requestBuffNew);
                var diagResponseBuffCheck = await DiagIf.TransportDriveAtapiCommand(diagRequestBuffCheck);
                var responseBuffCheck = veepromBuff.ExtractResponseCdbData(diagResponseBuffCheck.TransferData);
                // Compares byte by byte over the returned length; the first difference stops the
                // run and reports its index in hex.
                for (int i = 0; i < responseBuffCheck.TransferData.Length; i++)
                {
                    if (buff_vepr[i] != responseBuffCheck.TransferData[i])
                    {
                        throw new FormatException("V-EEPROM write data Error. data is not match. index : 0x" + i.ToString("X"));
                    }
                }


                #region OP内展
                JigLogManager.Instance.SetInfoAsync("OP Data Internal Expantion.");
                // Sent only after the written data has been verified.
                var opAdj = new AdjustmentFlashParameter();
                var opAdjRe = opAdj.GetRequestCdbData();
                var diagOpAdj = CdbRequestToDiagRequest(opAdjRe);
                await DiagIf.TransportDriveAtapiCommand(diagOpAdj);
                #endregion

                // This value is set only when every step above succeeded; any exception leaves the
                // NG it started with.
                dataLogDic[DataLogKey.VEepromWrite][2] = "OK";

                return;
            }
            catch (Exception ex)
            {
                // Every failure leaves as a JigCustomException, and one already thrown by tryCatch
                // gets wrapped again.
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on both success and failure, so the data log always receives the current
                // values.
                UploadDriveResults();
                JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// Logs the message and throws it, then turns the caught exception into a
        /// JigCustomException. The exception is CDB-typed with the command result text when
        /// resultData differs from ResultOk, and a spec NG otherwise. It never returns normally,
        /// and res is read but not changed.
        /// </summary>
        private void tryCatch(byte[] resultData, string errorMessage, (string Item1, string Item2) specJudge,
            ref ReadLddMemory.ResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetErrorAsync(errorMessage);
                throw new FormatException(errorMessage);
            }
            catch (Exception ex)
            {
                // Both paths add the spec judge text; only the CDB path also adds the command name
                // and decoded result.
                if (!resultData.SequenceEqual(ResultOk))
                {
                    var mmm = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                    mmm.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                    mmm.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                    var cdbMsg = JigNgDialogMsgMaker.Drive.CdbCommandResult(res.ResultData.ResultData);
                    var msgA = cdbMsg.Item1;
                    var msgB = cdbMsg.Item2;
                    mmm.AddNgDialogIndividualMessage(msgA, msgB, true);
                    mmm.AddNgDialogIndividualMessage(specJudge.Item1, specJudge.Item2, true);
                    throw mmm;
                }

                var dataCheckEx = new JigCustomException(ex, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                dataCheckEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                dataCheckEx.AddNgDialogIndividualMessage(specJudge.Item1, specJudge.Item2, true);
                throw dataCheckEx;
            }
        }

        private void UploadDriveResults()
        {
            // One driveResult value is refilled and stored for each dataLogDic entry in
            // enumeration order.
            var driveResult = default(DriveDataLog.StoreProcess);
            foreach(var key in dataLogDic)
            {
                driveResult.KeyName = key.Value[0];
                driveResult.KeyType = key.Value[1];
                driveResult.Value = key.Value[2];
                DriveDataLog.Instance.Store(driveResult);
            }
        }
    }
}
