/*
 * Runs the BD-ROM_TL servo adjustment on the drive at up to three sled positions, checks the
 * returned servo values against configured limits, and drives the retry and disc re-insertion flow
 * around it. RequestAndResponse is the entry point. For each AdjustPosition it calls ServoAdust to
 * send the adjust command and SetResultToJigStore to copy every decoded value into servoAdjustLog.
 * When the drive reports OK, it also calls InspectionCheck to judge those values. InspectionCheck
 * and the two OutputLogResult methods share the instance flags inspectionNgFlag and
 * homePosSpecNgFlag with RequestAndResponse, which clears them before each position. Every NG ends
 * in a JigCustomException, and three drive data log rows are stored on every exit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Common.Log;
using static LanteVo.Common.Log.DriveDataLog;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// Holds one run's state in instance fields: the two NG flags and servoAdjustLog. Two runs of
    /// RequestAndResponse on the same instance at the same time would clear and set the same flags
    /// and record.
    /// </summary>
    internal class BdTlServoAdjust : DriveBase
    {
        /// <summary>
        /// Positions are visited in declaration order, because Enum.GetValues returns them sorted
        /// by value: Init, First, Second. The member count also sets the retry limit in
        /// RequestAndResponse (count minus one), so adding a member adds both a position and a
        /// retry. Each member needs an entry in sledPosition and adjustPsn, or ServoAdust throws
        /// KeyNotFoundException.
        /// </summary>
        public enum AdjustPosition
        {
            Init,
            First,
            Second
        }

        /// <summary>
        /// Used as the dictionary key for the re-insertion request and as the text sent with the
        /// PLC confirmation in the mis-insertion path.
        /// </summary>
        private const string DiscName = "BD-ROM_TL";

        /// <summary>
        /// Key in the request dictionary whose first Spec entry, parsed as a 16-bit integer, gives
        /// how many times the slider is sent home after a home-position offset failure.
        /// </summary>
        private const string RequestKeyName = "SledRetry";

        /// <summary>
        /// Used as a regular expression pattern, so it matches wherever this text appears in the
        /// error code's byte string, not only when the whole string equals it.
        /// </summary>
        private const string SpindleErrorCode = "2100";

        /// <summary>
        /// Set by InspectionCheck when the home-position offset for the current position falls
        /// outside its Min or Max. RequestAndResponse reads it to decide whether to move the slider
        /// home before the next position.
        /// </summary>
        private bool homePosSpecNgFlag = false;

        /// <summary>
        /// Latched true by OutputLogResultMin or OutputLogResultMax on any failed limit and never
        /// cleared by them. InspectionCheck turns it into its pass/fail result, so
        /// RequestAndResponse must clear it before each check.
        /// </summary>
        private bool inspectionNgFlag = false;

        /// <summary>
        /// Sled position bytes for each AdjustPosition, passed unchanged as AdjustSledPosition in
        /// the servo adjust request.
        /// </summary>
        private Dictionary<AdjustPosition, byte[]> sledPosition = new Dictionary<AdjustPosition, byte[]>
        {
            { AdjustPosition.Init, new byte[2] { 0x00, 0x00 } },
            { AdjustPosition.First, new byte[2] { 0x00, 0xD0 } },
            { AdjustPosition.Second, new byte[2] { 0x01, 0xB0 } }
        };

        /// <summary>
        /// PSN bytes for each AdjustPosition. They are sent as AdjustPsn and also written as text
        /// to servoAdjustLog.Psn, so a saved log row records which position produced it.
        /// </summary>
        private Dictionary<AdjustPosition, byte[]> adjustPsn = new Dictionary<AdjustPosition, byte[]>
        {
            { AdjustPosition.Init, new byte[4] { 0x00, 0x10, 0x00, 0x00 } },
            { AdjustPosition.First, new byte[4] { 0x00, 0x16, 0xB0, 0x00 } },
            { AdjustPosition.Second, new byte[4] { 0x00, 0x1D, 0xE9, 0x00 } }
        };

        /// <summary>
        /// One log record reused for every position. ServoAdust, SetResultToJigStore and
        /// InspectionCheck overwrite its fields, and RequestAndResponse appends it with SaveAppend
        /// after each inspected OK response, so each row carries the values of the position just
        /// run.
        /// </summary>
        private ServoAdjustLog.ServoAdjustData servoAdjustLog = new ServoAdjustLog.ServoAdjustData();

        /// <summary>
        /// Passes the diag command to DriveBase; the position tables, flags and log record start at
        /// their initializer values.
        /// </summary>
        public BdTlServoAdjust(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// Compared with the first byte of the error code when the adjust result is not OK; a match
        /// ends the run with an NG at once, without any retry.
        /// </summary>
        private byte SaError => 0x11;

        /// <summary>
        /// Keeps the low four bits of a byte, e.g. 0xA7 &amp; 0x0F = 0x07. Shift values masked this
        /// way stay within 0 to 15, which bounds the powers of two used in the gain calculations.
        /// </summary>
        private byte BitMask4Bit => 0x0F;

        /// <summary>
        /// Runs the adjustment loop. reqData must hold "AutoRetry" and, for home-position retries,
        /// "SledRetry". resData must hold "BdModelNumber", "DiscInsertMissJudge1" and one entry per
        /// inspected item, or a KeyNotFoundException ends the run. The method returns normally only
        /// after a position passes InspectionCheck; every other path throws a JigCustomException.
        /// </summary>
        public async Task RequestAndResponse(Dictionary<string, AutoRetryRequestData> reqData, Dictionary<string, ResponseServoAdjust> resData)
        {
            string className = this.GetType().Name;
            string funcName = nameof(this.RequestAndResponse);
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            // Overall result row; it stays "OK" unless the catch block below marks it "NG".
            StoreProcess servoAdjustDataLog = new StoreProcess
            {
                KeyName = "BDTL_ServoAdjust",
                KeyType = "[N/A]",
                Value = "OK",
            };

            // Records najimaseCount, the number of home-position retries, and is filled in by the
            // finally block.
            StoreProcess najimaseDataLog = new StoreProcess
            {
                KeyName = "BDTL_Najimase",
                KeyType = "[dec]",
                Value = "-",
            };

            // Records the spindle retry count returned by SpindleErrorRetry; it stays "0" if no
            // spindle error is seen.
            StoreProcess count2100RetryDataLog = new StoreProcess
            {
                KeyName = "BDTL_2100_retry",
                KeyType = "[N/A]",
                Value = "0",
            };

            // Counts positions whose home-position offset failed and which were followed by slider
            // home moves. It is declared outside the try so the finally block can log it on every
            // exit.
            int najimaseCount = 0;

            try
            {
                // retryCount is the index of the current attempt within one pass over the
                // positions, compared with the AdjustPosition count minus one (3 - 1 = 2). Trace:
                // Init fails at 0 and retries, First fails at 1 and retries, Second fails at 2 and
                // throws. retryCountSpindle counts spindle retries and is not reset on restart.
                int retryCount = 0;
                int retryCountSpindle = 0;
                // Marks that the single allowed disc re-insertion has happened. It is declared
                // outside the while loop so it survives the restart, and a second mis-insertion
                // match then ends in an NG.
                bool retryFlag = false;
                // Without auto retry, the first failed position throws whatever retryCount is.
                bool isAutoRetry = reqData["AutoRetry"].IsAutoRetry;

                // Repeats a full pass over the positions only when the mis-insertion path sets
                // isRestart; any other end of the foreach leaves the loop.
                while (true)
                {
                    bool isRestart = false;

                    // Each pass moves on to the next position only after a failure, and a pass at
                    // any position leaves the loop. Later positions therefore act as retries with
                    // different sled positions and PSNs.
                    foreach (AdjustPosition position in Enum.GetValues(typeof(AdjustPosition)))
                    {
                        // Both flags are set by InspectionCheck and its helpers, and would
                        // otherwise carry an NG from the previous position into this one.
                        homePosSpecNgFlag = false;
                        inspectionNgFlag = false;

                        // Cleared for each position and set again only when a spindle error retry
                        // runs for it.
                        JigStoreCmdResponse.Drive.IsBdtlServoSpindleError.Data = false;

                        // Sends the adjust command for this position and decodes the reply into a
                        // ServoAdjust.ResponseData.
                        var response = await ServoAdust(DiagIf, position);

                        JigLogManager.Instance.SetInfoAsync("Result Data:" + JigExtensions.ToByteString(response.ResultData.ResultData));

                        // Copies every decoded value into servoAdjustLog before the result is
                        // judged, so even an NG response fills the record. The record is saved via
                        // SaveAppend only in the OK branch.
                        this.SetResultToJigStore(response);

                        // A non-OK result logs its NG adjust number and error code here, before
                        // log sense runs, so the log holds them even when a later step throws.
                        if (!response.ResultData.ResultData.SequenceEqual(ResultOk))
                        {
                            JigLogManager.Instance.SetErrorAsync("NG Adjust No.: " + JigExtensions.ToByteString(response.NgAdjustNoData.ResultData));
                            JigLogManager.Instance.SetErrorAsync("Error Code: " + JigExtensions.ToByteString(response.ErrorCodeData.ResultData));
                        }

                        // Reads the full log sense page after every adjust, OK or not. The
                        // mass-production branch below prints the entries found in the store after
                        // this call.
                        await LogSense(string.Empty, new LogSense().LogPageCode, LogFullSize);

                        if (response.ResultData.ResultData.SequenceEqual(ResultOk))
                        {
                            // Disc information is fetched only for an OK result. The model check
                            // below compares the bytes of its TimeStamp field, as text from
                            // ToByteString, with the configured BdModelNumber entries.
                            var discInfo = await GetDiscInfo();

                            // An empty Spec list skips the model check entirely.
                            if (resData["BdModelNumber"].Spec.Any())
                            {
                                string model = JigExtensions.ToByteString(discInfo.TimeStamp.ResultData);

                                if (!resData["BdModelNumber"].Spec.Contains(model))
                                {
                                    JigLogManager.Instance.SetErrorAsync("BD model number not match. result : " + model);
                                    try
                                    {
                                        // Throwing and catching at once gives the
                                        // JigCustomException a thrown exception to wrap. The
                                        // SpecNg dialog lists the model read against all allowed
                                        // values joined by " / ".
                                        throw new ArgumentException("BD model number not match.");
                                    }
                                    catch (Exception e)
                                    {
                                        var customEx = new JigCustomException(e,
                                            JigCustomException.CommandType.MoseDiag,
                                            JigCustomException.NgTypeIndex.SpecNg
                                            );
                                        customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                        (string indivName, string indivCommand) = JigNgDialogMsgMaker.Common.SpecJudge("BdModelNumber", model.ToString(), string.Join(" / ", resData["BdModelNumber"].Spec));
                                        customEx.AddNgDialogIndividualMessage(indivName, indivCommand, true);
                                        throw customEx;
                                    }
                                }

                                // Logged only when a non-empty Spec list contained the model read.
                                JigLogManager.Instance.SetInfoAsync("BD model number matched : " + model);
                            }

                            (bool judgeNg, List<(string, string)> errmsg) = await InspectionCheck(response, resData, position);

                            // Appended after every inspected OK response, passed or not, so each
                            // attempt adds one row.
                            ServoAdjustLog.Instance.SaveAppend(className, servoAdjustLog);

                            // The flag is true when InspectionCheck found no limit failure.
                            // Breaking here with isRestart still false also ends the while loop,
                            // which is the method's only normal return.
                            if (judgeNg)
                            {
                                break;
                            }

                            // Enum.GetNames(...).Count() - 1 is 2 with three positions. So the
                            // third failed attempt, or the first one without auto retry, throws a
                            // SpecNg exception whose dialog lists every limit failure from errmsg.
                            if (!isAutoRetry || retryCount >= Enum.GetNames(typeof(AdjustPosition)).Count() - 1)
                            {
                                try
                                {
                                    string txt = string.Format("Retry Error. [RetryCount: {0} / AutoRetry: {1}]", retryCount, isAutoRetry);
                                    JigLogManager.Instance.SetErrorAsync(txt);
                                    throw new ArgumentException(txt);
                                }
                                catch (Exception e)
                                {
                                    var customEx = new JigCustomException(e, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                                    customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));

                                    foreach ((string indivName, string indivCommand) in errmsg)
                                    {
                                        customEx.AddNgDialogIndividualMessage(indivName, indivCommand, true);
                                    }

                                    throw customEx;
                                }
                            }

                            // The disc is stopped before the next position is adjusted, in the
                            // spec-NG retry path as in the command-NG retry paths below.
                            await DiscStopForRetry();

                            // Only a home-position offset failure adds slider home moves; other
                            // limit failures go straight to the next position.
                            if (homePosSpecNgFlag)
                            {
                                ++najimaseCount;
                                // The count comes from the "SledRetry" Spec: e.g. "3" gives three
                                // home moves with a 1 ms delay after each. "0" or a negative
                                // number gives none. A non-numeric entry throws FormatException,
                                // which is caught and wrapped below.
                                for (var i = 0; i < Convert.ToInt16(reqData[RequestKeyName].Spec.First()); i++)
                                {
                                    await MoveSliderHome();
                                    await Task.Delay(1);
                                }
                            }

                            JigLogManager.Instance.SetInfoAsync(string.Format("Auto Retry Execute. [RetryCount: {0}]", retryCount));
                            // Incremented after the retry actions, so the log line above shows the
                            // count of the attempt just finished.
                            ++retryCount;
                        }
                        else
                        {
                            // Same limit as in the OK branch, but here the NG is a command
                            // response error. The dialog shows the CDB command name, the result
                            // bytes, and the servo adjust error info built from the NG adjust
                            // number and error code.
                            if (!isAutoRetry || retryCount >= Enum.GetNames(typeof(AdjustPosition)).Count() - 1)
                            {
                                try
                                {
                                    string txt = string.Format("Retry Error. [RetryCount: {0} / AutoRetry: {1}]", retryCount, isAutoRetry);
                                    JigLogManager.Instance.SetErrorAsync(txt);
                                    throw new ArgumentException(txt);
                                }
                                catch (Exception e)
                                {
                                    var customEx = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                    customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                    customEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, lineFeed: true);

                                    (string cdbResultName, string cdbResultCommand) = JigNgDialogMsgMaker.Drive.CdbCommandResult(response.ResultData.ResultData);
                                    customEx.AddNgDialogIndividualMessage(cdbResultName, cdbResultCommand, true);

                                    (string servoName, string servoCommand) = JigNgDialogMsgMaker.Drive.ServoAdjustErrorInfo(response.NgAdjustNoData.ResultData, response.ErrorCodeData.ResultData);
                                    customEx.AddNgDialogIndividualMessage(servoName, servoCommand, true);
                                    throw customEx;
                                }
                            }

                            // In mass-production mode only, each log sense entry held in the store
                            // is written as a byte string, indexed from 0.
                            if (JigConfigSetting.IsMassPro)
                            {
                                var count = JigStoreCmdResponse.Drive.LogSense.Data.Count;
                                JigLogManager.Instance.SetInfo(string.Format("LogSense Result Count {0}", count));
                                for (int i = 0; i < count; ++i)
                                {
                                    JigLogManager.Instance.SetInfo(string.Format("LogSense Result {0} : {1}", i, JigExtensions.ToByteString(JigStoreCmdResponse.Drive.LogSense.Data[i])));
                                }
                            }

                            // This check comes before the mis-insertion and spindle handling, so
                            // an error code whose first byte is SaError is never retried, even
                            // with auto retry on. First throws on an empty error code, and the
                            // outer catch wraps that exception.
                            if (response.ErrorCodeData.ResultData.First() == SaError)
                            {
                                try
                                {
                                    throw new FormatException("SA Judgement is false.");
                                }
                                catch (Exception e)
                                {
                                    var customEx = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                    customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                    customEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, lineFeed: true);

                                    (string cdbResultName, string cdbResultCommand) = JigNgDialogMsgMaker.Drive.CdbCommandResult(response.ResultData.ResultData);
                                    customEx.AddNgDialogIndividualMessage(cdbResultName, cdbResultCommand, true);

                                    (string servoName, string servoCommand) = JigNgDialogMsgMaker.Drive.ServoAdjustErrorInfo(response.NgAdjustNoData.ResultData, response.ErrorCodeData.ResultData);
                                    customEx.AddNgDialogIndividualMessage(servoName, servoCommand, true);

                                    (string indivName, string indiveCommand) = JigNgDialogMsgMaker.Common.SpecJudge("Error Code", "0x" + JigExtensions.ToByteString(response.ErrorCodeData.ResultData), "0x" + SaError.ToString("X2") + "**(SA Error)");
                                    customEx.AddNgDialogIndividualMessage(indivName, indiveCommand, lineFeed: true);
                                    throw customEx;
                                }
                            }

                            // With the factory setting MisInsertionCheck on, the error code and NG
                            // adjust number are tested against the regular expressions in
                            // resData["DiscInsertMissJudge1"]; both must match to take the
                            // re-insertion path. With the setting off, the else branch below does
                            // the same stop, spindle and count steps without that test.
                            if (JigFactoryIni.DriveSettings.MisInsertionCheck)
                            {
                                if (Regex.IsMatch(JigExtensions.ToByteString(response.ErrorCodeData.ResultData), resData["DiscInsertMissJudge1"].ErrorCode) &&
                                    Regex.IsMatch(JigExtensions.ToByteString(response.NgAdjustNoData.ResultData), resData["DiscInsertMissJudge1"].AdjustNo))
                                {
                                    // Only the first match re-inserts the disc. retryCount goes
                                    // back to 0 because the restarted pass begins again at Init.
                                    if (!retryFlag)
                                    {
                                        retryFlag = true;

                                        retryCount = 0;

                                        await DiscStopForRetry();

                                        // On a line without automatic handling, a modal dialog
                                        // asks the operator to insert the disc. On an automatic
                                        // line, a PLC confirmation for DiscName is requested after
                                        // the eject instead.
                                        if (!JigFactoryIni.LineSettings.AutoProductLine)
                                        {
                                            await JigForm.Instance.ModalDialogAsync("Please insert DISC.", "Warning!", MessageBoxButtons.OK, MessageBoxIcon.None, default(Color));
                                            JigLogManager.Instance.SetInfoAsync("Display Dialog.");
                                        }

                                        await DiscEjectForRetry();

                                        if (JigFactoryIni.LineSettings.AutoProductLine)
                                        {
                                            await RequestPlcConfirm(DiscName);
                                        }

                                        var reqDiscInsert = new Dictionary<string, AutoRetryRequestData>();
                                        var resDiscInsert = new Dictionary<string, ResponseData>();
                                        reqDiscInsert[DiscName] = new AutoRetryRequestData
                                        {
                                            IsAutoRetry = isAutoRetry,
                                        };
                                        resDiscInsert[DiscName] = new ResponseData();

                                        // The shared insertion counter is lowered by one before
                                        // DiscInsertEl runs. DiscInsertEl gets its own request and
                                        // response dictionaries keyed by DiscName, carrying the
                                        // current auto-retry setting.
                                        --JigStoreCmdResponse.Drive.DiscInsertNum.Data;
                                        var discInsertEl = new DiscInsertEl(this.DiagCommand);
                                        await discInsertEl.RequestAndResponse(reqDiscInsert, resDiscInsert);
                                        // Breaking out of the foreach with isRestart true makes
                                        // the while loop start a new pass from Init.
                                        isRestart = true;
                                        break;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // A second mis-insertion match within the same call
                                            // ends the run. The dialog compares the NG adjust
                                            // number and error code read with the configured
                                            // patterns, both shown with 0x prefixes.
                                            throw new FormatException("SA Judgement is false.");
                                        }
                                        catch (Exception e)
                                        {
                                            var customEx = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                            customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                            customEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, lineFeed: true);

                                            (string cdbResultName, string cdbResultCommand) = JigNgDialogMsgMaker.Drive.CdbCommandResult(response.ResultData.ResultData);
                                            customEx.AddNgDialogIndividualMessage(cdbResultName, cdbResultCommand, true);

                                            (string servoName, string servoCommand) = JigNgDialogMsgMaker.Drive.ServoAdjustErrorInfo(response.NgAdjustNoData.ResultData, response.ErrorCodeData.ResultData);
                                            customEx.AddNgDialogIndividualMessage(servoName, servoCommand, true);

                                            string resultText = "0x" + JigExtensions.ToByteString(response.NgAdjustNoData.ResultData) + ", " +
                                                             "0x" + JigExtensions.ToByteString(response.ErrorCodeData.ResultData);
                                            string specText = "(0x" + resData["DiscInsertMissJudge1"].AdjustNo + ", 0x" + resData["DiscInsertMissJudge1"].ErrorCode + ")";
                                            (string indivName, string indiveCommand) = JigNgDialogMsgMaker.Common.SpecJudge("Adjust No., Error Code", resultText, specText);
                                            customEx.AddNgDialogIndividualMessage(indivName, indiveCommand, lineFeed: true);
                                            throw customEx;
                                        }
                                    }
                                }

                                // Reached when the mis-insertion patterns do not both match; the
                                // disc is stopped before any spindle retry.
                                await DiscStopForRetry();

                                // Error codes containing SpindleErrorCode get a spindle retry. The
                                // returned count is kept, written to the 2100 retry row, and
                                // flagged in the store for this position.
                                if (Regex.IsMatch(JigExtensions.ToByteString(response.ErrorCodeData.ResultData), SpindleErrorCode))
                                {
                                    retryCountSpindle = await SpindleErrorRetry(retryCount, retryCountSpindle);
                                    count2100RetryDataLog.Value = retryCountSpindle.ToString();
                                    JigStoreCmdResponse.Drive.IsBdtlServoSpindleError.Data = true;
                                }

                                JigLogManager.Instance.SetInfoAsync(string.Format("Auto Retry Execute. [RetryCount: {0}]", retryCount));
                                ++retryCount;
                            }
                            else
                            {
                                // Without the mis-insertion check, every command NG that passed
                                // the SA test stops the disc and, for a spindle error, runs the
                                // same spindle retry.
                                await DiscStopForRetry();

                                if (Regex.IsMatch(JigExtensions.ToByteString(response.ErrorCodeData.ResultData), SpindleErrorCode))
                                {
                                    retryCountSpindle = await SpindleErrorRetry(retryCount, retryCountSpindle);
                                    count2100RetryDataLog.Value = retryCountSpindle.ToString();
                                    JigStoreCmdResponse.Drive.IsBdtlServoSpindleError.Data = true;
                                }

                                JigLogManager.Instance.SetInfoAsync(string.Format("Auto Retry Execute. [RetryCount: {0}]", retryCount));
                                ++retryCount;
                            }
                        }
                    }

                    if (!isRestart)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception, including the JigCustomExceptions raised above, marks the
                // overall row NG, calls UpdateAllRetry on the retry holder, and is wrapped in a
                // new JigCustomException.
                servoAdjustDataLog.Value = "NG";
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on success and failure alike, so the three data log rows are stored once
                // per call with the values reached so far.
                najimaseDataLog.Value = najimaseCount.ToString();

                DriveDataLog.Instance.Store(servoAdjustDataLog);
                DriveDataLog.Instance.Store(najimaseDataLog);
                DriveDataLog.Instance.Store(count2100RetryDataLog);

                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }

            // Acts only while retryCountSpindle equals retryCount, so spindle retries happen only
            // when every earlier attempt in the run also took one. Trace: a spindle error at
            // retryCount 0 with count 0 runs the study, ejects, reloads and returns 1, and another
            // at retryCount 1 returns 2. A first spindle error at retryCount 1 finds 0 != 1 and
            // returns 0 unchanged. The parameters shadow the outer variables, so the caller must
            // store the result.
            async Task<int> SpindleErrorRetry(int retryCount, int retryCountSpindle)
            {
                try
                {
                    if (retryCount == retryCountSpindle)
                    {
                        JigLogManager.Instance.SetInfoAsync(string.Format("Count(2100_retry) :{0} -> {1}", retryCountSpindle, retryCountSpindle + 1));

                        // Builds a DiscDetStudy request with the values set here and sends it
                        // through the diag interface; the reply is not examined.
                        var discDetStudy = new DiscDetStudy();
                        var reqDiscDetStudy = new DiscDetStudy.RequestData()
                        {
                            MediaType = 0x00,
                            SwingCount = 5,
                            FeNums = 1,
                            PiNums = 5,
                            VepWrite = 0,
                            SledOffset = new byte[2],
                        };

                        reqDiscDetStudy = discDetStudy.GetRequestCdbData(reqDiscDetStudy);

                        var reqDiscDetStudyDiag = CdbRequestToDiagRequest(reqDiscDetStudy);

                        await DiagIf.TransportDriveAtapiCommand(reqDiscDetStudyDiag);

                        try
                        {
                            // A failing log sense here is swallowed so it cannot stop the spindle
                            // retry.
                            await LogSense(string.Empty, new LogSense().LogPageCode, LogFullSize);
                        }
                        catch
                        {
                        }

                        await Task.Delay(0);

                        // Eject and reload happen while the count before the increment is below 2,
                        // e.g. at 0 and at 1.
                        if (retryCountSpindle < 2)
                        {
                            await DiscEject();

                            await DiscLoadingForRetry();
                        }

                        ++retryCountSpindle;
                    }

                    return retryCountSpindle;
                }
                catch (JigCustomException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new JigCustomException(e);
                }
            }
        }

        /// <summary>
        /// Builds the servo adjust request for one position from the two position tables. Media is
        /// the bitwise OR of the BdTl and WriteAdjustValue flags of ServoAdjust. The request is
        /// sent and TransferData decoded. The PSN text is also written into servoAdjustLog, so the
        /// record names the position before SetResultToJigStore fills the rest.
        /// </summary>
        private async Task<ServoAdjust.ResponseData> ServoAdust(DiagIf diagIf, AdjustPosition position)
        {
            var servoAdjust = new ServoAdjust();
            var reqData = new ServoAdjust.RequestData()
            {
                AdjustSledPosition = sledPosition[position],
                AdjustPsn = adjustPsn[position],
                Media = (byte)(servoAdjust.BdTl | servoAdjust.WriteAdjustValue),
            };
            // GetRequestCdbData returns the request with its command block filled; the result
            // replaces reqData before conversion to a diag request.
            reqData = servoAdjust.GetRequestCdbData(reqData);

            var reqDiagData = CdbRequestToDiagRequest(reqData);

            var result = await diagIf.TransportDriveAtapiCommand(reqDiagData);

            servoAdjustLog.Psn = JigExtensions.ToByteString(adjustPsn[position]);
            JigLogManager.Instance.SetInfoAsync("PSN: " + servoAdjustLog.Psn);

            return servoAdjust.ExtractResponseCdbData(result.TransferData);
        }

        /// <summary>
        /// Sends one MoveSliderHome command; RequestAndResponse repeats it as many times as the
        /// "SledRetry" Spec gives.
        /// </summary>
        private async Task MoveSliderHome()
        {
            var moveSliderHome = new MoveSliderHome();
            var reqData = moveSliderHome.GetRequestCdbData();

            var reqDiagData = base.CdbRequestToDiagRequest(reqData);

            await DiagIf.TransportDriveAtapiCommand(reqDiagData);
        }

        /// <summary>
        /// Reads length bytes at offset from buffer 128 in mode 2 through a ReadBuff command and
        /// returns the data part of the reply. InspectionCheck calls it once per check to get the
        /// EEPROM values for the tilt and expansion calculations.
        /// </summary>
        private async Task<byte[]> ReadEeprom(byte[] offset, byte[] length)
        {
            var readBuffer = new LanteVo.Command.Cdb.ReadBuff();
            var req = new LanteVo.Command.Cdb.ReadBuff.RequestData()
            {
                Mode = 2,
                BufferId = 128,
                BufferOffset = offset,
                AllocationLen = length,
            };
            var reqData = readBuffer.GetRequestCdbData(req);
            var reqDiagData = this.CdbRequestToDiagRequest(reqData);
            var resData = await this.DiagIf.TransportDriveAtapiCommand(reqDiagData);

            return readBuffer.ExtractResponseCdbData(resData.TransferData).TransferData;
        }

        /// <summary>
        /// Judges one OK response against the Min and Max values in resData. Each item decodes its
        /// raw bytes and logs value and spec. For each non-empty limit it compares with
        /// LowerCompare or UpperCompare, records the outcome through OutputLogResultMin or Max, and
        /// adds a SpecJudge message on failure. The first result is true when no limit failed, and
        /// the list holds one message per failed limit.
        /// </summary>
        private async Task<(bool judgeNg, List<(string name, string command)> errmsg)> InspectionCheck(ServoAdjust.ResponseData inspectionValue, Dictionary<string, ResponseServoAdjust> resData, AdjustPosition position)
        {
            string className = this.GetType().Name;
            string funcName = nameof(this.InspectionCheck);
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            var errmsg = new List<(string, string)>();

            try
            {
                // Only the low four bits count: 0xA3 gives 3. The comparison receives the value as
                // lower-case hex text from Convert.ToString(value, 16), e.g. 12 as "c", while the
                // log and dialog show it in decimal.
                var vgaosM = (byte)(inspectionValue.VgaosMData.ResultData.First() & this.BitMask4Bit);
                var vgaosMdec = Convert.ToUInt16(vgaosM).ToString();
                JigLogManager.Instance.SetInfoAsync("VGAOS_M:" + vgaosMdec + " SPEC:[Min " + resData["VGAOS_M"].Min + " MAX " + resData["VGAOS_M"].Max + "]");
                // An empty or null Min skips the lower check, so a missing limit never fails that
                // side.
                if (!string.IsNullOrEmpty(resData["VGAOS_M"].Min))
                {
                    var min = this.LowerCompare<byte>(Convert.ToString((byte)vgaosM, 16), resData["VGAOS_M"].Min); this.OutputLogResultMin("VGAOS_M", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("VGAOS_M", vgaosMdec, "Min " + resData["VGAOS_M"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["VGAOS_M"].Max))
                {
                    var max = this.UpperCompare<byte>(Convert.ToString((byte)vgaosM, 16), resData["VGAOS_M"].Max); this.OutputLogResultMax("VGAOS_M", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("VGAOS_M", vgaosMdec, "Max " + resData["VGAOS_M"].Max));
                    }
                }

                var vgaosS1 = (byte)(inspectionValue.VgaosS1Data.ResultData.First() & this.BitMask4Bit);
                var vgaosS1dec = Convert.ToUInt16(vgaosS1).ToString();
                JigLogManager.Instance.SetInfoAsync("VGAOS_S1:" + vgaosS1dec + " SPEC:[Min " + resData["VGAOS_S1"].Min + " Max " + resData["VGAOS_S1"].Max + "]");
                if (!string.IsNullOrEmpty(resData["VGAOS_S1"].Min))
                {
                    var min = this.LowerCompare<byte>(Convert.ToString((byte)vgaosS1, 16), resData["VGAOS_S1"].Min); this.OutputLogResultMin("VGAOS_S1", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("VGAOS_S1", vgaosS1dec, "Min " + resData["VGAOS_S1"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["VGAOS_S1"].Max))
                {
                    var max = this.UpperCompare<byte>(Convert.ToString((byte)vgaosS1, 16), resData["VGAOS_S1"].Max); this.OutputLogResultMax("VGAOS_S1", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("VGAOS_S1", vgaosS1dec, "Max " + resData["VGAOS_S1"].Max));
                    }
                }

                var aoffsetData = inspectionValue.AOffsetData.ResultData;
                // The two response bytes are read big-endian: reversing them for BitConverter on a
                // little-endian machine turns {0xFF, 0xFE} into -2. The comparison gets the raw
                // bytes as a byte string with short as the type, while the log shows the signed
                // decimal.
                var aoffset = BitConverter.ToInt16(aoffsetData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync("A_OFFSET:" + aoffset + " SPEC:[Min " + resData["A_OFFSET"].Min + " Max " + resData["A_OFFSET"].Max + "]");
                if (!string.IsNullOrEmpty(resData["A_OFFSET"].Min))
                {
                    var min = this.LowerCompare<short>(JigExtensions.ToByteString(aoffsetData), resData["A_OFFSET"].Min); this.OutputLogResultMin("A_OFFSET", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("A_OFFSET", aoffset, "Min " + resData["A_OFFSET"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["A_OFFSET"].Max))
                {
                    var max = this.UpperCompare<short>(JigExtensions.ToByteString(aoffsetData), resData["A_OFFSET"].Max); this.OutputLogResultMax("A_OFFSET", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("A_OFFSET", aoffset, "Max " + resData["A_OFFSET"].Max));
                    }
                }

                var boffsetData = inspectionValue.BOffsetData.ResultData;
                // B through H offsets use the same big-endian, signed 16-bit decoding as A_OFFSET.
                var boffset = BitConverter.ToInt16(boffsetData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync("B_OFFSET:" + boffset + " SPEC:[Min " + resData["B_OFFSET"].Min + " Max " + resData["B_OFFSET"].Max + "]");
                if (!string.IsNullOrEmpty(resData["B_OFFSET"].Min))
                {
                    var min = this.LowerCompare<short>(JigExtensions.ToByteString(boffsetData), resData["B_OFFSET"].Min); this.OutputLogResultMin("B_OFFSET", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("B_OFFSET", boffset, "Min " + resData["B_OFFSET"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["B_OFFSET"].Max))
                {
                    var max = this.UpperCompare<short>(JigExtensions.ToByteString(boffsetData), resData["B_OFFSET"].Max); this.OutputLogResultMax("B_OFFSET", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("B_OFFSET", boffset, "Max " + resData["B_OFFSET"].Max));
                    }
                }

                var coffsetData = inspectionValue.COffsetData.ResultData;
                var coffset = BitConverter.ToInt16(coffsetData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync("C_OFFSET:" + coffset + " SPEC:[Min " + resData["C_OFFSET"].Min + " Max " + resData["C_OFFSET"].Max + "]");
                if (!string.IsNullOrEmpty(resData["C_OFFSET"].Min))
                {
                    var min = this.LowerCompare<short>(JigExtensions.ToByteString(coffsetData), resData["C_OFFSET"].Min); this.OutputLogResultMin("C_OFFSET", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("C_OFFSET", coffset, "Min " + resData["C_OFFSET"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["C_OFFSET"].Max))
                {
                    var max = this.UpperCompare<short>(JigExtensions.ToByteString(coffsetData), resData["C_OFFSET"].Max); this.OutputLogResultMax("C_OFFSET", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("C_OFFSET", coffset, "Max " + resData["C_OFFSET"].Max));
                    }
                }

                var doffsetData = inspectionValue.DOffsetData.ResultData;
                var doffset = BitConverter.ToInt16(doffsetData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync("D_OFFSET:" + doffset + " SPEC:[Min " + resData["D_OFFSET"].Min + " Max " + resData["D_OFFSET"].Max + "]");
                if (!string.IsNullOrEmpty(resData["D_OFFSET"].Min))
                {
                    var min = this.LowerCompare<short>(JigExtensions.ToByteString(doffsetData), resData["D_OFFSET"].Min); this.OutputLogResultMin("D_OFFSET", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("D_OFFSET", doffset, "Min " + resData["D_OFFSET"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["D_OFFSET"].Max))
                {
                    var max = this.UpperCompare<short>(JigExtensions.ToByteString(doffsetData), resData["D_OFFSET"].Max); this.OutputLogResultMax("D_OFFSET", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("D_OFFSET", doffset, "Max " + resData["D_OFFSET"].Max));
                    }
                }

                var eoffsetData = inspectionValue.EOffsetData.ResultData;
                var eoffset = BitConverter.ToInt16(eoffsetData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync("E_OFFSET:" + eoffset + " SPEC:[Min " + resData["E_OFFSET"].Min + " Max " + resData["E_OFFSET"].Max + "]");
                if (!string.IsNullOrEmpty(resData["E_OFFSET"].Min))
                {
                    var min = this.LowerCompare<short>(JigExtensions.ToByteString(eoffsetData), resData["E_OFFSET"].Min); this.OutputLogResultMin("E_OFFSET", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("E_OFFSET", eoffset, "Min " + resData["E_OFFSET"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["E_OFFSET"].Max))
                {
                    var max = this.UpperCompare<short>(JigExtensions.ToByteString(eoffsetData), resData["E_OFFSET"].Max); this.OutputLogResultMax("E_OFFSET", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("E_OFFSET", eoffset, "Max " + resData["E_OFFSET"].Max));
                    }
                }

                var foffsetData = inspectionValue.FOffsetData.ResultData;
                var foffset = BitConverter.ToInt16(foffsetData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync("F_OFFSET:" + foffset + " SPEC:[Min " + resData["F_OFFSET"].Min + " Max " + resData["F_OFFSET"].Max + "]");
                if (!string.IsNullOrEmpty(resData["F_OFFSET"].Min))
                {
                    var min = this.LowerCompare<short>(JigExtensions.ToByteString(foffsetData), resData["F_OFFSET"].Min); this.OutputLogResultMin("F_OFFSET", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("F_OFFSET", foffset, "Min " + resData["F_OFFSET"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["F_OFFSET"].Max))
                {
                    var max = this.UpperCompare<short>(JigExtensions.ToByteString(foffsetData), resData["F_OFFSET"].Max); this.OutputLogResultMax("F_OFFSET", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("F_OFFSET", foffset, "Max " + resData["F_OFFSET"].Max));
                    }
                }

                var goffsetData = inspectionValue.GOffsetData.ResultData;
                var goffset = BitConverter.ToInt16(goffsetData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync("G_OFFSET:" + goffset + " SPEC:[Min " + resData["G_OFFSET"].Min + " Max " + resData["G_OFFSET"].Max + "]");
                if (!string.IsNullOrEmpty(resData["G_OFFSET"].Min))
                {
                    var min = this.LowerCompare<short>(JigExtensions.ToByteString(goffsetData), resData["G_OFFSET"].Min); this.OutputLogResultMin("G_OFFSET", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("G_OFFSET", goffset, "Min " + resData["G_OFFSET"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["G_OFFSET"].Max))
                {
                    var max = this.UpperCompare<short>(JigExtensions.ToByteString(goffsetData), resData["G_OFFSET"].Max); this.OutputLogResultMax("G_OFFSET", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("G_OFFSET", goffset, "Max " + resData["G_OFFSET"].Max));
                    }
                }

                var hoffsetData = inspectionValue.HOffsetData.ResultData;
                var hoffset = BitConverter.ToInt16(hoffsetData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync("H_OFFSET:" + hoffset + " SPEC:[Min " + resData["H_OFFSET"].Min + " Max " + resData["H_OFFSET"].Max + "]");
                if (!string.IsNullOrEmpty(resData["H_OFFSET"].Min))
                {
                    var min = this.LowerCompare<short>(JigExtensions.ToByteString(hoffsetData), resData["H_OFFSET"].Min); this.OutputLogResultMin("H_OFFSET", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("H_OFFSET", hoffset, "Min " + resData["H_OFFSET"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["H_OFFSET"].Max))
                {
                    var max = this.UpperCompare<short>(JigExtensions.ToByteString(hoffsetData), resData["H_OFFSET"].Max); this.OutputLogResultMax("H_OFFSET", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("H_OFFSET", hoffset, "Max " + resData["H_OFFSET"].Max));
                    }
                }

                // The byte is read as signed, so 0xF0 gives -16. The comparison is given
                // (byte)kbMfe in hex, i.e. the raw two's-complement byte "f0", with sbyte as the
                // type, while the log shows "-16". The other signed one-byte items below follow
                // the same pattern.
                var kbMfe = unchecked((sbyte)inspectionValue.KbMfeData.ResultData.First());
                var kbMfedec = Convert.ToString(kbMfe);
                JigLogManager.Instance.SetInfoAsync("KB_MFE:" + kbMfedec + " SPEC:[Min " + resData["KB_MFE"].Min + " Max " + resData["KB_MFE"].Max + "]");
                if (!string.IsNullOrEmpty(resData["KB_MFE"].Min))
                {
                    var min = this.LowerCompare<sbyte>(Convert.ToString((byte)kbMfe, 16), resData["KB_MFE"].Min); this.OutputLogResultMin("KB_MFE", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("KB_MFE", kbMfedec, "Min " + resData["KB_MFE"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["KB_MFE"].Max))
                {
                    var max = this.UpperCompare<sbyte>(Convert.ToString((byte)kbMfe, 16), resData["KB_MFE"].Max); this.OutputLogResultMax("KB_MFE", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("KB_MFE", kbMfedec, "Max " + resData["KB_MFE"].Max));
                    }
                }
                var kbSfe = unchecked((sbyte)inspectionValue.KbSfeData.ResultData.First());
                var kbSfedec = Convert.ToString(kbSfe);
                JigLogManager.Instance.SetInfoAsync("KB_SFE:" + kbSfedec + " SPEC:[Min " + resData["KB_SFE"].Min + " Max " + resData["KB_SFE"].Max + "]");
                if (!string.IsNullOrEmpty(resData["KB_SFE"].Min))
                {
                    var min = this.LowerCompare<sbyte>(Convert.ToString((byte)kbSfe, 16), resData["KB_SFE"].Min); this.OutputLogResultMin("KB_SFE", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("KB_SFE", kbSfedec, "Min " + resData["KB_SFE"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["KB_SFE"].Max))
                {
                    var max = this.UpperCompare<sbyte>(Convert.ToString((byte)kbSfe, 16), resData["KB_SFE"].Max); this.OutputLogResultMax("KB_SFE", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("KB_SFE", kbSfedec, "Max " + resData["KB_SFE"].Max));
                    }
                }

                // An unsigned single byte, compared as hex text with byte as the type.
                var ksfeNorm = inspectionValue.KsfeNormData.ResultData.First();
                var ksfeNormdec = Convert.ToUInt16(ksfeNorm).ToString();
                JigLogManager.Instance.SetInfoAsync("KSFE_NORM:" + ksfeNormdec + " SPEC:[Min " + resData["KSFE_NORM"].Min + " Max " + resData["KSFE_NORM"].Max + "]");
                if (!string.IsNullOrEmpty(resData["KSFE_NORM"].Min))
                {
                    var min = this.LowerCompare<byte>(Convert.ToString((byte)ksfeNorm, 16), resData["KSFE_NORM"].Min); this.OutputLogResultMin("KSFE_NORM", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("KSFE_NORM", ksfeNormdec, "Min " + resData["KSFE_NORM"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["KSFE_NORM"].Max))
                {
                    var max = this.UpperCompare<byte>(Convert.ToString((byte)ksfeNorm, 16), resData["KSFE_NORM"].Max); this.OutputLogResultMax("KSFE_NORM", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("KSFE_NORM", ksfeNormdec, "Max " + resData["KSFE_NORM"].Max));
                    }
                }

                // FE gain = 2^shift × signed norm, with the shift limited to 0–15 by the mask.
                // Example: shift byte 0x13 gives 3 and norm 0xFB gives -5, so the gain is 8 × -5 =
                // -40. It is logged as "-40" and passed to the comparison as "ffffffd8", the
                // 32-bit two's-complement hex of -40. The decimal text also goes to
                // servoAdjustLog.FeGain.
                var kfeShift = (byte)(inspectionValue.KfeShiftData.ResultData.First() & this.BitMask4Bit);
                var kfeNorm = unchecked((sbyte)inspectionValue.KfeNormData.ResultData.First());
                var feGain = unchecked((int)Math.Pow(2, kfeShift) * kfeNorm);
                var feGainHex = Convert.ToString(feGain, 16);
                var feGainDec = Convert.ToString(feGain, 10);
                JigLogManager.Instance.SetInfoAsync("FE_GAIN:" + feGainDec + " SPEC:[Min " + resData["FE_GAIN"].Min + " Max " + resData["FE_GAIN"].Max + "]");
                servoAdjustLog.FeGain = feGainDec;
                if (!string.IsNullOrEmpty(resData["FE_GAIN"].Min))
                {
                    var min = this.LowerCompare<int>(feGainHex, resData["FE_GAIN"].Min); this.OutputLogResultMin("FE_GAIN", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FE_GAIN", feGainDec, "Min " + resData["FE_GAIN"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["FE_GAIN"].Max))
                {
                    var max = this.UpperCompare<int>(feGainHex, resData["FE_GAIN"].Max); this.OutputLogResultMax("FE_GAIN", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FE_GAIN", feGainDec, "Max " + resData["FE_GAIN"].Max));
                    }
                }

                // TE gain is computed the same way from its own shift and signed norm; e.g. shift
                // 0 and norm 0x10 give 1 × 16 = 16, hex "10".
                var kteShift = (byte)(inspectionValue.KteShiftData.ResultData.First() & this.BitMask4Bit);
                var kteNorm = unchecked((sbyte)inspectionValue.KteNormData.ResultData.First());
                var teGain = unchecked((int)Math.Pow(2, kteShift) * kteNorm);
                var teGainHex = Convert.ToString(teGain, 16);
                var teGaindec = Convert.ToString(teGain, 10);
                JigLogManager.Instance.SetInfoAsync("TE_GAIN:" + teGaindec + " SPEC:[Min " + resData["TE_GAIN"].Min + " Max " + resData["TE_GAIN"].Max + "]");
                servoAdjustLog.TeGain = teGaindec;
                if (!string.IsNullOrEmpty(resData["TE_GAIN"].Min))
                {
                    var min = this.LowerCompare<int>(teGainHex, resData["TE_GAIN"].Min); this.OutputLogResultMin("TE_GAIN", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TE_GAIN", teGaindec, "Min " + resData["TE_GAIN"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["TE_GAIN"].Max))
                {
                    var max = this.UpperCompare<int>(teGainHex, resData["TE_GAIN"].Max); this.OutputLogResultMax("TE_GAIN", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TE_GAIN", teGaindec, "Max " + resData["TE_GAIN"].Max));
                    }
                }

                // teBiashex is the signed decimal text used for the log and dialog; the comparison
                // uses the raw byte in hex.
                var teBias = unchecked((sbyte)inspectionValue.TeBiasData.ResultData.First());
                var teBiashex = Convert.ToString(unchecked((sbyte)inspectionValue.TeBiasData.ResultData.First()));
                JigLogManager.Instance.SetInfoAsync("TE_BIAS:" + teBiashex + " SPEC:[Min " + resData["TE_BIAS"].Min + " Max " + resData["TE_BIAS"].Max + "]");
                if (!string.IsNullOrEmpty(resData["TE_BIAS"].Min))
                {
                    var min = this.LowerCompare<sbyte>(Convert.ToString((byte)teBias, 16), resData["TE_BIAS"].Min); this.OutputLogResultMin("TE_BIAS", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TE_BIAS", teBiashex, "Min " + resData["TE_BIAS"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["TE_BIAS"].Max))
                {
                    var max = this.UpperCompare<sbyte>(Convert.ToString((byte)teBias, 16), resData["TE_BIAS"].Max); this.OutputLogResultMax("TE_BIAS", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TE_BIAS", teBiashex, "Max " + resData["TE_BIAS"].Max));
                    }
                }

                var ceBias = unchecked((sbyte)inspectionValue.CeBiasData.ResultData.First());
                var ceBiashex = Convert.ToString(unchecked((sbyte)inspectionValue.CeBiasData.ResultData.First()));
                JigLogManager.Instance.SetInfoAsync("CE_BIAS:" + ceBiashex + " SPEC:[Min " + resData["CE_BIAS"].Min + " Max " + resData["CE_BIAS"].Max + "]");
                if (!string.IsNullOrEmpty(resData["CE_BIAS"].Min))
                {
                    var min = this.LowerCompare<sbyte>(Convert.ToString((byte)ceBias, 16), resData["CE_BIAS"].Min); this.OutputLogResultMin("CE_BIAS", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("CE_BIAS", ceBiashex, "Min " + resData["CE_BIAS"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["CE_BIAS"].Max))
                {
                    var max = this.UpperCompare<sbyte>(Convert.ToString((byte)ceBias, 16), resData["CE_BIAS"].Max); this.OutputLogResultMax("CE_BIAS", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("CE_BIAS", ceBiashex, "Max " + resData["CE_BIAS"].Max));
                    }
                }

                // SBAD gain = 2^shift × unsigned norm, computed as uint. Example: shift 2 and norm
                // 0x10 give 4 × 16 = 64, hex "40" and decimal "64"; the decimal text is also
                // stored in servoAdjustLog.SbadGain.
                var sbadShift = (byte)(inspectionValue.SbadShiftData.ResultData.First() & this.BitMask4Bit);
                var sbadNorm = inspectionValue.SbadNormData.ResultData.First();
                var sbadGain = unchecked((uint)Math.Pow(2, sbadShift) * sbadNorm);
                var sbadGainHex = Convert.ToString(sbadGain, 16);
                var sbadGaindec = Convert.ToString(sbadGain, 10);
                JigLogManager.Instance.SetInfoAsync("SBAD_GAIN:" + sbadGaindec + " SPEC:[Min " + resData["SBAD_GAIN"].Min + " Max " + resData["SBAD_GAIN"].Max + "]");
                servoAdjustLog.SbadGain = sbadGaindec;
                if (!string.IsNullOrEmpty(resData["SBAD_GAIN"].Min))
                {
                    var min = this.LowerCompare<uint>(sbadGainHex, resData["SBAD_GAIN"].Min); this.OutputLogResultMin("SBAD_GAIN", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("SBAD_GAIN", sbadGaindec, "Min " + resData["SBAD_GAIN"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["SBAD_GAIN"].Max))
                {
                    var max = this.UpperCompare<uint>(sbadGainHex, resData["SBAD_GAIN"].Max); this.OutputLogResultMax("SBAD_GAIN", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("SBAD_GAIN", sbadGaindec, "Max " + resData["SBAD_GAIN"].Max));
                    }
                }

                // RF gain sums four terms from the AGC byte and the initial real gain: bits 4–6
                // times -6, bits 1–2 times 6, -3 when bit 0 is clear, and 20·log10(ini / 50).
                // Example: 0x23 gives -6×2 + 6×1 + 0 = -6. With ini 100 the log term adds about
                // 6.02, so the sum is about 0.02, rounded to 0.
                var rfAgcGain = inspectionValue.RfAgcGainData.ResultData.First();
                var rfvgaRealgainIni = inspectionValue.RfvgaRealgainIniData.ResultData.First();
                // A zero initial gain is replaced by 0x32 so the logarithm never receives 0, which
                // would give negative infinity; with 0x32 the log term is 0. Only this calculation
                // sees the substitute, because the Rfvga_Realgain_Ini check below reads the raw
                // byte again.
                if (rfvgaRealgainIni == 0)
                {
                    rfvgaRealgainIni = 0x32;
                }

                var rfGain = (-6 * ((rfAgcGain & 0x70) >> 4)) + (6 * ((rfAgcGain & 0x06) >> 1)) + ((rfAgcGain & 0x01) == 1 ? 0 : -3) + (20 * Math.Log10(rfvgaRealgainIni / 50.0));
                // Rounded to one decimal, midpoint away from zero, before formatting, so the
                // logged, stored and compared text carry the same value; e.g. 1.25 becomes 1.3.
                rfGain = Math.Round(rfGain, 1, MidpointRounding.AwayFromZero);
                var rfGaindec = rfGain.ToString();
                JigLogManager.Instance.SetInfoAsync("RF_GAIN:" + rfGaindec + " SPEC:[Min " + resData["RF_GAIN"].Min + " Max " + resData["RF_GAIN"].Max + "]");
                servoAdjustLog.RfGain = rfGaindec;
                if (!string.IsNullOrEmpty(resData["RF_GAIN"].Min))
                {
                    var min = this.LowerCompare<double>(rfGaindec, resData["RF_GAIN"].Min); this.OutputLogResultMin("RF_GAIN", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("RF_GAIN", rfGaindec, "Min " + resData["RF_GAIN"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["RF_GAIN"].Max))
                {
                    var max = this.UpperCompare<double>(rfGaindec, resData["RF_GAIN"].Max); this.OutputLogResultMax("RF_GAIN", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("RF_GAIN", rfGaindec, "Max " + resData["RF_GAIN"].Max));
                    }
                }

                // An unsigned byte, compared as hex text like the other one-byte items.
                var rfGcdac = inspectionValue.RfGcdacData.ResultData.First();
                var rfGcdacdec = Convert.ToUInt16(inspectionValue.RfGcdacData.ResultData.First()).ToString();
                JigLogManager.Instance.SetInfoAsync("RF_GCDAC:" + rfGcdacdec + " SPEC:[Min " + resData["RF_GCDAC"].Min + " Max " + resData["RF_GCDAC"].Max + "]");
                if (!string.IsNullOrEmpty(resData["RF_GCDAC"].Min))
                {
                    var min = this.LowerCompare<byte>(Convert.ToString((byte)rfGcdac, 16), resData["RF_GCDAC"].Min); this.OutputLogResultMin("RF_GCDAC", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("RF_GCDAC", rfGcdacdec, "Min " + resData["RF_GCDAC"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["RF_GCDAC"].Max))
                {
                    var max = this.UpperCompare<byte>(Convert.ToString((byte)rfGcdac, 16), resData["RF_GCDAC"].Max); this.OutputLogResultMax("RF_GCDAC", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("RF_GCDAC", rfGcdacdec, "Max " + resData["RF_GCDAC"].Max));
                    }
                }

                // Loop gains are unsigned big-endian 16-bit values, so {0x01, 0x2C} gives 300. The
                // comparison gets the raw bytes as a byte string with ushort as the type.
                var fcsLoopGainHex = inspectionValue.FcsLoopGainData.ResultData;
                var fcsLoopGaindec = BitConverter.ToUInt16(inspectionValue.FcsLoopGainData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync("FCS_LOOP_GAIN:" + fcsLoopGaindec + " SPEC:[Min " + resData["FCS_LOOP_GAIN"].Min + " Max " + resData["FCS_LOOP_GAIN"].Max + "]");
                if (!string.IsNullOrEmpty(resData["FCS_LOOP_GAIN"].Min))
                {
                    var min = this.LowerCompare<ushort>(JigExtensions.ToByteString(fcsLoopGainHex), resData["FCS_LOOP_GAIN"].Min); this.OutputLogResultMin("FCS_LOOP_GAIN", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FCS_LOOP_GAIN", fcsLoopGaindec, "Min " + resData["FCS_LOOP_GAIN"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["FCS_LOOP_GAIN"].Max))
                {
                    var max = this.UpperCompare<ushort>(JigExtensions.ToByteString(fcsLoopGainHex), resData["FCS_LOOP_GAIN"].Max); this.OutputLogResultMax("FCS_LOOP_GAIN", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FCS_LOOP_GAIN", fcsLoopGaindec, "Max " + resData["FCS_LOOP_GAIN"].Max));
                    }
                }

                var trkLoopGainHex = inspectionValue.TrkLoopGainData.ResultData;
                var trkLoopGaindec = BitConverter.ToUInt16(inspectionValue.TrkLoopGainData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync("TRK_LOOP_GAIN:" + trkLoopGaindec + " SPEC:[Min " + resData["TRK_LOOP_GAIN"].Min + " Max " + resData["TRK_LOOP_GAIN"].Max + "]");
                if (!string.IsNullOrEmpty(resData["TRK_LOOP_GAIN"].Min))
                {
                    var min = this.LowerCompare<ushort>(JigExtensions.ToByteString(trkLoopGainHex), resData["TRK_LOOP_GAIN"].Min); this.OutputLogResultMin("TRK_LOOP_GAIN", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TRK_LOOP_GAIN", trkLoopGaindec, "Min " + resData["TRK_LOOP_GAIN"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["TRK_LOOP_GAIN"].Max))
                {
                    var max = this.UpperCompare<ushort>(JigExtensions.ToByteString(trkLoopGainHex), resData["TRK_LOOP_GAIN"].Max); this.OutputLogResultMax("TRK_LOOP_GAIN", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TRK_LOOP_GAIN", trkLoopGaindec, "Max " + resData["TRK_LOOP_GAIN"].Max));
                    }
                }

                // Tilt is a signed byte, used only in the TILT_rel calculation below, which also
                // needs EEPROM values.
                var tilt = unchecked((sbyte)inspectionValue.TiltData.ResultData.First());

                // The EEPROM read must return at least eight bytes, because indices 0, 2, 4 and 7
                // are used here and in the EXP_rel calculation. A shorter reply throws
                // IndexOutOfRangeException, wrapped by the catch below. The log lines name these
                // bytes by address.
                var offset = new byte[] { 0x00, 0x01, 0x16 };
                var length = new byte[] { 0x00, 0x00, 0x0008 };
                var secondTemp = await this.ReadEeprom(offset, length);
                var adjSelTemp = secondTemp[2];
                var spindleTiltTemp = unchecked((sbyte)secondTemp[4]);

                // TILT_rel = -spindleTilt × 0.01 × adjSel × 0.025 - tilt × 0.1019 × adjSel ×
                // 0.025, without rounding. Example: spindleTilt -4, tilt 2 and adjSel 40 give 0.04
                // - 0.2038 = about -0.1638. The text is logged, stored in servoAdjustLog.TiltRel
                // and compared as a double.
                var tiltReldec = (-spindleTiltTemp * 0.01 * adjSelTemp * 0.025 - tilt * 0.1019 * adjSelTemp * 0.025).ToString();

                JigLogManager.Instance.SetInfoAsync("V.EEPROM ADRS 0x118:" + Convert.ToInt16(adjSelTemp).ToString());
                JigLogManager.Instance.SetInfoAsync("V.EEPROM ADRS 0x11A:" + Convert.ToString(spindleTiltTemp));
                JigLogManager.Instance.SetInfoAsync("TILT_rel:" + tiltReldec + " SPEC:[Min " + resData["TILT_rel"].Min + " Max " + resData["TILT_rel"].Max + "]");
                servoAdjustLog.TiltRel = tiltReldec;
                if (!string.IsNullOrEmpty(resData["TILT_rel"].Min))
                {
                    var min = this.LowerCompare<double>(tiltReldec, resData["TILT_rel"].Min); this.OutputLogResultMin("TILT_rel", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TILT_rel", tiltReldec, "Min " + resData["TILT_rel"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["TILT_rel"].Max))
                {
                    var max = this.UpperCompare<double>(tiltReldec, resData["TILT_rel"].Max); this.OutputLogResultMax("TILT_rel", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("TILT_rel", tiltReldec, "Max " + resData["TILT_rel"].Max));
                    }
                }

                // FB is a signed byte handled like the other signed one-byte items: decimal text
                // in the log, raw hex for the comparison.
                var fb = unchecked((sbyte)inspectionValue.FbData.ResultData.First());
                var fbdec = Convert.ToString(unchecked((sbyte)inspectionValue.FbData.ResultData.First()));
                JigLogManager.Instance.SetInfoAsync("FB:" + fbdec + " SPEC:[Min " + resData["FB"].Min + " Max " + resData["FB"].Max + "]");
                if (!string.IsNullOrEmpty(resData["FB"].Min))
                {
                    var min = this.LowerCompare<sbyte>(Convert.ToString((byte)fb, 16), resData["FB"].Min); this.OutputLogResultMin("FB", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FB", fbdec, "Min " + resData["FB"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["FB"].Max))
                {
                    var max = this.UpperCompare<sbyte>(Convert.ToString((byte)fb, 16), resData["FB"].Max); this.OutputLogResultMax("FB", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FB", fbdec, "Max " + resData["FB"].Max));
                    }
                }

                // EXP_rel = SA - (511 - (firstTemp + 150 + deltaTemp × 1.58)). SA is read as an
                // unsigned big-endian 16-bit value, and deltaTemp is the signed thermo reading
                // minus the signed EEPROM byte at index 7; the 1.58m literal makes the arithmetic
                // decimal. Example: SA 0x0180 = 384, firstTemp 100, thermo 30, center 25 give
                // delta 5 and 5 × 1.58 = 7.90. Then 511 - 257.90 = 253.10, and the result is
                // 130.90, text "130.90".
                var thermoTmp = unchecked((sbyte)inspectionValue.ThermoTmpData.ResultData.First());
                var firstTemp = secondTemp[0];
                var centerDriveTemp = unchecked((sbyte)secondTemp[7]);
                var saTemp = inspectionValue.SaData.ResultData;
                var deltaTemp = thermoTmp - centerDriveTemp;
                var expRel = (BitConverter.ToUInt16(saTemp.Reverse().ToArray(), 0) - (511 - (firstTemp + 150 + (deltaTemp * 1.58m))));
                var expReldec = expRel.ToString();

                JigLogManager.Instance.SetInfoAsync("V.EEPROM ADRS 0x11D:" + Convert.ToString(centerDriveTemp));
                JigLogManager.Instance.SetInfoAsync("DeltaTemp:" + deltaTemp);
                JigLogManager.Instance.SetInfoAsync("V.EEPROM ADRS 0x116:" + Convert.ToInt16(firstTemp).ToString());
                JigLogManager.Instance.SetInfoAsync("EXP_rel:" + expReldec + " SPEC:[Min " + resData["EXP_rel"].Min + " Max " + resData["EXP_rel"].Max + "]");
                servoAdjustLog.ExpRel = expReldec;
                if (!string.IsNullOrEmpty(resData["EXP_rel"].Min))
                {
                    var min = this.LowerCompare<double>(expRel.ToString(), resData["EXP_rel"].Min); this.OutputLogResultMin("EXP_rel", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("EXP_rel", expReldec, "Min " + resData["EXP_rel"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["EXP_rel"].Max))
                {
                    var max = this.UpperCompare<double>(expRel.ToString(), resData["EXP_rel"].Max); this.OutputLogResultMax("EXP_rel", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("EXP_rel", expReldec, "Max " + resData["EXP_rel"].Max));
                    }
                }

                // The signed thermo reading checked here is the same value used for deltaTemp
                // above.
                var thermoTmpdec = Convert.ToString(thermoTmp);
                JigLogManager.Instance.SetInfoAsync("Thermo_Tmp:" + thermoTmpdec + " SPEC:[Min " + resData["Thermo_Tmp"].Min + " Max " + resData["Thermo_Tmp"].Max + "]");
                if (!string.IsNullOrEmpty(resData["Thermo_Tmp"].Min))
                {
                    var min = this.LowerCompare<sbyte>(Convert.ToString((byte)thermoTmp, 16), resData["Thermo_Tmp"].Min); this.OutputLogResultMin("Thermo_Tmp", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Thermo_Tmp", thermoTmpdec, "Min " + resData["Thermo_Tmp"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["Thermo_Tmp"].Max))
                {
                    var max = this.UpperCompare<sbyte>(Convert.ToString((byte)thermoTmp, 16), resData["Thermo_Tmp"].Max); this.OutputLogResultMax("Thermo_Tmp", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Thermo_Tmp", thermoTmpdec, "Max " + resData["Thermo_Tmp"].Max));
                    }
                }

                var homePosOffsetData = inspectionValue.HomePosOffsetData.ResultData;
                var homePosOffset = BitConverter.ToInt16(homePosOffsetData.Reverse().ToArray(), 0).ToString();
                // The Second position is judged against its own limits under Home_Pos_Offset_2nd,
                // while Init and First share Home_Pos_Offset. A failure on either side also sets
                // homePosSpecNgFlag, which makes RequestAndResponse send the slider home before
                // the next position.
                var item = position.Equals(AdjustPosition.Second) ? "Home_Pos_Offset_2nd" : "Home_Pos_Offset";
                JigLogManager.Instance.SetInfoAsync(item + ":" + homePosOffset + " SPEC:[Min " + resData[item].Min + " Max " + resData[item].Max + "]");
                if (!string.IsNullOrEmpty(resData[item].Min))
                {
                    var min = this.LowerCompare<short>(JigExtensions.ToByteString(homePosOffsetData), resData[item].Min); this.OutputLogResultMin(item, min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge(item, homePosOffset, "Min " + resData[item].Min));
                        this.homePosSpecNgFlag = true;
                    }
                }

                if (!string.IsNullOrEmpty(resData[item].Max))
                {
                    var max = this.UpperCompare<short>(JigExtensions.ToByteString(homePosOffsetData), resData[item].Max); this.OutputLogResultMax(item, max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge(item, homePosOffset, "Max " + resData[item].Max));
                        this.homePosSpecNgFlag = true;
                    }
                }

                // FE and PI levels are unsigned bytes compared as hex text with byte as the type;
                // piLevel is also the divisor of Pi_Level_Ratio below.
                var feLevel = inspectionValue.FeLevelData.ResultData.First();
                var feLeveldec = Convert.ToUInt16(inspectionValue.FeLevelData.ResultData.First()).ToString();
                JigLogManager.Instance.SetInfoAsync("FE_Level:" + feLeveldec + " SPEC:[Min " + resData["FE_Level"].Min + " Max " + resData["FE_Level"].Max + "]");
                if (!string.IsNullOrEmpty(resData["FE_Level"].Min))
                {
                    var min = this.LowerCompare<byte>(Convert.ToString((byte)feLevel, 16), resData["FE_Level"].Min); this.OutputLogResultMin("FE_Level", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FE_Level", feLeveldec, "Min " + resData["FE_Level"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["FE_Level"].Max))
                {
                    var max = this.UpperCompare<byte>(Convert.ToString((byte)feLevel, 16), resData["FE_Level"].Max); this.OutputLogResultMax("FE_Level", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("FE_Level", feLeveldec, "Max " + resData["FE_Level"].Max));
                    }
                }

                var piLevel = inspectionValue.PiLevelData.ResultData.First();
                var piLeveldec = Convert.ToUInt16(inspectionValue.PiLevelData.ResultData.First()).ToString();
                JigLogManager.Instance.SetInfoAsync("PI_Level:" + piLeveldec + " SPEC:[Min " + resData["PI_Level"].Min + " Max " + resData["PI_Level"].Max + "]");
                if (!string.IsNullOrEmpty(resData["PI_Level"].Min))
                {
                    var min = this.LowerCompare<byte>(Convert.ToString((byte)piLevel, 16), resData["PI_Level"].Min); this.OutputLogResultMin("PI_Level", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("PI_Level", piLeveldec, "Min " + resData["PI_Level"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["PI_Level"].Max))
                {
                    var max = this.UpperCompare<byte>(Convert.ToString((byte)piLevel, 16), resData["PI_Level"].Max); this.OutputLogResultMax("PI_Level", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("PI_Level", piLeveldec, "Max " + resData["PI_Level"].Max));
                    }
                }

                // Only the first byte of this field is read, and it is compared with ushort as the
                // type parameter.
                var surfPiLevel = inspectionValue.SurfPiLevelData.ResultData.First();
                var surfPiLeveldec = Convert.ToUInt16(inspectionValue.SurfPiLevelData.ResultData.First()).ToString();

                JigLogManager.Instance.SetInfoAsync("Surf_PI_level:" + surfPiLeveldec + " SPEC:[Min " + resData["Surf_PI_level"].Min + " Max " + resData["Surf_PI_level"].Max + "]");
                if (!string.IsNullOrEmpty(resData["Surf_PI_level"].Min))
                {
                    var min = this.LowerCompare<ushort>(Convert.ToString((byte)surfPiLevel, 16), resData["Surf_PI_level"].Min); this.OutputLogResultMin("Surf_PI_level", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Surf_PI_level", surfPiLeveldec, "Min " + resData["Surf_PI_level"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["Surf_PI_level"].Max))
                {
                    var max = this.UpperCompare<ushort>(Convert.ToString((byte)surfPiLevel, 16), resData["Surf_PI_level"].Max); this.OutputLogResultMax("Surf_PI_level", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Surf_PI_level", surfPiLeveldec, "Max " + resData["Surf_PI_level"].Max));
                    }
                }

                // Ratio of the low-gain PI level to piLevel in percent, as a double: 30 and 120
                // give 25. With piLevel 0 the double division yields Infinity, or NaN when both
                // are 0, instead of throwing, and that text goes to the comparison.
                var piLevelLowGainLevelRatio = Convert.ToUInt16(inspectionValue.PiLevelLowGainData.ResultData.First()) / (double)piLevel * 100;
                var piLevelLowGaindec = piLevelLowGainLevelRatio.ToString();
                JigLogManager.Instance.SetInfoAsync("Pi_Level_Ratio:" + piLevelLowGaindec + " SPEC:[Min " + resData["Pi_Level_Ratio"].Min + " Max " + resData["Pi_Level_Ratio"].Max + "]");
                servoAdjustLog.PiLevelRatio = piLevelLowGaindec;
                if (!string.IsNullOrEmpty(resData["Pi_Level_Ratio"].Min))
                {
                    var min = this.LowerCompare<double>(Convert.ToString(piLevelLowGainLevelRatio), resData["Pi_Level_Ratio"].Min); this.OutputLogResultMin("Pi_Level_Ratio", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Pi_Level_Ratio", piLevelLowGaindec, "Min " + resData["Pi_Level_Ratio"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["Pi_Level_Ratio"].Max))
                {
                    var max = this.UpperCompare<double>(Convert.ToString(piLevelLowGainLevelRatio), resData["Pi_Level_Ratio"].Max); this.OutputLogResultMax("Pi_Level_Ratio", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Pi_Level_Ratio", piLevelLowGaindec, "Max " + resData["Pi_Level_Ratio"].Max));
                    }
                }

                // KB_MPP, KB_SPP and KSPP_NORM are signed bytes handled like KB_MFE: decimal text
                // in the log, raw byte in hex for the comparison.
                var kbMpp = unchecked((sbyte)inspectionValue.KbMppData.ResultData.First());
                var kbMppdec = Convert.ToString(unchecked((sbyte)inspectionValue.KbMppData.ResultData.First()));
                JigLogManager.Instance.SetInfoAsync("KB_MPP:" + kbMppdec + " SPEC:[Min " + resData["KB_MPP"].Min + " Max " + resData["KB_MPP"].Max + "]");
                if (!string.IsNullOrEmpty(resData["KB_MPP"].Min))
                {
                    var min = this.LowerCompare<sbyte>(Convert.ToString((byte)kbMpp, 16), resData["KB_MPP"].Min); this.OutputLogResultMin("KB_MPP", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("KB_MPP", kbMppdec, "Min " + resData["KB_MPP"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["KB_MPP"].Max))
                {
                    var max = this.UpperCompare<sbyte>(Convert.ToString((byte)kbMpp, 16), resData["KB_MPP"].Max); this.OutputLogResultMax("KB_MPP", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("KB_MPP", kbMppdec, "Max " + resData["KB_MPP"].Max));
                    }
                }

                var kbSpp = unchecked((sbyte)inspectionValue.KbSppData.ResultData.First());
                var kbSppdec = Convert.ToString(unchecked((sbyte)inspectionValue.KbSppData.ResultData.First()));
                JigLogManager.Instance.SetInfoAsync("KB_SPP:" + kbSppdec + " SPEC:[Min " + resData["KB_SPP"].Min + " Max " + resData["KB_SPP"].Max + "]");
                if (!string.IsNullOrEmpty(resData["KB_SPP"].Min))
                {
                    var min = this.LowerCompare<sbyte>(Convert.ToString((byte)kbSpp, 16), resData["KB_SPP"].Min); this.OutputLogResultMin("KB_SPP", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("KB_SPP", kbSppdec, "Min " + resData["KB_SPP"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["KB_SPP"].Max))
                {
                    var max = this.UpperCompare<sbyte>(Convert.ToString((byte)kbSpp, 16), resData["KB_SPP"].Max); this.OutputLogResultMax("KB_SPP", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("KB_SPP", kbSppdec, "Max " + resData["KB_SPP"].Max));
                    }
                }

                var ksppNorm = unchecked((sbyte)inspectionValue.KsppNormData.ResultData.First());
                var ksppNormdec = Convert.ToString(unchecked((sbyte)inspectionValue.KsppNormData.ResultData.First()));
                JigLogManager.Instance.SetInfoAsync("KSPP_NORM:" + ksppNormdec + " SPEC:[Min " + resData["KSPP_NORM"].Min + " Max " + resData["KSPP_NORM"].Max + "]");
                if (!string.IsNullOrEmpty(resData["KSPP_NORM"].Min))
                {
                    var min = this.LowerCompare<sbyte>(Convert.ToString((byte)ksppNorm, 16), resData["KSPP_NORM"].Min); this.OutputLogResultMin("KSPP_NORM", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("KSPP_NORM", ksppNormdec, "Min " + resData["KSPP_NORM"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["KSPP_NORM"].Max))
                {
                    var max = this.UpperCompare<sbyte>(Convert.ToString((byte)ksppNorm, 16), resData["KSPP_NORM"].Max); this.OutputLogResultMax("KSPP_NORM", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("KSPP_NORM", ksppNormdec, "Max " + resData["KSPP_NORM"].Max));
                    }
                }

                // Reassigned from the raw byte, so a zero here is checked as 0 even though the
                // RF_GAIN calculation used the substitute.
                rfvgaRealgainIni = inspectionValue.RfvgaRealgainIniData.ResultData.First();
                var rfvgaRealgainInidec = Convert.ToString(inspectionValue.RfvgaRealgainIniData.ResultData.First());
                JigLogManager.Instance.SetInfoAsync("Rfvga_Realgain_Ini:" + rfvgaRealgainInidec + " SPEC:[Min " + resData["Rfvga_Realgain_Ini"].Min + " Max " + resData["Rfvga_Realgain_Ini"].Max + "]");
                if (!string.IsNullOrEmpty(resData["Rfvga_Realgain_Ini"].Min))
                {
                    var min = this.LowerCompare<byte>(Convert.ToString((byte)rfvgaRealgainIni, 16), resData["Rfvga_Realgain_Ini"].Min); this.OutputLogResultMin("Rfvga_Realgain_Ini", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Rfvga_Realgain_Ini", rfvgaRealgainInidec, "Min " + resData["Rfvga_Realgain_Ini"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["Rfvga_Realgain_Ini"].Max))
                {
                    var max = this.UpperCompare<byte>(Convert.ToString((byte)rfvgaRealgainIni, 16), resData["Rfvga_Realgain_Ini"].Max); this.OutputLogResultMax("Rfvga_Realgain_Ini", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Rfvga_Realgain_Ini", rfvgaRealgainInidec, "Max " + resData["Rfvga_Realgain_Ini"].Max));
                    }
                }

                // Tilt margin is an unsigned big-endian 16-bit value, decoded like the loop gains.
                var tiltMarginData = inspectionValue.TiltMarginData.ResultData;
                var tiltMargin = BitConverter.ToUInt16(inspectionValue.TiltMarginData.ResultData.Reverse().ToArray(), 0).ToString();
                JigLogManager.Instance.SetInfoAsync("Tilt_Margin:" + tiltMargin + " SPEC:[Min " + resData["Tilt_Margin"].Min + " Max " + resData["Tilt_Margin"].Max + "]");
                if (!string.IsNullOrEmpty(resData["Tilt_Margin"].Min))
                {
                    var min = this.LowerCompare<ushort>(JigExtensions.ToByteString(tiltMarginData), resData["Tilt_Margin"].Min); this.OutputLogResultMin("Tilt_Margin", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Tilt_Margin", tiltMargin, "Min " + resData["Tilt_Margin"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["Tilt_Margin"].Max))
                {
                    var max = this.UpperCompare<ushort>(JigExtensions.ToByteString(tiltMarginData), resData["Tilt_Margin"].Max); this.OutputLogResultMax("Tilt_Margin", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Tilt_Margin", tiltMargin, "Max " + resData["Tilt_Margin"].Max));
                    }
                }

                // X and Y positions are signed bytes. Their pass/fail log lines use the names
                // xPosMain and yPosMain, while the dialog uses "X POS MAIN" and "Y POS MAIN".
                var xPosMain = unchecked((sbyte)inspectionValue.XPosMainData.ResultData.First());
                var xPosMaindec = Convert.ToString(unchecked((sbyte)inspectionValue.XPosMainData.ResultData.First()));
                JigLogManager.Instance.SetInfoAsync("X POS MAIN:" + xPosMaindec + " SPEC:[Min " + resData["X_Pos_Main"].Min + " Max " + resData["X_Pos_Main"].Max + "]");
                if (!string.IsNullOrEmpty(resData["X_Pos_Main"].Min))
                {
                    var min = this.LowerCompare<sbyte>(Convert.ToString((byte)xPosMain, 16), resData["X_Pos_Main"].Min); this.OutputLogResultMin("xPosMain", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("X POS MAIN", xPosMaindec, "Min " + resData["X_Pos_Main"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["X_Pos_Main"].Max))
                {
                    var max = this.UpperCompare<sbyte>(Convert.ToString((byte)xPosMain, 16), resData["X_Pos_Main"].Max); this.OutputLogResultMax("xPosMain", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("X POS MAIN", xPosMaindec, "Max " + resData["X_Pos_Main"].Max));
                    }
                }

                var yPosMain = unchecked((sbyte)inspectionValue.YPosMainData.ResultData.First());
                var yPosMaindec = Convert.ToString(unchecked((sbyte)inspectionValue.YPosMainData.ResultData.First()));
                JigLogManager.Instance.SetInfoAsync("Y POS MAIN:" + yPosMaindec + " SPEC:[Min " + resData["Y_Pos_Main"].Min + " Max " + resData["Y_Pos_Main"].Max + "]");
                if (!string.IsNullOrEmpty(resData["Y_Pos_Main"].Min))
                {
                    var min = this.LowerCompare<sbyte>(Convert.ToString((byte)yPosMain, 16), resData["Y_Pos_Main"].Min); this.OutputLogResultMin("yPosMain", min);
                    if (!min)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Y POS MAIN", yPosMaindec, "Min " + resData["Y_Pos_Main"].Min));
                    }
                }

                if (!string.IsNullOrEmpty(resData["Y_Pos_Main"].Max))
                {
                    var max = this.UpperCompare<sbyte>(Convert.ToString((byte)yPosMain, 16), resData["Y_Pos_Main"].Max); this.OutputLogResultMax("yPosMain", max);
                    if (!max)
                    {
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Y POS MAIN", yPosMaindec, "Max " + resData["Y_Pos_Main"].Max));
                    }
                }

                // Every failed comparison sets inspectionNgFlag through the OutputLogResult
                // methods, so the result is false whenever errmsg gained an entry. This relies on
                // RequestAndResponse clearing the flag before the call.
                if (this.inspectionNgFlag)
                {
                    return (false, errmsg);
                }
                else
                {
                    return (true, errmsg);
                }
            }
            catch (Exception ex)
            {
                // Any exception from decoding, the EEPROM read or the comparisons is wrapped, and
                // the End log line is still written.
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// Decodes every field of the response into the matching string property of servoAdjustLog,
        /// each with a debug log line. This includes fields InspectionCheck does not judge, such as
        /// VGAOS_S2, the KS values, RF ATT and SA. It uses the same decodings as InspectionCheck:
        /// four-bit masks, signed or unsigned single bytes, and big-endian 16-bit values. A field
        /// with empty ResultData makes First throw, and the exception is wrapped in a
        /// JigCustomException.
        /// </summary>
        private void SetResultToJigStore(ServoAdjust.ResponseData inspectionValue)
        {
            string className = this.GetType().Name;
            string funcName = nameof(this.SetResultToJigStore);
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                // Values are stored as text; VGAOS M, S1 and S2 keep only the low four bits, as in
                // InspectionCheck.
                var vgaosM = Convert.ToUInt16(inspectionValue.VgaosMData.ResultData.First() & this.BitMask4Bit).ToString();

                JigLogManager.Instance.SetDebugAsync("VGAOS M:" + vgaosM);
                servoAdjustLog.VgaosM = vgaosM;

                var vgaosS1 = Convert.ToUInt16(inspectionValue.VgaosS1Data.ResultData.First() & this.BitMask4Bit).ToString();

                JigLogManager.Instance.SetDebugAsync("VGAOS S1:" + vgaosS1);
                servoAdjustLog.VgaosS1 = vgaosS1;

                var vgaosS2 = Convert.ToUInt16(inspectionValue.VgaosS2Data.ResultData.First() & this.BitMask4Bit).ToString();

                JigLogManager.Instance.SetDebugAsync("VGAOS S2:" + vgaosS2);
                servoAdjustLog.VgaosS2 = vgaosS2;

                // Offsets are signed big-endian 16-bit values, so {0x00, 0x0A} is stored as "10"
                // and {0xFF, 0xF6} as "-10".
                var aoffset = BitConverter.ToInt16(inspectionValue.AOffsetData.ResultData.Reverse().ToArray(), 0).ToString();

                JigLogManager.Instance.SetDebugAsync("A OFFSET:" + aoffset);
                servoAdjustLog.Aoffset = aoffset;

                var boffset = BitConverter.ToInt16(inspectionValue.BOffsetData.ResultData.Reverse().ToArray(), 0).ToString();

                JigLogManager.Instance.SetDebugAsync("B OFFSET:" + boffset);
                servoAdjustLog.Boffset = boffset;

                var coffset = BitConverter.ToInt16(inspectionValue.COffsetData.ResultData.Reverse().ToArray(), 0).ToString();

                JigLogManager.Instance.SetDebugAsync("C OFFSET:" + coffset);
                servoAdjustLog.Coffset = coffset;

                var doffset = BitConverter.ToInt16(inspectionValue.DOffsetData.ResultData.Reverse().ToArray(), 0).ToString();

                JigLogManager.Instance.SetDebugAsync("D OFFSET:" + doffset);
                servoAdjustLog.Doffset = doffset;

                var eoffset = BitConverter.ToInt16(inspectionValue.EOffsetData.ResultData.Reverse().ToArray(), 0).ToString();

                JigLogManager.Instance.SetDebugAsync("E OFFSET:" + eoffset);
                servoAdjustLog.Eoffset = eoffset;

                var foffset = BitConverter.ToInt16(inspectionValue.FOffsetData.ResultData.Reverse().ToArray(), 0).ToString();

                JigLogManager.Instance.SetDebugAsync("F OFFSET:" + foffset);
                servoAdjustLog.Foffset = foffset;

                var goffset = BitConverter.ToInt16(inspectionValue.GOffsetData.ResultData.Reverse().ToArray(), 0).ToString();

                JigLogManager.Instance.SetDebugAsync("G OFFSET:" + goffset);
                servoAdjustLog.Goffset = goffset;

                var hoffset = BitConverter.ToInt16(inspectionValue.HOffsetData.ResultData.Reverse().ToArray(), 0).ToString();

                JigLogManager.Instance.SetDebugAsync("H OFFSET:" + hoffset);
                servoAdjustLog.Hoffset = hoffset;

                var kbMfe = Convert.ToString(unchecked((sbyte)inspectionValue.KbMfeData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("KB MFE:" + kbMfe);
                servoAdjustLog.KbMfe = kbMfe;

                // KS MFE, KS SFE and KSFE NORM are stored as unsigned bytes, while KS MPP and KS
                // SPP further down are read as signed.
                var ksMfe = Convert.ToUInt16(inspectionValue.KsMfeData.ResultData.First()).ToString();

                JigLogManager.Instance.SetDebugAsync("KS MFE:" + ksMfe);
                servoAdjustLog.KsMfe = ksMfe;

                var kbSfe = Convert.ToString(unchecked((sbyte)inspectionValue.KbSfeData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("KB SFE:" + kbSfe);
                servoAdjustLog.KbSfe = kbSfe;

                var ksSfe = Convert.ToUInt16(inspectionValue.KsSfeData.ResultData.First()).ToString();

                JigLogManager.Instance.SetDebugAsync("KS SFE:" + ksSfe);
                servoAdjustLog.KsSfe = ksSfe;

                var ksfeNorm = Convert.ToUInt16(inspectionValue.KsfeNormData.ResultData.First()).ToString();

                JigLogManager.Instance.SetDebugAsync("KSFE NORM:" + ksfeNorm);
                servoAdjustLog.KsfeNorm = ksfeNorm;

                // Shift values are stored masked to four bits and norm values as signed bytes. The
                // saved row therefore holds the parts of the FE and TE gains; the gains themselves
                // are written by InspectionCheck.
                var kfeShift = Convert.ToUInt16(inspectionValue.KfeShiftData.ResultData.First() & this.BitMask4Bit).ToString();

                JigLogManager.Instance.SetDebugAsync("KFE SHIFT:" + kfeShift);
                servoAdjustLog.KfeShift = kfeShift;

                var kfeNorm = Convert.ToString(unchecked((sbyte)inspectionValue.KfeNormData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("KFE NORM:" + kfeNorm);
                servoAdjustLog.KfeNorm = kfeNorm;

                var kteShift = Convert.ToUInt16(inspectionValue.KteShiftData.ResultData.First() & this.BitMask4Bit).ToString();

                JigLogManager.Instance.SetDebugAsync("KTE SHIFT:" + kteShift);
                servoAdjustLog.KteShift = kteShift;

                var kteNorm = Convert.ToString(unchecked((sbyte)inspectionValue.KteNormData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("KTE NORM:" + kteNorm);
                servoAdjustLog.KteNorm = kteNorm;

                var teBias = Convert.ToString(unchecked((sbyte)inspectionValue.TeBiasData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("TE BIAS:" + teBias);
                servoAdjustLog.TeBias = teBias;

                var kbMpp = Convert.ToString(unchecked((sbyte)inspectionValue.KbMppData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("KB MPP:" + kbMpp);
                servoAdjustLog.KbMpp = kbMpp;

                var ksMpp = Convert.ToString(unchecked((sbyte)inspectionValue.KsMppData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("KS MPP:" + ksMpp);
                servoAdjustLog.KsMpp = ksMpp;

                var kbSpp = Convert.ToString(unchecked((sbyte)inspectionValue.KbSppData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("KB SPP:" + kbSpp);
                servoAdjustLog.KbSpp = kbSpp;

                var ksSpp = Convert.ToString(unchecked((sbyte)inspectionValue.KsSppData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("KS SPP:" + ksSpp);
                servoAdjustLog.KsSpp = ksSpp;

                var tiltMargin = BitConverter.ToUInt16(inspectionValue.TiltMarginData.ResultData.Reverse().ToArray(), 0).ToString();

                JigLogManager.Instance.SetDebugAsync("TILT MARGIN:" + tiltMargin);
                servoAdjustLog.TiltMargin = tiltMargin;

                var xPosMain = Convert.ToString(unchecked((sbyte)inspectionValue.XPosMainData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("X POS MAIN:" + xPosMain);
                servoAdjustLog.XPosMain = xPosMain;

                var yPosMain = Convert.ToString(unchecked((sbyte)inspectionValue.YPosMainData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("Y POS MAIN:" + yPosMain);
                servoAdjustLog.YPosMain = yPosMain;

                var ksppNorm = Convert.ToString(unchecked((sbyte)inspectionValue.KsppNormData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("KSPP NORM:" + ksppNorm);
                servoAdjustLog.KsppNorm = ksppNorm;

                var kceShift = Convert.ToUInt16(inspectionValue.KceShiftData.ResultData.First() & this.BitMask4Bit).ToString();

                JigLogManager.Instance.SetDebugAsync("KCE SHIFT:" + kceShift);
                servoAdjustLog.KceShift = kceShift;

                var kceNorm = Convert.ToString(unchecked((sbyte)inspectionValue.KceNormData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("KCE NORM:" + kceNorm);
                servoAdjustLog.KceNorm = kceNorm;

                var ceBias = Convert.ToString(unchecked((sbyte)inspectionValue.CeBiasData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("CE BIAS:" + ceBias);
                servoAdjustLog.CeBias = ceBias;

                var sbadShift = Convert.ToUInt16(inspectionValue.SbadShiftData.ResultData.First() & this.BitMask4Bit).ToString();

                JigLogManager.Instance.SetDebugAsync("SBAD SHIFT:" + sbadShift);
                servoAdjustLog.SbadShift = sbadShift;

                var sbadNorm = Convert.ToUInt16(inspectionValue.SbadNormData.ResultData.First()).ToString();

                JigLogManager.Instance.SetDebugAsync("SBAD NORM:" + sbadNorm);
                servoAdjustLog.SbadNorm = sbadNorm;

                // RF ATT, RF FGAGUP, RF AGC GAIN and RF GCDAC are stored as unsigned bytes; the RF
                // gain built from the AGC byte is written by InspectionCheck.
                var rfAtt = Convert.ToUInt16(inspectionValue.RfAttData.ResultData.First()).ToString();

                JigLogManager.Instance.SetDebugAsync("RF ATT:" + rfAtt);
                servoAdjustLog.RfAtt = rfAtt;

                var rfFgagup = Convert.ToUInt16(inspectionValue.RfFgagupData.ResultData.First()).ToString();

                JigLogManager.Instance.SetDebugAsync("RF FGAGUP:" + rfFgagup);
                servoAdjustLog.RfFgagup = rfFgagup;

                var rfAgcGain = Convert.ToUInt16(inspectionValue.RfAgcGainData.ResultData.First()).ToString();

                JigLogManager.Instance.SetDebugAsync("RF AGC GAIN:" + rfAgcGain);
                servoAdjustLog.RfAgcGain = rfAgcGain;

                var rfGcdac = Convert.ToUInt16(inspectionValue.RfGcdacData.ResultData.First()).ToString();

                JigLogManager.Instance.SetDebugAsync("RF GCDAC:" + rfGcdac);
                servoAdjustLog.RfGcdac = rfGcdac;

                var fcsLoopGain = BitConverter.ToUInt16(inspectionValue.FcsLoopGainData.ResultData.Reverse().ToArray(), 0).ToString();

                JigLogManager.Instance.SetDebugAsync("FCS LOOP GAIN:" + fcsLoopGain);
                servoAdjustLog.FcsLoopGain = fcsLoopGain;

                var trkLoopGain = BitConverter.ToUInt16(inspectionValue.TrkLoopGainData.ResultData.Reverse().ToArray(), 0).ToString();

                JigLogManager.Instance.SetDebugAsync("TRK LOOP GAIN:" + trkLoopGain);
                servoAdjustLog.TrkLoopGain = trkLoopGain;

                var tilt = Convert.ToString(unchecked((sbyte)inspectionValue.TiltData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("TILT:" + tilt);
                servoAdjustLog.Tilt = tilt;

                var fb = Convert.ToString(unchecked((sbyte)inspectionValue.FbData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("FB:" + fb);
                servoAdjustLog.Fb = fb;

                // SA is stored as an unsigned big-endian 16-bit value, the same reading that
                // EXP_rel uses in InspectionCheck.
                var sa = BitConverter.ToUInt16(inspectionValue.SaData.ResultData.Reverse().ToArray(), 0).ToString();

                JigLogManager.Instance.SetDebugAsync("SA:" + sa);
                servoAdjustLog.Sa = sa;

                // Home Pos Offset is stored signed here; the separate limits for the Second
                // position apply only in InspectionCheck.
                var homePosOffset = BitConverter.ToInt16(inspectionValue.HomePosOffsetData.ResultData.Reverse().ToArray(), 0).ToString();

                JigLogManager.Instance.SetDebugAsync("Home Pos Offset:" + homePosOffset);
                servoAdjustLog.HomePosOffset = homePosOffset;

                var thermoTemp = Convert.ToString(unchecked((sbyte)inspectionValue.ThermoTmpData.ResultData.First()));

                JigLogManager.Instance.SetDebugAsync("Thermo Tmp:" + thermoTemp);
                servoAdjustLog.ThermoTemp = thermoTemp;

                var feLevel = Convert.ToUInt16(inspectionValue.FeLevelData.ResultData.First()).ToString();

                JigLogManager.Instance.SetDebugAsync("FE Level:" + feLevel);
                servoAdjustLog.FeLevel = feLevel;

                var piLevel = Convert.ToUInt16(inspectionValue.PiLevelData.ResultData.First()).ToString();

                JigLogManager.Instance.SetDebugAsync("PI Level:" + piLevel);
                servoAdjustLog.PiLevel = piLevel;

                var surfPiLevel = Convert.ToUInt16(inspectionValue.SurfPiLevelData.ResultData.First()).ToString();

                JigLogManager.Instance.SetDebugAsync("Surf PI Level:" + surfPiLevel);
                servoAdjustLog.SurfPiLevel = surfPiLevel;

                var piLevelLowGain = Convert.ToUInt16(inspectionValue.PiLevelLowGainData.ResultData.First()).ToString();

                JigLogManager.Instance.SetDebugAsync("PI Level(Low Gain):" + piLevelLowGain);
                servoAdjustLog.PiLevelLowGain = piLevelLowGain;

                // The raw initial real gain is stored, including 0; the substitute used for
                // RF_GAIN is not applied here.
                var rfvgaRealgainIni = Convert.ToString(inspectionValue.RfvgaRealgainIniData.ResultData.First());

                JigLogManager.Instance.SetDebugAsync("RFVGA REALGAIN INI:" + rfvgaRealgainIni);
                servoAdjustLog.RfvgaRealgainIni = rfvgaRealgainIni;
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
        /// 検査結果 Min確認用
        /// </summary>
        /// <param name="item">項目名</param>
        /// <param name="resultFlag">true:Pass,false:Fail</param>
        private void OutputLogResultMin(string item, bool resultFlag)
        {
            // A pass is logged at trace level only. A failure is logged at info level and latches
            // inspectionNgFlag, which makes InspectionCheck report NG.
            if (resultFlag)
            {
                JigLogManager.Instance.SetTraceAsync(item + " Min:Pass");
            }
            else
            {
                JigLogManager.Instance.SetInfoAsync(item + " Min:NG");
                this.inspectionNgFlag = true;
            }
        }

        /// <summary>
        /// 検査結果 Max確認用
        /// </summary>
        /// <param name="item">項目名</param>
        /// <param name="resultFlag">true:Pass,false:Fail</param>
        private void OutputLogResultMax(string item, bool resultFlag)
        {
            // Same as the Min variant: trace on pass, info and a latched inspectionNgFlag on
            // failure. Only RequestAndResponse clears the flag, at the start of each position.
            if (resultFlag)
            {
                JigLogManager.Instance.SetTraceAsync(item + " Max:Pass");
            }
            else
            {
                JigLogManager.Instance.SetInfoAsync(item + " Max:NG");
                this.inspectionNgFlag = true;
            }
        }
    }
}
