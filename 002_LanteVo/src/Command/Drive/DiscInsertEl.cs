/*
 * Drives a disc-insert and disc-eject test on an optical drive, sending ATAPI command blocks
 * through DiagIf and judging load and eject times against per-media limits. The Setup methods
 * first store request/response spec pairs for each media name in a shared store chosen by drive
 * kind. RequestAndResponse then reads that store and gets a disc inserted, either by polling the
 * drive in loader mode or by asking the operator. In loader mode it leaves a pending judgement in
 * insertJudgeDic. DiscEject measures the eject time into ejectJudgeDic the same way. The two
 * LoaderJudge methods must run after them to consume those judgements, throw on an out-of-spec
 * result and, for inserts, optionally retry.
 */
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Common;
using LanteVo.Common.Log;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static LanteVo.Command.Diag.Interface.DiagIf;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// Holds per-call state in instance fields (retry count, pending judgements, log tables), so
    /// the insert, eject and judge calls must share one instance, in order, to see each other's
    /// results.
    /// </summary>
    internal class DiscInsertEl : DriveBase
    {
        /// <summary>
        /// Selects rows in the two data-log tables; each row's enum value is only a lookup key and
        /// has no meaning of its own.
        /// </summary>
        private enum DataLogKey
        {
            Result = 0,
            EjectTime,
            LoadingTime,
            ChkmissFlag,
            DiscOutmask,
            DiscInmask,
            Chkmask,
            DiscInsertRetry,
        }

        /// <summary>
        /// Upper bound that DiscInsertLoaderJudge compares retryCount against before it retries an
        /// out-of-spec insert.
        /// </summary>
        private const int AutoRetryMax = 0;

        private const uint TestUnitReadyTryTime = 1000;
        /// <summary>
        /// Milliseconds the media-present polling may run, counted from the moment the monitor task
        /// switches to 500 ms waits, before it times out.
        /// </summary>
        private const uint TimeOut = 15000;
        private const int FontSize = 22;

        /// <summary>
        /// Reset to 0 at the start of every RequestAndResponse. It is raised by the polling timeout
        /// path and by DiscInsertLoaderJudge, and its value is written into the DiscInsertRetry log
        /// row.
        /// </summary>
        private int retryCount;
        /// <summary>
        /// A default pair (null Key) means no eject judgement is pending. DiscEject fills it and
        /// DiscEjectLoaderJudge reads it and clears it back to default.
        /// </summary>
        private KeyValuePair<string, JudgeStore> ejectJudgeDic;
        /// <summary>
        /// Same null-Key convention as ejectJudgeDic. It is filled by the loader branch of
        /// RequestAndResponse and by each retry in DiscInsertLoaderJudge, and DiscInsertLoaderJudge
        /// clears it once read.
        /// </summary>
        private KeyValuePair<string, JudgeStore> insertJudgeDic;

        /// <summary>
        /// Each array is {log name, unit, value}. Index 2 is overwritten in place during a run and
        /// reset to "-" at its start, so the arrays carry state between calls on the same instance.
        /// </summary>
        private readonly Dictionary<DataLogKey, string[]> dataLogDic
            = new Dictionary<DataLogKey, string[]>()
            {
                { DataLogKey.Result, new string[]{ string.Empty, "[N/A]", "OK" } },
                { DataLogKey.LoadingTime, new string[]{ "LoadTime", "[msec]", "-" } },
                { DataLogKey.ChkmissFlag, new string[]{ "ChkmissFlag", "[N/A]", "-" } },
                { DataLogKey.DiscOutmask, new string[]{ "DiscOutmask", "[N/A]", "-" } },
                { DataLogKey.DiscInmask, new string[]{ "DiscInmask", "[N/A]", "-" } },
                { DataLogKey.Chkmask, new string[]{ "chkmask", "[N/A]", "-" } },
                { DataLogKey.DiscInsertRetry, new string[]{ "DiscInsertRetry", "[count]", "-" } },
            };
        /// <summary>
        /// Eject-only counterpart of dataLogDic with the same {name, unit, value} layout, written
        /// to the data log by DiscEject.
        /// </summary>
        private readonly Dictionary<DataLogKey, string[]> dataLogForEjectDic
            = new Dictionary<DataLogKey, string[]>()
            {
                { DataLogKey.Result, new string[]{ string.Empty, "[N/A]", "OK" } },
                { DataLogKey.EjectTime, new string[]{ "EjectTime", "[msec]", "-" } },
            };

        public DiscInsertEl(DiagCommand diagCommand) : base(diagCommand) { }

        /// <summary>
        /// Pairs each request entry with the response entry of the same media name and keeps only
        /// names present in both. A request with no matching response is silently dropped, and
        /// RequestAndResponse would then fail on that name's lookup. Any pending judgement is
        /// discarded.
        /// </summary>
        public async Task SetupNDrive(
            Dictionary<string, JigJsonDrive.RequestDiscInsertEl> reqData,
            Dictionary<string, JigJsonDrive.ResponseDiscInsertEl> resData)
        {
            JigStoreCmdResponse.Drive.DiscInsertElNDriveData.Data
                = new Dictionary<string, Tuple<JigJsonDrive.RequestDiscInsertEl, JigJsonDrive.ResponseDiscInsertEl>>();
            foreach (KeyValuePair<string, JigJsonDrive.RequestDiscInsertEl> req in reqData)
            {
                if (resData.ContainsKey(req.Key))
                {
                    JigJsonDrive.ResponseDiscInsertEl res = resData[req.Key];
                    JigStoreCmdResponse.Drive.DiscInsertElNDriveData.Data.Add(req.Key, new Tuple<JigJsonDrive.RequestDiscInsertEl, JigJsonDrive.ResponseDiscInsertEl>(req.Value, res));
                }
            }
            insertJudgeDic = new KeyValuePair<string, JudgeStore>();
            ejectJudgeDic = new KeyValuePair<string, JudgeStore>();
            await Task.Delay(0);
        }

        /// <summary>
        /// Same pairing as SetupNDrive, but into the store that RequestAndResponse reads for an N
        /// drive when IsCex is false.
        /// </summary>
        public async Task SetupNDriveTestkit(
            Dictionary<string, JigJsonDrive.RequestDiscInsertEl> reqData,
            Dictionary<string, JigJsonDrive.ResponseDiscInsertEl> resData)
        {
            JigStoreCmdResponse.Drive.DiscInsertElNDriveTestkitData.Data
                = new Dictionary<string, Tuple<JigJsonDrive.RequestDiscInsertEl, JigJsonDrive.ResponseDiscInsertEl>>();
            foreach (KeyValuePair<string, JigJsonDrive.RequestDiscInsertEl> req in reqData)
            {
                if (resData.ContainsKey(req.Key))
                {
                    JigJsonDrive.ResponseDiscInsertEl res = resData[req.Key];
                    JigStoreCmdResponse.Drive.DiscInsertElNDriveTestkitData.Data.Add(req.Key, new Tuple<JigJsonDrive.RequestDiscInsertEl, JigJsonDrive.ResponseDiscInsertEl>(req.Value, res));
                }
            }
            insertJudgeDic = new KeyValuePair<string, JudgeStore>();
            ejectJudgeDic = new KeyValuePair<string, JudgeStore>();
            await Task.Delay(0);
        }

        /// <summary>
        /// Same pairing as SetupNDrive, but into the store used whenever IsNDrive is false.
        /// </summary>
        public async Task SetupTDrive(
            Dictionary<string, JigJsonDrive.RequestDiscInsertEl> reqData,
            Dictionary<string, JigJsonDrive.ResponseDiscInsertEl> resData)
        {
            JigStoreCmdResponse.Drive.DiscInsertElTDriveData.Data
                = new Dictionary<string, Tuple<JigJsonDrive.RequestDiscInsertEl, JigJsonDrive.ResponseDiscInsertEl>>();
            foreach (KeyValuePair<string, JigJsonDrive.RequestDiscInsertEl> req in reqData)
            {
                if (resData.ContainsKey(req.Key))
                {
                    JigJsonDrive.ResponseDiscInsertEl res = resData[req.Key];
                    JigStoreCmdResponse.Drive.DiscInsertElTDriveData.Data.Add(req.Key, new Tuple<JigJsonDrive.RequestDiscInsertEl, JigJsonDrive.ResponseDiscInsertEl>(req.Value, res));
                }
            }
            insertJudgeDic = new KeyValuePair<string, JudgeStore>();
            ejectJudgeDic = new KeyValuePair<string, JudgeStore>();
            await Task.Delay(0);
        }

        /// <summary>
        /// Runs one disc insert for the first media name in reqData. The data-log rows are always
        /// written in finally, whether the insert succeeds or fails, and any failure is rethrown as
        /// a JigCustomException.
        /// </summary>
        public async Task RequestAndResponse(
            Dictionary<string, JigJsonDrive.AutoRetryRequestData> reqData,
            Dictionary<string, JigJsonDrive.ResponseData> resData)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync("$$$$$ Drive Type : " + DriveTypeString + "(" + JigStoreCmdResponse.Diag.ModelType.Data + ")");

                // Chooses the store filled by the matching Setup call: N drive with Cex →
                // NDriveData, N drive without Cex → NDriveTestkitData, any other drive →
                // TDriveData.
                var driveDic = IsNDrive
                    ? IsCex
                        ? JigStoreCmdResponse.Drive.DiscInsertElNDriveData
                        : JigStoreCmdResponse.Drive.DiscInsertElNDriveTestkitData
                    : JigStoreCmdResponse.Drive.DiscInsertElTDriveData;
                // Only the first key is used, so reqData is expected to name a single media. An
                // empty dictionary makes First() throw, and that surfaces through the catch as a
                // JigCustomException.
                string mediaName = reqData.Keys.First();
                JigJsonDrive.RequestDiscInsertEl mediaReq = driveDic.Data[mediaName].Item1;
                JigJsonDrive.ResponseDiscInsertEl mediaRes = driveDic.Data[mediaName].Item2;

                // In the polling timeout path this decides between an automatic eject-and-reload
                // and an immediate timeout error.
                bool isAutoRetry = reqData[mediaName].IsAutoRetry;

                // The insert counter is global and is raised before anything can fail, so a failed
                // attempt still counts. DiscEject reads it to skip ejecting before the first
                // insert.
                JigStoreCmdResponse.Drive.DiscInsertNum.Data++;
                // Retry state for this media starts from zero and is shared with the later
                // DiscInsertLoaderJudge call.
                retryCount = 0;
                JigLogManager.Instance.SetInfoAsync($"Loader Mode : {JigConfigSetting.IsLoaderMode}");
                // Clears values left from the previous call so rows this run does not reach are
                // logged as "-".
                foreach (KeyValuePair<DataLogKey, string[]> dataLog in dataLogDic)
                {
                    dataLog.Value[2] = "-";
                }
                // Only for the first insert in the session: two VuInit command blocks are sent in
                // order (First, then Second) before the tray is ejected.
                if (JigStoreCmdResponse.Drive.DiscInsertNum.Data == 1)
                {
                    JigLogManager.Instance.SetInfoAsync("VU Command receiving permit.");
                    VuInit vuInit = new VuInit();
                    VuInit.RequestData req1 = vuInit.GetRequestCdbData(VuInit.CdbName.First);
                    DriveAtapiCommandRequestData diagReq1 = CdbRequestToDiagRequest(req1);
                    await DiagIf.TransportDriveAtapiCommand(diagReq1);
                    VuInit.RequestData req2 = vuInit.GetRequestCdbData(VuInit.CdbName.Second);
                    DriveAtapiCommandRequestData diagReq2 = CdbRequestToDiagRequest(req2);
                    await DiagIf.TransportDriveAtapiCommand(diagReq2);
                    await this.DiscEject();
                }
                // Loader mode waits for the drive itself to report a disc. Other modes rely on the
                // operator confirming in a dialog.
                if (JigConfigSetting.IsLoaderMode)
                {
                    // An empty rate string makes SetElectricDecreaseRate send nothing, so loading
                    // then runs without a reduced-voltage command.
                    await SetElectricDecreaseRate(mediaReq.LoadingElectricDecreaseRate);

                    // On an automatic production line the PLC is signalled with true here and with
                    // false after the disc is detected or when the method fails.
                    if (JigFactoryIni.LineSettings.AutoProductLine)
                    {
                        await RequestPlcDiscIn(mediaName, true);
                    }
                    // Example: third insert of media "BD" shows "(Disc 3) BD Insert Disc." in the
                    // non-blocking auto dialog, which stays open while the drive is polled.
                    string message1 = $"(Disc {JigStoreCmdResponse.Drive.DiscInsertNum.Data}) {mediaName} Insert Disc.";
                    Color foreColor = GetMediaColor(mediaName);
                    JigForm.Instance.OpenAutoDialog(message1, String.Empty, MessageBoxIcon.None, foreColor, FontSize);
                    await Task.Delay(100);

                    // The stopwatch and counter are captured by the monitor task. Together they
                    // measure how long the drive has kept reporting "becoming ready".
                    Stopwatch stopwatch = new Stopwatch();
                    int preparationOperateCount = 0;

                    var cancelTokenSource = new CancellationTokenSource();
                    cancelTokenSource.Token.ThrowIfCancellationRequested();
                    // Outer loop sends Test Unit Ready. Inner loop asks Get Event Status
                    // Notification whether media is present. The task ends normally once
                    // media-present equals 0x02, ends after an auto-retry reload, or throws on
                    // timeout.
                    Task monitorTask = Task.Run(async () =>
                    {
                        (uint? SenseKey, uint? Asc, uint? Ascq) judgingCode = (null, null, null);
                        (uint? SenseKey, uint? Asc, uint? Ascq) senseCodesInitNotReadyInProgress = (2u, 4u, 1u);
                        // Set true only on the short-retry path, which sends a fresh Test Unit
                        // Ready. Every other way out of the inner loop leaves it false and ends
                        // the outer loop.
                        bool isRetryTestUnitReady;
                        do
                        {
                            string message;

                            JigLogManager.Instance.SetInfoAsync("Test Unit Ready.");
                            TestUnitReady tur = new TestUnitReady();
                            TestUnitReady.RequestData tRequest = tur.GetRequestCdbData();
                            DriveAtapiCommandRequestData tDiagRequest = CdbRequestToDiagRequest(tRequest);
                            // Judge "finished|error" is passed so a Test Unit Ready that ends with
                            // sense data, such as "not ready", is returned here for inspection.
                            JigJsonDiag.ResponseData diagResponse = new JigJsonDiag.ResponseData { Judge = "finished|error" };
                            DriveAtapiCommandResponseData res = await DiagIf.TransportDriveAtapiCommand(tDiagRequest, diagResponse);
                            tur.ExtractResponseCdbData(res.TransferData);
                            judgingCode = (res.SenseKey, res.Asc, res.Ascq);
                            // Sense values are formatted as two hex digits for the log only, e.g.
                            // 2, 4, 1 → "02 / 04 / 01".
                            string key_s = res.SenseKey.Value.ToString("X2");
                            string asc_s = res.Asc.Value.ToString("X2");
                            string ascq_s = res.Ascq.Value.ToString("X2");
                            message = $"SenseKey : {key_s} / Asc : {asc_s} / Ascq : {ascq_s}";
                            // Sense key 2, ASC 4, ASCQ 1 (the same triple as
                            // senseCodesInitNotReadyInProgress) marks the drive as still becoming
                            // ready. The stopwatch starts on the first such reply and keeps
                            // running while consecutive replies repeat it.
                            if (res.SenseKey == 2 && res.Asc == 4 && res.Ascq == 1)
                            {
                                if (!stopwatch.IsRunning)
                                {
                                    message = "Timer Start. " + message;
                                    stopwatch.Start();
                                }
                                preparationOperateCount++;
                            }
                            else
                            {
                                // Any other sense triple breaks the streak: elapsed time and the
                                // count both return to zero.
                                if (stopwatch.IsRunning)
                                {
                                    message = "Timer Stop & Reset. " + message;
                                    stopwatch.Reset();
                                }
                                preparationOperateCount = 0;
                            }
                            JigLogManager.Instance.SetInfoAsync(message);

                            // Becomes true once polling switches to 500 ms waits. It stays true
                            // for the rest of this inner loop, so the short-retry path is not
                            // taken again until a new Test Unit Ready round.
                            bool is1sWait = false;
                            isRetryTestUnitReady = false;

                            // Each pass sends one Get Event Status Notification. Leaving by break
                            // either ends polling or, with isRetryTestUnitReady set, returns to
                            // Test Unit Ready. The continue below keeps polling in 500 ms steps.
                            do
                            {
                                // Event Status Notification コマンドを発行
                                JigLogManager.Instance.SetInfoAsync("Get Event Status Notification.");
                                GetEventStatusNotification gesn = new GetEventStatusNotification();
                                GetEventStatusNotification.RequestData gesnRequest = gesn.GetRequestCdbData();
                                DriveAtapiCommandRequestData gesnDiagRequest = CdbRequestToDiagRequest(gesnRequest);
                                DriveAtapiCommandResponseData gesnRes = await DiagIf.TransportDriveAtapiCommand(gesnDiagRequest);
                                GetEventStatusNotification.ResponseData gesnResData = gesn.ExtractResponseCdbData(gesnRes.TransferData);
                                // Only the first byte of the media-present result is compared, and
                                // it must equal 0x02 exactly to count as a disc present.
                                byte mediaPresentSpec = 0x02;
                                message = $"Get Event Status Notification MediaPresent : {gesnResData.MediaPresentData.ResultData[0].ToString("X2")} [SPEC {mediaPresentSpec.ToString("X2")}]";

                                // Short retry (100 ms, then a new Test Unit Ready) is used while
                                // fewer than 10 "becoming ready" replies have been seen and not
                                // both (≥1000 ms elapsed and ≥2 replies). For example, 3 replies
                                // over 1200 ms switches to 500 ms polling.
                                if (gesnResData.MediaPresentData.ResultData[0] != mediaPresentSpec)
                                {
                                    // retry 判定
                                    if (!is1sWait
                                        && preparationOperateCount < 10
                                        && !((stopwatch.ElapsedMilliseconds >= 1000) && (preparationOperateCount >= 2)))
                                    {
                                        message = "Retry TestUnitReady. 100ms Wait. " + message;
                                        JigLogManager.Instance.SetInfoAsync(message);
                                        await Task.Delay(100);
                                        cancelTokenSource.Token.ThrowIfCancellationRequested();
                                        isRetryTestUnitReady = true;
                                        break;
                                    }
                                    else
                                    {
                                        // The stopwatch is restarted once on entering 500 ms
                                        // polling, so the 15000 ms TimeOut counts from this
                                        // switch, giving about 30 polls, not from the first
                                        // "becoming ready" reply.
                                        if (!is1sWait)
                                        {
                                            stopwatch.Restart();
                                            is1sWait = true;
                                        }

                                        // Cancellation is checked right after each wait, so
                                        // cancelling the token source stops the polling at its
                                        // next delay.
                                        await Task.Delay(500);
                                        cancelTokenSource.Token.ThrowIfCancellationRequested();

                                        // Example: media-present stays off for 15000 ms after the
                                        // switch, so this branch runs with the message prefixed
                                        // "TimeOut".
                                        if (stopwatch.ElapsedMilliseconds >= TimeOut)
                                        {
                                            message = "TimeOut " + message;
                                            // With auto retry the task raises retryCount, logs it
                                            // in the DiscInsertRetry row, ejects, reloads and ends
                                            // without error. The return leaves the lambda only, so
                                            // RequestAndResponse goes on to measure the reloaded
                                            // disc.
                                            if (isAutoRetry)
                                            {
                                                JigLogManager.Instance.SetInfoAsync(message);
                                                JigLogManager.Instance.SetInfoAsync($"Count({mediaName} DiscInsert_retry) + 1 ({retryCount}->{retryCount + 1})");
                                                retryCount++;
                                                dataLogDic[DataLogKey.DiscInsertRetry][2] = retryCount.ToString();
                                                await DiscEject();
                                                await DiscLoadingForRetry();
                                                return;
                                            }
                                            else
                                            {
                                                // The TimeoutException is thrown and caught locally
                                                // so its catch can wrap it in a JigCustomException
                                                // carrying the retry-timeout NG type and dialog text
                                                // before rethrowing.
                                                try
                                                {
                                                    JigLogManager.Instance.SetErrorAsync(message);
                                                    throw new TimeoutException(message);
                                                }
                                                catch (Exception e)
                                                {
                                                    JigCustomException ce = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandRetryTimeoutNg);
                                                    ce.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                                    ce.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                                                    // The dialog reports the configured TimeOut (15000),
                                                    // not the measured elapsed time.
                                                    uint rtTime = TimeOut;
                                                    (string, string) nt = JigNgDialogMsgMaker.Common.Timeout.Milliseconds(rtTime.ToString());
                                                    ce.AddNgDialogIndividualMessage(nt.Item1, nt.Item2, true);
                                                    (string, string) sc = JigNgDialogMsgMaker.Drive.SenseCode(judgingCode, senseCodesInitNotReadyInProgress);
                                                    // The dialog gets the last sense triple seen next to
                                                    // the expected "becoming ready" triple. The
                                                    // assignment to message only affects this local
                                                    // text.
                                                    ce.AddNgDialogIndividualMessage(sc.Item1, message = sc.Item2, true);
                                                    throw ce;
                                                }
                                            }
                                        }
                                        // Continue stays in the 500 ms polling loop without a new
                                        // Test Unit Ready.
                                        continue;
                                    }
                                }
                                else
                                {
                                    JigLogManager.Instance.SetInfoAsync(message);
                                }
                                // Reached only when media-present matched. isRetryTestUnitReady is
                                // false here, so both loops end.
                                break;
                            } while (true);
                        } while (isRetryTestUnitReady);
                    }, cancelTokenSource.Token);
                    // The task is registered with its cancellation source before being awaited. An
                    // exception thrown inside it surfaces at the await and goes to the catch
                    // below.
                    await JigTaskMonitor.AddTaskCancelToken(monitorTask, cancelTokenSource, GetType().FullName, "RequestAndResponse", false);
                    await monitorTask;
                    // The dialog is closed here on success. finally closes it again, which also
                    // covers the failure paths.
                    JigForm.Instance.CloseAutoDialog();
                    if (JigFactoryIni.LineSettings.AutoProductLine)
                    {
                        await RequestPlcDiscIn(mediaName, false);
                    }

                    // The loading time is measured right after detection but only stored.
                    // DiscInsertLoaderJudge turns it into pass or fail later.
                    JudgeStore judge = await LoadingSwState(mediaRes);
                    insertJudgeDic = new KeyValuePair<string, JudgeStore>(mediaName, judge);
                }
                else
                {
                    // Non-loader mode opens the tray first, then blocks on a modal prompt for the
                    // operator.
                    await this.DiscEject();
                    string message1 = $"1. (Disc {JigStoreCmdResponse.Drive.DiscInsertNum.Data}) {mediaName} Insert Disc.";
                    string message2 = $"2. Press the OK button.";
                    Color foreColor = GetMediaColor(mediaName);
                    DialogResult result = await JigForm.Instance.ModalDialogAsync(message1 + Environment.NewLine + message2, "Confirm", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, foreColor, FontSize);
                    // Any result other than OK is treated as the operator pressing NG and becomes
                    // a failure through the catch.
                    if (result != DialogResult.OK)
                    {
                        throw new ArgumentException("NG button is pressed.");
                    }
                }
                // The inserted media name is recorded and Result is set to OK only after the whole
                // sequence succeeded.
                JigStoreCmdResponse.Drive.DiscInsertMedia.Data = mediaName;
                dataLogDic[DataLogKey.Result][2] = "OK";
            }
            catch (Exception ex)
            {
                // Releases the PLC disc-in request so the line is not left waiting after a
                // failure.
                if (JigFactoryIni.LineSettings.AutoProductLine)
                {
                    await RequestPlcDiscIn(reqData.Keys.First(), false);
                }

                // Result NG is logged in finally, and all retry holders are updated before the
                // failure is rethrown wrapped.
                dataLogDic[DataLogKey.Result][2] = "NG";
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // Every row is written on success and on failure, with the key "<class name>
                // <media> <row name>". Rows not reached this run show "-".
                JigForm.Instance.CloseAutoDialog();
                foreach (KeyValuePair<DataLogKey, string[]> dataLog in dataLogDic)
                {
                    var loggingContent = new DriveFtDataLog.StoreProcess();
                    loggingContent.KeyName = this.GetType().Name + " " + reqData.Keys.First() + " " + dataLog.Value[0];
                    loggingContent.KeyType = dataLog.Value[1];
                    loggingContent.Value = dataLog.Value[2];
                    DriveFtDataLog.Instance.Store(loggingContent);
                }
            }
        }

        /// <summary>
        /// Ejects the current disc, optionally under reduced voltage, and measures the eject time
        /// when the media's response spec gives a minimum or maximum. Its result waits in
        /// ejectJudgeDic for DiscEjectLoaderJudge.
        /// </summary>
        public async Task DiscEject(
            Dictionary<string, JigJsonDrive.RequestData> reqData,
            Dictionary<string, JigJsonDrive.ResponseData> resData)
        {
            // In pumpkin mode nothing is sent or logged, and any earlier eject judgement is left
            // as it was.
            if (JigConfigSetting.IsPumpkinMode)
            {
                JigLogManager.Instance.SetInfoAsync("Pumpkin mode is not execute DiscEject.");
                return;
            }
            // Before the first insert (counter still 0) there is no disc to remove, so the eject
            // is skipped entirely.
            if (JigStoreCmdResponse.Drive.DiscInsertNum.Data == 0)
            {
                JigLogManager.Instance.SetInfoAsync("First Disc is not execute DiscEject.");
                return;
            }
            try
            {
                JigLogManager.Instance.SetInfoAsync("$$$$$ Drive Type : " + DriveTypeString + "(" + JigStoreCmdResponse.Diag.ModelType.Data + ")");

                var mediaDic = IsNDrive
                    ? IsCex
                        ? JigStoreCmdResponse.Drive.DiscInsertElNDriveData
                        : JigStoreCmdResponse.Drive.DiscInsertElNDriveTestkitData
                    : JigStoreCmdResponse.Drive.DiscInsertElTDriveData;
                string mediaName = reqData.Keys.First();
                JigJsonDrive.RequestDiscInsertEl mediaReq = mediaDic.Data[mediaName].Item1;
                JigJsonDrive.ResponseDiscInsertEl mediaRes = mediaDic.Data[mediaName].Item2;

                foreach (KeyValuePair<DataLogKey, string[]> dataLog in dataLogForEjectDic)
                {
                    dataLog.Value[2] = "-";
                }
                // The same two VuInit command blocks as the first insert are sent before every
                // judged eject.
                JigLogManager.Instance.SetInfoAsync("VU Command receiving permit.");
                VuInit vuInit = new VuInit();
                VuInit.RequestData req1 = vuInit.GetRequestCdbData(VuInit.CdbName.First);
                DriveAtapiCommandRequestData diagReq1 = CdbRequestToDiagRequest(req1);
                await DiagIf.TransportDriveAtapiCommand(diagReq1);
                VuInit.RequestData req2 = vuInit.GetRequestCdbData(VuInit.CdbName.Second);
                DriveAtapiCommandRequestData diagReq2 = CdbRequestToDiagRequest(req2);
                await DiagIf.TransportDriveAtapiCommand(diagReq2);

                // An empty or missing rate sends no voltage command.
                if (!string.IsNullOrEmpty(mediaReq.EjectElectricDecreaseRate))
                {
                    string ejectElectricDecreaseRate = mediaReq.EjectElectricDecreaseRate;
                    await SetElectricDecreaseRate(ejectElectricDecreaseRate);
                }

                // The parameterless base-class DiscEject does the actual tray eject. This overload
                // only adds setup, PLC signalling and measurement.
                await this.DiscEject();

                // On an automatic line the PLC is told which media came out.
                if (JigFactoryIni.LineSettings.AutoProductLine)
                {
                    await RequestPlcDiscOut(mediaName);
                }

                // Eject time is read only when at least one limit is set. Otherwise ejectJudgeDic
                // keeps its previous content and no EjectTime value is logged.
                if (!string.IsNullOrEmpty(mediaRes.EjectTimeMin)
                    || !string.IsNullOrEmpty(mediaRes.EjectTimeMax))
                {
                    string ejectTimeMin = mediaRes.EjectTimeMin;
                    string ejectTimeMax = mediaRes.EjectTimeMax;

                    JigLogManager.Instance.SetInfoAsync("Disc Eject Time.");
                    GetLoadingData getLoadingData = new GetLoadingData();
                    GetLoadingData.RequestData req = getLoadingData.GetRequestCdbData(GetLoadingData.EjectTimeType.EjectMotorDriveTime, 8);
                    DriveAtapiCommandRequestData diagReq = CdbRequestToDiagRequest(req);
                    DriveAtapiCommandResponseData diagRes = await DiagIf.TransportDriveAtapiCommand(diagReq);
                    GetLoadingData.ResponseData res = getLoadingData.ExtractResponseCdbData(diagRes.TransferData);

                    // Two bytes, big-endian, in units of 10 ms. Example: 0x01, 0x2C → 300 → 3000
                    // ms.
                    uint ejectTime = ((uint)res.EjectTime.ResultData[0] << 8 | (uint)res.EjectTime.ResultData[1]) * 10;
                    bool isEjectSpecNg = false;
                    // Each limit is checked only when present. Both comparisons are
                    // inclusive-pass, so 3000 passes with Min 3000. uint.Parse throws on a
                    // non-numeric limit.
                    if (!string.IsNullOrEmpty(ejectTimeMin))
                    {
                        isEjectSpecNg |= ejectTime < uint.Parse(ejectTimeMin);
                    }
                    if (!string.IsNullOrEmpty(ejectTimeMax))
                    {
                        isEjectSpecNg |= ejectTime > uint.Parse(ejectTimeMax);
                    }
                    // An empty limit simply appears blank in the text, e.g. "Min ms".
                    string message = $"EjectTime {ejectTime}ms [SPEC: Min {ejectTimeMin}ms Max {ejectTimeMax}ms]";
                    dataLogForEjectDic[DataLogKey.EjectTime][2] = ejectTime.ToString();
                    if (isEjectSpecNg)
                    {
                        message = "NG " + message;
                        JigLogManager.Instance.SetErrorAsync(message);
                    }
                    else
                    {
                        message = "OK " + message;
                        JigLogManager.Instance.SetInfoAsync(message);
                    }
                    (string subMessage, string nextAction) = JigNgDialogMsgMaker.Common.SpecJudge("EjectTime", $"{ejectTime}ms", "Min " + ejectTimeMin + "ms" + " / Max " + ejectTimeMax + "ms");
                    // Stores the judgement under the media name, replacing any previous pending
                    // one. This call never throws for an out-of-spec time; DiscEjectLoaderJudge
                    // does.
                    ejectJudgeDic = new KeyValuePair<string, JudgeStore>(mediaName, new JudgeStore(isEjectSpecNg, message, (subMessage, nextAction)));
                }
                dataLogForEjectDic[DataLogKey.Result][2] = "OK";
            }
            catch (Exception ex)
            {
                // On failure the PLC disc-in request is released with false, the same as in
                // RequestAndResponse.
                if (JigFactoryIni.LineSettings.AutoProductLine)
                {
                    await RequestPlcDiscIn(reqData.Keys.First(), false);
                }

                dataLogForEjectDic[DataLogKey.Result][2] = "NG";
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // Eject rows are logged under "DiscEject <media> <row name>" whatever the outcome.
                foreach (KeyValuePair<DataLogKey, string[]> dataLog in dataLogForEjectDic)
                {
                    var loggingContent = new DriveFtDataLog.StoreProcess();
                    loggingContent.KeyName = "DiscEject " + reqData.Keys.First() + " " + dataLog.Value[0];
                    loggingContent.KeyType = dataLog.Value[1];
                    loggingContent.Value = dataLog.Value[2];
                    DriveFtDataLog.Instance.Store(loggingContent);
                }
            }
        }

        /// <summary>
        /// Consumes the pending eject judgement, if any, writes it to the command log and throws a
        /// SpecNg JigCustomException when it was out of spec.
        /// </summary>
        public async Task DiscEjectLoaderJudge(
            Dictionary<string, JigJsonDrive.RequestData> reqData,
            Dictionary<string, JigJsonDrive.ResponseData> resData)
        {
            if (JigConfigSetting.IsPumpkinMode)
            {
                JigLogManager.Instance.SetInfoAsync("No judgement in pumpkin mode.");
                return;
            }
            try
            {
                // A null key means DiscEject stored nothing, for example when no limits were
                // configured or the eject was skipped.
                if (ejectJudgeDic.Key != null)
                {
                    string mediaName = ejectJudgeDic.Key;
                    bool isEjectSpecNg = ejectJudgeDic.Value.IsError;
                    string message = ejectJudgeDic.Value.Message;
                    (string item1, string item2) spec = ejectJudgeDic.Value.Spec;
                    // Cleared before judging, so an NG judgement is reported once and a second
                    // call finds nothing pending.
                    ejectJudgeDic = new KeyValuePair<string, JudgeStore>();

                    DriveCmdLog.Instance.WriteJobTag("DiscEjectLoader " + mediaName);
                    DriveCmdLog.Instance.Write(message);
                    // Throwing and catching locally lets the catch attach the SpecNg type, command
                    // name and spec dialog text before rethrowing. The outer catch wraps it once
                    // more.
                    if (isEjectSpecNg)
                    {
                        try
                        {
                            throw new FormatException(message);
                        }
                        catch (Exception e)
                        {
                            JigCustomException ce = new JigCustomException(e, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                            ce.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                            ce.AddNgDialogIndividualMessage(spec.item1, spec.item2, true);
                            throw ce;
                        }
                    }
                }
                else
                {
                    JigLogManager.Instance.SetWarnAsync("No judgement of eject time.");
                }
                await Task.Delay(0);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Judges the loading time stored by RequestAndResponse. On NG with auto retry allowed it
        /// ejects, reloads and re-measures, looping until a pass or a throw.
        /// </summary>
        public async Task DiscInsertLoaderJudge(
            Dictionary<string, JigJsonDrive.AutoRetryRequestData> reqData,
            Dictionary<string, JigJsonDrive.ResponseData> resData)
        {
            if (JigConfigSetting.IsPumpkinMode)
            {
                JigLogManager.Instance.SetInfoAsync("No judgement in pumpkin mode.");
                return;
            }
            try
            {
                // The flag is read from the fixed key "AutoRetry", not from a media name. A
                // missing key throws and is rethrown wrapped.
                bool isAutoRetry = reqData["AutoRetry"].IsAutoRetry;

                // Only a warning, not a failure, when no insert judgement is pending, for example
                // after a non-loader insert.
                if (insertJudgeDic.Key == null)
                {
                    JigLogManager.Instance.SetWarnAsync("No judgement of disc insert time.");
                }
                // Each pass consumes one judgement. A retry stores a fresh one, which keeps the
                // loop going.
                while (insertJudgeDic.Key != null)
                {
                    string mediaName = insertJudgeDic.Key;
                    bool isInsertTimeNg = insertJudgeDic.Value.IsError;
                    string message = insertJudgeDic.Value.Message;
                    (string item1, string item2) spec = insertJudgeDic.Value.Spec;
                    // Cleared first so a thrown NG leaves nothing pending.
                    insertJudgeDic = new KeyValuePair<string, JudgeStore>();

                    DriveCmdLog.Instance.WriteJobTag("DiscInsertLoader " + mediaName);
                    DriveCmdLog.Instance.Write(message);
                    // A passing time ends judging at once.
                    if (!isInsertTimeNg)
                    {
                        break;
                    }
                    else
                    {
                        // The NG is final unless auto retry is on and retryCount is still below
                        // AutoRetryMax.
                        if (!isAutoRetry || AutoRetryMax <= retryCount)
                        {
                            try
                            {
                                throw new FormatException(message);
                            }
                            catch (Exception e)
                            {
                                JigCustomException ce = new JigCustomException(e, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                                ce.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                ce.AddNgDialogIndividualMessage(spec.item1, spec.item2, true);
                                throw ce;
                            }
                        }

                        // The retry path matches the polling timeout path: count, log row update,
                        // eject, then reload.
                        JigLogManager.Instance.SetInfoAsync($"Count({mediaName} DiscInsert_retry) + 1 ({retryCount}->{retryCount + 1})");
                        retryCount++;
                        dataLogDic[DataLogKey.DiscInsertRetry][2] = retryCount.ToString();
                        await DiscEject();
                        await DiscLoadingForRetry();

                        // The store is chosen by drive kind again, so the media's limits come from
                        // the same Setup data that RequestAndResponse used.
                        var driveDic = IsNDrive
                            ? IsCex
                                ? JigStoreCmdResponse.Drive.DiscInsertElNDriveData
                                : JigStoreCmdResponse.Drive.DiscInsertElNDriveTestkitData
                            : JigStoreCmdResponse.Drive.DiscInsertElTDriveData;
                        JigJsonDrive.ResponseDiscInsertEl mediaRes = driveDic.Data[mediaName].Item2;

                        // Re-measures after the reload. The new judgement is checked on the next
                        // loop pass.
                        JudgeStore judge = await LoadingSwState(mediaRes);
                        insertJudgeDic = new KeyValuePair<string, JudgeStore>(mediaName, judge);
                    }
                }
                await Task.Delay(0);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Sends one reduced-voltage command. An empty or null rate sends nothing. The text must
        /// parse as a byte (0–255), otherwise byte.Parse throws.
        /// </summary>
        private async Task SetElectricDecreaseRate(string electricDecreaseRate)
        {
            if (!string.IsNullOrEmpty(electricDecreaseRate))
            {
                JigLogManager.Instance.SetInfoAsync("Reduced Voltage Mode : " + electricDecreaseRate + "%");
                ReducedVoltageMode reduceModeRate = new ReducedVoltageMode();
                // Example: "80" → voltageRate 80, logged as "Reduced Voltage Mode : 80%".
                byte voltageRate = byte.Parse(electricDecreaseRate);
                ReducedVoltageMode.RequestData reduceModeRateReq = reduceModeRate.GetRequestCdbData(voltageRate);
                DriveAtapiCommandRequestData reduceModeRateReqDiag = CdbRequestToDiagRequest(reduceModeRateReq);
                await DiagIf.TransportDriveAtapiCommand(reduceModeRateReqDiag);
            }
        }

        /// <summary>
        /// Carries a pass/fail result from measurement to the later judge call: the log message and
        /// the (sub message, next action) pair for the NG dialog.
        /// </summary>
        private struct JudgeStore
        {
            public JudgeStore(bool isError, string message, (string item1, string item2) spec) : this()
            {
                IsError = isError;
                Message = message;
                Spec = spec;
            }

            public bool IsError { get; private set; }
            public string Message { get; private set; }
            public (string item1, string item2) Spec { get; private set; }
        }
        /// <summary>
        /// Reads load time and loading-switch flags from the drive, fills the loading rows of
        /// dataLogDic and returns the spec judgement without throwing.
        /// </summary>
        private async Task<JudgeStore> LoadingSwState(JigJsonDrive.ResponseDiscInsertEl mediaRes)
        {
            JigLogManager.Instance.SetInfoAsync("Get Loading SW State.");
            GetLoadingData loadingData = new GetLoadingData();
            // Uses the same GetLoadingData request as the eject measurement. This method reads the
            // LoadTime and Flags fields of the reply.
            GetLoadingData.RequestData req = loadingData.GetRequestCdbData(GetLoadingData.EjectTimeType.EjectMotorDriveTime, 8);
            DriveAtapiCommandRequestData diagReq = CdbRequestToDiagRequest(req);
            DriveAtapiCommandResponseData diagRes = await DiagIf.TransportDriveAtapiCommand(diagReq);
            GetLoadingData.ResponseData res = loadingData.ExtractResponseCdbData(diagRes.TransferData);

            // Two bytes, big-endian, times 10 ms. Example: 0x00, 0x96 → 150 → 1500 ms.
            uint loadingTime = ((uint)res.LoadTime.ResultData[0] << 8 | (uint)res.LoadTime.ResultData[1]) * 10;
            // Only the low nibble is kept. Bit 3 ChkmissFlag, bit 2 DiscOutmask, bit 1 DiscInmask,
            // bit 0 chkmask. Example: 0x0A → 1010 → 1, 0, 1, 0.
            byte swState = (byte)(res.Flags.ResultData[0] & 0b00001111);
            dataLogDic[DataLogKey.LoadingTime][2] = loadingTime.ToString();
            dataLogDic[DataLogKey.ChkmissFlag][2] = (swState & 0b1000) != 0 ? "1" : "0";
            dataLogDic[DataLogKey.DiscOutmask][2] = (swState & 0b0100) != 0 ? "1" : "0";
            dataLogDic[DataLogKey.DiscInmask][2] = (swState & 0b0010) != 0 ? "1" : "0";
            dataLogDic[DataLogKey.Chkmask][2] = (swState & 0b0001) != 0 ? "1" : "0";

            JigLogManager.Instance.SetInfoAsync("Loading Time: " + loadingTime.ToString() + "ms");
            JigLogManager.Instance.SetInfoAsync("ChkmissFlag: " + ((swState & 0b1000) != 0 ? "1" : "0"));
            JigLogManager.Instance.SetInfoAsync("DiscOutmask: " + ((swState & 0b0100) != 0 ? "1" : "0"));
            JigLogManager.Instance.SetInfoAsync("DiscInmask: " + ((swState & 0b0010) != 0 ? "1" : "0"));
            JigLogManager.Instance.SetInfoAsync("chkmask: " + ((swState & 0b0001) != 0 ? "1" : "0"));

            // A limit is checked only when its string is present. Bounds themselves pass, and with
            // no limits set the result is always OK.
            bool isInsertSpecNg = false;
            if (!string.IsNullOrEmpty(mediaRes.LoadingTimeMin))
            {
                isInsertSpecNg |= loadingTime < uint.Parse(mediaRes.LoadingTimeMin);
            }
            if (!string.IsNullOrEmpty(mediaRes.LoadingTimeMax))
            {
                isInsertSpecNg |= loadingTime > uint.Parse(mediaRes.LoadingTimeMax);
            }
            // The max value lacks the "ms" suffix here, while the dialog text below includes it.
            string message = $"LoadingTime {loadingTime}ms [SPEC: Min {mediaRes.LoadingTimeMin}ms Max {mediaRes.LoadingTimeMax}]";
            if (isInsertSpecNg)
            {
                message = "NG " + message;
                JigLogManager.Instance.SetErrorAsync(message);
            }
            else
            {
                message = "OK " + message;
                JigLogManager.Instance.SetInfoAsync(message);
            }
            (string message1, string message2) = JigNgDialogMsgMaker.Common.SpecJudge("LoadingTime", $"{loadingTime}ms", "Min " + mediaRes.LoadingTimeMin + "ms" + " / Max " + mediaRes.LoadingTimeMax + "ms");
            // The spec text pair comes from SpecJudge for both outcomes. It is used only if
            // DiscInsertLoaderJudge raises an NG.
            return new JudgeStore(isInsertSpecNg, message, (message1, message2));
        }
    }
}
