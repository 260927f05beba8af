/*
 * Sends commands to an optical drive and tells a PLC which disc is in or out, as a base for drive
 * test steps. Each command builds a CDB object, converts it with CdbRequestToDiagRequest and sends
 * it through DiagIf; JigCustomException is rethrown and other exceptions are wrapped in it. Media
 * names are sorted by regular expressions held in three tables: one maps to a diagnostic media
 * enum, one to PLC signal names and one to display colours. Drive and model checks read shared
 * state in JigStoreCmdResponse.Diag, and loading status is written back to
 * JigStoreCmdResponse.Drive. NgProcess and StartupRetry chain these commands into failure-capture
 * and restart sequences, and ResetDataLogItemName must create ExecCountDic before the count
 * methods are used.
 */
using LanteVo.Command.Cdb;
using static LanteVo.Command.Cdb.CdbBase;
using LanteVo.Command.Diag.Interface;
using LanteVo.Command.Plc.Interface;
using LanteVo.Common;
using LanteVo.Common.Log;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// Derived drive classes get the CDB-to-diagnostic plumbing and the PLC signalling from here.
    /// Every DiagIf call goes through the one DiagIf instance that the constructor builds around
    /// the given DiagCommand.
    /// </summary>
    internal abstract class DriveBase
    {
        /// <summary>
        /// These are the status strings a diagnostic ATAPI response can carry. LogSense and
        /// TestUnitReady join them with '|' into the response Judge, and NgProcess compares Status
        /// against DiagErrorStatus.
        /// </summary>
        protected const string DiagFinishedStatus = "finished";
        protected const string DiagErrorStatus = "error";
        /// <summary>
        /// GetInquiryFwMode returns these firmware mode strings: RC for CEX and Testkit models, RT
        /// for Devkit.
        /// </summary>
        private const string FwModeRc = "RC";
        private const string FwModeRt = "RT";
        /// <summary>
        /// ReadBuff returns a buffer of this size. It equals the allocation length 0x002000 sent in
        /// its read buffer request, so a full reply fills it exactly.
        /// </summary>
        private const int VeprLen = 8192;
        /// <summary>
        /// StartupRetry uses these poll periods while it waits: TestUnitReady goes out at most
        /// every 200 ms and LogSense at most every 2500 ms.
        /// </summary>
        private const int StartupRetryTestUnitReadyLoopTime = 200; /* ms */
        private const int StartupRetryLogSenseLoopTime = 2500; /* ms */
        /// <summary>
        /// None of these media patterns is anchored, so each can match anywhere in a name. Each one
        /// needs the media prefix followed by an underscore, for example "DVD-ROM_".
        /// </summary>
        private const string BdRomSl = ".*BD-ROM_.*SL.*";
        /// <summary>
        /// Matches BD-ROM dual-layer names unless 66 or 50 follows DL; the 50 GB and 66 GB patterns
        /// take those names. For example "BD-ROM_DL_50GB" fails the negative lookahead here but
        /// matches BdRomDl50gb.
        /// </summary>
        private const string BdRomDl = @"(?!.*BD-ROM_.*DL(.*66|.*50))(?=.*BD-ROM_.*DL).*";
        /// <summary>
        /// Matches BD-RE single-layer names unless 23 and then 25 follow SL; BdReSl23g25g takes
        /// those. For example "BD-RE_SL_25GB" matches here, while "BD-RE_SL_23-25GB" does not.
        /// </summary>
        private const string BdReSl = @"(?!.*BD-RE_.*SL.*23.*25)(?=.*BD-RE_.*SL).*";
        private const string BdrSl = ".*BD-R_.*SL.*";
        private const string BdrDl = ".*BD-R_.*DL.*";
        private const string DvdRomSl = ".*DVD-ROM_.*SL.*";
        private const string DvdRomPara = ".*DVD-ROM_.*Parallel.*";
        /// <summary>
        /// The plus sign is escaped because an unescaped + would act as a quantifier on the D
        /// before it.
        /// </summary>
        private const string DvdPlusrDl = @".*DVD\+R_.*DL.*";
        private const string DvdRwSl = ".*DVD-RW_.*SL.*";
        private const string Hlxr4020DvdRomOpo = ".*DVD-ROM_.*Opposite.*";
        private const string BdReSl23g25g = ".*BD-RE_.*SL.*23.*25.*";
        private const string BdReDl50g = ".*BD-RE_DL_.*50.*";
        private const string BdRomDl50gb = ".*BD-ROM_.*DL.*50.*";
        private const string BdRomDl66gb = ".*BD-ROM_.*DL.*66.*";
        private const string BdRomTl100gb = ".*BD-ROM_.*TL.*";
        private const string BdrTl100gb = ".*BD-R_.*TL.*";
        private const string BdrQl128gb = ".*BD-R_.*QL.*";
        private const string BdreTl100gb = ".*BD-RE_.*TL.*";
        /// <summary>
        /// RequestPlcDiscIn, RequestPlcDiscOut and RequestPlcConfirm read this table and stop at
        /// the first entry that matches. The empty key builds a Regex that matches any string, so
        /// it works as a catch-all. An empty media name, such as the one RequestPlcDiscOut puts in
        /// place of null, matches only that entry and yields "DiscOut".
        /// </summary>
        private readonly Dictionary<string, string> plcDiscInDic = new Dictionary<string, string>()
        {
            { DvdRomSl, "Disc1In" },
            { BdRomTl100gb, "Disc3In" },
            { BdrDl, "Disc2In" },
            { BdrTl100gb, "Disc2In" },
            { string.Empty, "DiscOut" }
        };
        /// <summary>
        /// GetStartDriveAgingDiscMedia uses this table to map each diagnostic media enum value to
        /// its name pattern. NotSupported has an empty pattern, and that method skips it, so the
        /// catch-all never selects NotSupported.
        /// </summary>
        private readonly Dictionary<LanteVo.Command.Diag.Interface.DiagIf.DiscMedia, string> mediaTypeDic = new Dictionary<LanteVo.Command.Diag.Interface.DiagIf.DiscMedia, string>()
        {
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.NotSupported,   string.Empty },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.BdRom_Sl,       BdRomSl },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.BdRom_Dl,       BdRomDl },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.BdRe_Sl,        BdReSl },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.BdR_Sl,         BdrSl },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.BdR_Dl,         BdrDl },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.DvdRom_Single,  DvdRomSl },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.DvdRom_Parallel,DvdRomPara },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.DvdPlusR_Dl,    DvdPlusrDl },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.DvdRW_Sl,       DvdRwSl },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.Hlxr4020_DvdRom_Opo, Hlxr4020DvdRomOpo },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.BdRe_Single_23g25g, BdReSl23g25g },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.BdRe_Dual_50g, BdReDl50g },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.BdRom_Dl_50gb, BdRomDl50gb },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.BdRom_Dl_66gb, BdRomDl66gb },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.BdRom_Tl_100gb, BdRomTl100gb },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.BdR_Tl_100gb, BdrTl100gb },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.BdR_Ql_128gb, BdrQl128gb },
            { LanteVo.Command.Diag.Interface.DiagIf.DiscMedia.BdRe_Tl_100gb, BdreTl100gb }
        };
        /// <summary>
        /// GetMediaColor reads display colours from this table. The empty key matches any name, so
        /// it works as the default, Black.
        /// </summary>
        private readonly Dictionary<string, Color> mediaColorDic = new Dictionary<string, Color>()
        {
            { BdRomTl100gb, Color.Blue },
            { BdrTl100gb, Color.Yellow },
            { string.Empty, Color.Black }
        };

        /// <summary>
        /// Stores the diagnostic command channel and builds the DiagIf wrapper that every drive
        /// command in this class is sent through.
        /// </summary>
        public DriveBase( DiagCommand diagCommand )
        {
            DiagCommand = diagCommand;
            DiagIf = new LanteVo.Command.Diag.Interface.DiagIf(DiagCommand);
        }

        protected DiagCommand DiagCommand { get; set; }
        protected LanteVo.Command.Diag.Interface.DiagIf DiagIf { get; set; }

        /// <summary>
        /// These are the two-byte LogSense data sizes; the LogSense warning prints them as 8000 and
        /// 2000 hex. NgProcess tries the full size first and falls back to the error size. Each get
        /// returns a new array.
        /// </summary>
        protected byte[] LogFullSize => new byte[] { 0x80, 0x00 };
        protected byte[] LogErrorSize => new byte[] { 0x20, 0x00 };
        /// <summary>
        /// [get] 機種判定
        /// </summary>
        protected bool IsNDrive
        {
            // Reads the hardware type stored in JigStoreCmdResponse.Diag, so that type must be set
            // before this is used. The first case gives true and Devkit gives false. Every other
            // value, including None and an unset type, throws ArgumentException, and
            // DriveTypeString and StartupRetry pass that error on.
            get
            {
                bool isND = false;
                switch (JigStoreCmdResponse.Diag.HwType.Data)
                {
                    // N-Drive(PS5)
                    case JigStoreCmdResponse.Diag.HwTypeEnum.PS5:
                        isND = true;
                        break;
                    // T-Drive(Devkit)
                    case JigStoreCmdResponse.Diag.HwTypeEnum.Devkit:
                        isND = false;
                        break;
                    case JigStoreCmdResponse.Diag.HwTypeEnum.PS5DE:
                        throw new ArgumentException("Drive does not exist.");
                    case JigStoreCmdResponse.Diag.HwTypeEnum.None:
                        throw new ArgumentException("HW Type is none.");
                    // 未設定
                    default:
                        throw new ArgumentException("HW Type is not set.");
                }
                return isND;
            }
        }
        protected bool IsCex
        {
            get
            {
                bool isCex = false;
                // A CEX model gives true, Testkit and Devkit give false, and any other stored
                // model type throws ArgumentException.
                switch (JigStoreCmdResponse.Diag.ModelType.Data)
                {
                    case JigStoreCmdResponse.Diag.ModelTypeEnum.CEX:
                        isCex = true;
                        break;
                    case JigStoreCmdResponse.Diag.ModelTypeEnum.Testkit:
                    case JigStoreCmdResponse.Diag.ModelTypeEnum.Devkit:
                        isCex = false;
                        break;
                    // 未設定
                    default:
                        throw new ArgumentException("Model Type is not set.");
                }
                return isCex;
            }
        }
        protected string DriveTypeString
        {
            get
            {
                string str;
                // Throws whenever IsNDrive throws, so the hardware type must be stored before this
                // is read.
                if (IsNDrive)
                {
                    str = "N-Drive";
                }
                else
                {
                    str = "T-Drive";
                }
                return str;
            }
        }
        /// <summary>
        /// The inquiry data size, 0xA0, is 160 bytes.
        /// </summary>
        protected byte InquriyDataSize => 0xA0;
        /// <summary>
        /// [get] Result "OK"
        /// </summary>
        protected byte[] ResultOk => new byte[2] { 0x4F, 0x4B };
        /// <summary>
        /// [get] LogFolder名
        /// </summary>
        private string LogFolderName => "NGLog";

        /// <summary>
        /// [get] DiscOut visible時の、2Byte目のシフト値 
        /// </summary>
        private int DiscOutSWShift => 7;
        /// <summary>
        /// [get] DiscIn visible時の、2Byte目のシフト値 
        /// </summary>
        private int DiscInSWShift => 6;
        /// <summary>
        /// [get] Chuck SW 情報の、2Byte目のシフト値 
        /// </summary>
        private int SwChuckShift => 5;
        /// <summary>
        /// [get] Eject SW 情報の、2Byte目のシフト値 
        /// </summary>
        private int SwEjectShift => 4;
        /// <summary>
        /// [get] Chkmiss flag visible時の、1Byte目のシフト値 
        /// </summary>
        private int ChkmissFlagShift => 3;
        /// <summary>
        /// [get] DiscOut maskシフト値 
        /// </summary>
        private int DiscOutmaskShift => 2;
        /// <summary>
        /// [get] DiscIn maskシフト値 
        /// </summary>
        private int DiscInmaskShift => 1;
        /// <summary>
        /// [get] 1bit Value
        /// </summary>
        private byte GetBit => 0x01;

        /// <summary>
        /// [get/set] メディアごとの実行カウント
        /// </summary>
        private Dictionary<string, int> ExecCountDic { get; set; }

        /// <summary>
        /// Copies the CDB bytes, protocol, allocation length and outgoing data from a CDB request
        /// into the diagnostic request type. AttapiProtocol on the CDB side feeds AtapiProtocol
        /// here. Every drive command in this class goes through this conversion.
        /// </summary>
        protected LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandRequestData CdbRequestToDiagRequest(CdbRequestBase cdbRequest)
            => new LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandRequestData()
            {
                AtapiCommand = cdbRequest.CdbData,
                AtapiProtocol = cdbRequest.AttapiProtocol,
                AllocationLength = cdbRequest.AllocationLength,
                TransferData = cdbRequest.TransferData
            };

        #region 各種判定メソッド
        /// <summary>
        /// メディア名情報抽出メソッド
        /// </summary>
        /// <param name="mediaName"></param>
        /// <returns></returns>
        protected string ExtractMediaName(string mediaName)
        {
            // Removes everything from the first underscore that is followed by a digit up to the
            // last CAV or CLV, because .* is greedy. For example "BD-R_SL_25GB_4x_CLV" becomes
            // "BD-R_SL". A name without such a run comes back unchanged.
            var pattern = @"_[0-9].*C[AL]V";
            var namePart = Regex.Replace(mediaName, pattern, string.Empty);
            return namePart;
        }

        /// <summary>
        /// [メソッド] 判定 正規表現 with 例外
        /// </summary>
        /// <param name="resData"></param>
        /// <param name="pattern"></param>
        protected void IsMatch(string resData, string pattern)
        {
            // Uses the pattern as given and unanchored, so a match anywhere in resData passes. A
            // miss throws instead of returning false.
            if (!Regex.IsMatch(resData, pattern))
            {
                throw new ArgumentException("Judgement is false.");
            }
        }

        /// <summary>
        /// [メソッド] 判定 以上
        /// </summary>
        /// <typeparam name="T">要素の型</typeparam>
        /// <param name="resData">取得データ</param>
        /// <param name="upperValue">基準値</param>
        /// <param name="exceptionFlag">エラー発生時の挙動 true:Exception false:想定外データを取得しても停止しない</param>
        /// <returns>true:OK false:NG</returns>
        protected bool UpperCompare<T>(string resData, string upperValue, bool exceptionFlag = true)
        {
            // 型判定
            Type t = typeof(T);
            // Checks that resData <= upperValue. For integer types, resData is parsed as hex but
            // upperValue as decimal through Convert, so resData "1A" (26) against "30" passes
            // while "20" (32) fails. Signed types read hex as two's complement, so sbyte "FF" is
            // -1. Any T not listed below throws.
            try
            {
                if (t == typeof(byte))
                {
                    if (Byte.Parse(resData, System.Globalization.NumberStyles.AllowHexSpecifier) > Convert.ToByte(upperValue))
                    {
                        throw new ArgumentException("Judgement is false.");
                    }
                }
                else if (t == typeof(sbyte))
                {
                    if (SByte.Parse(resData, System.Globalization.NumberStyles.AllowHexSpecifier) > Convert.ToSByte(upperValue))
                    {
                        throw new ArgumentException("Judgement is false.");
                    }
                }
                else if (t == typeof(ushort))
                {
                    if (UInt16.Parse(resData, System.Globalization.NumberStyles.AllowHexSpecifier) > Convert.ToUInt16(upperValue))
                    {
                        throw new ArgumentException("Judgement is false.");
                    }
                }
                else if (t == typeof(short))
                {
                    if (Int16.Parse(resData, System.Globalization.NumberStyles.AllowHexSpecifier) > Convert.ToInt16(upperValue))
                    {
                        throw new ArgumentException("Judgement is false.");
                    }
                }
                else if (t == typeof(uint))
                {
                    if (UInt32.Parse(resData, System.Globalization.NumberStyles.AllowHexSpecifier) > Convert.ToUInt32(upperValue))
                    {
                        throw new ArgumentException("Judgement is false.");
                    }
                }
                else if (t == typeof(int))
                {
                    if (Int32.Parse(resData, System.Globalization.NumberStyles.AllowHexSpecifier) > Convert.ToInt32(upperValue))
                    {
                        throw new ArgumentException("Judgement is false.");
                    }
                }
                else if (t == typeof(double))
                {
                    // The double branch parses both values as decimal, not hex. For example "12.5"
                    // against "12" fails.
                    if (Double.Parse(resData) > Convert.ToDouble(upperValue))
                    {
                        throw new ArgumentException("Judgement is false.");
                    }
                }
                else
                {
                    throw new ArgumentException("Judgement is false.");
                }
            }
            catch (Exception ex)
            {
                // Parse failures, overflows and failed judgements all end up here. With
                // exceptionFlag false they become a false result instead of an exception.
                if (exceptionFlag)
                {
                    throw ex;
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// [メソッド] 判定 以下
        /// </summary>
        /// <typeparam name="T">要素の型</typeparam>
        /// <param name="resData">取得データ</param>
        /// <param name="lowerValue">基準値</param>
        /// <param name="exceptionFlag">エラー発生時の挙動 true:Exception false:想定外データを取得しても停止しない</param>
        /// <returns>true:OK false:NG</returns>
        protected bool LowerCompare<T>(string resData, string lowerValue, bool exceptionFlag = true)
        {
            // 型判定
            Type t = typeof(T);
            // Checks that resData >= lowerValue, with the same parsing as UpperCompare: hex for
            // resData, decimal for lowerValue, and decimal for double. For byte, resData "0A" (10)
            // against lowerValue "12" fails because 12 > 10.
            try
            {
                if (t == typeof(byte))
                {
                    if (Convert.ToByte(lowerValue) > Byte.Parse(resData, System.Globalization.NumberStyles.AllowHexSpecifier))
                    {
                        throw new ArgumentException("Judgement is false.");
                    }
                }
                else if (t == typeof(sbyte))
                {
                    if (Convert.ToSByte(lowerValue) > SByte.Parse(resData, System.Globalization.NumberStyles.AllowHexSpecifier))
                    {
                        throw new ArgumentException("Judgement is false.");
                    }
                }
                else if (t == typeof(ushort))
                {
                    if (Convert.ToUInt16(lowerValue) > UInt16.Parse(resData, System.Globalization.NumberStyles.AllowHexSpecifier))
                    {
                        throw new ArgumentException("Judgement is false.");
                    }
                }
                else if (t == typeof(short))
                {
                    if (Convert.ToInt16(lowerValue) > Int16.Parse(resData, System.Globalization.NumberStyles.AllowHexSpecifier))
                    {
                        throw new ArgumentException("Judgement is false.");
                    }
                }
                else if (t == typeof(uint))
                {
                    if (Convert.ToUInt32(lowerValue) > UInt32.Parse(resData, System.Globalization.NumberStyles.AllowHexSpecifier))
                    {
                        throw new ArgumentException("Judgement is false.");
                    }
                }
                else if (t == typeof(int))
                {
                    if (Convert.ToInt32(lowerValue) > Int32.Parse(resData, System.Globalization.NumberStyles.AllowHexSpecifier))
                    {
                        throw new ArgumentException("Judgement is false.");
                    }
                }
                else if (t == typeof(double))
                {
                    if (Convert.ToDouble(lowerValue) > Double.Parse(resData))
                    {
                        throw new ArgumentException("Judgement is false.");
                    }
                }
                else
                {
                    throw new ArgumentException("Judgement is false.");
                }
            }
            catch (Exception ex)
            {
                // With exceptionFlag false, any failure returns false, including an unparsable
                // value or an unsupported T.
                if (exceptionFlag)
                {
                    throw ex;
                }
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// [メソッド] Drive NGProcess
        /// </summary>
        protected async Task NgProcess(string mediaName)
        {
            // Runs the capture steps in a fixed order: log sense, servo stop, loading status,
            // V-EEPROM read, and finally eject with the PLC DiscOut signal. Each step runs in
            // Task.Run and is awaited through WaitNgStep, which logs and swallows its exception.
            // So a failing step does not keep the later ones from running.
            string className = GetType().Name;
            string funcName = "NgProcess";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            string ngProcess = "$$$$$ NG Process:";

            // Awaits one step and logs its failure under the step label. A JigCustomException adds
            // its AppendMessage; any other exception adds its Message.
            async Task WaitNgStep(Task task, string message)
            {
                try
                {
                    await task;
                }
                catch (JigCustomException jigException)
                {
                    JigLogManager.Instance.SetErrorAsync(ngProcess + " " + message + " error." + jigException.AppendMessage);
                }
                catch (Exception execption)
                {
                    JigLogManager.Instance.SetErrorAsync(ngProcess + " " + message + " error." + execption.Message);
                }
            }

            try
            {
                string inspection = "Get LogSense";
                // Reads the full log page first. If the diagnostic status is error, it tries the
                // smaller error size. If that also fails on the first pass, it remounts the drive
                // and repeats once. The second pass exits whatever the result, so the loop runs at
                // most twice.
                Task getLogsense = Task.Run(async () => {
                    bool retry = false;
                    LanteVo.Command.Cdb.LogSense logSense;
                    while (true)
                    {
                        // On the second pass the label gets " Retry" appended. The lambda writes
                        // to the captured inspection variable, which it shares with the outer
                        // method.
                        inspection = inspection + (retry ? " Retry" : string.Empty);
                        JigLogManager.Instance.SetInfoAsync(ngProcess + " " + inspection + ".");
                        logSense = new LanteVo.Command.Cdb.LogSense();
                        // Full Page Log Get (0x00 - 0x80) [if Library is over 1000000 Logs, Error occur.]
                        var senseLogRes = await LogSense(mediaName, logSense.LogPageCode, LogFullSize);
                        if (!senseLogRes.Status.Equals(DiagErrorStatus))
                        {
                            break;
                        }
                        senseLogRes = await ErrorSenseLog(mediaName, logSense.LogPageCode, LogErrorSize);
                        if (retry || !senseLogRes.Status.Equals(DiagErrorStatus))
                        {
                            break;
                        }
                        // Unmounts and then mounts the drive before the single retry.
                        await DiagIf.UnmountDrive();
                        await DiagIf.MountDrive();
                        retry = true;
                    }
                    // Once the loop exits normally, reads the error log page and then applies the
                    // collected sense logs. This happens whether or not the earlier page reads
                    // returned data.
                    await ErrorSenseLog(mediaName, logSense.ErrorLogPageCode, LogErrorSize);
                    DriveSenseLog.Instance.Apply();
                });
                await WaitNgStep(getLogsense, inspection);

                // Each label is reassigned only after the previous step's task has been awaited,
                // so each lambda logs its own label.
                inspection = "Servo Stop";
                Task drvStopDrive = Task.Run(async () => {
                    JigLogManager.Instance.SetInfoAsync(ngProcess + " " + inspection + ".");
                    // DiscStopForRetry stops the disc and then waits 5.5 s.
                    await DiscStopForRetry();
                });
                await WaitNgStep(drvStopDrive, inspection);

                inspection = "Get Loading Status";
                Task getLoadingData = Task.Run(async () =>
                {
                    JigLogManager.Instance.SetInfoAsync(ngProcess + " " + inspection + ".");
                    // VuInit sends its two CDBs before GetLoadingData runs; GetLoadingData writes
                    // its results into JigStoreCmdResponse.Drive.
                    await VuInit();
                    await GetLoadingData();
                });
                await WaitNgStep(getLoadingData, inspection);

                inspection = "Read V-EEPROM";
                Task readBuff = Task.Run(async () =>
                {
                    JigLogManager.Instance.SetInfoAsync(ngProcess + " " + inspection + ".");
                    // ReadBuff returns an 8192-byte buffer, which is handed to VEepromLog for
                    // storage.
                    byte[] buffVepr = await ReadBuff();
                    VEepromLog.Instance.Store(buffVepr);
                });
                await WaitNgStep(readBuff, inspection);

                inspection = "Disc Eject";
                Task ejectDrive = Task.Run(async () => {
                    JigLogManager.Instance.SetInfoAsync(ngProcess + " " + inspection + ".");
                    await DiscEject();
                    JigLogManager.Instance.SetInfoAsync(ngProcess + " PLC DiscOut signal write.");
                    // The PLC DiscOut signal goes out only on an auto product line; the eject
                    // command itself is sent in either case.
                    if (JigFactoryIni.LineSettings.AutoProductLine)
                    {
                        await RequestPlcDiscOut(mediaName);
                    }
                });
                await WaitNgStep(ejectDrive, inspection);
            }
            catch (JigCustomException jigCustomException)
            {
                JigLogManager.Instance.SetErrorAsync($"Drive NG process error. {jigCustomException.AppendMessage}");
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync($"Drive NG process error. {ex.Message}");
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// メソッド Start-up時LogSense
        /// </summary>
        protected async Task<LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandResponseData> StartUpSenseLog(string mediaName, byte pageCode, byte[] length)
        {
            string className = GetType().Name;
            string funcName = "StartUpSenseLog";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            try
            {
                // The three LogSense variants differ only in the sink that receives the transfer
                // data. This one stores it as start-up data under the media name. The sink runs
                // only when the read finished and returned data.
                return await LogSense(pageCode, length, (transfer) =>
                {
                    DriveSenseLog.Instance.StartUpStore(mediaName, transfer);
                });
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// メソッド エラー発生時 LogSense 取得
        /// </summary>
        protected async Task<LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandResponseData> ErrorSenseLog(string mediaName, byte pageCode, byte[] length)
        {
            string className = GetType().Name;
            string funcName = "ErrorSenseLog";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            try
            {
                // ErrorSave gets the concrete class name from GetType as well as the media name
                // and the transfer data.
                return await LogSense(pageCode, length, (transfer) =>
                {
                    DriveSenseLog.Instance.ErrorSave(mediaName, className, transfer);
                });
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// メソッド LogSense
        /// </summary>
        protected async Task<LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandResponseData> LogSense(string mediaName, byte pageCode, byte[] length)
        {
            string className = GetType().Name;
            string funcName = "LogSense";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            try
            {
                // Store gets the media name, the concrete class name and the transfer data.
                // NgProcess and StartupRetry call this variant for their full-size reads.
                return await LogSense(pageCode, length, (transfer) =>
                {
                    DriveSenseLog.Instance.Store(mediaName, className, transfer);
                });
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// Returns the first enum key whose pattern matches the media name. A name that matches
        /// nothing, or any Regex error, ends as a JigCustomException wrapping the exception.
        /// </summary>
        protected LanteVo.Command.Diag.Interface.DiagIf.DiscMedia GetStartDriveAgingDiscMedia(string mediaName)
        {
            try
            {
                foreach (var mediaItem in mediaTypeDic)
                {
                    // Skips the empty pattern of NotSupported, which as a Regex would match every
                    // name.
                    if (string.IsNullOrEmpty(mediaItem.Value))
                    {
                        continue;
                    }
                    Regex regex = new Regex(mediaItem.Value);
                    if (regex.IsMatch(mediaName))
                    {
                        // Logs the enum name in upper case and its value in unpadded lower-case
                        // hex, for example 26 as 0x1a.
                        JigLogManager.Instance.SetDebugAsync($"Media Type : {mediaItem.Key.ToString().ToUpper()} [0x{Convert.ToString((int)mediaItem.Key, 16)}]");
                        return mediaItem.Key;
                    }
                }
                string errorMessage = $"This disc media \"{mediaName}\" is not supported";
                JigLogManager.Instance.SetErrorAsync(errorMessage);
                throw new ArgumentException(errorMessage);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// [メソッド] Startup Retry 処理
        /// </summary>
        /// <param name="mediaName"></param>
        /// <returns></returns>
        protected async Task StartupRetry(string mediaName)
        {
            /* Retry case(Abort case)
             * Kc-1a-num-00003401
             * */
            JigLogManager.Instance.SetInfoAsync("Execute startup retry processing.");
            // Ejects and waits 3.5 s, then loads the disc. It then polls until TestUnitReady
            // reports a result other than the one it waits out. Finally it checks the start-up
            // time against the media spec. Any failure leaves as a JigCustomException.
            try
            {
                LanteVo.Command.Cdb.LogSense logSense = new LanteVo.Command.Cdb.LogSense();
                // eject
                await DiscEjectForRetry();

                // loading
                await DiscLoading();

                // Both stopwatches start together, so the first TestUnitReady goes out after 200
                // ms and the first LogSense after 2500 ms.
                Stopwatch testUnitReadySw = Stopwatch.StartNew();
                Stopwatch logSenseSw = Stopwatch.StartNew();
                // 一定時間 No Sense(GOODの状態)になっている状態か確認
                while (true)
                {
                    // LogSense is read again every 2500 ms. When it returns sense key 06h, ASC
                    // 28h, ASCQ 00h, the stopwatch is not restarted. LogSense is then sent again
                    // on each 10 ms pass until some other sense comes back.
                    if (logSenseSw.ElapsedMilliseconds >= StartupRetryLogSenseLoopTime)
                    {
                        var senseLogRes = await LogSense(mediaName, logSense.LogPageCode, LogFullSize);
                        if (!(senseLogRes.SenseKey == 0x06 && senseLogRes.Asc == 0x28 && senseLogRes.Ascq == 0x00))
                        {
                            logSenseSw.Restart();
                        }
                    }
                    // TestUnitReady is polled every 200 ms, and the wait goes on while it returns
                    // sense key 02h, ASC 04h, ASCQ 01h. Any other result, including all-null sense
                    // fields, takes one last LogSense and leaves the loop. Apart from an
                    // exception, this is the only way out of the loop.
                    if (testUnitReadySw.ElapsedMilliseconds >= StartupRetryTestUnitReadyLoopTime)
                    {
                        var testUnitReadyRes = await TestUnitReady();
                        if (!(testUnitReadyRes.SenseKey == 0x02 && testUnitReadyRes.Asc == 0x04 && testUnitReadyRes.Ascq == 0x01))
                        {
                            await LogSense(mediaName, logSense.LogPageCode, LogFullSize);
                            break;
                        }
                        testUnitReadySw.Restart();
                    }
                    // A short sleep between passes; each timer fires only once its period has
                    // passed.
                    await Task.Delay(10);
                }
                testUnitReadySw.Stop();
                logSenseSw.Stop();

                // VuInit is sent before the start-up time read, in the same order NgProcess uses
                // before GetLoadingData.
                await VuInit();
                uint startupTime = await GetStartupTime();
                JigLogManager.Instance.SetInfoAsync($"{startupTime}ms");
                // The spec comes from the N-Drive or T-Drive table, keyed by the full media name.
                // A name that is not in the table throws, and the error is wrapped below.
                var spec = IsNDrive ?
                    JigStoreCmdResponse.Drive.DiscInsertFtNDriveData.Data[mediaName].Item2 :
                    JigStoreCmdResponse.Drive.DiscInsertFtTDriveData.Data[mediaName].Item2;

                // An empty min or max skips that bound. For example, 1800 ms against min "1000"
                // and max "1500" is over the max, so it is logged as NG and throws. With max
                // empty, the same value passes.
                bool belowMin = !string.IsNullOrEmpty(spec.StartupTimeMin) && startupTime < uint.Parse(spec.StartupTimeMin);
                string judge = string.Format("StartupTime {0}ms [SPEC: Min{1} Max{2}]", startupTime, spec.StartupTimeMin, spec.StartupTimeMax);
                if (belowMin || (!string.IsNullOrEmpty(spec.StartupTimeMax) && startupTime > uint.Parse(spec.StartupTimeMax)))
                {
                    JigLogManager.Instance.SetErrorAsync("NG " + judge);
                    throw new ArgumentException("Judgement is false.");
                }
                JigLogManager.Instance.SetInfoAsync("OK " + judge);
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
        /// [メソッド]  TestUnitReady送信
        /// </summary>
        protected async Task<DiagIf.DriveAtapiCommandResponseData> TestUnitReady()
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync("Test Unit Ready.");
                TestUnitReady testUnitReady = new TestUnitReady();
                // Request Cdb Data
                var request = testUnitReady.GetRequestCdbData();
                var diagRequest = CdbRequestToDiagRequest(request);
                // Response Info Data Transmit
                var diagResponse = new JigJsonDiag.ResponseData() { Judge = $"{DiagFinishedStatus}|{DiagErrorStatus}" };
                // Judge holds both statuses joined by '|'. The response is returned so the caller
                // can read its sense fields.
                var response = await DiagIf.TransportDriveAtapiCommand(diagRequest, diagResponse);
                // Execute Cdb test unit ready command
                var ready = testUnitReady.ExtractResponseCdbData(response.TransferData);
                // Output Sense Log data
                string sense_key = response.SenseKey == null ? "-" : response.SenseKey.Value.ToString("X2");
                // Each sense field, including SenseKey above, is logged as two-digit upper-case
                // hex, or "-" when it is absent. For example, SenseKey 2 prints as "02".
                string asc = response.Asc == null ? "-" : response.Asc.Value.ToString("X2");
                string ascq = response.Ascq == null ? "-" : response.Ascq.Value.ToString("X2");
                string senseString = $"SenseKey : {sense_key} / Asc : {asc} / Ascq : {ascq}";
                JigLogManager.Instance.SetInfoAsync(senseString);
                return response;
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
        /// [メソッド]  Disc Eject
        /// </summary>
        protected async Task DiscEject()
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync("Disc Eject issue.");

                // Request Cdb Data
                DiscOperation op = new DiscOperation();
                // Builds the disc operation CDB with the Eject operation. The reply is not checked
                // here.
                DiscOperation.RequestData arg = new DiscOperation.RequestData();
                arg.Operation = op.Eject;
                DiscOperation.RequestData request = op.GetRequestCdbData(arg);
                LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandRequestData diagRequest = CdbRequestToDiagRequest(request);
                // Response Info Data Transmit
                await DiagIf.TransportDriveAtapiCommand(diagRequest);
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
        /// [メソッド]  廃棄予定
        /// </summary>
        protected async Task<uint> GetDiscStopTime()
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync("Disc Stop Time.");

                // Request Cdb Data
                GetDiscStopTime getDiscStopTime = new GetDiscStopTime();
                GetDiscStopTime.RequestData request = getDiscStopTime.GetRequestCdbData();
                LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandRequestData diagRequest = CdbRequestToDiagRequest(request);
                // Response Info Data Transmit
                var response = await DiagIf.TransportDriveAtapiCommand(diagRequest);
                var res = getDiscStopTime.ExtractResponseCdbData(response.TransferData);
                // Joins bytes 0 to 3 big-endian; for example 00 00 01 F4 gives 500.
                return ((uint)res.StopTimeData.ResultData[0] << 24) | 
                       ((uint)res.StopTimeData.ResultData[1] << 16) | 
                       ((uint)res.StopTimeData.ResultData[2] << 8)  | 
                        (uint)res.StopTimeData.ResultData[3];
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
        /// Ejects, then waits a fixed 3.5 s before StartupRetry loads the disc again.
        /// </summary>
        protected async Task DiscEjectForRetry()
        {
            await DiscEject();
            await Task.Delay(3500);
        }

        // media load時のretry処理専用
        protected async Task DiscLoadingForRetry()
        {
            // Gives derived classes access to the private loading command, with no added wait.
            await DiscLoading();
        }

        /// <summary>
        /// Sends the same disc operation CDB as DiscEject, with the Stop operation. The reply is
        /// not checked.
        /// </summary>
        protected async Task DiscStop()
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync("Disc Stop issue.");

                // Request Cdb Data
                DiscOperation op = new DiscOperation();
                DiscOperation.RequestData arg = new DiscOperation.RequestData();
                arg.Operation = op.Stop;
                DiscOperation.RequestData request = op.GetRequestCdbData(arg);
                LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandRequestData diagRequest = CdbRequestToDiagRequest(request);
                // Response Info Data Transmit
                await DiagIf.TransportDriveAtapiCommand(diagRequest);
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

        protected async Task DiscStopForRetry()
        {
            await DiscStop();
            // Waits a fixed 5.5 s after the stop command returns.
            await Task.Delay(5500);
        }

        /// <summary>
        /// メソッド BGS機能設定
        /// </summary>
        /// <param name="param">param ON 設定の場合 0:AutoON 1-15:Delay, OFF 設定の場合 0:OFF</param>
        protected async Task BgsSetting(byte param)
        {
            string className = GetType().Name;
            string funcName = "BgsSetting";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            try
            {
                LanteVo.Command.Cdb.BgsSetting bgsSetting = new LanteVo.Command.Cdb.BgsSetting();
                LanteVo.Command.Cdb.BgsSetting.RequestData request = new LanteVo.Command.Cdb.BgsSetting.RequestData();
                // The mode is always BgsOnOff; param carries the on, delay or off value described
                // above.
                request.Mode = LanteVo.Command.Cdb.BgsSetting.ModeType.BgsOnOff;
                request.Param = param;
                LanteVo.Command.Cdb.BgsSetting.RequestData cdbRequest = bgsSetting.GetRequestCdbData(request);
                // Extract Reuqest Data
                var diagRequest = CdbRequestToDiagRequest(cdbRequest);
                // Get Response Data.
                var diagResponse = await DiagIf.TransportDriveAtapiCommand(diagRequest);
                // Extract Response Data.
                var response = bgsSetting.ExtractResponseCdbData(diagResponse.TransferData);

                JigLogManager.Instance.SetInfoAsync("Result Data:" + response.ResultData.ResultData.ToByteString());
                // The result bytes must equal ResultOk. Anything else is raised as a CDB
                // command-response NG, with the command name and result texts for the NG dialog.
                if (!response.ResultData.ResultData.SequenceEqual(this.ResultOk))
                {
                    try
                    {
                        // The FormatException is thrown and caught at once so that the
                        // JigCustomException is built from a thrown exception.
                        throw new FormatException("Judgement is false.");
                    }
                    catch (Exception ex)
                    {
                        JigCustomException jigCustomException = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jigCustomException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(Diag.TransportDriveAtapiCommand)));
                        jigCustomException.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2);
                        // The dialog's result text and comment are derived from the returned
                        // result bytes.
                        var (result, comment) = JigNgDialogMsgMaker.Drive.CdbCommandResult(response.ResultData.ResultData);
                        jigCustomException.AddNgDialogIndividualMessage(result, comment);
                        throw jigCustomException;
                    }
                }
                return;
            }
            catch (JigCustomException)
            {
                // The JigCustomException from the result check passes through unchanged.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// [メソッド] メディア色判定メソッド
        /// </summary>
        /// <param name="mediaName">メディア文字情報</param>
        /// <returns>Color情報<returns>
        protected Color GetMediaColor(string mediaName)
        {
            // Returns the colour of the first pattern that matches. The empty key matches any
            // name, so a name that matches neither TL pattern gets Black. The lookup after the
            // loop gives the same default.
            foreach (var media in mediaColorDic)
            {
                Regex regex = new Regex(media.Key);
                if (regex.IsMatch(mediaName))
                {
                    return media.Value;
                }
            }
            return mediaColorDic[string.Empty];
        }

        /// <summary>
        /// [メソッド] メディア再実行時の実行カウントをリセットするメソッド
        /// </summary>
        protected void ResetDataLogItemName()
        {
            // Creates a new count table. It must run before UpdateDataLogItemName or
            // GetDataLogItemName, because the table starts out null.
            ExecCountDic = new Dictionary<string, int>();
        }

        /// <summary>
        /// [メソッド]メディア再実行時の実行カウントを更新するメソッド
        /// </summary>
        /// <param name="mediaName"></param>
        protected void UpdateDataLogItemName(string mediaName)
        {
            // The first run of a media name stores 1, and each later run adds 1.
            if (ExecCountDic.ContainsKey(mediaName))
            {
                ExecCountDic[mediaName] = ExecCountDic[mediaName] + 1;
            }
            else
            {
                ExecCountDic.Add(mediaName, 1);
            }
        }

        /// <summary>
        /// [メソッド]機種情報取得メソッド
        /// </summary>
        protected string GetInquiryFwMode()
        {
            // Maps the stored model type to a firmware mode. An unset or other value is logged and
            // thrown as NullReferenceException.
            switch (JigStoreCmdResponse.Diag.ModelType.Data)
            {
                case JigStoreCmdResponse.Diag.ModelTypeEnum.CEX:
                case JigStoreCmdResponse.Diag.ModelTypeEnum.Testkit:
                    return FwModeRc;
                case JigStoreCmdResponse.Diag.ModelTypeEnum.Devkit:
                    return FwModeRt;
                default:
                    JigLogManager.Instance.SetErrorAsync("Model Type does not exist. Could not Firm Mode(RT/TC).");
                    throw new NullReferenceException("Model Type does not exist. Could not judge Firm Mode(RT/TC).");

            }
        }

        /// <summary>
        /// [メソッド]メディア再実行時の実行カウント名を返却処理
        /// </summary>
        /// <param name="mediaName"></param>
        protected string GetDataLogItemName(string mediaName)
        {
            // Builds the suffix for repeated runs. No entry, or a count of 1, gives an empty
            // string; a count n above 1 gives n. For example, the second run of a media gives "2".
            if (ExecCountDic.ContainsKey(mediaName))
            {
                if (ExecCountDic[mediaName] == 1)
                {
                    return string.Empty;
                }
                else
                {
                    return ExecCountDic[mediaName].ToString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Sends the disc information CDB and returns its decoded reply.
        /// </summary>
        protected async Task<GetDiscInfo.ResponseData> GetDiscInfo()
        {
            try
            {
                // Request Cdb Data
                GetDiscInfo getDiscInfo = new GetDiscInfo();
                GetDiscInfo.RequestData getDiscInfoData = new GetDiscInfo.RequestData();
                GetDiscInfo.RequestData request = getDiscInfo.GetRequestCdbData();
                LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandRequestData diagRequest = CdbRequestToDiagRequest(request);
                // Response Info Data Transmit
                var response = await DiagIf.TransportDriveAtapiCommand(diagRequest);
                return getDiscInfo.ExtractResponseCdbData(response.TransferData);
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
        /// PLCに対し指定したディスクが挿入されていることを通知する。
        /// </summary>
        /// <param name="mediaName">メディア</param>
        protected async Task RequestPlcDiscIn(string mediaName, bool control)
        {
            try
            {
                // Sends the signal named by the first pattern that matches. The empty key matches
                // any name, so a name that no other pattern matches gets that entry's signal name.
                foreach (var disc in plcDiscInDic)
                {
                    //中間不在判定で3層:Disc2In追加時に処理変更。
                    Regex regex = new Regex(disc.Key);
                    if (regex.IsMatch(mediaName))
                    {
                        // With control true, 1 goes out through PlcDiscIn. With control false, 0
                        // goes out through PlcCylinderWrite under the same signal name.
                        short sw = (short)(control == true ? 1 : 0);
                        JigLogManager.Instance.SetInfoAsync($"{mediaName} Disc insertion signal: \"{disc.Value}\" to plc {sw}.");
                        LanteVo.Command.Plc.Interface.PlcIf plcIf = new LanteVo.Command.Plc.Interface.PlcIf(new PlcCommand());
                        LanteVo.Command.Plc.Interface.PlcIf.RequestRoboPlcControlData argVal = new LanteVo.Command.Plc.Interface.PlcIf.RequestRoboPlcControlData()
                        {
                            Name = disc.Value,
                            Control = (short)(control == true ? 1 : 0)
                        };
                        // 挿入とみなす
                        if (sw == 1)
                        {
                            // 挿入信号
                            await plcIf.PlcDiscIn(argVal);
                        }
                        // 挿入が不成立とみなす
                        else
                        {
                            // 挿入失敗信号
                            await plcIf.PlcCylinderWrite(argVal);
                        }
                        // Only one signal is sent per call.
                        return;
                    }
                }
                JigLogManager.Instance.SetErrorAsync($"There is no plc \"DiscIn\" signal for {mediaName}.");
                throw new ArgumentException($"There is no plc \"DiscIn\" signal for {mediaName}.");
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

        protected async Task RequestPlcDiscOut(string mediaName)
        {
            // A null name becomes empty, so the Regex match does not throw and the empty catch-all
            // key supplies "DiscOut".
            mediaName = string.IsNullOrEmpty(mediaName) ? string.Empty : mediaName;
            try
            {
                foreach (var disc in plcDiscInDic)
                {
                    Regex regex = new Regex(disc.Key);
                    // A PlcIf is built for each call around a new PlcCommand and is given only the
                    // signal name.
                    if (regex.IsMatch(mediaName))
                    {
                        JigLogManager.Instance.SetInfoAsync($"{mediaName} Disc Out signal to plc.");
                        LanteVo.Command.Plc.Interface.PlcIf plcIf = new LanteVo.Command.Plc.Interface.PlcIf(new PlcCommand());
                        await plcIf.PlcDiscOut(disc.Value);
                        return;
                    }
                }
                JigLogManager.Instance.SetErrorAsync($"There is no plc signal for {mediaName}.");
                throw new ArgumentException($"There is no plc signal for {mediaName}.");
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
        /// PLCに対し指定したディスクの挿入シーケンス終了を通知する。
        /// </summary>
        /// <param name="mediaName">メディア</param>
        protected async Task RequestPlcConfirm(string mediaName)
        {
            try
            {
                // The confirm signal goes to the signal name of the first matching entry, chosen
                // the same way as in RequestPlcDiscIn.
                foreach (var disc in plcDiscInDic)
                {
                    //中間不在判定で3層:Disc2In追加時に処理変更。
                    Regex regex = new Regex(disc.Key);
                    if (regex.IsMatch(mediaName))
                    {
                        JigLogManager.Instance.SetInfoAsync($"{mediaName} confirm signal to plc.");
                        LanteVo.Command.Plc.Interface.PlcIf plcIf = new LanteVo.Command.Plc.Interface.PlcIf(new PlcCommand());
                        await plcIf.PlcRequestConfirm(disc.Value);
                        return;
                    }
                }
                JigLogManager.Instance.SetErrorAsync($"There is no plc confirm signal for {mediaName}.");
                throw new ArgumentException($"There is no plc confirm  signal for {mediaName}.");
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
        /// メソッド LogSense
        /// </summary>
        private async Task<LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandResponseData> LogSense(byte pageCode, byte[] length, Action<byte[]> logAct)
        {
            // The three public LogSense variants share this method. It builds the request from the
            // page code and size, sends it, and calls logAct with the transfer data only when the
            // status is finished and data is present. An error status or missing data is logged as
            // a warning and the response is still returned. Callers therefore check Status or the
            // sense fields themselves.
            try
            {
                LanteVo.Command.Cdb.LogSense logSense = new LanteVo.Command.Cdb.LogSense();
                LanteVo.Command.Cdb.LogSense.RequestData request = new LanteVo.Command.Cdb.LogSense.RequestData();
                request.PageCode = pageCode;
                request.LogDataSize = length;
                LanteVo.Command.Cdb.LogSense.RequestData cdbRequest = logSense.GetRequestCdbData(request);
                LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandRequestData diagRequest = CdbRequestToDiagRequest(cdbRequest);
                var diagResponse = new JigJsonDiag.ResponseData() { Judge = $"{DiagFinishedStatus}|{DiagErrorStatus}" };
                var response = await DiagIf.TransportDriveAtapiCommand(diagRequest, diagResponse);
                if (response.Status.Equals(DiagFinishedStatus) && response.TransferData != null)
                {
                    logAct(response.TransferData);
                }
                else
                {
                    // Prints the page code and size bytes as hex. For example, page 0x30 with
                    // LogFullSize prints as "PageCode: 0x30 Size: 0x8000".
                    JigLogManager.Instance.SetWarnAsync($"LogSense Result PageCode: 0x{pageCode.ToString("X2")} Size: 0x{BitConverter.ToString(length).Replace("-", string.Empty)}:null");
                }
                return response;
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
        /// StartStop Loading Data
        /// </summary>
        private async Task GetLoadingData()
        {
            // This method has no try block, so any failure propagates to the step wrapper in
            // NgProcess. Its results go into shared JigStoreCmdResponse.Drive fields, where other
            // code can read them.
            JigLogManager.Instance.SetInfoAsync("Get Loading Data issue.");

            // Request Cdb Data
            GetLoadingData getLoadingData = new GetLoadingData();
            GetLoadingData.RequestData getLoadingDataData = new GetLoadingData.RequestData();
            // Requests the eject motor drive time type with a length of 8.
            GetLoadingData.RequestData request = getLoadingData.GetRequestCdbData(LanteVo.Command.Cdb.GetLoadingData.EjectTimeType.EjectMotorDriveTime, 8);
            LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandRequestData diagRequest = CdbRequestToDiagRequest(request);
            // Response Info Data Transmit
            var response = await DiagIf.TransportDriveAtapiCommand(diagRequest);
            var res = getLoadingData.ExtractResponseCdbData(response.TransferData);

            // The LoadTime bytes are reversed before BitConverter reads them, which on a
            // little-endian machine reads them big-endian. The value is then multiplied by 10. For
            // example, bytes 01 2C give 300, which is stored as 3000.
            JigStoreCmdResponse.Drive.LoadingTime.Data = (BitConverter.ToUInt16(res.LoadTime.ResultData.Reverse().ToArray(), 0)) * 10;
            JigLogManager.Instance.SetInfoAsync($"LoadingTime:{JigStoreCmdResponse.Drive.LoadingTime.Data}");

            // Bits of the first flags byte, from high to low: 7 DiscOut SW, 6 DiscIn SW, 5 chuck,
            // 4 eject, 3 check-miss, 2 DiscOut mask, 1 DiscIn mask, 0 mask check. For example,
            // 0xA1 sets DiscOut SW, chuck and mask check to 1 and all the others to 0.
            JigStoreCmdResponse.Drive.DiscOutSW.Data = (byte)((res.Flags.ResultData.First() >> DiscOutSWShift) & GetBit);
            JigLogManager.Instance.SetInfoAsync($"DiscOut SW:{JigStoreCmdResponse.Drive.DiscOutSW.Data}");

            JigStoreCmdResponse.Drive.DiscInSW.Data = (byte)((res.Flags.ResultData.First() >> DiscInSWShift) & GetBit);
            JigLogManager.Instance.SetInfoAsync($"DiscIn SW:{JigStoreCmdResponse.Drive.DiscInSW.Data}");

            JigStoreCmdResponse.Drive.SwChuck.Data = (byte)((res.Flags.ResultData.First() >> SwChuckShift) & GetBit);
            JigLogManager.Instance.SetInfoAsync($"ChuckSW:{JigStoreCmdResponse.Drive.SwChuck.Data}");

            JigStoreCmdResponse.Drive.SwEject.Data = (byte)((res.Flags.ResultData.First() >> SwEjectShift) & GetBit);
            JigLogManager.Instance.SetInfoAsync($"EjectSW:{JigStoreCmdResponse.Drive.SwEject.Data}");

            JigStoreCmdResponse.Drive.ChkmissFlag.Data = (byte)((res.Flags.ResultData.First() >> ChkmissFlagShift) & GetBit);
            JigLogManager.Instance.SetInfoAsync($"ChkmissFlag:{JigStoreCmdResponse.Drive.ChkmissFlag.Data}");

            JigStoreCmdResponse.Drive.DiscOutmask.Data = (byte)((res.Flags.ResultData.First() >> DiscOutmaskShift) & GetBit);
            JigLogManager.Instance.SetInfoAsync($"DiscOutmask:{JigStoreCmdResponse.Drive.DiscOutmask.Data}");

            JigStoreCmdResponse.Drive.DiscInmask.Data = (byte)((res.Flags.ResultData.First() >> DiscInmaskShift) & GetBit);
            JigLogManager.Instance.SetInfoAsync($"DiscInmask:{JigStoreCmdResponse.Drive.DiscInmask.Data}");

            // Bit 0 needs no shift.
            JigStoreCmdResponse.Drive.MaskChk.Data = (byte)(res.Flags.ResultData.First() & GetBit);
            JigLogManager.Instance.SetInfoAsync($"chkmask:{JigStoreCmdResponse.Drive.MaskChk.Data}");
        }

        /// <summary>
        /// Read Buffer Data
        /// </summary>
        /// <returns></returns>
        private async Task<byte[]> ReadBuff()
        {
            // The buffer has a fixed size, so a shorter reply leaves the tail as zeros. A reply
            // longer than 8192 bytes makes BlockCopy throw, and the error reaches the NgProcess
            // step wrapper.
            byte[] buffVepr = new byte[VeprLen];

            ReadBuff veepromBuff = new ReadBuff();
            // The offset is zero, and the three-byte allocation length 00 20 00 is 8192, matching
            // VeprLen.
            ReadBuff.RequestData vepromRequest = new ReadBuff.RequestData()
            {
                Mode = 0x02,
                BufferId = 0x80,
                BufferOffset = new byte[3] { 0x00, 0x00, 0x00 },
                AllocationLen = new byte[3] { 0x00, 0x20, 0x00 }
            };
            vepromRequest = veepromBuff.GetRequestCdbData(vepromRequest);

            // Request
            LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandRequestData diagRequest = CdbRequestToDiagRequest(vepromRequest);
            // Response
            var response = await DiagIf.TransportDriveAtapiCommand(diagRequest);

            var buffRes = veepromBuff.ExtractResponseCdbData(response.TransferData);
            Buffer.BlockCopy(buffRes.TransferData, 0, buffVepr, 0, buffRes.TransferData.Length);
            return buffVepr;
        }

        /// <summary>
        /// [メソッド]  Disc Loading
        /// </summary>
        private async Task DiscLoading()
        {
            // Sends the same disc operation CDB as eject and stop, with the Loading operation.
            // StartupRetry and DiscLoadingForRetry use it.
            try
            {
                JigLogManager.Instance.SetInfoAsync("Disc Loading issue.");

                // Request Cdb Data
                DiscOperation op = new DiscOperation();
                DiscOperation.RequestData arg = new DiscOperation.RequestData();
                arg.Operation = op.Loading;
                DiscOperation.RequestData request = op.GetRequestCdbData(arg);
                LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandRequestData diagRequest = CdbRequestToDiagRequest(request);
                // Response Info Data Transmit
                await DiagIf.TransportDriveAtapiCommand(diagRequest);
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
        /// [メソッド]  VuInit
        /// </summary>
        private async Task VuInit()
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync("VU Command receiving permit.");

                // Request Cdb Data
                VuInit vuInit = new VuInit();
                // Sends the First VuInit CDB and then the Second, awaiting each before the next.
                VuInit.RequestData request = vuInit.GetRequestCdbData(LanteVo.Command.Cdb.VuInit.CdbName.First);
                LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandRequestData diagRequest = CdbRequestToDiagRequest(request);
                // Response Info Data Transmit
                await DiagIf.TransportDriveAtapiCommand(diagRequest);

                // Request Cdb Data
                VuInit.RequestData request2 = vuInit.GetRequestCdbData(LanteVo.Command.Cdb.VuInit.CdbName.Second);
                LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandRequestData diagRequest2 = CdbRequestToDiagRequest(request2);
                // Response Info Data Transmit
                await DiagIf.TransportDriveAtapiCommand(diagRequest2);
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
        /// [メソッド] Get StartupTime
        /// </summary>
        /// <returns></returns>
        private async Task<uint> GetStartupTime()
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync("Get Startup Time.");

                // Request Cdb Data
                GetStartupTime startupData = new GetStartupTime();
                GetStartupTime.RequestData request = startupData.GetRequestCdbData();
                LanteVo.Command.Diag.Interface.DiagIf.DriveAtapiCommandRequestData diagRequest = CdbRequestToDiagRequest(request);
                // Response Info Data Transmit
                var response = await DiagIf.TransportDriveAtapiCommand(diagRequest);
                var res = startupData.ExtractResponseCdbData(response.TransferData);
                // Uses only bytes 4 to 7 of the start-up time data, joined big-endian. For
                // example, 00 00 07 08 gives 1800 ms, which StartupRetry then checks against the
                // spec.
                return ((uint)res.StartupTimeData.ResultData[4] << 24 |
                        (uint)res.StartupTimeData.ResultData[5] << 16 |
                        (uint)res.StartupTimeData.ResultData[6] << 8 |
                         res.StartupTimeData.ResultData[7]);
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
    }
}
