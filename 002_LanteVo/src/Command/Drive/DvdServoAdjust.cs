/*
 * Runs the DVD servo adjust test: it sends a SERVO ADJUST CDB to the drive at up to three sled/PSN
 * positions in turn, reads back the adjusted values and judges them against spec ranges taken from
 * resData. RequestAndResponse runs the loop; for each attempt it calls SetResultToJigStore to copy
 * the response into the servoAdjustLog field, then, on an OK result, InspectionCheck, which sets
 * the shared inspectionNgFlag through OutputLogResultMin/Max. A failed attempt stops the disc and
 * moves to the next position, with extra recovery for spindle error 2100 and one disc re-insertion
 * on a mis-insertion match; running out of positions throws a JigCustomException carrying NG
 * dialog messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Common.Log;
using static LanteVo.Common.Log.DriveDataLog;
using static LanteVo.Common.Log.ServoAdjustLog;

namespace LanteVo.Command.Drive
{
    using System.Threading.Tasks;

    /// <summary>
    /// Holds per-run state in instance fields: inspectionNgFlag is reset by RequestAndResponse
    /// before each attempt and raised by OutputLogResultMin/Max during InspectionCheck, and
    /// servoAdjustLog is filled by SetResultToJigStore and InspectionCheck before SaveAppend writes
    /// it out. Because both fields are shared, an instance must not run two RequestAndResponse
    /// calls at the same time. The sledPosition and adjustPsn tables must have an entry for every
    /// AdjustPosition member, or the lookups in the request builder throw KeyNotFoundException.
    /// </summary>
    internal class DvdServoAdjust : DriveBase
    {
        /// <summary>
        /// サーボ調整位置
        /// </summary>
        public enum AdjustPosition
        {
            /// <summary>
            /// The declaration order Init, First, Second is the order the positions are tried,
            /// because the loop walks Enum.GetValues. The member count also sets the retry limit:
            /// the code compares retryCount with Enum.GetNames(...).Length - 1, which is 2 for
            /// three members, so adding a member both adds a position and raises the limit, and it
            /// needs matching entries in sledPosition and adjustPsn.
            /// </summary>
            Init,
            First,
            Second
        }


        /// <summary>
        /// Disc名
        /// </summary>
        private const string DiscName = "DVD-ROM_SL";

        /// <summary>
        /// Spindle Error発生コード
        /// </summary>
        private const string SpindleErrorCode = "2100";

        /// <summary>
        /// 検査Flag
        /// </summary>
        private bool inspectionNgFlag;

        /// <summary>
        /// ServoAdjustログ用データ
        /// </summary>
        private ServoAdjustData servoAdjustLog = new ServoAdjustData();

        /// <summary>
        /// Sled位置
        /// </summary>
        private readonly Dictionary<AdjustPosition, byte[]> sledPosition = new Dictionary<AdjustPosition, byte[]>
        {
            {AdjustPosition.Init, new byte[2]},
            {AdjustPosition.First, new byte[] {0x00, 0xd0}},
            {AdjustPosition.Second, new byte[] {0x00, 0x1b}}
        };

        /// <summary>
        /// Adjust位置
        /// </summary>
        private readonly Dictionary<AdjustPosition, byte[]> adjustPsn = new Dictionary<AdjustPosition, byte[]>
        {
            {AdjustPosition.Init, new byte[] {0x00, 0x03, 0x00, 0x00}},
            {AdjustPosition.First, new byte[] {0x00, 0x04, 0x40, 0x00}},
            {AdjustPosition.Second, new byte[] {0x00, 0x05, 0xa0, 0x00}}
        };

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="diagCommand">Diagコマンドアクセス用</param>
        public DvdServoAdjust(DiagCommand diagCommand) : base(diagCommand)
        {
        }
        /// <summary>SA生存判定ビット</summary>
        private byte SaError
        {
            // Compared only with the first byte of the response error code; when that byte equals
            // this value the attempt fails at once with an SA judgement error, with no retry and
            // no mis-insertion check. For example, an error code whose first byte is 0x11 takes
            // that path whatever its second byte is.
            get { return 0x11; }
        }
        /// <summary>ビットマスク用(4bit)</summary>
        private byte BitMask4Bit
        {
            // Keeps the low four bits of a byte, so a raw 0xA7 becomes 0x07. It is applied to the
            // VGAOS and shift fields before they are shown, compared or used as exponents, which
            // caps each shift exponent at 15.
            get { return 0x0f; }
        }

        /// <summary>
        /// SERVO ADJUSTコマンドを発行する
        /// </summary>
        /// <param name="reqData">リクエストデータ</param>
        /// <param name="resData">レスポンスデータ</param>
        /// <returns>タスク</returns>
        public async Task RequestAndResponse(Dictionary<string, AutoRetryRequestData> reqData, Dictionary<string, ResponseServoAdjust> resData)
        {
            // Runs the whole servo adjust sequence and returns only when one position passes
            // inspection or a restart pass succeeds; every failure path ends in a
            // JigCustomException. reqData must contain the key "AutoRetry", and resData must hold
            // every spec key InspectionCheck reads, plus DiscInsertMissJudge1 and
            // DiscInsertMissJudge2 whenever the factory ini enables MisInsertionCheck.
            var className = GetType().Name;
            var funcName = nameof(RequestAndResponse);
            JigLogManager.Instance.SetInfoAsync($@"{className}.{funcName} Start");
            // Stays "OK" unless the outer catch runs, and the finally block always stores it, so
            // the drive data log gets exactly one OK or NG record per call.
            var dvdServoAdjustDataLog = new DriveDataLog.StoreProcess { KeyName = "DVD_ServoAdjust", KeyType = "[N/A]", Value = "OK"};
            // Records how many spindle-error recoveries ran. It only changes when an error code
            // matching 2100 reaches Count2100RetryAction; otherwise "0" is stored in the finally
            // block.
            var count2100RetryDataLog = new DriveDataLog.StoreProcess { KeyName = "DVD_2100_retry", KeyType = "[N/A]", Value = "0" };

            try
            {
                // Counts failed attempts in the current pass. Each failed attempt that does not
                // throw adds one, and a restart sets it back to 0 before the pass starts again at
                // Init, so it always equals the index of the position being tried: 0 at Init, 1 at
                // First, 2 at Second. Count2100RetryAction relies on this when it compares it with
                // retryCountSpindle.
                var retryCount = 0;
                // スピンドルエラー時のリトライカウント
                var retryCountSpindle = 0;
                // DiscInsertMiss判定時のリトライフラグ
                var retryFlag = false;
                // Only the inspection-failure path reads this flag: when it is false, the first
                // spec failure throws at once. Error responses from the drive advance to the next
                // position whatever its value. It is also handed on to DiscInsertEl during a
                // re-insertion.
                var isAutoRetry = reqData["AutoRetry"].IsAutoRetry;
                // The outer loop repeats only when a mis-insertion re-insertion sets isRestart; a
                // pass that ends with an inspection pass breaks out below, and every other way out
                // is an exception.
                while (true)
                {
                    // Cleared at the start of each pass so that only the re-insertion branch,
                    // which sets it and then breaks the foreach, causes another pass.
                    var isRestart = false;
                    // Walks the positions in declaration order. The foreach never runs past Second
                    // on its own: at Second retryCount is already 2, so a failed inspection fails
                    // the retry test and an error response pushes the count to 3, and both throw.
                    foreach (AdjustPosition adjustPosition in Enum.GetValues(typeof(AdjustPosition)))
                    {
                        // Both flags describe a single attempt, so they are cleared here.
                        // inspectionNgFlag is raised only inside InspectionCheck, and the
                        // spindle-error flag is set again below only if this attempt's error code
                        // matches 2100.
                        inspectionNgFlag = false;
                        JigStoreCmdResponse.Drive.IsDvdServoSpindleError.Data = false;
                        var servoAdjust = new ServoAdjust();
                        // The sled position and PSN bytes for this attempt come from the two
                        // tables keyed by the same AdjustPosition. Media combines the DVD-ROM and
                        // write-adjust-value bits of the ServoAdjust command with a bitwise OR.
                        var reqServoAdjust = new ServoAdjust.RequestData
                        {
                            AdjustSledPosition = sledPosition[adjustPosition],
                            AdjustPsn = adjustPsn[adjustPosition],
                            Media = (byte) (servoAdjust.DvdRom | servoAdjust.WriteAdjustValue)
                        };
                        // The request goes through three steps: ServoAdjust turns the fields into
                        // CDB bytes, CdbRequestToDiagRequest wraps them as a diag request, and the
                        // ATAPI transport sends it and waits for the drive's transfer data.
                        var req = servoAdjust.GetRequestCdbData(reqServoAdjust);
                        var cmdReq = CdbRequestToDiagRequest(req);
                        var res = await DiagIf.TransportDriveAtapiCommand(cmdReq);
                        // The PSN logged and saved is the one that was requested, taken from the
                        // request and not from the response, so the saved record shows which
                        // position produced the values.
                        servoAdjustLog.Psn = reqServoAdjust.AdjustPsn.ToByteString();
                        JigLogManager.Instance.SetInfoAsync($@"PSN: {servoAdjustLog.Psn}");
                        // The response fields are parsed from the raw transfer data; every later
                        // check reads ResultData arrays from this object.
                        var response = servoAdjust.ExtractResponseCdbData(res.TransferData);
                        JigLogManager.Instance.SetInfoAsync($@"Result Data:{response.ResultData.ResultData.ToByteString()}");
                        // This first comparison only logs the NG adjust number and error code. The
                        // decision on how to handle a non-OK result comes after LogSense and
                        // SetResultToJigStore have run.
                        if (!response.ResultData.ResultData.SequenceEqual(ResultOk))
                        {
                            JigLogManager.Instance.SetErrorAsync($@"NG Adjust No.: {response.NgAdjustNoData.ResultData.ToByteString()}");
                            JigLogManager.Instance.SetErrorAsync($@"Error Code: {response.ErrorCodeData.ResultData.ToByteString()}");
                        }

                        // LogSense runs after every attempt, pass or fail, before the branch. The
                        // mass-production path below prints
                        // JigStoreCmdResponse.Drive.LogSense.Data, so this call must stay ahead of
                        // it. An exception here is not caught and ends the whole method through
                        // the outer catch.
                        await LogSense(string.Empty, new LogSense().LogPageCode, LogFullSize);
                        // 結果をJigStoreに格納する
                        SetResultToJigStore(response);
                        // 検査値チェック
                        if (response.ResultData.ResultData.SequenceEqual(ResultOk))
                        {
                            // InspectionCheck also reads the EEPROM and adds the computed gains
                            // and tilt to servoAdjustLog, so SaveAppend is placed after it and
                            // records a complete line for every inspected attempt, passing or not.
                            var (isPass, errmsgList) = await InspectionCheck(response, resData);
                            // サーボ調整の検査値出力
                            ServoAdjustLog.Instance.SaveAppend(className, servoAdjustLog);
                            // A pass ends the foreach; isRestart is still false, so the while loop
                            // breaks and the method returns normally.
                            if (isPass)
                            {
                                break;
                            }
                            // The disc is stopped before the next position is tried, and also
                            // before the failure is thrown when no retry is left.
                            await DiscStopForRetry();
                            // The limit is Length - 1, which is 2. Example with auto retry on:
                            // Init fails, 0 < 2, so the count becomes 1; First fails, 1 < 2, so it
                            // becomes 2; Second fails, 2 < 2 is false, so it throws. With auto
                            // retry off, the first inspection failure throws at once.
                            if (isAutoRetry && retryCount < Enum.GetNames(typeof(AdjustPosition)).Length - 1)
                            {
                                JigLogManager.Instance.SetInfoAsync($"Auto Retry Execute. [RetryCount : {retryCount} -> {retryCount + 1}]");
                                retryCount++;
                            }
                            else
                            {
                                // The ArgumentException is thrown and caught right here so that a
                                // thrown exception, with its message, is wrapped as the inner
                                // exception of the JigCustomException built in the catch.
                                try
                                {
                                    var msg = $"Auto Retry Error. [RetryCount : {retryCount} / AutoRetry : {isAutoRetry}]";
                                    JigLogManager.Instance.SetErrorAsync(msg);
                                    throw new ArgumentException(msg);
                                }
                                catch (Exception ex)
                                {
                                    // Classed as a spec NG, unlike the drive-error paths below,
                                    // which use CommandResponseDataNg.
                                    var jigEx = new JigCustomException(ex, JigCustomException.CommandType.MoseDiag,
                                        JigCustomException.NgTypeIndex.SpecNg);
                                    jigEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(
                                        typeof(TransportDriveAtapiCommand)));
                                    // Each out-of-spec item that InspectionCheck collected becomes
                                    // one entry in the NG dialog, in the order the items were
                                    // checked.
                                    foreach (var err in errmsgList)
                                    {
                                        var command = err.Item1;
                                        var result = err.Item2;
                                        jigEx.AddNgDialogIndividualMessage(command, result, true);
                                    }
                                    throw jigEx;
                                }
                            }
                        }
                        else
                        {
                            // サーボ調整のエラー詳細出力
                            if (JigConfigSetting.IsMassPro)
                            {
                                // In mass-production mode every stored LogSense entry is written
                                // with the synchronous SetInfo before the error is handled, so the
                                // lines appear in the log ahead of any exception message.
                                var cnt = JigStoreCmdResponse.Drive.LogSense.Data.Count;
                                JigLogManager.Instance.SetInfo($@"LogSense Result Count {cnt}");
                                for (var i = 0; i < cnt; i++)
                                {
                                    JigLogManager.Instance.SetInfo($@"LogSense Result {i} : {JigStoreCmdResponse.Drive.LogSense.Data[i].ToByteString()}");
                                }
                            }
                            // First() throws InvalidOperationException if the error code array is
                            // empty; that exception is wrapped by the outer catch.
                            if (response.ErrorCodeData.ResultData.First() == SaError)
                            {
                                try
                                {
                                    throw new FormatException(@"SA Judgement is false.");
                                }
                                catch (Exception ex)
                                {
                                    // An SA error ends the test on the first attempt it appears
                                    // in, ahead of the mis-insertion check and the retry counter.
                                    var jigEx = new JigCustomException(ex, JigCustomException.CommandType.CDB,
                                        JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                    jigEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(
                                   typeof(TransportDriveAtapiCommand)));
                                    jigEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1,
                                        JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                                    // The dialog gets four entries: the CDB command name, the
                                    // result bytes, the NG adjust number with the error code, and
                                    // a spec line comparing the received error code with the SA
                                    // error value.
                                    var (command, result) = JigNgDialogMsgMaker.Drive.CdbCommandResult(response.ResultData.ResultData);
                                    jigEx.AddNgDialogIndividualMessage(command, result, true);
                                    var (cmnd, resMsg) = JigNgDialogMsgMaker.Drive.ServoAdjustErrorInfo(response.NgAdjustNoData.ResultData, response.ErrorCodeData.ResultData);
                                    jigEx.AddNgDialogIndividualMessage(cmnd, resMsg, true);
                                    // The actual value is the full error code, while the spec
                                    // shows only SaError as two hex digits followed by "**",
                                    // because only the first byte was compared.
                                    var (item, spec) = JigNgDialogMsgMaker.Common.SpecJudge("Error Code", $@"0x{response.ErrorCodeData.ResultData.ToByteString()}", $"0x{SaError.ToString("X2")}**(SA Error)");
                                    jigEx.AddNgDialogIndividualMessage(item, spec, true);
                                    throw jigEx;
                                }
                            }
                            // DiscInsertMiss判定の有効
                            if (JigFactoryIni.DriveSettings.MisInsertionCheck)
                            {
                                // DiscInsertMiss判定されたらDiscEjectの後にDiscInsertMissを実行する
                                // DiscInsertMiss判定(1)はSDK095に記述されているErrorCode0x2600、AdjustNo.0x25の場合
                                // DiscInsertMiss判定(2)はSDK095で追記されたSpecErrorころをErrorが発生したあとのErrorCode0x0000、AdjustNo.0x00の場合
                                if (Regex.IsMatch(response.ErrorCodeData.ResultData.ToByteString(), resData["DiscInsertMissJudge1"].ErrorCode) &&
                                    Regex.IsMatch(response.NgAdjustNoData.ResultData.ToByteString(),  resData["DiscInsertMissJudge1"].AdjustNo) ||
                                    Regex.IsMatch(response.ErrorCodeData.ResultData.ToByteString(), resData["DiscInsertMissJudge2"].ErrorCode) &&
                                    Regex.IsMatch(response.NgAdjustNoData.ResultData.ToByteString(), resData["DiscInsertMissJudge2"].AdjustNo))
                                {
                                    // 初回のDiscEject/DiscLoad後のサーボ調整でDiscInsertMiss判定されたらDiscInsertMissを一回だけ実行する
                                    if (!retryFlag)
                                    {
                                        // Only the first mis-insertion match is retried. retryFlag
                                        // is never cleared in this method, so a second match in
                                        // the same call reaches the throw below. retryCount goes
                                        // back to 0 because the next pass starts again at Init.
                                        retryFlag = true;
                                        retryCount = 0;
                                        // The disc is stopped before the operator prompt and the
                                        // eject.
                                        await DiscStopForRetry();
                                        // On a manual line the operator sees a modal prompt before
                                        // the eject; on an automatic line there is no prompt and
                                        // the PLC wait after the eject takes its place.
                                        if (!JigFactoryIni.LineSettings.AutoProductLine)
                                        {

                                            await JigForm.Instance.ModalDialogAsync("Please insert DISC.", "Warning!",
                                                MessageBoxButtons.OK, default(MessageBoxIcon));
                                            JigLogManager.Instance.SetInfoAsync("Display Dialog.");
                                        }
                                        
                                        // Ejects the disc so it can be inserted again.
                                        await DiscEjectForRetry();
                                        // AutoDIO方式、ユニット到達待ち実施
                                        if (JigFactoryIni.LineSettings.AutoProductLine)
                                        {
                                            // Waits on the PLC for the unit named by DiscName
                                            // before the insertion runs.
                                            await RequestPlcConfirm(DiscName);
                                        }

                                        // DiscInsertEl takes its own request and response
                                        // dictionaries keyed by DiscName; the auto-retry setting
                                        // of this call is passed on, and its response object is
                                        // not read afterwards.
                                        var drvReqData = new Dictionary<string, AutoRetryRequestData>();
                                        var drvResData = new Dictionary<string, ResponseData>();
                                        drvReqData[DiscName] = new AutoRetryRequestData {IsAutoRetry = isAutoRetry};
                                        drvResData[DiscName] = new ResponseData();

                                        // DiscInsertRetry実施のためJigStoreに格納されたDisc検知回数を1減らしておく
                                        JigStoreCmdResponse.Drive.DiscInsertNum.Data -= 1;

                                        // Runs the disc insert step with the same DiagCommand. If
                                        // it throws, the outer catch marks this test NG and no
                                        // restart happens.
                                        var discInsertEl = new DiscInsertEl(DiagCommand);
                                        await discInsertEl.RequestAndResponse(drvReqData, drvResData);
                                        // while文の先頭に戻る
                                        isRestart = true;
                                        // Leaves the foreach with isRestart set, so the while loop
                                        // starts a new pass from Init with retryCount 0.
                                        // retryCountSpindle is not reset, so spindle recoveries
                                        // from the first pass still count.
                                        break;
                                    }
                                    // Reached when a mis-insertion pattern matches again after the
                                    // one re-insertion has been used; this attempt is then treated
                                    // as a response-data NG.
                                    try
                                    {
                                        throw new FormatException(@"SA Judgement is false.");
                                    }
                                    catch (Exception ex)
                                    {
                                        var jigEx = new JigCustomException(ex, JigCustomException.CommandType.CDB,
                                            JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                        jigEx.AddCommandName(
                                            JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                        jigEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1,
                                            JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                                        var (command, result) =
                                            JigNgDialogMsgMaker.Drive.CdbCommandResult(response.ResultData.ResultData);
                                        jigEx.AddNgDialogIndividualMessage(command, result, true);
                                        var (cmnd, resMsg) =
                                            JigNgDialogMsgMaker.Drive.ServoAdjustErrorInfo(
                                                response.NgAdjustNoData.ResultData, response.ErrorCodeData.ResultData);
                                        jigEx.AddNgDialogIndividualMessage(cmnd, resMsg, true);
                                        // Shows the received adjust number and error code as one
                                        // pair, to compare with the two configured pairs in
                                        // noAndCode.
                                        var adjustNo =
                                            $@"0x{response.NgAdjustNoData.ResultData.ToByteString()}, 0x{response.ErrorCodeData.ResultData.ToByteString()}";
                                        // The spec text lists both patterns as (AdjustNo,
                                        // ErrorCode) pairs. These are the regex strings from
                                        // resData, shown as written, with 0x in front.
                                        var noAndCode =
                                            $@"(0x{resData["DiscInsertMissJudge1"].AdjustNo}, 0x{resData["DiscInsertMissJudge1"].ErrorCode}) / (0x{resData["DiscInsertMissJudge2"].AdjustNo}, 0x{resData["DiscInsertMissJudge2"].ErrorCode})";
                                        var (item, spec) = JigNgDialogMsgMaker.Common.SpecJudge("Adjust No., Error Code",
                                            adjustNo, noAndCode);
                                        jigEx.AddNgDialogIndividualMessage(item, spec, true);
                                        throw jigEx;
                                    }
                                }
                                // Reached when the error did not match a mis-insertion pattern;
                                // the raw code and adjust number are logged before retry handling.
                                JigLogManager.Instance.SetErrorAsync($@"DVD Servo Adjust Response ErrorCode : {response.ErrorCodeData.ResultData.ToByteString()}");
                                JigLogManager.Instance.SetErrorAsync($@"DVD Servo Adjust Response NG Adjust No Data : {response.NgAdjustNoData.ResultData.ToByteString()}");
                                // The disc is stopped before the spindle check, so
                                // Count2100RetryAction starts its recovery with the disc already
                                // stopped.
                                await DiscStopForRetry();
                                // IsMatch finds "2100" anywhere in the text of the error code, so
                                // the pattern is not tied to the start of the string.
                                if (Regex.IsMatch(response.ErrorCodeData.ResultData.ToByteString(), SpindleErrorCode))
                                {
                                    // Recovery runs only if the spindle count has kept pace with
                                    // retryCount; see Count2100RetryAction. The returned count is
                                    // saved in the data log at once, so the finally block records
                                    // it even if the retry limit throws just after.
                                    retryCountSpindle = await Count2100RetryAction(retryCount, retryCountSpindle);
                                    count2100RetryDataLog.Value = retryCountSpindle.ToString();
                                    // Set after the spindle recovery and left set when the retry
                                    // limit throws, so callers can see that the last failure was a
                                    // spindle error. The next attempt clears it again at the top
                                    // of the loop.
                                    JigStoreCmdResponse.Drive.IsDvdServoSpindleError.Data = true;
                                }
                                // Error responses always use up a position; isAutoRetry is not
                                // read on this path.
                                retryCount++;
                                // With three positions the limit is 2: an error at Init makes it
                                // 1, at First 2, and at Second 3, which is more than 2 and throws.
                                if (retryCount > Enum.GetNames(typeof(AdjustPosition)).Length - 1)
                                {
                                    try
                                    {
                                        throw new FormatException(@"Exceed RetryCount.");
                                    }
                                    catch (Exception ex)
                                    {
                                        var jigEx = new JigCustomException(ex, JigCustomException.CommandType.CDB,
                                            JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                        jigEx.AddCommandName(
                                            JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                        jigEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1,
                                            JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                                        var (command, result) =
                                            JigNgDialogMsgMaker.Drive.CdbCommandResult(response.ResultData.ResultData);
                                        jigEx.AddNgDialogIndividualMessage(command, result, true);
                                        var (cmnd, resMsg) =
                                            JigNgDialogMsgMaker.Drive.ServoAdjustErrorInfo(
                                                response.NgAdjustNoData.ResultData, response.ErrorCodeData.ResultData);
                                        jigEx.AddNgDialogIndividualMessage(cmnd, resMsg, true);
                                        throw jigEx;
                                    }
                                }
                                // The attempt did not throw, so the foreach moves on to the next
                                // position with the updated count.
                                JigLogManager.Instance.SetInfoAsync($"Auto Retry:{retryCount}");
                            }
                            else
                            {
                                // DiscInsertMiss判定の無効
                                await DiscStopForRetry();
                                // With the mis-insertion check off, error handling skips the
                                // pattern match and the logging above but otherwise follows the
                                // same stop, spindle-recovery and retry-limit steps.
                                if (Regex.IsMatch(response.ErrorCodeData.ResultData.ToByteString(), SpindleErrorCode))
                                {
                                    retryCountSpindle = await Count2100RetryAction(retryCount, retryCountSpindle);
                                    count2100RetryDataLog.Value = retryCountSpindle.ToString();
                                    JigStoreCmdResponse.Drive.IsDvdServoSpindleError.Data = true;
                                }
                                // Same limit as the enabled branch: an error at the third position
                                // makes the count 3, and that throws.
                                retryCount++;
                                if (retryCount > Enum.GetNames(typeof(AdjustPosition)).Length - 1)
                                {
                                    try
                                    {
                                        throw new FormatException(@"Exceed RetryCount.");
                                    }
                                    catch (Exception ex)
                                    {
                                        var jigEx = new JigCustomException(ex, JigCustomException.CommandType.CDB,
                                            JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                        jigEx.AddCommandName(
                                            JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                        jigEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1,
                                            JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                                        var (command, result) =
                                            JigNgDialogMsgMaker.Drive.CdbCommandResult(response.ResultData.ResultData);
                                        jigEx.AddNgDialogIndividualMessage(command, result, true);
                                        var (cmnd, resMsg) =
                                            JigNgDialogMsgMaker.Drive.ServoAdjustErrorInfo(
                                                response.NgAdjustNoData.ResultData, response.ErrorCodeData.ResultData);
                                        jigEx.AddNgDialogIndividualMessage(cmnd, resMsg, true);
                                        throw jigEx;
                                    }
                                }
                                JigLogManager.Instance.SetInfoAsync($"Auto Retry:{retryCount}");
                            }
                        }
                    }
                    // The re-insertion branch is the only place isRestart is set, so only there
                    // does a new pass start.
                    if (isRestart)
                    {
                        continue;
                    }
                    // Reached after a passing inspection; the method then returns.
                    break;
                }
            }
            catch (Exception ex)
            {
                // Any failure in the sequence, including JigCustomExceptions built above, marks
                // the stored result NG.
                dvdServoAdjustDataLog.Value = "NG";
                // Updates the shared retry holder on every failure, before the exception is passed
                // on.
                JigRetryHolder.Instance.UpdateAllRetry();
                // Every exception leaves the method wrapped in a new JigCustomException, so the
                // JigCustomException built above becomes its inner exception.
                throw new JigCustomException(ex);
            }
            finally
            {
                // 終了報告
                DriveDataLog.Instance.Store(dvdServoAdjustDataLog);
                // Both data logs are stored whatever the outcome: the result as OK or NG, and the
                // spindle retry count as the last saved value.
                DriveDataLog.Instance.Store(count2100RetryDataLog);
                JigLogManager.Instance.SetInfoAsync($@"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Spindle Error発生時のリトライ処理
        /// </summary>
        /// <param name="retryCount">リトライカウント</param>
        /// <param name="retryCountSpindle">スピンドルエラー時のリトライカウント</param>
        /// <returns>更新後のスピンドルエラー時のリトライカウント</returns>
        private async Task<int> Count2100RetryAction(int retryCount, int retryCountSpindle)
        {
            // Runs the spindle-error recovery for one failed attempt. The check at the top makes
            // recovery run only while spindle errors have come at every position so far in a row:
            // a position without a 2100 error leaves the spindle count behind retryCount, and no
            // later 2100 error runs recovery again. JigCustomExceptions pass through unchanged;
            // any other exception is wrapped.
            try
            {
                // Example: a 2100 at Init (0 == 0) runs recovery and returns 1; a 2100 at First (1
                // == 1) runs it and returns 2. If Init failed for another reason and First gave
                // 2100, then 1 != 0, so nothing runs and 0 is returned.
                if (retryCount == retryCountSpindle)
                {
                    JigLogManager.Instance.SetInfoAsync($"Count(2100_retry) :{retryCountSpindle} -> {retryCountSpindle + 1}");
                    var discDetStudy = new DiscDetStudy();
                    // Builds a fixed disc detect study request with its field values set right
                    // here; the request is the same for every call.
                    var reqDiscDetStudy = new DiscDetStudy.RequestData
                    {
                        MediaType = 0x01,
                        SwingCount = 0x05,
                        FeNums = 0x01,
                        PiNums = 0x00,
                        VepWrite = 0x00,
                        SledOffset = new byte[2]
                    };
                    var req = discDetStudy.GetRequestCdbData(reqDiscDetStudy);
                    var cmdReq = CdbRequestToDiagRequest(req);
                    // The transport result is not read; only an exception from the transport stops
                    // the recovery.
                    await DiagIf.TransportDriveAtapiCommand(cmdReq);
                    try
                    {
                        // LogSense failures here are swallowed, so a failed log read does not stop
                        // the recovery. In RequestAndResponse the same call is not guarded.
                        await LogSense(string.Empty, new LogSense().LogPageCode, LogFullSize);
                    }
                    catch
                    {
                        // Task.Delay(0) returns a task that is already complete, so the catch does
                        // nothing but keep the method going.
                        await Task.Delay(0);
                    }
                    // The eject and reload run only for the first two recoveries, when the count
                    // is 0 or 1; the third recovery, at Second, runs the study and log read but
                    // leaves the disc in place.
                    if (retryCountSpindle < 2)
                    {
                        await DiscEject();
                        await DiscLoadingForRetry();
                    }
                    // Rises only when recovery actually ran, which keeps it equal to retryCount
                    // for the next position if that one also gives 2100.
                    retryCountSpindle++;
                }
                // Returned unchanged when the counts differed, so the caller writes the same value
                // back.
                return retryCountSpindle;
            }
            catch (JigCustomException)
            {
                // A JigCustomException already carries its NG details, so it is rethrown as is
                // rather than wrapped again.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error, such as a transport exception, is wrapped so the caller always
                // receives a JigCustomException.
                throw new JigCustomException(ex);
            }
        }

        private async Task<byte[]> ReadEeprom(byte[] offset, byte[] length)
        {
            // Reads length bytes at offset through a READ BUFFER CDB with a fixed mode and buffer
            // id, and returns the transfer data as parsed by ReadBuff. InspectionCheck uses it to
            // get the two bytes shown in the log as addresses 0x118 and 0x119. Exceptions are not
            // caught here; they reach InspectionCheck's catch.
            var readBuffer = new ReadBuff();
            var reqReadBuffer = new ReadBuff.RequestData
            {
                Mode = 0x02,
                BufferId = 0x80,
                BufferOffset = offset,
                AllocationLen = length
            };
            var req = readBuffer.GetRequestCdbData(reqReadBuffer);
            var cmdReq = CdbRequestToDiagRequest(req);
            var res = await DiagIf.TransportDriveAtapiCommand(cmdReq);

            // The caller indexes [0] and [1] of this array, so a shorter transfer makes that
            // indexing throw.
            return readBuffer.ExtractResponseCdbData(res.TransferData).TransferData;
        }

        /// <summary>
        /// 検査値チェック
        /// </summary>
        /// <param name="inspectionValue">検査データ</param>
        /// <param name="resData">パラメータJson</param>
        /// <returns>Tuple（Item1：検査結果、Item2：NGダイアログ用メッセージ）</returns>
        private async Task<(bool, List<(string, string)>)> InspectionCheck(ServoAdjust.ResponseData inspectionValue, Dictionary<string, ResponseServoAdjust> resData)
        {
            // Checks each inspected value against its Min and Max in resData and returns (pass,
            // messages). A bound that is null or empty is skipped. Both bounds are checked even
            // after one fails, so one item can add two messages. Pass is false when any check
            // failed, taken from inspectionNgFlag, which OutputLogResultMin/Max set. Missing
            // resData keys, empty response fields and EEPROM read errors all come out as
            // JigCustomException.
            var className = GetType().Name;
            var funcName = nameof(InspectionCheck);
            JigLogManager.Instance.SetInfoAsync($@"{className}.{funcName} Start");
            // Collects (item, spec) pairs from SpecJudge for every failed bound;
            // RequestAndResponse turns them into NG dialog entries only when retries have run out.
            var errmsg = new List<(string, string)>();
            try
            {
                // VGAOS M
                var valueOfVgaosM = (byte)(inspectionValue.VgaosMData.ResultData.First() & BitMask4Bit);
                // The displayed value is decimal, while the comparer below gets the same masked
                // value as hex text: a raw 0x2C is masked to 12, shown as "12" and compared as
                // "c".
                var strValueOfVgaosM = Convert.ToUInt16((inspectionValue.VgaosMData.ResultData.First() & BitMask4Bit)).ToString();
                JigLogManager.Instance.SetInfoAsync($@"VGAOS_M:{strValueOfVgaosM} SPEC:[Min {resData["VGAOS_M"].Min} MAX {resData["VGAOS_M"].Max}]");
                // LowerCompare takes the value as hex text and the Min string from the spec and
                // returns whether this bound passes.
                if (!string.IsNullOrEmpty(resData["VGAOS_M"].Min))
                {
                    var isOk = LowerCompare<byte>(Convert.ToString(valueOfVgaosM, 16), resData["VGAOS_M"].Min);
                    OutputLogResultMin("VGAOS_M", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("VGAOS_M", $"{strValueOfVgaosM}", $"Min {resData["VGAOS_M"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["VGAOS_M"].Max))
                {
                    var isOk = UpperCompare<byte>(Convert.ToString(valueOfVgaosM, 16), resData["VGAOS_M"].Max);
                    OutputLogResultMax("VGAOS_M", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("VGAOS_M", $"{strValueOfVgaosM}", $"Max {resData["VGAOS_M"].Max}"));
                    }
                }

                // VGAOS S1
                var valueOfVgaosS1 = (byte)(inspectionValue.VgaosS1Data.ResultData.First() & BitMask4Bit);
                // Same masking as VGAOS_M: only the low four bits of the first byte are checked.
                var strValueVgaosS1 = Convert.ToUInt16((inspectionValue.VgaosS1Data.ResultData.First() & BitMask4Bit)).ToString();
                JigLogManager.Instance.SetInfoAsync($@"VGAOS_S1:{strValueVgaosS1} SPEC:[Min {resData["VGAOS_S1"].Min} Max {resData["VGAOS_S1"].Max}]");
                if (!string.IsNullOrEmpty(resData["VGAOS_S1"].Min))
                {
                    var isOk = LowerCompare<byte>(Convert.ToString(valueOfVgaosS1, 16), resData["VGAOS_S1"].Min);
                    OutputLogResultMin("VGAOS_S1", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("VGAOS_S1", $"{strValueVgaosS1}", $"Min {resData["VGAOS_S1"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["VGAOS_S1"].Max))
                {
                    var isOk = UpperCompare<byte>(Convert.ToString(valueOfVgaosS1, 16), resData["VGAOS_S1"].Max);
                    OutputLogResultMax("VGAOS_S1", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("VGAOS_S1", $"{strValueVgaosS1}", $"Max {resData["VGAOS_S1"].Max}"));
                    }
                }

                // A OFFSET
                var valueOfAOffset = inspectionValue.AOffsetData.ResultData;
                // Reversing the two bytes before BitConverter reads them high byte first on a
                // little-endian host: bytes 0xFF, 0xFE become 0xFEFF read as little-endian, which
                // is 0xFFFE, -2. Only the log and dialog use this decimal value.
                var strValueOfAOffset = BitConverter.ToInt16(inspectionValue.AOffsetData.ResultData.Reverse().ToArray(),0).ToString();
                JigLogManager.Instance.SetInfoAsync($@"A_OFFSET:{strValueOfAOffset} SPEC:[Min {resData["A_OFFSET"].Min} Max {resData["A_OFFSET"].Max}]");
                if (!string.IsNullOrEmpty(resData["A_OFFSET"].Min))
                {
                    // The comparison uses the raw two-byte text from ToByteString with type short,
                    // not the decimal shown above.
                    var isOk = LowerCompare<short>(valueOfAOffset.ToByteString(), resData["A_OFFSET"].Min);
                    OutputLogResultMin("A_OFFSET", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("A_OFFSET", $"{strValueOfAOffset}", $"Min {resData["A_OFFSET"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["A_OFFSET"].Max))
                {
                    var isOk = UpperCompare<short>(valueOfAOffset.ToByteString(), resData["A_OFFSET"].Max);
                    OutputLogResultMax("A_OFFSET", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("A_OFFSET", $"{strValueOfAOffset}", $"Max {resData["A_OFFSET"].Max}"));
                    }
                }

                // B OFFSET
                var valueOfBOffset = inspectionValue.BOffsetData.ResultData;
                var strValueOfBOffset = BitConverter.ToInt16(inspectionValue.BOffsetData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync($@"B_OFFSET:{strValueOfBOffset} SPEC:[Min {resData["B_OFFSET"].Min} Max {resData["B_OFFSET"].Max}]");
                if (!string.IsNullOrEmpty(resData["B_OFFSET"].Min))
                {
                    var isOk = LowerCompare<short>(valueOfBOffset.ToByteString(), resData["B_OFFSET"].Min);
                    OutputLogResultMin("B_OFFSET", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("B_OFFSET", $"{strValueOfBOffset}", $"Min {resData["B_OFFSET"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["B_OFFSET"].Max))
                {
                    var isOk = UpperCompare<short>(valueOfBOffset.ToByteString(), resData["B_OFFSET"].Max);
                    OutputLogResultMax("B_OFFSET", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("B_OFFSET", $"{strValueOfBOffset}", $"Max {resData["B_OFFSET"].Max}"));
                    }
                }

                // C OFFSET
                var valueOfCOffset = inspectionValue.COffsetData.ResultData;
                var strValueOfCOffset = BitConverter.ToInt16(inspectionValue.COffsetData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync($@"C_OFFSET:{strValueOfCOffset} SPEC:[Min {resData["C_OFFSET"].Min} Max {resData["C_OFFSET"].Max}]");
                if (!string.IsNullOrEmpty(resData["C_OFFSET"].Min))
                {
                    var isOk = LowerCompare<short>(valueOfCOffset.ToByteString(), resData["C_OFFSET"].Min);
                    OutputLogResultMin("C_OFFSET", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("C_OFFSET", $"{strValueOfCOffset}", $"Min {resData["C_OFFSET"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["C_OFFSET"].Max))
                {
                    var isOk = UpperCompare<short>(valueOfCOffset.ToByteString(), resData["C_OFFSET"].Max);
                    OutputLogResultMax("C_OFFSET", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("C_OFFSET", $"{strValueOfCOffset}", $"Max {resData["C_OFFSET"].Max}"));
                    }
                }

                // D OFFSET
                var valueOfDOffset = inspectionValue.DOffsetData.ResultData;
                var strValueOfDOffset = BitConverter.ToInt16(inspectionValue.DOffsetData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync($@"D_OFFSET:{strValueOfDOffset} SPEC:[Min {resData["D_OFFSET"].Min} Max {resData["D_OFFSET"].Max}]");
                if (!string.IsNullOrEmpty(resData["D_OFFSET"].Min))
                {
                    var isOk = LowerCompare<short>(valueOfDOffset.ToByteString(), resData["D_OFFSET"].Min);
                    OutputLogResultMin("D_OFFSET", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("D_OFFSET", $"{strValueOfDOffset}", $"Min {resData["D_OFFSET"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["D_OFFSET"].Max))
                {
                    var isOk = UpperCompare<short>(valueOfDOffset.ToByteString(), resData["D_OFFSET"].Max);
                    OutputLogResultMax("D_OFFSET", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("D_OFFSET", $"{strValueOfDOffset}", $"Max {resData["D_OFFSET"].Max}"));
                    }
                }


                // KB MFE
                var valueOfKbMfe = (sbyte)inspectionValue.KbMfeData.ResultData.First();
                // The first byte is read as signed: 0xF6 is logged as -10.
                var strValueOfKbMfe = Convert.ToString((sbyte)inspectionValue.KbMfeData.ResultData.First());
                JigLogManager.Instance.SetInfoAsync($@"KB_MFE:{strValueOfKbMfe} SPEC:[Min {resData["KB_MFE"].Min} Max {resData["KB_MFE"].Max}]");
                if (!string.IsNullOrEmpty(resData["KB_MFE"].Min))
                {
                    // The comparer gets the signed value cast back to byte and written as hex, so
                    // -10 is passed as "f6", the two's-complement text, with type sbyte.
                    var isOk = LowerCompare<sbyte>(Convert.ToString((byte)valueOfKbMfe, 16), resData["KB_MFE"].Min);
                    OutputLogResultMin("KB_MFE", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("KB_MFE", $"{strValueOfKbMfe}", $"Min {resData["KB_MFE"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["KB_MFE"].Max))
                {
                    var isOk = UpperCompare<sbyte>(Convert.ToString((byte)valueOfKbMfe, 16), resData["KB_MFE"].Max);
                    OutputLogResultMax("KB_MFE", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("KB_MFE", $"{strValueOfKbMfe}", $"Max {resData["KB_MFE"].Max}"));
                    }
                }

                // KFE_GAIN
                // VepCtrl.KfeGain = 2^KFE_SHIFT * KFE_NORM
                var kfeShift = (byte)(inspectionValue.KfeShiftData.ResultData.First() & BitMask4Bit);
                // The norm byte is signed, so the computed gain can be negative.
                var kfeNorm = (sbyte)inspectionValue.KfeNormData.ResultData.First();
                // Gain is 2 to the power of the masked shift, times the signed norm: shift 3 and
                // norm -5 give 8 * -5 = -40. With the shift capped at 15 and the norm within
                // -128..127 the product stays within int.
                var feGainSpec = (int)Math.Pow(2, kfeShift) * kfeNorm;
                // Convert.ToString of a negative int in base 16 gives all eight two's-complement
                // digits, so -40 becomes "ffffffd8" for the comparison, while the log and dialog
                // show decimal -40.
                var strfeGainSpec = Convert.ToString(feGainSpec, 16); // Spec判定用
                JigLogManager.Instance.SetInfoAsync($@"FE_GAIN:{ Convert.ToString(feGainSpec, 10) } SPEC:[Min {resData["FE_GAIN"].Min} Max {resData["FE_GAIN"].Max}]");
                // FE_GAIN is written to servoAdjustLog here, not in SetResultToJigStore, so it
                // appears in the saved record only for attempts that reach InspectionCheck.
                servoAdjustLog.FeGain = feGainSpec.ToString();
                if (!string.IsNullOrEmpty(resData["FE_GAIN"].Min))
                {
                    var isOk = LowerCompare<int>(strfeGainSpec, resData["FE_GAIN"].Min);
                    OutputLogResultMin("FE_GAIN", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FE_GAIN", Convert.ToString(feGainSpec, 10), $"Min {resData["FE_GAIN"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["FE_GAIN"].Max))
                {
                    var isOk = UpperCompare<int>(strfeGainSpec, resData["FE_GAIN"].Max);
                    OutputLogResultMax("FE_GAIN", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FE_GAIN", Convert.ToString(feGainSpec, 10), $"Max {resData["FE_GAIN"].Max}"));
                    }
                }

                // KTE_GAIN
                // VepCtrl.KteGain = 2^KTE_SHIFT * KTE_NORM
                var kteShift = (byte)(inspectionValue.KteShiftData.ResultData.First() & BitMask4Bit);
                var kteNorm = (sbyte)inspectionValue.KteNormData.ResultData.First();
                // Same formula as FE_GAIN: shift 2 and norm 7 give 4 * 7 = 28, compared as "1c".
                var teGainSpec = (int)Math.Pow(2, kteShift) * kteNorm;
                var strTeGainSpec = Convert.ToString(teGainSpec, 16); // Spec判定用
                JigLogManager.Instance.SetInfoAsync($@"TE GAIN:{ Convert.ToString(teGainSpec, 10) } SPEC:[Min {resData["TE_GAIN"].Min} Max {resData["TE_GAIN"].Max}]");
                servoAdjustLog.TeGain = teGainSpec.ToString();
                if (!string.IsNullOrEmpty(resData["TE_GAIN"].Min))
                {
                    var isOk = LowerCompare<int>(strTeGainSpec, resData["TE_GAIN"].Min);
                    OutputLogResultMin("TE_GAIN", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TE_GAIN", Convert.ToString(teGainSpec, 10), $"Min {resData["TE_GAIN"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["TE_GAIN"].Max))
                {
                    var isOk = UpperCompare<int>(strTeGainSpec, resData["TE_GAIN"].Max);
                    OutputLogResultMax("TE_GAIN", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TE_GAIN", Convert.ToString(teGainSpec, 10), $"Max {resData["TE_GAIN"].Max}"));
                    }
                }

                // TE_BIAS
                var valueOfTeBias = (sbyte)inspectionValue.TeBiasData.ResultData.First();
                // Signed like KB_MFE: a raw 0x80 shows as -128 and is compared as "80".
                var strValueOfTeBias = Convert.ToString((sbyte) inspectionValue.TeBiasData.ResultData.First());
                JigLogManager.Instance.SetInfoAsync($@"TE_BIAS:{strValueOfTeBias} SPEC:[Min {resData["TE_BIAS"].Min} Max {resData["TE_BIAS"].Max}]");
                if (!string.IsNullOrEmpty(resData["TE_BIAS"].Min))
                {
                    var isOk = LowerCompare<sbyte>(Convert.ToString((byte)valueOfTeBias, 16), resData["TE_BIAS"].Min);
                    OutputLogResultMin("TE_BIAS", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TE_BIAS", $"{strValueOfTeBias}", $"Min {resData["TE_BIAS"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["TE_BIAS"].Max))
                {
                    var isOk = UpperCompare<sbyte>(Convert.ToString((byte)valueOfTeBias, 16), resData["TE_BIAS"].Max);
                    OutputLogResultMax("TE_BIAS", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TE_BIAS", $"{strValueOfTeBias}", $"Max {resData["TE_BIAS"].Max}"));
                    }
                }

                // CE_BIAS
                var valueOfCeBias = (sbyte)inspectionValue.CeBiasData.ResultData.First();
                var strValueOfCeBias = Convert.ToString((sbyte)inspectionValue.CeBiasData.ResultData.First());
                JigLogManager.Instance.SetInfoAsync($@"CE_BIAS:{strValueOfCeBias} SPEC:[Min {resData["CE_BIAS"].Min} Max {resData["CE_BIAS"].Max}]");
                if (!string.IsNullOrEmpty(resData["CE_BIAS"].Min))
                {
                    var isOk = LowerCompare<sbyte>(Convert.ToString((byte)valueOfCeBias, 16), resData["CE_BIAS"].Min);
                    OutputLogResultMin("CE_BIAS", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("CE_BIAS", $"{strValueOfCeBias}", $"Min {resData["CE_BIAS"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["CE_BIAS"].Max))
                {
                    var isOk = UpperCompare<sbyte>(Convert.ToString((byte)valueOfCeBias, 16), resData["CE_BIAS"].Max);
                    OutputLogResultMax("CE_BIAS", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("CE_BIAS", $"{strValueOfCeBias}", $"Max {resData["CE_BIAS"].Max}"));
                    }
                }

                // SBAD_GAIN
                // vep_ctrl.EfmSbadGain = 2^SBAD_SHIFT_G * SBAD_NORM_G
                var sbadShift = (byte)(inspectionValue.SbadShiftData.ResultData.First() & BitMask4Bit);
                var sbadNorm = inspectionValue.SbadNormData.ResultData.First();
                // The norm here is an unsigned byte, so the gain is never negative: shift 4 and
                // norm 0x0A give 16 * 10 = 160, compared as "a0" and logged as "160".
                var sbadGain = (uint)Math.Pow(2, sbadShift) * sbadNorm;
                var strSbadGain = Convert.ToString(sbadGain, 16);
                // The decimal text goes into servoAdjustLog and is also reused for the log line
                // and dialog messages below.
                servoAdjustLog.SbadGain = Convert.ToString(sbadGain, 10);
                JigLogManager.Instance.SetInfoAsync($@"SBAD_GAIN:{servoAdjustLog.SbadGain} SPEC:[Min {resData["SBAD_GAIN"].Min} Max {resData["SBAD_GAIN"].Max}]");
                if (!string.IsNullOrEmpty(resData["SBAD_GAIN"].Min))
                {
                    var isOk = LowerCompare<uint>(strSbadGain, resData["SBAD_GAIN"].Min);
                    OutputLogResultMin("SBAD_GAIN", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("SBAD_GAIN", $"{servoAdjustLog.SbadGain}", $"Min {resData["SBAD_GAIN"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["SBAD_GAIN"].Max))
                {
                    var isOk = UpperCompare<uint>(strSbadGain, resData["SBAD_GAIN"].Max);
                    OutputLogResultMax("SBAD_GAIN", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("SBAD_GAIN", $"{servoAdjustLog.SbadGain}", $"Max {resData["SBAD_GAIN"].Max}"));
                    }
                }

                // RF_GAIN
                var valueRfAgcGain = inspectionValue.RfAgcGainData.ResultData.First();
                // Read first so the zero substitution below affects only the RF_GAIN calculation;
                // the later Rfvga_Realgain_Ini check reads the raw byte again.
                var valueRfvgaRealgainIni = inspectionValue.RfvgaRealgainIniData.ResultData.First();
                // A zero initial gain would make log10 of zero negative infinity; 0x32 is 50, so
                // the log term becomes 20*log10(1) = 0.
                if (valueRfvgaRealgainIni == 0x00)
                {
                    valueRfvgaRealgainIni = 0x32;
                }
                // Bits 4..6 count -6 each, bits 1..2 count +6 each, a clear bit 0 adds -3, and the
                // real gain adds a dB ratio against 50. Example: 0x10 with an initial gain of 100
                // gives -6 + 0 - 3 + 20*log10(2) = -9 + 6.0206 = -2.9794.
                var valueRfGain = -6*((valueRfAgcGain&0x70) >> 4) 
                                  + 6*((valueRfAgcGain&0x06) >> 1) + (((valueRfAgcGain&0x01) == 0x01)?0:- 3) 
                                   + 20*Math.Log10(valueRfvgaRealgainIni/50.0);
                // Rounded to one decimal place with midpoint away from zero, so -2.9794 becomes
                // -3.0 (shown as "-3"), and that text is what is logged, saved and compared as
                // double.
                valueRfGain = Math.Round(valueRfGain, 1, MidpointRounding.AwayFromZero);
                var strValueOfRfGain = valueRfGain.ToString();
                JigLogManager.Instance.SetInfoAsync($@"RF_GAIN:{strValueOfRfGain} SPEC:[Min {resData["RF_GAIN"].Min} Max{resData["RF_GAIN"].Max}]");
                servoAdjustLog.RfGain = strValueOfRfGain;
                if (!string.IsNullOrEmpty(resData["RF_GAIN"].Min))
                {
                    var isOk = LowerCompare<double>(strValueOfRfGain, resData["RF_GAIN"].Min);
                    OutputLogResultMin("RF_GAIN", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("RF_GAIN", $"{strValueOfRfGain}", $"Min {resData["RF_GAIN"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["RF_GAIN"].Max))
                {
                    var isOk = UpperCompare<double>(strValueOfRfGain, resData["RF_GAIN"].Max);
                    OutputLogResultMax("RF_GAIN", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("RF_GAIN", $"{strValueOfRfGain}", $"Max {resData["RF_GAIN"].Max}"));
                    }
                }

                // RF_GCDAC
                var valueRfGcdac = inspectionValue.RfGcdacData.ResultData.First();
                // An unsigned byte, shown in decimal and compared as hex text: 200 is shown as
                // "200" and compared as "c8".
                var strValueOfRfGcdac = Convert.ToUInt16(inspectionValue.RfGcdacData.ResultData.First()).ToString();
                JigLogManager.Instance.SetInfoAsync($@"RF_GCDAC:{strValueOfRfGcdac} SPEC:[Min {resData["RF_GCDAC"].Min} Max {resData["RF_GCDAC"].Max}]");
                if (!string.IsNullOrEmpty(resData["RF_GCDAC"].Min))
                {
                    var isOk = LowerCompare<byte>(Convert.ToString(valueRfGcdac, 16), resData["RF_GCDAC"].Min);
                    OutputLogResultMin("RF_GCDAC", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("RF_GCDAC", $"{strValueOfRfGcdac}", $"Min {resData["RF_GCDAC"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["RF_GCDAC"].Max))
                {
                    var isOk = UpperCompare<byte>(Convert.ToString(valueRfGcdac, 16), resData["RF_GCDAC"].Max);
                    OutputLogResultMax("RF_GCDAC", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("RF_GCDAC", $"{strValueOfRfGcdac}", $"Max {resData["RF_GCDAC"].Max}"));
                    }
                }

                // FCS_LOOP_GAIN
                var valueOfFcsLoopGain = inspectionValue.FcsLoopGainData.ResultData;
                // Read as unsigned: bytes 0xFF, 0xFE give 65534 for display, while the comparison
                // uses the raw byte text with type ushort.
                var strValueOfFcsLoopGain = BitConverter.ToUInt16(inspectionValue.FcsLoopGainData.ResultData.Reverse().ToArray(),0).ToString();
                JigLogManager.Instance.SetInfoAsync($@"FCS_LOOP_GAIN:{strValueOfFcsLoopGain} SPEC:[Min {resData["FCS_LOOP_GAIN"].Min} Max {resData["FCS_LOOP_GAIN"].Max}]");
                if (!string.IsNullOrEmpty(resData["FCS_LOOP_GAIN"].Min))
                {
                    var isOk = LowerCompare<ushort>(valueOfFcsLoopGain.ToByteString(), resData["FCS_LOOP_GAIN"].Min);
                    OutputLogResultMin("FCS_LOOP_GAIN", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FCS_LOOP_GAIN", $"{strValueOfFcsLoopGain}", $"Min {resData["FCS_LOOP_GAIN"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["FCS_LOOP_GAIN"].Max))
                {
                    var isOk = UpperCompare<ushort>(valueOfFcsLoopGain.ToByteString(), resData["FCS_LOOP_GAIN"].Max);
                    OutputLogResultMax("FCS_LOOP_GAIN", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FCS_LOOP_GAIN", $"{strValueOfFcsLoopGain}", $"Max {resData["FCS_LOOP_GAIN"].Max}"));
                    }
                }

                // TRK_LOOP_GAIN
                var valueOfTrkLoopGain = inspectionValue.TrkLoopGainData.ResultData;
                // Same two-byte high-first decoding as FCS_LOOP_GAIN.
                var strValueOfTrkLoopGain = BitConverter.ToUInt16(inspectionValue.TrkLoopGainData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync($@"TRK_LOOP_GAIN:{strValueOfTrkLoopGain} SPEC:[Min {resData["TRK_LOOP_GAIN"].Min} Max {resData["TRK_LOOP_GAIN"].Max}]");
                if (!string.IsNullOrEmpty(resData["TRK_LOOP_GAIN"].Min))
                {
                    var isOk = LowerCompare<ushort>(valueOfTrkLoopGain.ToByteString(), resData["TRK_LOOP_GAIN"].Min);
                    OutputLogResultMin("TRK_LOOP_GAIN", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TRK_LOOP_GAIN", $"{strValueOfTrkLoopGain}", $"Min {resData["TRK_LOOP_GAIN"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["TRK_LOOP_GAIN"].Max))
                {
                    var isOk = UpperCompare<ushort>(valueOfTrkLoopGain.ToByteString(), resData["TRK_LOOP_GAIN"].Max);
                    OutputLogResultMax("TRK_LOOP_GAIN", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TRK_LOOP_GAIN", $"{strValueOfTrkLoopGain}", $"Max {resData["TRK_LOOP_GAIN"].Max}"));
                    }
                }

                // Sled Out Tilt
                var tilt = (sbyte) inspectionValue.TiltData.ResultData.First();

                // Two bytes are read from offset 0x000118, matching the "0x118" and "0x119" labels
                // in the log lines below.
                var eeOffset = new byte[] { 0x00, 0x01, 0x18 };
                var eeLength = new byte[] { 0x00, 0x00, 0x02 };
                // This EEPROM read happens on every inspected attempt, so a failed read ends the
                // whole test through the catch below.
                var readV = await ReadEeprom(eeOffset, eeLength);
                var vCodeValue = readV[0];
                // The second byte is a signed bias; unchecked only affects the byte-to-sbyte
                // conversion, which does not throw in either case.
                var vCodeBias = unchecked(((sbyte)readV[1]));
                // Example: value 40, bias -10, tilt 5. 40*0.025 = 1, so the bias term is
                // -(-10*0.01*1) = 0.1 and the tilt term is 5*0.1019*1 = 0.5095, giving 0.1 -
                // 0.5095 = -0.4095.
                var tiltRel = -(vCodeBias * 0.01 * vCodeValue * 0.025) - (tilt * 0.1019 * vCodeValue * 0.025);
                // Unlike RF_GAIN the result is not rounded, so the text may carry the full double
                // precision into the log, the saved record and the comparison.
                var strTiltRel = tiltRel.ToString();
                JigLogManager.Instance.SetInfoAsync($@"V.EEPROM ADRS 0x118:{Convert.ToInt16(vCodeValue)}");
                JigLogManager.Instance.SetInfoAsync($@"V.EEPROM ADRS 0x119:{Convert.ToString(vCodeBias)}");
                JigLogManager.Instance.SetInfoAsync($@"TILT_rel:{ strTiltRel } SPEC:[Min {resData["TILT_rel"].Min} Max {resData["TILT_rel"].Max}]");
                // TILT_rel is saved only from here, so records from attempts that never reach
                // InspectionCheck do not carry it.
                servoAdjustLog.TiltRel = strTiltRel;
                if (!string.IsNullOrEmpty(resData["TILT_rel"].Min))
                {
                    var isOk = LowerCompare<double>(strTiltRel, resData["TILT_rel"].Min);
                    OutputLogResultMin("TILT_rel", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TILT_rel", $"{strTiltRel}", $"Min {resData["TILT_rel"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["TILT_rel"].Max))
                {
                    var isOk = UpperCompare<double>(strTiltRel, resData["TILT_rel"].Max);
                    OutputLogResultMax("TILT_rel", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TILT_rel", $"{strTiltRel}", $"Max {resData["TILT_rel"].Max}"));
                    }
                }

                // FB
                var valueOfFb = (sbyte) inspectionValue.FbData.ResultData.First();
                // Signed like the other bias items; the comparison uses the two's-complement hex
                // text.
                var strValueOfFb = Convert.ToString((sbyte) inspectionValue.FbData.ResultData.First());
                JigLogManager.Instance.SetInfoAsync($@"FB:{strValueOfFb} SPEC:[Min {resData["FB"].Min} Max {resData["FB"].Max}]");
                if (!string.IsNullOrEmpty(resData["FB"].Min))
                {
                    var isOk = LowerCompare<sbyte>(Convert.ToString((byte)valueOfFb, 16), resData["FB"].Min);
                    OutputLogResultMin("FB", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FB", $"{strValueOfFb}", $"Min {resData["FB"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["FB"].Max))
                {
                    var isOk = UpperCompare<sbyte>(Convert.ToString((byte)valueOfFb, 16), resData["FB"].Max);
                    OutputLogResultMax("FB", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FB", $"{strValueOfFb}", $"Max {resData["FB"].Max}"));
                    }
                }

                // FE_Level
                var valueOfFeLevel = inspectionValue.FeLevelData.ResultData.First();
                // FE_Level, PI_Level and the RFVGA items below are unsigned single bytes, shown in
                // decimal and compared as hex text.
                var strValueOfFeLevel = Convert.ToUInt16(inspectionValue.FeLevelData.ResultData.First()).ToString();
                JigLogManager.Instance.SetInfoAsync($@"FE_Level:{ strValueOfFeLevel } SPEC:[Min { resData["FE_Level"].Min } Max { resData["FE_Level"].Max}]");
                if (!string.IsNullOrEmpty(resData["FE_Level"].Min))
                {
                    var isOk = LowerCompare<byte>(Convert.ToString(valueOfFeLevel, 16), resData["FE_Level"].Min);
                    OutputLogResultMin("FE_Level", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FE_Level", $"{strValueOfFeLevel}", $"Min {resData["FE_Level"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["FE_Level"].Max))
                {
                    var isOk = UpperCompare<byte>(Convert.ToString(valueOfFeLevel, 16), resData["FE_Level"].Max);
                    OutputLogResultMax("FE_Level", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FE_Level", $"{strValueOfFeLevel}", $"Max {resData["FE_Level"].Max}"));
                    }
                }

                // PI_Level
                var valueOfPiLevel = inspectionValue.PiLevelData.ResultData.First();
                var strValueOfPiLevel = Convert.ToUInt16(inspectionValue.PiLevelData.ResultData.First()).ToString();
                JigLogManager.Instance.SetInfoAsync($@"PI_Level:{ strValueOfPiLevel } SPEC:[Min { resData["PI_Level"].Min } Max { resData["PI_Level"].Max}]");
                if (!string.IsNullOrEmpty(resData["PI_Level"].Min))
                {
                    var isOk = LowerCompare<byte>(Convert.ToString(valueOfPiLevel, 16), resData["PI_Level"].Min);
                    OutputLogResultMin("PI_Level", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("PI_Level", $"{strValueOfPiLevel}", $"Min {resData["PI_Level"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["PI_Level"].Max))
                {
                    var isOk = UpperCompare<byte>(Convert.ToString(valueOfPiLevel, 16), resData["PI_Level"].Max);
                    OutputLogResultMax("PI_Level", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("PI_Level", $"{strValueOfPiLevel}", $"Max {resData["PI_Level"].Max}"));
                    }
                }

                // Rfvga_Fixval
                var valueOfRfvgaFixval = inspectionValue.RfvgaFixvalData.ResultData.First();
                var strValueOfRfvgaFixval = Convert.ToUInt16(inspectionValue.RfvgaFixvalData.ResultData.First()).ToString();
                JigLogManager.Instance.SetInfoAsync($@"Rfvga_Fixval:{ strValueOfRfvgaFixval } SPEC:[Min { resData["Rfvga_Fixval"].Min } Max { resData["Rfvga_Fixval"].Max}]");
                if (!string.IsNullOrEmpty(resData["Rfvga_Fixval"].Min))
                {
                    var isOk = LowerCompare<byte>(Convert.ToString(valueOfRfvgaFixval, 16), resData["Rfvga_Fixval"].Min);
                    OutputLogResultMin("Rfvga_Fixval", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Rfvga_Fixval", $"{strValueOfRfvgaFixval}", $"Min {resData["Rfvga_Fixval"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["Rfvga_Fixval"].Max))
                {
                    var isOk = UpperCompare<byte>(Convert.ToString(valueOfRfvgaFixval, 16), resData["Rfvga_Fixval"].Max);
                    OutputLogResultMax("Rfvga_Fixval", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Rfvga_Fixval", $"{strValueOfRfvgaFixval}", $"Max {resData["Rfvga_Fixval"].Max}"));
                    }
                }

                // Rfvga_Realgain
                var valueOfRfvgaRealgain = inspectionValue.RfvgaRealgainData.ResultData.First();
                var strValueOfRfvgaRealgain = Convert.ToUInt16(inspectionValue.RfvgaRealgainData.ResultData.First()).ToString();
                JigLogManager.Instance.SetInfoAsync($@"Rfvga_Realgain:{ strValueOfRfvgaRealgain } SPEC:[Min { resData["Rfvga_Realgain"].Min } Max { resData["Rfvga_Realgain"].Max}]");
                if (!string.IsNullOrEmpty(resData["Rfvga_Realgain"].Min))
                {
                    var isOk = LowerCompare<byte>(Convert.ToString(valueOfRfvgaRealgain, 16), resData["Rfvga_Realgain"].Min);
                    OutputLogResultMin("Rfvga_Realgain", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Rfvga_Realgain", $"{strValueOfRfvgaRealgain}", $"Min {resData["Rfvga_Realgain"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["Rfvga_Realgain"].Max))
                {
                    var isOk = UpperCompare<byte>(Convert.ToString(valueOfRfvgaRealgain, 16), resData["Rfvga_Realgain"].Max);
                    OutputLogResultMax("Rfvga_Realgain", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Rfvga_Realgain", $"{strValueOfRfvgaRealgain}", $"Max {resData["Rfvga_Realgain"].Max}"));
                    }
                }

                // Rfvga_Realgain_Ini
                var valueOfRfvgaRealgainInit = inspectionValue.RfvgaRealgainIniData.ResultData.First();
                var strValueOfRfvgaRealgainInit = Convert.ToString(inspectionValue.RfvgaRealgainIniData.ResultData.First());
                JigLogManager.Instance.SetInfoAsync($@"Rfvga_Realgain_Ini:{ strValueOfRfvgaRealgainInit } SPEC:[Min { resData["Rfvga_Realgain_Ini"].Min } Max { resData["Rfvga_Realgain_Ini"].Max}]");
                if (!string.IsNullOrEmpty(resData["Rfvga_Realgain_Ini"].Min))
                {
                    var isOk = LowerCompare<byte>(Convert.ToString(valueOfRfvgaRealgainInit, 16), resData["Rfvga_Realgain_Ini"].Min);
                    OutputLogResultMin("Rfvga_Realgain_Ini", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Rfvga_Realgain_Ini", $"{strValueOfRfvgaRealgainInit}", $"Min {resData["Rfvga_Realgain_Ini"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["Rfvga_Realgain_Ini"].Max))
                {
                    var isOk = UpperCompare<byte>(Convert.ToString(valueOfRfvgaRealgainInit, 16), resData["Rfvga_Realgain_Ini"].Max);
                    OutputLogResultMax("Rfvga_Realgain_Ini", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Rfvga_Realgain_Ini", $"{strValueOfRfvgaRealgainInit}", $"Max {resData["Rfvga_Realgain_Ini"].Max}"));
                    }
                }

                // Tilt_Margin
                var valueOfTiltMargin = inspectionValue.TiltMarginData.ResultData;
                // Unsigned and decoded high byte first, like the loop gains.
                var strValueOfTiltMargin = BitConverter.ToUInt16(inspectionValue.TiltMarginData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync($@"Tilt_Margin:{strValueOfTiltMargin} SPEC:[Min {resData["Tilt_Margin"].Min} Max {resData["Tilt_Margin"].Max}]");
                if (!string.IsNullOrEmpty(resData["Tilt_Margin"].Min))
                {
                    var isOk = LowerCompare<ushort>(valueOfTiltMargin.ToByteString(), resData["Tilt_Margin"].Min);
                    OutputLogResultMin("Tilt_Margin", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Tilt_Margin", $"{strValueOfTiltMargin}", $"Min {resData["Tilt_Margin"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["Tilt_Margin"].Max))
                {
                    var isOk = UpperCompare<ushort>(valueOfTiltMargin.ToByteString(), resData["Tilt_Margin"].Max);
                    OutputLogResultMax("Tilt_Margin", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Tilt_Margin", $"{strValueOfTiltMargin}", $"Max {resData["Tilt_Margin"].Max}"));
                    }
                }
                // X_Pos_Main
                var valueOfXPosMain = (sbyte)inspectionValue.XPosMainData.ResultData.First();
                var strValueOfXPosMain = Convert.ToString((sbyte)inspectionValue.XPosMainData.ResultData.First());
                JigLogManager.Instance.SetInfoAsync($@"X POS MAIN:{strValueOfXPosMain} SPEC:[Min {resData["X_Pos_Main"].Min} Max {resData["X_Pos_Main"].Max}]");
                if (!string.IsNullOrEmpty(resData["X_Pos_Main"].Min))
                {
                    var isOk = LowerCompare<sbyte>(Convert.ToString((byte)valueOfXPosMain, 16), resData["X_Pos_Main"].Min);
                    // The pass/NG log lines use the label "xPosMain", while the dialog uses "X POS
                    // MAIN" and the spec key is "X_Pos_Main".
                    OutputLogResultMin("xPosMain", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("X POS MAIN", $"{strValueOfXPosMain}", $"Min {resData["X_Pos_Main"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["X_Pos_Main"].Max))
                {
                    var isOk = UpperCompare<sbyte>(Convert.ToString((byte)valueOfXPosMain, 16), resData["X_Pos_Main"].Max);
                    OutputLogResultMax("xPosMain", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("X POS MAIN", $"{strValueOfXPosMain}", $"Max {resData["X_Pos_Main"].Max}"));
                    }
                }

                // Y_Pos_Main
                var valueOfYPosMain = (sbyte)inspectionValue.YPosMainData.ResultData.First();
                var strValueOfYPosMain = Convert.ToString((sbyte)inspectionValue.YPosMainData.ResultData.First());
                JigLogManager.Instance.SetInfoAsync($@"Y POS MAIN:{strValueOfYPosMain} SPEC:[Min {resData["Y_Pos_Main"].Min} Max {resData["Y_Pos_Main"].Max}]");
                if (!string.IsNullOrEmpty(resData["Y_Pos_Main"].Min))
                {
                    var isOk = LowerCompare<sbyte>(Convert.ToString((byte)valueOfYPosMain, 16), resData["Y_Pos_Main"].Min);
                    OutputLogResultMin("yPosMain", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Y POS MAIN", $"{strValueOfYPosMain}", $"Min {resData["Y_Pos_Main"].Min}"));
                    }
                }
                if (!string.IsNullOrEmpty(resData["Y_Pos_Main"].Max))
                {
                    var isOk = UpperCompare<sbyte>(Convert.ToString((byte)valueOfYPosMain, 16), resData["Y_Pos_Main"].Max);
                    OutputLogResultMax("yPosMain", isOk);
                    if (!isOk)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Y POS MAIN", $"{strValueOfYPosMain}", $"Max {resData["Y_Pos_Main"].Max}"));
                    }
                }

                // The return value reflects every bound checked above, because each failing check
                // set inspectionNgFlag through OutputLogResultMin or OutputLogResultMax.
                if (inspectionNgFlag)
                {
                    return (false, errmsg);
                }
                return (true, errmsg);
            }
            catch (Exception ex)
            {
                // Any exception, including a missing resData key or an empty response field,
                // leaves wrapped, and RequestAndResponse wraps it once more.
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($@"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// 結果をJigStoreに格納する
        /// </summary>
        /// <param name="inspectionValue">サーボ調整のCDB応答</param>
        private void SetResultToJigStore(ServoAdjust.ResponseData inspectionValue)
        {
            // Despite its name, the shown body writes nothing to a JigStore: it decodes every
            // response field into text, logs it at debug level and stores it in servoAdjustLog. It
            // runs for every attempt, OK or not, before InspectionCheck, so an error response with
            // an empty field makes First() throw, and that exception is wrapped in a
            // JigCustomException.
            string className = GetType().Name;
            var funcName = nameof(SetResultToJigStore);
            JigLogManager.Instance.SetInfoAsync($@"{className}.{funcName} Start");

            try
            {
                // VGAOS M
                var strValueOfVgaosM = Convert.ToUInt16((inspectionValue.VgaosMData.ResultData.First() & BitMask4Bit)).ToString();
                JigLogManager.Instance.SetDebugAsync($@"VGAOS M:{strValueOfVgaosM}");
                // Writes the same masked decimal text InspectionCheck shows, so the saved record
                // and the spec log agree.
                servoAdjustLog.VgaosM = strValueOfVgaosM;

                // VGAOS S1
                var strValueOfVgaosS1 = Convert.ToUInt16((inspectionValue.VgaosS1Data.ResultData.First() & BitMask4Bit)).ToString();
                JigLogManager.Instance.SetDebugAsync($@"VGAOS S1:{strValueOfVgaosS1}");
                servoAdjustLog.VgaosS1 = strValueOfVgaosS1;

                // VGAOS S2
                var strValueOfVgaosS2 = Convert.ToUInt16((inspectionValue.VgaosS2Data.ResultData.First() & BitMask4Bit)).ToString();
                JigLogManager.Instance.SetDebugAsync($@"VGAOS S2:{strValueOfVgaosS2}");
                servoAdjustLog.VgaosS2 = strValueOfVgaosS2;

                // A OFFSET
                var strValueOfAOffset = BitConverter.ToInt16(inspectionValue.AOffsetData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetDebugAsync($@"A OFFSET:{strValueOfAOffset}");
                // Offsets are signed and read high byte first: bytes 0x00, 0x80 give 128, and
                // 0xFF, 0x80 give -128.
                servoAdjustLog.Aoffset = strValueOfAOffset;

                // B OFFSET
                var strValueOfBOffset = BitConverter.ToInt16(inspectionValue.BOffsetData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetDebugAsync($@"B OFFSET:{strValueOfBOffset}");
                servoAdjustLog.Boffset = strValueOfBOffset;

                // C OFFSET
                var strValueOfCOffset = BitConverter.ToInt16(inspectionValue.COffsetData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetDebugAsync($@"C OFFSET:{strValueOfCOffset}");
                servoAdjustLog.Coffset = strValueOfCOffset;

                // D OFFSET
                var strValueOfDOffset = BitConverter.ToInt16(inspectionValue.DOffsetData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetDebugAsync($@"D OFFSET:{strValueOfDOffset}");
                servoAdjustLog.Doffset = strValueOfDOffset;

                // E OFFSET
                var strValueOfEOffset = BitConverter.ToInt16(inspectionValue.EOffsetData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetDebugAsync($@"E OFFSET:{strValueOfEOffset}");
                servoAdjustLog.Eoffset = strValueOfEOffset;

                // F OFFSET
                var strValueOfFOffset = BitConverter.ToInt16(inspectionValue.FOffsetData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetDebugAsync($@"F OFFSET:{strValueOfFOffset}");
                servoAdjustLog.Foffset = strValueOfFOffset;

                // G OFFSET
                var strValueOfGOffset = BitConverter.ToInt16(inspectionValue.GOffsetData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetDebugAsync($@"G OFFSET:{strValueOfGOffset}");
                servoAdjustLog.Goffset = strValueOfGOffset;

                // H OFFSET
                var strValueOfHOffset = BitConverter.ToInt16(inspectionValue.HOffsetData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetDebugAsync($@"H OFFSET:{strValueOfHOffset}");
                servoAdjustLog.Hoffset = strValueOfHOffset;

                // KB MFE
                var strValueOfKbMfe = Convert.ToString((sbyte)inspectionValue.KbMfeData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"KB MFE:{strValueOfKbMfe}");
                // KB values are decoded as signed and KS MFE/SFE as unsigned, so the same raw byte
                // 0xF0 is saved as -16 in one field and 240 in the other.
                servoAdjustLog.KbMfe = strValueOfKbMfe;

                // KS MFE
                var strValueOfKsMfe = Convert.ToUInt16(inspectionValue.KsMfeData.ResultData.First()).ToString();
                JigLogManager.Instance.SetDebugAsync($@"KS MFE:{strValueOfKsMfe}");
                servoAdjustLog.KsMfe = strValueOfKsMfe;

                // KB SFE
                var strValueOfKbSfe = Convert.ToString((sbyte)inspectionValue.KbSfeData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"KB SFE:{strValueOfKbSfe}");
                servoAdjustLog.KbSfe = strValueOfKbSfe;

                // KS SFE
                var strValueOfKsSfe = Convert.ToUInt16(inspectionValue.KsSfeData.ResultData.First()).ToString();
                JigLogManager.Instance.SetDebugAsync($@"KS SFE:{strValueOfKsSfe}");
                servoAdjustLog.KsSfe = strValueOfKsSfe;

                // KSFE NORM
                var strValueOfKsfeNorm = Convert.ToUInt16(inspectionValue.KsfeNormData.ResultData.First()).ToString();
                JigLogManager.Instance.SetDebugAsync($@"KSFE NORM:{strValueOfKsfeNorm}");
                servoAdjustLog.KsfeNorm = strValueOfKsfeNorm;

                // KFE SHIFT
                var strValueOfKfeShift = Convert.ToUInt16((inspectionValue.KfeShiftData.ResultData.First() & BitMask4Bit)).ToString();
                JigLogManager.Instance.SetDebugAsync($@"KFE SHIFT:{strValueOfKfeShift}");
                servoAdjustLog.KfeShift = strValueOfKfeShift;

                // KFE NORM
                var strValueOfKfeNorm = Convert.ToString((sbyte)inspectionValue.KfeNormData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"KFE NORM:{strValueOfKfeNorm}");
                servoAdjustLog.KfeNorm = strValueOfKfeNorm;

                // KTE SHIFT
                var strValueOfKteShift = Convert.ToUInt16((inspectionValue.KteShiftData.ResultData.First() & BitMask4Bit)).ToString();
                JigLogManager.Instance.SetDebugAsync($@"KTE SHIFT:{strValueOfKteShift}");
                servoAdjustLog.KteShift = strValueOfKteShift;

                // KTE NORM
                var strValueOfKteNorm = Convert.ToString((sbyte)inspectionValue.KteNormData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"KTE NORM:{strValueOfKteNorm}");
                servoAdjustLog.KteNorm = strValueOfKteNorm;

                // TE BIAS
                var strValueOfTeBias = Convert.ToString((sbyte)inspectionValue.TeBiasData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"TE BIAS:{strValueOfTeBias}");
                servoAdjustLog.TeBias = strValueOfTeBias;

                // KB MPP
                var strValueOfKbMpp = Convert.ToString((sbyte)inspectionValue.KbMppData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"KB MPP:{strValueOfKbMpp}");
                servoAdjustLog.KbMpp = strValueOfKbMpp;

                // KS MPP
                var strValueOfKsMpp = Convert.ToString((sbyte)inspectionValue.KsMppData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"KS MPP:{strValueOfKsMpp}");
                servoAdjustLog.KsMpp = strValueOfKsMpp;

                // KB SPP
                var strValueOfKbSpp = Convert.ToString((sbyte)inspectionValue.KbSppData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"KB SPP:{strValueOfKbSpp}");
                servoAdjustLog.KbSpp = strValueOfKbSpp;

                // KS SPP
                var strValueOfKsSpp = Convert.ToString((sbyte)inspectionValue.KsSppData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"KS SPP:{strValueOfKsSpp}");
                servoAdjustLog.KsSpp = strValueOfKsSpp;

                // TILT MARGIN
                var strValueOfTiltMargin = BitConverter.ToUInt16(inspectionValue.TiltMarginData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetDebugAsync($@"TILT MARGIN:{strValueOfTiltMargin}");
                // Unsigned two-byte value, read the same way InspectionCheck reads it.
                servoAdjustLog.TiltMargin = strValueOfTiltMargin;

                // X POS MAIN
                var strValueOfXPosMain = Convert.ToString((sbyte)inspectionValue.XPosMainData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"X POS MAIN:{strValueOfXPosMain}");
                servoAdjustLog.XPosMain = strValueOfXPosMain;

                // Y POS MAIN
                var strValueOfYPosMain = Convert.ToString((sbyte)inspectionValue.YPosMainData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"Y POS MAIN:{strValueOfYPosMain}");
                servoAdjustLog.YPosMain = strValueOfYPosMain;

                // KSPP NORM
                var strValueOfKsppNorm = Convert.ToString((sbyte)inspectionValue.KsppNormData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"KSPP NORM:{strValueOfKsppNorm}");
                servoAdjustLog.KsppNorm = strValueOfKsppNorm;

                // KCE SHIFT
                var strValueOfKceShift = Convert.ToUInt16((inspectionValue.KceShiftData.ResultData.First() & BitMask4Bit)).ToString();
                JigLogManager.Instance.SetDebugAsync($@"KCE SHIFT:{strValueOfKceShift}");
                servoAdjustLog.KceShift = strValueOfKceShift;

                // KCE NORM
                var strValueOfKceNorm = Convert.ToString((sbyte)inspectionValue.KceNormData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"KCE NORM:{strValueOfKceNorm}");
                servoAdjustLog.KceNorm = strValueOfKceNorm;

                // CE BIAS
                var strValueOfCeBias = Convert.ToString((sbyte)inspectionValue.CeBiasData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"CE BIAS:{strValueOfCeBias}");
                servoAdjustLog.CeBias = strValueOfCeBias;

                // SBAD SHIFT
                var strValueOfSbadShift = Convert.ToUInt16((inspectionValue.SbadShiftData.ResultData.First() & BitMask4Bit)).ToString();
                JigLogManager.Instance.SetDebugAsync($@"SBAD SHIFT:{strValueOfSbadShift}");
                servoAdjustLog.SbadShift = strValueOfSbadShift;

                // SBAD NORM
                var strValueOfSbadNorm = Convert.ToUInt16(inspectionValue.SbadNormData.ResultData.First()).ToString();
                JigLogManager.Instance.SetDebugAsync($@"SBAD NORM:{strValueOfSbadNorm}");
                servoAdjustLog.SbadNorm = strValueOfSbadNorm;

                // RF ATT
                var strValueOfRfAtt = Convert.ToUInt16(inspectionValue.RfAttData.ResultData.First()).ToString();
                JigLogManager.Instance.SetDebugAsync($@"RF ATT:{strValueOfRfAtt}");
                servoAdjustLog.RfAtt = strValueOfRfAtt;

                // RF FGAGUP
                var strValueOfRfFgagup = Convert.ToUInt16(inspectionValue.RfFgagupData.ResultData.First()).ToString();
                JigLogManager.Instance.SetDebugAsync($@"RF FGAGUP:{strValueOfRfFgagup}");
                servoAdjustLog.RfFgagup = strValueOfRfFgagup;

                // RF AGC GAIN
                var strValueOfRfAgcGain = Convert.ToUInt16(inspectionValue.RfAgcGainData.ResultData.First()).ToString();
                JigLogManager.Instance.SetDebugAsync($@"RF AGC GAIN:{strValueOfRfAgcGain}");
                servoAdjustLog.RfAgcGain = strValueOfRfAgcGain;

                // RF GCDAC
                var strValueOfRfGcdac = Convert.ToUInt16(inspectionValue.RfGcdacData.ResultData.First()).ToString();
                JigLogManager.Instance.SetDebugAsync($@"RF GCDAC:{strValueOfRfGcdac}");
                servoAdjustLog.RfGcdac = strValueOfRfGcdac;

                // FCS LOOP GAIN
                var strValueOfFcsLoopGain = BitConverter.ToUInt16(inspectionValue.FcsLoopGainData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetDebugAsync($@"FCS LOOP GAIN:{strValueOfFcsLoopGain}");
                servoAdjustLog.FcsLoopGain = strValueOfFcsLoopGain;

                // TRK LOOP GAIN
                var strValueOfTrkLoopGain = BitConverter.ToUInt16(inspectionValue.TrkLoopGainData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetDebugAsync($@"TRK LOOP GAIN:{strValueOfTrkLoopGain}");
                servoAdjustLog.TrkLoopGain = strValueOfTrkLoopGain;

                // TILT
                var strValueOfTilt = Convert.ToString((sbyte)inspectionValue.TiltData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"TILT:{strValueOfTilt}");
                servoAdjustLog.Tilt = strValueOfTilt;

                // FB
                var strValueOfFb = Convert.ToString((sbyte)inspectionValue.FbData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"FB:{strValueOfFb}");
                servoAdjustLog.Fb = strValueOfFb;

                // SA
                var strValueOfSa = BitConverter.ToUInt16(inspectionValue.SaData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetDebugAsync($@"SA:{strValueOfSa}");
                // SA is decoded as an unsigned two-byte value here and is not checked against any
                // spec in InspectionCheck.
                servoAdjustLog.Sa = strValueOfSa;

                // Home Pos Offset
                var strValueOfHomePosOffset = BitConverter.ToInt16(inspectionValue.HomePosOffsetData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetDebugAsync($@"Home Pos Offset:{strValueOfHomePosOffset}");
                // Home position offset is signed two-byte, read high byte first like the A to H
                // offsets.
                servoAdjustLog.HomePosOffset = strValueOfHomePosOffset;

                // Thermo Temp
                var strValueOfThermoTmp = Convert.ToString((sbyte)inspectionValue.ThermoTmpData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"Thermo Tmp:{strValueOfThermoTmp}");
                servoAdjustLog.ThermoTemp = strValueOfThermoTmp;

                // FE Level
                var strValueOfFeLevel = Convert.ToUInt16(inspectionValue.FeLevelData.ResultData.First()).ToString();
                JigLogManager.Instance.SetDebugAsync($@"FE Level:{strValueOfFeLevel}");
                servoAdjustLog.FeLevel = strValueOfFeLevel;

                // PI Level
                var strValueOfPiLevel = Convert.ToUInt16(inspectionValue.PiLevelData.ResultData.First()).ToString();
                JigLogManager.Instance.SetDebugAsync($@"PI Level:{strValueOfPiLevel}");
                servoAdjustLog.PiLevel = strValueOfPiLevel;

                // RFVGA FIXVAL
                var strValueOfRfvgaFixval = Convert.ToUInt16(inspectionValue.RfvgaFixvalData.ResultData.First()).ToString();
                JigLogManager.Instance.SetDebugAsync($@"RFVGA FIXVAL:{strValueOfRfvgaFixval}");
                servoAdjustLog.RfvgaFixval = strValueOfRfvgaFixval;

                // RFVGA REALGAIN
                var strValueOfRfvgaRealgain = Convert.ToUInt16(inspectionValue.RfvgaRealgainData.ResultData.First()).ToString();
                JigLogManager.Instance.SetDebugAsync($@"RFVGA REALGAIN:{strValueOfRfvgaRealgain}");
                servoAdjustLog.RfvgaRealgain = strValueOfRfvgaRealgain;

                // RFVGA REALGAIN INI
                var strValueOfRfvgaRealgainIni = Convert.ToString(inspectionValue.RfvgaRealgainIniData.ResultData.First());
                JigLogManager.Instance.SetDebugAsync($@"RFVGA REALGAIN INI:{strValueOfRfvgaRealgainIni}");
                // Saved raw, without the zero-to-50 substitution used for RF_GAIN, so a zero stays
                // "0" in the record.
                servoAdjustLog.RfvgaRealgainIni = strValueOfRfvgaRealgainIni;
            }
            catch (Exception ex)
            {
                // The caller does not catch this, so a decode failure ends the whole test through
                // RequestAndResponse's outer catch.
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($@"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Logs the Min result for one item: passes go to the trace level and failures to the info
        /// level.
        /// </summary>
        private void OutputLogResultMin(string item, bool resultFlag)
        {
            if (resultFlag)
            {
                JigLogManager.Instance.SetTraceAsync($@"{item} Min:Pass");
            }
            else
            {
                JigLogManager.Instance.SetInfoAsync($@"{item} Min:NG");
                // This is one of the two places the shared NG flag is set; it stays set until
                // RequestAndResponse clears it before the next attempt.
                inspectionNgFlag = true;
            }
        }

        /// <summary>
        /// Same as OutputLogResultMin but for the Max bound.
        /// </summary>
        private void OutputLogResultMax(string item, bool resultFlag)
        {
            if (resultFlag)
            {
                JigLogManager.Instance.SetTraceAsync($@"{item} Max:Pass");
            }
            else
            {
                JigLogManager.Instance.SetInfoAsync($@"{item} Max:NG");
                // Raised alongside the Min variant; InspectionCheck returns false as soon as
                // either one set the flag during this attempt.
                inspectionNgFlag = true;
            }
        }

    }
}
