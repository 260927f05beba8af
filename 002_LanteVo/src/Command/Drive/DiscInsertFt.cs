/*
 * Checks in FT mode that a disc gets inserted into an optical drive, becomes ready, matches an
 * expected media, and loads and spins up within spec, by building command blocks and sending them
 * through DiagIf. One of the three setup methods must run first: it pairs per-media request and
 * response specs into the store that RequestAndResponse later picks by drive type, and it creates
 * the judgement dictionary. RequestAndResponse stores a loading-time verdict there, and
 * DiscInsertLoaderJudge later consumes it and throws on NG. A startup-time failure is thrown at
 * once or after one reload retry, and each call writes the data log in its finally block.
 */
namespace LanteVo.Command.Drive
{
    #region usings

    using LanteVo.Common;
    using LanteVo.Common.Log;
    using LanteVo.Command.Diag.Interface;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using static LanteVo.Common.JigJsonDrive;
    using static LanteVo.Common.JigStoreCmdResponse.Drive;
    using DiagResponseData = LanteVo.Common.JigJsonDiag.ResponseData;

    #endregion

    /// <summary>
    /// This class checks that media is correctly insert in FT mode.
    /// </summary>
    internal class DiscInsertFt : DriveBase
    {
        #region Constants

        /// <summary>
        /// Media names compared by exact equality in JudgeMediaAsync. DVDPRDLA and DVDPRDLB select
        /// a bit-field comparison of DiscStructureBuf[6], and DVDMRWSL lets ConfigBuf_7 hold a
        /// comma-separated list of accepted values instead of a single value.
        /// </summary>
        private const string DVDPRDLA = "DVD+R_DL_A";
        private const string DVDPRDLB = "DVD+R_DL_B";
        private const string DVDMRWSL = "DVD-RW_SL";
        /// <summary>
        /// Substring searched for in the media name. When present, RequestAndResponse skips the VU,
        /// eject and mode-setting preparation, the loader-mode disc-in wait and the DiscInsertNum
        /// increment; the manual confirm-and-load path still runs.
        /// </summary>
        private const string AfterEl = "_FT";
        /// <summary>
        /// Masks that pull bit fields out of structure bytes before they are shifted down and
        /// compared. 0x30 keeps bits 5-4 of byte 15, so 0x25 gives 0x20 and, shifted by 4, the
        /// value 2. 0xF0 keeps bits 7-4 of bytes 16 and 4, so 0xA3 gives 0x0A.
        /// </summary>
        private const byte BitMaskDiscStructureBuf15 = 0x30;
        private const byte BitMaskDiscStructureBuf16 = 0xF0;
        private const byte BitMaskDiscStructureBuf4 = 0xF0;
        /// <summary>
        /// Both byte-6 masks are followed by a shift right of 5. 0xE0 keeps bits 7-5 and gives 0 to
        /// 7, while 0x60 keeps bits 6-5 and gives 0 to 3; for example, 0xC0 yields 6 with the first
        /// mask and 2 with the second.
        /// </summary>
        private const byte BitMaskDiscStructureBuf6A = 0xE0;
        private const byte BitMaskDiscStructureBuf6B = 0x60;
        /// <summary>
        /// Intervals in milliseconds for the polling loop in RequestAndResponse. A Test Unit Ready
        /// is sent only after more than 1000 ms since the loop started or since the last not-ready
        /// retry, and log sense is fetched again after every 2500 ms.
        /// </summary>
        private const int TestUnitReadyLoopTime = 1000;
        private const int LogSenseLoopTime = 2500;
        /// <summary>
        /// Overall limit of the Test Unit Ready polling loop in milliseconds. Past it, the loop
        /// reads the loading data and throws a retry-timeout NG that quotes this value.
        /// </summary>
        private const int TimeOut = 60000;
        /// <summary>
        /// Font size for the insert-disc dialogs; the wrong-media dialog passes 9 instead.
        /// </summary>
        private const int FontSize = 22;

        #endregion

        #region Member variables.

        /// <summary>
        /// DataLog key names. [1]:Key Category [2]:Unit (Empty:[N/A]) [3]:Initial work.
        /// </summary>
        private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>()
        {
            {DataLogKey.Result, new string[] { string.Empty, "[N/A]", "OK"}},
            {DataLogKey.ChkmissFlag, new string[] { "ChkmissFlag", "[N/A]", "-"}},
            {DataLogKey.StartupTime, new string[] { "Startup", "[msec]", "-" } },
            {DataLogKey.DiscOutmask, new string[] { "DiscOutmask", "[N/A]", "-" } },
            {DataLogKey.DiscInmask, new string[] { "DiscInmask", "[N/A]", "-" } },
            {DataLogKey.Chkmask, new string[] { "chkmask", "[N/A]", "-" } },
            {DataLogKey.LoadingTime, new string[] { "LoadTime", "[msec]", "-"} },
        };

        /// <summary>
        /// Judge to media name.Collect NG-media judgement.
        /// </summary>
        private Dictionary<string, JudgeStore> insertJudgeDic;

        #endregion

        #region Constructor

        /// <param name="diagCommand"></param>
        public DiscInsertFt(DiagCommand diagCommand) : base(diagCommand){}

        #endregion

        #region Public methods

        /// <summary>
        /// Setup properties.
        /// </summary>
        /// <param name="reqData">Request data from Inspection Server. ("key": Disc-name, "value": Request-format)</param>
        /// <param name="resData">Response data from Inspection Server. ("key": Disc-name, "value": Response-format)</param>
        /// <returns>Empty.</returns>
        public async Task SetupNDrive(Dictionary<string, RequestDiscInsertFt> reqData, Dictionary<string, ResponseDiscInsertFt> resData)
        {
            // Replaces any earlier contents, so only the pairs from this call remain.
            // RequestAndResponse looks its media names up here when IsNDrive and IsCex are both
            // true, and a name that was never added makes that lookup throw KeyNotFoundException.
            DiscInsertFtNDriveData.Data = new Dictionary<string, Tuple<RequestDiscInsertFt, ResponseDiscInsertFt>>();
            foreach(var req in reqData)
            {
                // A request with no response of the same media name is dropped. Such a media is
                // then unknown both to RequestAndResponse and to its wrong-media search.
                if (!resData.ContainsKey(req.Key)) continue;
                var responseFormat = resData[req.Key];
                DiscInsertFtNDriveData.Data.Add(req.Key, new Tuple<RequestDiscInsertFt, ResponseDiscInsertFt>(req.Value, responseFormat));
            }

            // Starts a fresh judgement dictionary. RequestAndResponse adds one entry per media on
            // its first pass and DiscInsertLoaderJudge removes them. Both need a setup call first,
            // because the field has no initializer and is null until then.
            this.insertJudgeDic = new Dictionary<string, JudgeStore>();

            // Task.Delay(0) returns an already completed task, so nothing is awaited and the
            // method finishes synchronously.
            await Task.Delay(0);
        }

        /// <summary>
        /// Setup properties.
        /// </summary>
        /// <param name="reqData">Request data from Inspection Server. ("key": Disc-name, "value": Request-format)</param>
        /// <param name="resData">Response data from Inspection Server. ("key": Disc-name, "value": Response-format)</param>
        /// <returns>Empty.</returns>
        public async Task SetupNDriveTestkit(Dictionary<string, RequestDiscInsertFt> reqData, Dictionary<string, ResponseDiscInsertFt> resData)
        {
            // Fills the store that RequestAndResponse uses when IsNDrive is true but IsCex is
            // false, with the same pairing and skipping rules as SetupNDrive.
            DiscInsertFtNDriveTestkitData.Data = new Dictionary<string, Tuple<RequestDiscInsertFt, ResponseDiscInsertFt>>();
            foreach (var req in reqData)
            {
                if (!resData.ContainsKey(req.Key)) continue;
                var responseFormat = resData[req.Key];
                DiscInsertFtNDriveTestkitData.Data.Add(req.Key, new Tuple<RequestDiscInsertFt, ResponseDiscInsertFt>(req.Value, responseFormat));
            }

            this.insertJudgeDic = new Dictionary<string, JudgeStore>();

            await Task.Delay(0);
        }

        /// <summary>
        /// Setup properties.
        /// </summary>
        /// <param name="reqData">Request data from Inspection Server. ("key": Disc-name, "value": Request-format)</param>
        /// <param name="resData">Response data from Inspection Server. ("key": Disc-name, "value": Response-format)</param>
        /// <returns>Empty.</returns>
        public async Task SetupTDrive(Dictionary<string, RequestDiscInsertFt> reqData, Dictionary<string, ResponseDiscInsertFt> resData)
        {
            // Fills the store that RequestAndResponse uses when IsNDrive is false, whatever IsCex
            // holds.
            DiscInsertFtTDriveData.Data = new Dictionary<string, Tuple<RequestDiscInsertFt, ResponseDiscInsertFt>>();
            foreach (var req in reqData)
            {
                if (!resData.ContainsKey(req.Key)) continue;
                var responseFormat = resData[req.Key];
                DiscInsertFtTDriveData.Data.Add(req.Key, new Tuple<RequestDiscInsertFt, ResponseDiscInsertFt>(req.Value, responseFormat));
            }

            this.insertJudgeDic = new Dictionary<string, JudgeStore>();

            await Task.Delay(0);
        }

        /// <summary>
        /// Attempt to changeFT mode and insert disc settings, and get TestUnitReady and execute SenseError.
        /// </summary>
        /// <param name="reqData">Request data. ("key":MediaName, "value": Request-data for drive (AutoRetry-flag))</param>
        /// <param name="resData">Response data for drive.</param>
        /// <returns>Empty.</returns>
        public async Task RequestAndResponse(Dictionary<string, AutoRetryRequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            // Every exception from the sequence below, including a non-OK dialog answer, a
            // cancelled wait, a timeout and a spec NG, is caught once at the end. There the result
            // is marked NG and the error is rethrown wrapped, while the finally block closes the
            // auto dialog and stores the data log.
            try
            {
                JigLogManager.Instance.SetInfoAsync($"$$$$$ Drive Type : {this.DriveTypeString}({LanteVo.Common.JigStoreCmdResponse.Diag.ModelType.Data})");

                // Picks the spec store by drive type. IsNDrive with IsCex gives the NDrive store,
                // IsNDrive alone gives the test-kit store, and anything else gives the TDrive
                // store; the matching setup method must have filled it.
                var responseFormatStore = this.IsNDrive ? this.IsCex ? DiscInsertFtNDriveData : DiscInsertFtNDriveTestkitData : DiscInsertFtTDriveData;

                // Only the first request key is treated as the inserted media. Its requestForm
                // supplies the reduced-voltage rate, and its responseForm supplies the loading and
                // startup limits used later, even when a different expected media is the one that
                // matched.
                var mediaName = reqData.Keys.First();
                var requestForm = responseFormatStore.Data[mediaName].Item1;
                var responseForm = responseFormatStore.Data[mediaName].Item2;

                var isDEUsed = mediaName.Contains(AfterEl);
                // Marks that the single automatic reload retry has been used. It is set only after
                // a startup-time NG with AutoRetry; once set, the loading-time block is skipped
                // and a further startup NG is thrown.
                var allignmentF = false;
                var isAutoRetry = reqData[mediaName].IsAutoRetry;
                // Counted once per call, before the reinsertion loop, so after a wrong-media
                // reinsertion the insert dialog shows the same disc number again.
                if (!isDEUsed) DiscInsertNum.Data += 1;

                // Dictionary<Medianame, Expect responce format>
                var expectResParam = new Dictionary<string, ResponseDiscInsertFt>();
                // Every response key must also exist in the chosen store, or this lookup throws.
                // These are the media accepted as correct, and they are judged in this order until
                // one matches.
                foreach (var media in resData.Keys.ToArray())
                {
                    expectResParam.Add(media, responseFormatStore.Data[media].Item2);
                }

                JigLogManager.Instance.SetInfoAsync($"Dencho Execute : {isDEUsed}");
                JigLogManager.Instance.SetInfoAsync($"Loader Mode : {JigConfigSetting.IsLoaderMode}");

                // Runs the whole prepare, insert and check sequence again after a disc of another
                // known media was found and ejected. It ends normally only after the OK result is
                // recorded.
                var isDiscReinserted = true;
                while (isDiscReinserted)
                {
                    isDiscReinserted = false;

                    // Preparation before insertion: VU permit, eject, optional reduced voltage and
                    // FT mode setting. Unlike the later VU permits, a failure here sends no Permit
                    // command and goes straight to the outer catch.
                    if (!isDEUsed)
                    {
                        JigLogManager.Instance.SetInfoAsync($"Dencho is not execute.");
                        JigLogManager.Instance.SetInfoAsync($"VU Command receiving permit.");
                        var vuCommand = new LanteVo.Command.Cdb.VuInit();
                        var requestCdbDataFirst = vuCommand.GetRequestCdbData(LanteVo.Command.Cdb.VuInit.CdbName.First);
                        var diagRequestDataFirst = this.CdbRequestToDiagRequest(requestCdbDataFirst);
                        await this.DiagIf.TransportDriveAtapiCommand(diagRequestDataFirst).ConfigureAwait(false);

                        var requestCdbDataSecond = vuCommand.GetRequestCdbData(LanteVo.Command.Cdb.VuInit.CdbName.Second);
                        var diagRequestDataSecond = this.CdbRequestToDiagRequest(requestCdbDataSecond);
                        await this.DiagIf.TransportDriveAtapiCommand(diagRequestDataSecond).ConfigureAwait(false);

                        vuCommand = null;

                        // In loader mode the voltage is set to 100 percent before ejecting and to
                        // the request's rate after the eject, so the insertion itself runs at the
                        // requested rate.
                        if (JigConfigSetting.IsLoaderMode)
                        {
                            JigLogManager.Instance.SetInfoAsync($"Reduced Voltage Mode : 100%");
                            var electric = new LanteVo.Command.Cdb.ReducedVoltageMode().GetRequestCdbData(100);
                            var diagRequestData = this.CdbRequestToDiagRequest(electric);
                            await this.DiagIf.TransportDriveAtapiCommand(diagRequestData).ConfigureAwait(false);
                        }

                        JigLogManager.Instance.SetInfoAsync($"Disc Eject Issue.");
                        var dvdEjectInit = new LanteVo.Command.Cdb.DiscOperation();
                        var requestDvdEjectCdbData = new LanteVo.Command.Cdb.DiscOperation.RequestData()
                        {
                            Operation = dvdEjectInit.Eject,
                        };
                        requestDvdEjectCdbData = dvdEjectInit.GetRequestCdbData(requestDvdEjectCdbData);
                        var dvdEjectDiagRequestData = this.CdbRequestToDiagRequest(requestDvdEjectCdbData);
                        await this.DiagIf.TransportDriveAtapiCommand(dvdEjectDiagRequestData).ConfigureAwait(false);

                        if (JigConfigSetting.IsLoaderMode)
                        {
                            JigLogManager.Instance.SetInfoAsync($"Reduced Voltage Mode : {requestForm.ElectricDecreaseRate}%");
                            // byte.Parse throws for text that is not a whole number from 0 to 255.
                            // The test then ends as NG through the outer catch.
                            var electric = new LanteVo.Command.Cdb.ReducedVoltageMode().GetRequestCdbData(byte.Parse(requestForm.ElectricDecreaseRate));
                            var diagRequestData = this.CdbRequestToDiagRequest(electric);
                            await this.DiagIf.TransportDriveAtapiCommand(diagRequestData).ConfigureAwait(false);
                        }

                        JigLogManager.Instance.SetInfoAsync($"FT Mode Setting.");
                        var setModeParam = new LanteVo.Command.Cdb.SetSpindleCtrl().GetRequestCdbData();
                        var diagRequestData2 = this.CdbRequestToDiagRequest(setModeParam);
                        await this.DiagIf.TransportDriveAtapiCommand(diagRequestData2).ConfigureAwait(false);
                    }

                    // Loader mode waits for the disc by polling the drive behind a non-modal
                    // dialog. Otherwise the operator confirms insertion in a modal dialog, and a
                    // load command follows.
                    if (JigConfigSetting.IsLoaderMode)
                    {
                        if (!isDEUsed)
                        {
                            // On an automated line the PLC disc-in request is sent with true
                            // before the wait. It is sent again with false once the drive is
                            // ready, or in the outer catch.
                            if (JigFactoryIni.LineSettings.AutoProductLine) await this.RequestPlcDiscIn(mediaName, true).ConfigureAwait(false);
                            var message = $"(Disc {DiscInsertNum.Data}) {mediaName} Insert Disc.";
                            var color = this.GetMediaColor(mediaName);
                            JigForm.Instance.OpenAutoDialog(message, string.Empty, MessageBoxIcon.None, color, FontSize);
                            var cancelTokenSource = new CancellationTokenSource();
                            cancelTokenSource.Token.ThrowIfCancellationRequested();
                            // Polls every 200 ms with no time limit of its own. It returns when
                            // Test Unit Ready reports no sense code or one of 02/04/01, 06/28/00
                            // or 00/00/00; otherwise it reads loading data and polls again. The
                            // only other way out is cancelling the token source, which throws at
                            // the next check.
                            var task = Task.Run(async () =>
                            {
                                while (true)
                                {
                                    await Task.Delay(200).ConfigureAwait(false);
                                    cancelTokenSource.Token.ThrowIfCancellationRequested();

                                    JigLogManager.Instance.SetInfoAsync("Test Unit Ready.");
                                    var turCdbData = new LanteVo.Command.Cdb.TestUnitReady().GetRequestCdbData();
                                    var turDiagRequest = this.CdbRequestToDiagRequest(turCdbData);
                                    var turResponse = await this.DiagIf.TransportDriveAtapiCommand(turDiagRequest, new DiagResponseData() { Judge = "finished|error" }).ConfigureAwait(false);
                                    if (!turResponse.IsExistSenseCode)
                                    {
                                        JigLogManager.Instance.SetInfoAsync("OK Test Unit Ready.");
                                        return;
                                    }

                                    var senseMessage = turResponse.SenseCodeMessage;
                                    if ((turResponse.SenseKey == 0x02 && turResponse.Asc == 0x04 && turResponse.Ascq == 0x01)
                                        || (turResponse.SenseKey == 0x06 && turResponse.Asc == 0x28 && turResponse.Ascq == 0x00)
                                        || (turResponse.SenseKey == 0x00 && turResponse.Asc == 0x00 && turResponse.Ascq == 0x00))
                                    {
                                        JigLogManager.Instance.SetInfoAsync($"OK 02/04/01 or 06/28/00 or 00/00/00 {senseMessage}");
                                        return;
                                    }

                                    // Between polls the loading data is read with an 8-byte
                                    // allocation, and it is extracted only when the status is
                                    // finished.
                                    var waitLoadingData = new LanteVo.Command.Cdb.GetLoadingData();
                                    var waitLoadingCdbData = waitLoadingData.GetRequestCdbData(LanteVo.Command.Cdb.GetLoadingData.EjectTimeType.EjectMotorDriveTime, 8);
                                    var waitLoadingDiagRequest = this.CdbRequestToDiagRequest(waitLoadingCdbData);
                                    var waitLoadingResponse = await this.DiagIf.TransportDriveAtapiCommand(waitLoadingDiagRequest, new DiagResponseData() { Judge = "finished|error" }).ConfigureAwait(false);
                                    if (waitLoadingResponse.Status == "finished") waitLoadingData.ExtractResponseCdbData(waitLoadingResponse.TransferData);
                                    JigLogManager.Instance.SetInfoAsync($"Retry {senseMessage}");
                                }
                            }, cancelTokenSource.Token);
                            // The task and its token source are handed to JigTaskMonitor before
                            // being awaited. A cancellation through that source ends the task as
                            // cancelled, and awaiting it raises an OperationCanceledException that
                            // reaches the outer catch.
                            await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, this.GetType().FullName, "RequestAndResponse", false).ConfigureAwait(false);
                            await task.ConfigureAwait(false);
                        }

                        // Closed in loader mode whether or not a wait ran; the finally block
                        // closes it once more.
                        JigForm.Instance.CloseAutoDialog();
                    }
                    else
                    {
                        // Manual path: any answer other than OK ends the test with an
                        // ArgumentException, and the load command is sent only after confirmation.
                        var message = $"1. (Disc {DiscInsertNum.Data}) {mediaName} Insert Disc.";
                        var dialog = "2. Press the OK button.";
                        var color = this.GetMediaColor(mediaName);

                        var ret = await JigForm.Instance.ModalDialogAsync($"{message}{Environment.NewLine}{dialog}", "Confirm",
                            MessageBoxButtons.OK, MessageBoxIcon.Asterisk, color, FontSize).ConfigureAwait(false);
                        if (ret != DialogResult.OK)
                        {
                            var ngMessage = "NG button is pressed.";
                            JigLogManager.Instance.SetErrorAsync(ngMessage);
                            throw new ArgumentException(ngMessage);
                        }

                        JigLogManager.Instance.SetInfoAsync($"Disc Load Issue.");
                        var dvdLoadInit = new LanteVo.Command.Cdb.DiscOperation();
                        var requestDvdLoadCdbData = new LanteVo.Command.Cdb.DiscOperation.RequestData()
                        {
                            Operation = dvdLoadInit.Loading,
                        };
                        requestDvdLoadCdbData = dvdLoadInit.GetRequestCdbData(requestDvdLoadCdbData);
                        var dvdLoadDiagRequestData = this.CdbRequestToDiagRequest(requestDvdLoadCdbData);
                        await this.DiagIf.TransportDriveAtapiCommand(dvdLoadDiagRequestData).ConfigureAwait(false);
                    }

                    // Repeats the readiness polling and the timing checks once more after the
                    // auto-retry reload. A wrong-media eject instead breaks out to the outer loop.
                    var isTestUnitReadyRestart = true;
                    while (isTestUnitReadyRestart)
                    {
                        isTestUnitReadyRestart = false;

                        // Three stopwatches start together: one paces Test Unit Ready, one paces
                        // log sense, and one bounds the whole loop at TimeOut.
                        var testUnitReadyStopwatch = Stopwatch.StartNew();
                        var logSenseStopwatch = Stopwatch.StartNew();
                        var timeOutStopwatch = Stopwatch.StartNew();
                        var retryTokenSource = new CancellationTokenSource();
                        retryTokenSource.Token.ThrowIfCancellationRequested();

                        JigLogManager.Instance.SetInfoAsync("Test Unit Ready Start. Get LogSense.");
                        // Log sense is read once before polling and again on both ready exits of
                        // the poll loop, but not on timeout.
                        await this.LogSenseLoopAsync(mediaName).ConfigureAwait(false);

                        // Each pass ends with a 100 ms sleep, so a Test Unit Ready goes out
                        // roughly every 1.1 s plus command time, and the 60000 ms limit ends the
                        // loop after about a minute of not-ready replies.
                        var retryTask = Task.Run(async () =>
                        {
                            while (true)
                            {
                                (uint? SenseKey, uint? Asc, uint? Ascq) expectTestUnitReady = (0x02, 0x04, 0x01);
                                (uint? SenseKey, uint? Asc, uint? Ascq) actualTestUnitReady = (null, null, null);

                                retryTokenSource.Token.ThrowIfCancellationRequested();

                                // Only the not-ready triple 02/04/01 keeps polling and restarts
                                // this stopwatch. No sense, or any other sense triple, counts as
                                // ready, reads log sense and ends the task. The actual triple is
                                // re-created on every pass, so the timeout report carries it only
                                // when a Test Unit Ready ran in that same pass, and null values
                                // otherwise.
                                if (testUnitReadyStopwatch.ElapsedMilliseconds > TestUnitReadyLoopTime)
                                {
                                    JigLogManager.Instance.SetInfoAsync("Test Unit Ready.");
                                    var turCdbData = new LanteVo.Command.Cdb.TestUnitReady().GetRequestCdbData();
                                    var turDiagRequest = this.CdbRequestToDiagRequest(turCdbData);
                                    var turResponse = await this.DiagIf.TransportDriveAtapiCommand(turDiagRequest, new DiagResponseData() { Judge = "finished|error" }).ConfigureAwait(false);
                                    if (!turResponse.IsExistSenseCode)
                                    {
                                        JigLogManager.Instance.SetInfoAsync("OK Test Unit Ready.");
                                        await this.LogSenseLoopAsync(mediaName).ConfigureAwait(false);
                                        return;
                                    }

                                    actualTestUnitReady = (turResponse.SenseKey, turResponse.Asc, turResponse.Ascq);
                                    var senseMessage = turResponse.SenseCodeMessage;
                                    if (actualTestUnitReady.SenseKey == expectTestUnitReady.SenseKey && actualTestUnitReady.Asc == expectTestUnitReady.Asc && actualTestUnitReady.Ascq == expectTestUnitReady.Ascq)
                                    {
                                        JigLogManager.Instance.SetInfoAsync($"Retry 02/04/01 {senseMessage}");
                                        testUnitReadyStopwatch.Restart();
                                    }
                                    else
                                    {
                                        JigLogManager.Instance.SetInfoAsync($"OK {senseMessage}");
                                        await this.LogSenseLoopAsync(mediaName).ConfigureAwait(false);
                                        return;
                                    }
                                }

                                retryTokenSource.Token.ThrowIfCancellationRequested();

                                // Log sense keeps being collected while the drive is still not
                                // ready, once per 2500 ms of loop time.
                                if (logSenseStopwatch.ElapsedMilliseconds > LogSenseLoopTime)
                                {
                                    JigLogManager.Instance.SetInfoAsync($"LogSenseLoopTime Over {LogSenseLoopTime}ms. Get LogSense.");
                                    await this.LogSenseLoopAsync(mediaName).ConfigureAwait(false);
                                    logSenseStopwatch.Restart();
                                }

                                retryTokenSource.Token.ThrowIfCancellationRequested();

                                // On timeout the loop stops its clock and regains VU command
                                // permission. It then records the loading time and the check-miss
                                // flag in the data log and throws a retry-timeout NG with the
                                // elapsed time, the limit and both sense triples.
                                if (timeOutStopwatch.ElapsedMilliseconds > TimeOut)
                                {
                                    timeOutStopwatch.Stop();

                                    JigLogManager.Instance.SetInfoAsync($"VU Command permit.");
                                    var vuRetryCommand = new LanteVo.Command.Cdb.VuInit();
                                    var vuRetryCounter = 0;

                                    // If either VU command throws, the Permit command is sent
                                    // instead. A failure of Permit itself is not caught here.
                                    try
                                    {
                                        var firstCdbData = vuRetryCommand.GetRequestCdbData(LanteVo.Command.Cdb.VuInit.CdbName.First);
                                        var firstDiagRequest = this.CdbRequestToDiagRequest(firstCdbData);
                                        await this.DiagIf.TransportDriveAtapiCommand(firstDiagRequest).ConfigureAwait(false);

                                        var secondCdbData = vuRetryCommand.GetRequestCdbData(LanteVo.Command.Cdb.VuInit.CdbName.Second);
                                        var secondDiagRequest = this.CdbRequestToDiagRequest(secondCdbData);
                                        await this.DiagIf.TransportDriveAtapiCommand(secondDiagRequest).ConfigureAwait(false);
                                    }
                                    catch
                                    {
                                        vuRetryCounter = 1;
                                    }

                                    if (vuRetryCounter == 1)
                                    {
                                        var permitCdbData = vuRetryCommand.GetRequestCdbData(LanteVo.Command.Cdb.VuInit.CdbName.Permit);
                                        var permitDiagRequest = this.CdbRequestToDiagRequest(permitCdbData);
                                        await this.DiagIf.TransportDriveAtapiCommand(permitDiagRequest).ConfigureAwait(false);
                                    }

                                    JigLogManager.Instance.SetInfoAsync("Get Loading Time.");
                                    var timeoutLoadingData = new LanteVo.Command.Cdb.GetLoadingData();
                                    var timeoutLoadingCdbData = timeoutLoadingData.GetRequestCdbData(LanteVo.Command.Cdb.GetLoadingData.EjectTimeType.EjectMotorDriveTime, 8);
                                    var timeoutLoadingDiagRequest = this.CdbRequestToDiagRequest(timeoutLoadingCdbData);
                                    var timeoutLoadingResponse = await this.DiagIf.TransportDriveAtapiCommand(timeoutLoadingDiagRequest).ConfigureAwait(false);
                                    var timeoutLoadingResult = timeoutLoadingData.ExtractResponseCdbData(timeoutLoadingResponse.TransferData);
                                    // Loading time is the big-endian 16-bit value of the first two
                                    // bytes, in units of 10 ms: bytes 0x01 0x2C give 300, so 3000
                                    // ms.
                                    var timeoutLoadingTime = ((uint)timeoutLoadingResult.LoadTime.ResultData[0] << 8 | (uint)timeoutLoadingResult.LoadTime.ResultData[1]) * 10;
                                    // Bit 3 of the first flags byte, shifted down to 0 or 1: 0x0C
                                    // gives 1 and 0x04 gives 0.
                                    var chkmissFlag = (byte)((timeoutLoadingResult.Flags.ResultData[0] & 0x08) >> 3);
                                    JigLogManager.Instance.SetInfoAsync($"LoadingTime : {timeoutLoadingTime} / ChkmissFlag : {chkmissFlag}");
                                    // These values reach the data log only through the finally
                                    // block, which runs after the exception below.
                                    this.dataLogDic[DataLogKey.LoadingTime][2] = timeoutLoadingTime.ToString();
                                    this.dataLogDic[DataLogKey.ChkmissFlag][2] = chkmissFlag.ToString();

                                    var timeoutMessage = $"TestUnitReady / SenseLog Loop TimeOut Error. Time : {timeOutStopwatch.ElapsedMilliseconds}";
                                    JigLogManager.Instance.SetErrorAsync(timeoutMessage);
                                    var timeoutException = new JigCustomException(new TimeoutException(timeoutMessage), JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandRetryTimeoutNg);
                                    timeoutException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(Diag.TransportDriveAtapiCommand)));
                                    timeoutException.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                                    var timeoutSpec = JigNgDialogMsgMaker.Common.Timeout.Milliseconds(TimeOut.ToString());
                                    timeoutException.AddNgDialogIndividualMessage(timeoutSpec.Item1, timeoutSpec.Item2, true);
                                    var senseSpec = JigNgDialogMsgMaker.Drive.SenseCode(actualTestUnitReady, expectTestUnitReady);
                                    timeoutException.AddNgDialogIndividualMessage(senseSpec.Item1, senseSpec.Item2, true);
                                    throw timeoutException;
                                }

                                retryTokenSource.Token.ThrowIfCancellationRequested();

                                await Task.Delay(100).ConfigureAwait(false);
                            }
                        }, retryTokenSource.Token);
                        // Awaiting the task rethrows its timeout NG or a cancellation into the
                        // outer catch.
                        await JigTaskMonitor.AddTaskCancelToken(retryTask, retryTokenSource, this.GetType().FullName, "RequestAndResponse", true).ConfigureAwait(false);
                        await retryTask.ConfigureAwait(false);

                        // Resetting stops the stopwatches; the next pass of the inner loop creates
                        // new ones.
                        testUnitReadyStopwatch.Reset();
                        logSenseStopwatch.Reset();
                        timeOutStopwatch.Reset();

                        // A last Test Unit Ready after polling accepts no sense, or the triple
                        // 00/00/00. Any other sense, including 02/04/01 arriving again, throws a
                        // response-data NG.
                        JigLogManager.Instance.SetInfoAsync($"Test Unit Ready.");
                        var testUnitReadyCdbData = new LanteVo.Command.Cdb.TestUnitReady().GetRequestCdbData();
                        var testUnitReadyRequest = this.CdbRequestToDiagRequest(testUnitReadyCdbData);
                        var diagResponse = new DiagResponseData() { Judge = "finished|error" };
                        var response_first = await this.DiagIf.TransportDriveAtapiCommand(testUnitReadyRequest, diagResponse).ConfigureAwait(false);
                        if (response_first.IsExistSenseCode)
                        {
                            (uint? SenseKey, uint? Asc, uint? Ascq) expectTestUnitReady = (0x00, 0x00, 0x00);

                            (uint? SenseKey, uint? Asc, uint? Ascq) actualTestUnitReady = (null, null, null);
                            actualTestUnitReady = (response_first.SenseKey, response_first.Asc, response_first.Ascq);

                            var message = response_first.SenseCodeMessage;
                            if (actualTestUnitReady.SenseKey == expectTestUnitReady.SenseKey && actualTestUnitReady.Asc == expectTestUnitReady.Asc && actualTestUnitReady.Ascq == expectTestUnitReady.Ascq)
                            {
                                JigLogManager.Instance.SetInfoAsync($"OK 00/00/00 {message}");
                            }
                            else
                            {
                                message = $"NG 00/00/00 {message}";
                                JigLogManager.Instance.SetErrorAsync(message);
                                var jigException = new JigCustomException(new FormatException(message), JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                jigException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(Diag.TransportDriveAtapiCommand)));
                                jigException.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                                var senseCode = JigNgDialogMsgMaker.Drive.SenseCode(actualTestUnitReady, expectTestUnitReady);
                                jigException.AddNgDialogIndividualMessage(senseCode.Item1, senseCode.Item2, true);
                                throw jigException;
                            }
                        }
                        else
                        {
                            JigLogManager.Instance.SetInfoAsync($"OK Test Unit Ready.");
                        }

                        // The drive is ready at this point, so the PLC disc-in request is released
                        // with false.
                        if (JigFactoryIni.LineSettings.AutoProductLine) await this.RequestPlcDiscIn(mediaName, false).ConfigureAwait(false);

                        // Media identity is checked against the expected media first. The first
                        // match stops the search, and the run goes on to the timing checks.
                        JigLogManager.Instance.SetInfoAsync("Registered media judgement.");
                        var isRegisteredMedia = false;
                        foreach (var expect in expectResParam)
                        {
                            isRegisteredMedia = await this.JudgeMediaAsync(expect.Key, expect.Value).ConfigureAwait(false);
                            if (isRegisteredMedia) break;
                        }

                        // No expected media matched, so the disc is compared with every other
                        // media in the store. A match means a known but wrong disc, which is
                        // ejected and then reinserted through the outer loop; no match at all
                        // throws "Inserted Disc does not exist".
                        if (!isRegisteredMedia)
                        {
                            JigLogManager.Instance.SetInfoAsync("All unregistered media judgement.");
                            foreach (var format in responseFormatStore.Data)
                            {
                                // Expected media were already judged above and are skipped. A
                                // media name containing neither BD nor DVD makes JudgeMediaAsync
                                // throw, which ends the run.
                                if (expectResParam.ContainsKey(format.Key)) continue;
                                if (!await this.JudgeMediaAsync(format.Key, format.Value.Item2).ConfigureAwait(false)) continue;

                                JigLogManager.Instance.SetInfoAsync($"Disc Eject Issue.");
                                // This eject sets Immed 0x01, while the preparation eject does not
                                // set Immed.
                                var differentEject = new LanteVo.Command.Cdb.DiscOperation();
                                var differentEjectCdbData = new LanteVo.Command.Cdb.DiscOperation.RequestData()
                                {
                                    Immed = 0x01,
                                    Operation = differentEject.Eject,
                                };
                                differentEjectCdbData = differentEject.GetRequestCdbData(differentEjectCdbData);
                                var differentEjectDiagRequestData = this.CdbRequestToDiagRequest(differentEjectCdbData);
                                await this.DiagIf.TransportDriveAtapiCommand(differentEjectDiagRequestData).ConfigureAwait(false);

                                // The wrong disc is confirmed through the PLC on an automated
                                // line, or through a dialog naming the detected media. A non-OK
                                // answer to the dialog ends the run.
                                if (JigFactoryIni.LineSettings.AutoProductLine)
                                {
                                    await this.RequestPlcConfirm(mediaName).ConfigureAwait(false);
                                }
                                else
                                {
                                    var differentMessage = "1. Insert media is different.";
                                    var insertMessage = $"Insert media : {format.Key}";
                                    var differentRet = await JigForm.Instance.ModalDialogAsync($"{differentMessage}{Environment.NewLine}{insertMessage}", "Confirm",
                                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk, default(Color), 9).ConfigureAwait(false);
                                    if (differentRet != DialogResult.OK)
                                    {
                                        var ngMessage = "NG button is pressed.";
                                        JigLogManager.Instance.SetErrorAsync(ngMessage);
                                        throw new ArgumentException(ngMessage);
                                    }
                                }

                                // Setting the flag and breaking makes the outer loop start again
                                // from the preparation step, keeping the same disc number.
                                isDiscReinserted = true;
                                break;
                            }

                            // Reached only when every other media failed to match, because a match
                            // breaks out with isDiscReinserted already set.
                            if (!isDiscReinserted)
                            {
                                var notExistMessage = "Inserted Disc does not exist.";
                                JigLogManager.Instance.SetErrorAsync(notExistMessage);
                                throw new ArgumentException(notExistMessage);
                            }

                            // Reached only after a wrong-media eject, since the no-match case
                            // throws above. Leaving the inner loop lets the outer loop repeat.
                            break;
                        }

                        // VU permission is requested again before the timing reads. If First or
                        // Second throws, Permit is sent in its place.
                        JigLogManager.Instance.SetInfoAsync($"VU Command permit.");
                        var vuCommand = new LanteVo.Command.Cdb.VuInit();
                        var vuIssueCounter = 0;

                        try
                        {
                            var requestCdbDataFirst = vuCommand.GetRequestCdbData(LanteVo.Command.Cdb.VuInit.CdbName.First);
                            var diagRequestDataFirst = this.CdbRequestToDiagRequest(requestCdbDataFirst);
                            await this.DiagIf.TransportDriveAtapiCommand(diagRequestDataFirst).ConfigureAwait(false);

                            var requestCdbDataSecond = vuCommand.GetRequestCdbData(LanteVo.Command.Cdb.VuInit.CdbName.Second);
                            var diagRequestDataSecond = this.CdbRequestToDiagRequest(requestCdbDataSecond);
                            await this.DiagIf.TransportDriveAtapiCommand(diagRequestDataSecond).ConfigureAwait(false);
                        }
                        catch
                        {
                            vuIssueCounter = 1;
                        }

                        if (vuIssueCounter == 1)
                        {
                            var permitCdbData = vuCommand.GetRequestCdbData(LanteVo.Command.Cdb.VuInit.CdbName.Permit);
                            var diagRequestData = this.CdbRequestToDiagRequest(permitCdbData);
                            await this.DiagIf.TransportDriveAtapiCommand(diagRequestData).ConfigureAwait(false);
                        }

                        vuCommand = null;

                        var loadingCatch = new List<(string, string)>();
                        var isSpecErrorLoadingTime = false;

                        // Loading time is measured only on the first pass. After an auto-retry
                        // reload, allignmentF is true, so the first insertion's value and verdict
                        // are kept and insertJudgeDic gets one entry per media.
                        if (!allignmentF)
                        {
                            JigLogManager.Instance.SetInfoAsync($"Get Loading Time. AllocationLength 120.");
                            var getLoadingData = new LanteVo.Command.Cdb.GetLoadingData();
                            // Here the loading data is read with a 120-byte allocation, compared
                            // with 8 bytes in the polling and timeout paths.
                            var requestCdbData = getLoadingData.GetRequestCdbData(LanteVo.Command.Cdb.GetLoadingData.EjectTimeType.EjectMotorDriveTime, 120);
                            var diagRequestData = this.CdbRequestToDiagRequest(requestCdbData);
                            var response = await this.DiagIf.TransportDriveAtapiCommand(diagRequestData).ConfigureAwait(false);

                            var cdbResponse = getLoadingData.ExtractResponseCdbData(response.TransferData);
                            // Same 10 ms scaling as in the timeout path; the result is compared as
                            // an unsigned millisecond count.
                            var loadingTime = ((uint)cdbResponse.LoadTime.ResultData[0] << 8 | (uint)cdbResponse.LoadTime.ResultData[1]) * 10;

                            // Each limit is optional and empty text skips it. With only Max
                            // "5000", a 3000 ms load passes and a 6000 ms load fails. Non-numeric
                            // text makes uint.Parse throw into the outer catch.
                            if (!string.IsNullOrEmpty(responseForm.LoadingTimeMin))
                            {
                                var loadTimeMin = uint.Parse(responseForm.LoadingTimeMin);
                                if (loadingTime < loadTimeMin) isSpecErrorLoadingTime = true;
                            }
                            if (!string.IsNullOrEmpty(responseForm.LoadingTimeMax))
                            {
                                var loadTimeMax = uint.Parse(responseForm.LoadingTimeMax);
                                if (loadingTime > loadTimeMax) isSpecErrorLoadingTime = true;
                            }

                            var loadingResult = $"LoadingTime {loadingTime}ms [SPEC: Min {responseForm.LoadingTimeMin}ms Max {responseForm.LoadingTimeMax}ms]";
                            this.dataLogDic[DataLogKey.LoadingTime][2] = loadingTime.ToString();
                            JigLogManager.Instance.SetInfoAsync($"LoadingTime: {this.dataLogDic[DataLogKey.LoadingTime][2]}ms [SPEC: Min{responseForm.LoadingTimeMin} Max{responseForm.LoadingTimeMax}]");
                            // The first flags byte is split into four single-bit data-log values:
                            // 0x08 ChkmissFlag, 0x04 DiscOutmask, 0x02 DiscInmask and 0x01
                            // chkmask. For 0x0A they read 1, 0, 1, 0.
                            this.dataLogDic[DataLogKey.ChkmissFlag][2] = (cdbResponse.Flags.ResultData.First() & 0x08) != 0 ? "1" : "0";
                            JigLogManager.Instance.SetInfoAsync($"ChkmissFlag: {this.dataLogDic[DataLogKey.ChkmissFlag][2]}");
                            this.dataLogDic[DataLogKey.DiscOutmask][2] = (cdbResponse.Flags.ResultData.First() & 0x04) != 0 ? "1" : "0";
                            JigLogManager.Instance.SetInfoAsync($"DiscOutmask: {this.dataLogDic[DataLogKey.DiscOutmask][2]}");
                            this.dataLogDic[DataLogKey.DiscInmask][2] = (cdbResponse.Flags.ResultData.First() & 0x02) != 0 ? "1" : "0";
                            JigLogManager.Instance.SetInfoAsync($"DiscInmask: {this.dataLogDic[DataLogKey.DiscInmask][2]}");
                            this.dataLogDic[DataLogKey.Chkmask][2] = (cdbResponse.Flags.ResultData.First() & 0x01) != 0 ? "1" : "0";
                            JigLogManager.Instance.SetInfoAsync($"chkmask: {this.dataLogDic[DataLogKey.Chkmask][2]}");

                            var loadingTimeSpec = JigNgDialogMsgMaker.Common.SpecJudge("LoadingTime", $"{loadingTime}ms", $"Min {responseForm.LoadingTimeMin}ms / Max {responseForm.LoadingTimeMax}ms");

                            // A loading-time NG is only logged and collected here. This method
                            // does not throw it unless a startup-time NG also ends the run;
                            // otherwise it surfaces through DiscInsertLoaderJudge.
                            if (isSpecErrorLoadingTime)
                            {
                                loadingCatch.Add(loadingTimeSpec);
                                loadingResult = $"NG {loadingResult}";
                                JigLogManager.Instance.SetErrorAsync(loadingResult);
                            }
                            else
                            {
                                loadingResult = $"OK {loadingResult}";
                                JigLogManager.Instance.SetInfoAsync(loadingResult);
                            }

                            // The stored verdict holds the text with its OK or NG prefix and the
                            // spec pair for the dialog. Add throws ArgumentException if this media
                            // name already has an entry that DiscInsertLoaderJudge has not
                            // consumed yet.
                            this.insertJudgeDic.Add(mediaName, new JudgeStore(isSpecErrorLoadingTime, loadingResult, loadingTimeSpec));
                        }

                        var isSpecErrorStartupTime = false;
                        JigLogManager.Instance.SetInfoAsync("Get Startup Time.");
                        var getStartupTime = new LanteVo.Command.Cdb.GetStartupTime();
                        var startupCdbData = getStartupTime.GetRequestCdbData();
                        var startupDiagRequest = this.CdbRequestToDiagRequest(startupCdbData);

                        var startupResponse = await this.DiagIf.TransportDriveAtapiCommand(startupDiagRequest).ConfigureAwait(false);
                        var startupCdbResponse = getStartupTime.ExtractResponseCdbData(startupResponse.TransferData);
                        // Startup time is bytes 4 to 7 read as a big-endian 32-bit value and used
                        // directly as milliseconds, with no 10 ms scaling: 00 00 05 DC gives 1500.
                        var startupTime = ((uint)startupCdbResponse.StartupTimeData.ResultData[4] << 24 | (uint)startupCdbResponse.StartupTimeData.ResultData[5] << 16
                            | (uint)startupCdbResponse.StartupTimeData.ResultData[6] << 8 | startupCdbResponse.StartupTimeData.ResultData[7]);

                        // These limits behave like the loading-time ones, with empty text meaning
                        // no bound on that side.
                        if (!string.IsNullOrEmpty(responseForm.StartupTimeMin))
                        {
                            var startTimeMin = uint.Parse(responseForm.StartupTimeMin);
                            if (startupTime < startTimeMin) isSpecErrorStartupTime = true;
                        }
                        if (!string.IsNullOrEmpty(responseForm.StartupTimeMax))
                        {
                            var startTimeMax = uint.Parse(responseForm.StartupTimeMax);
                            if (startupTime > startTimeMax) isSpecErrorStartupTime = true;
                        }

                        // The log text shows the raw spec strings, so an unset limit appears as
                        // nothing after Min or Max.
                        var startupResult = $"StartupTime {startupTime}ms [SPEC: Min{responseForm.StartupTimeMin} Max{responseForm.StartupTimeMax}]";
                        this.dataLogDic[DataLogKey.StartupTime][2] = startupTime.ToString();

                        if (isSpecErrorStartupTime)
                        {
                            loadingCatch.Add(JigNgDialogMsgMaker.Common.SpecJudge("StartupTime", $"{startupTime}ms"
                                , $"Min {responseForm.StartupTimeMin}ms / Max {responseForm.StartupTimeMax}ms"));
                            JigLogManager.Instance.SetErrorAsync($"NG {startupResult}");
                        }
                        else
                        {
                            JigLogManager.Instance.SetInfoAsync($"OK {startupResult}");
                        }

                        // The drive sense log is applied always in develop mode, after any
                        // loading-time NG, and after a startup-time NG only on the retry pass.
                        if (JigConfigSetting.IsDevelop || isSpecErrorLoadingTime || (isSpecErrorStartupTime && allignmentF))
                        {
                            DriveSenseLog.Instance.Apply();
                        }

                        // The single automatic retry: a startup-time NG on the first pass with
                        // AutoRetry ejects and reloads the disc and restarts polling instead of
                        // failing at once.
                        if (isAutoRetry && isSpecErrorStartupTime && !allignmentF)
                        {
                            // Auto Retry
                            allignmentF = true;
                            JigLogManager.Instance.SetInfoAsync($"Disc Eject Issue.");
                            var dvdEject = new LanteVo.Command.Cdb.DiscOperation();
                            var requestDvdEjectCdbData = new LanteVo.Command.Cdb.DiscOperation.RequestData()
                            {
                                Immed = 0x01,
                                Operation = dvdEject.Eject,
                            };
                            requestDvdEjectCdbData = dvdEject.GetRequestCdbData(requestDvdEjectCdbData);
                            var dvdEjectDiagRequestData = this.CdbRequestToDiagRequest(requestDvdEjectCdbData);
                            await this.DiagIf.TransportDriveAtapiCommand(dvdEjectDiagRequestData).ConfigureAwait(false);

                            JigLogManager.Instance.SetInfoAsync($"Disc Loading Issue.");
                            // The reload sets Immed 0x00, while the eject just before it sets
                            // 0x01.
                            var dvdLoad = new LanteVo.Command.Cdb.DiscOperation();
                            var requestDvdLoadCdbData = new LanteVo.Command.Cdb.DiscOperation.RequestData()
                            {
                                Immed = 0x00,
                                Operation = dvdLoad.Loading,
                            };
                            requestDvdLoadCdbData = dvdLoad.GetRequestCdbData(requestDvdLoadCdbData);
                            var dvdLoadDiagRequestData = this.CdbRequestToDiagRequest(requestDvdLoadCdbData);
                            await this.DiagIf.TransportDriveAtapiCommand(dvdLoadDiagRequestData).ConfigureAwait(false);

                            JigLogManager.Instance.SetInfoAsync($"TestUnitReady Loop Restart.");
                            // continue jumps to the loop test. With the flag set, the polling, VU
                            // permit and startup checks run again, and the loading-time block is
                            // skipped.
                            isTestUnitReadyRestart = true;
                            continue;
                        }

                        // A startup-time NG after the retry, or when no retry is allowed, is thrown
                        // with every collected spec message.
                        // This includes a loading-time NG only if it was recorded on this pass.
                        if (isSpecErrorStartupTime && (allignmentF || !isAutoRetry))
                        {
                            var logMessage = $"NG Startup Time Judge Error.";
                            JigLogManager.Instance.SetErrorAsync(logMessage);
                            var jigException = new JigCustomException(new ArgumentException(logMessage), JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                            jigException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(Diag.TransportDriveAtapiCommand)));
                            foreach (var item in loadingCatch)
                            {
                                var title = item.Item1;
                                var content = item.Item2;
                                jigException.AddNgDialogIndividualMessage(title, content, true);
                            }
                            throw jigException;
                        }

                        // On success, the error-log page is read with data size bytes 0x20 0x00
                        // before the result is recorded.
                        var logSense = new LanteVo.Command.Cdb.LogSense();
                        var requestCdbDataFinal = new LanteVo.Command.Cdb.LogSense.RequestData()
                        {
                            PageCode = logSense.ErrorLogPageCode,
                            LogDataSize = new byte[] { 0x20, 0x00 },
                        };
                        requestCdbDataFinal = logSense.GetRequestCdbData(requestCdbDataFinal);
                        var diagRequestDataFinal = this.CdbRequestToDiagRequest(requestCdbDataFinal);
                        var responseFinal = await this.DiagIf.TransportDriveAtapiCommand(diagRequestDataFinal).ConfigureAwait(false);
                        logSense.ExtractResponseCdbData(responseFinal.TransferData);
                        logSense = null;

                        // DiscInsertMedia receives the media name and the result becomes OK. With
                        // isTestUnitReadyRestart and isDiscReinserted both false, both loops now
                        // end.
                        DiscInsertMedia.Data = mediaName;
                        this.dataLogDic[DataLogKey.Result][2] = "OK";
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure the PLC disc-in request is released, the result is marked NG and
                // JigRetryHolder is updated, and then the exception is rethrown wrapped in
                // JigCustomException.
                var mediaName = reqData.Keys.First();
                if (JigFactoryIni.LineSettings.AutoProductLine) await this.RequestPlcDiscIn(mediaName, false).ConfigureAwait(false);
                this.dataLogDic[DataLogKey.Result][2] = "NG";
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // Also closes the auto dialog when the failure came while it was open during the
                // disc-in wait.
                JigForm.Instance.CloseAutoDialog();
                // The data log is written on success and failure alike. dataLogDic lives on the
                // instance and is not reset, so a key not set on this call, such as StartupTime
                // when the run fails before the startup read, keeps its earlier value.
                this.DataLogProcess(reqData);
            }
        }

        /// <summary>
        /// Judgement registered / unregistered media.
        /// </summary>
        /// <returns>Empty.</returns>
        public async Task DiscInsertLoaderJudge(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            // Pumpkin mode
            if (JigConfigSetting.IsPumpkinMode)
            {
                // Returns before touching insertJudgeDic, so any stored verdicts stay in it.
                JigLogManager.Instance.SetInfoAsync("No judgement in pumpkin mode.");
                return;
            }

            try
            {
                // Each call consumes one stored loading-time verdict: the entry that enumerates
                // first is taken and removed. Two media inserted before two judge calls are
                // therefore judged once each, and an empty dictionary only logs a warning and
                // passes.
                if (this.insertJudgeDic.Count > 0)
                {
                    var first = this.insertJudgeDic.First();
                    var mediaName = first.Key;
                    var isError = first.Value.IsError;
                    var message = first.Value.Message;
                    var spec = first.Value.Spec;
                    this.insertJudgeDic.Remove(mediaName);

                    // The stored message, which already carries an OK or NG prefix, is written to
                    // the drive command log under a job tag naming the media before the verdict is
                    // acted on.
                    LanteVo.Common.Log.DriveCmdLog.Instance.WriteJobTag($"DiscInsertLoader {mediaName}");
                    LanteVo.Common.Log.DriveCmdLog.Instance.Write(message);

                    // An NG verdict throws a spec NG with the stored spec pair, and the catch
                    // below wraps it again in JigCustomException.
                    if (isError)
                    {
                        message = $"NG {message}";
                        JigLogManager.Instance.SetErrorAsync(message);
                        var jigException = new JigCustomException(new FormatException(message),
                            JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                        jigException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(Diag.TransportDriveAtapiCommand)));
                        jigException.AddNgDialogIndividualMessage(spec.Item1, spec.Item2, true);
                        throw jigException;
                    }
                }
                else
                {
                    JigLogManager.Instance.SetWarnAsync("No judgement of disc insert time.");
                }

                await Task.Delay(0).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Get the log sense until the drive reports no power-on reset.
        /// </summary>
        /// <param name="mediaName">Inserted media name.</param>
        /// <returns>Empty.</returns>
        private async Task LogSenseLoopAsync(string mediaName)
        {
            var logSense = new LanteVo.Command.Cdb.LogSense();
            while (true)
            {
                // StartUpSenseLog is called with the log page code and LogErrorSize from the base
                // class. An error status is only logged at debug level and does not stop the loop.
                var response = await this.StartUpSenseLog(mediaName, logSense.LogPageCode, this.LogErrorSize).ConfigureAwait(false);
                if (response.Status.Equals("error")) JigLogManager.Instance.SetDebugAsync($"LogSense Result : null");
                // Only the triple 06/28/00 repeats the read, with no delay and no limit. Any other
                // sense, or none, ends the loop.
                if (response.IsExistSenseCode)
                {
                    if (response.SenseKey == 6 && response.Asc == 0x28 && response.Ascq == 0x00)
                    {
                        JigLogManager.Instance.SetInfoAsync($"Retry 06/28/00 {response.SenseCodeMessage}");
                        continue;
                    }
                }

                break;
            }
        }

        /// <summary>
        /// Judge whether the inserted disc matches the given media format.
        /// </summary>
        /// <param name="name">Media name.</param>
        /// <param name="discInsertFt">Expected response format of the media.</param>
        /// <returns>True if the inserted disc matches the media.</returns>
        private async Task<bool> JudgeMediaAsync(string name, ResponseDiscInsertFt discInsertFt)
        {
            // The BD test comes first, so a name containing both BD and DVD is judged as BD. A
            // name with neither throws FormatException at the end.
            if (name.Contains("BD"))
            {
                JigLogManager.Instance.SetInfoAsync("BD Judge Media.");
                var readDiscStructure = new LanteVo.Command.Cdb.ReadDiscStructure();
                byte[] structureBuf;
                try
                {
                    // MediaType 0x01 with allocation 0x01 0x00 asks for 256 bytes of structure
                    // data, with FormatCode 0 on layer 0.
                    var requestCdbData = new LanteVo.Command.Cdb.ReadDiscStructure.RequestData()
                    {
                        MediaType = 0x01,
                        Address = new byte[4],
                        LayerNumber = 0x00,
                        FormatCode = 0x00,
                        AllocationLen = new byte[] { 0x01, 0x00 },
                        Flags = new byte[2],
                    };
                    requestCdbData = readDiscStructure.GetRequestCdbData(requestCdbData);
                    var diagRequestData = this.CdbRequestToDiagRequest(requestCdbData);
                    var response = await this.DiagIf.TransportDriveAtapiCommand(diagRequestData).ConfigureAwait(false);
                    structureBuf = response.TransferData;
                }
                catch
                {
                    // A failing structure read means the disc is not this media, so false is
                    // returned instead of an error.
                    return false;
                }

                // The && chain stops at the first mismatch, so the log shows OK lines up to the
                // failing byte and nothing after it. Bytes 15 and 16 are compared as shifted bit
                // fields and the other bytes whole.
                return JudgeDiscBuffer("DiscStructureBuf[12]", structureBuf[12], discInsertFt.DiscStructureBuf_12)
                    && JudgeDiscBuffer("DiscStructureBuf[13]", structureBuf[13], discInsertFt.DiscStructureBuf_13)
                    && JudgeDiscBuffer("DiscStructureBuf[14]", structureBuf[14], discInsertFt.DiscStructureBuf_14)
                    && JudgeDiscBuffer("DiscStructureBuf[15](Bit5-4)", (byte)((BitMaskDiscStructureBuf15 & structureBuf[15]) >> 4), discInsertFt.DiscStructureBuf_15)
                    && JudgeDiscBuffer("DiscStructureBuf[16](Bit7-4)", (byte)((BitMaskDiscStructureBuf16 & structureBuf[16]) >> 4), discInsertFt.DiscStructureBuf_16)
                    && JudgeDiscBuffer("DiscStructureBuf[19]", structureBuf[19], discInsertFt.DiscStructureBuf_19);
            }

            if (name.Contains("DVD"))
            {
                JigLogManager.Instance.SetInfoAsync("DVD Judge Media.");

                JigLogManager.Instance.SetInfoAsync("Read Disc Information.");
                var readDiscInformation = new LanteVo.Command.Cdb.ReadDiscInformation();
                // Disc information is requested with allocation 0x00 0x22, 34 bytes. Unlike the
                // structure read, a failure of this read or of Get Configuration is not caught and
                // ends the run.
                var infoCdbData = new LanteVo.Command.Cdb.ReadDiscInformation.RequestData()
                {
                    AllocationLen = new byte[] { 0x00, 0x22 },
                };
                infoCdbData = readDiscInformation.GetRequestCdbData(infoCdbData);
                var infoDiagRequest = this.CdbRequestToDiagRequest(infoCdbData);
                var infoResponse = await this.DiagIf.TransportDriveAtapiCommand(infoDiagRequest).ConfigureAwait(false);
                var discInfoBuf = infoResponse.TransferData;

                JigLogManager.Instance.SetInfoAsync("Read Disc Structure.");
                var readDiscStructure = new LanteVo.Command.Cdb.ReadDiscStructure();
                byte[] structureBuf;
                try
                {
                    // Same structure request as the BD branch except MediaType 0x00.
                    var structureCdbData = new LanteVo.Command.Cdb.ReadDiscStructure.RequestData()
                    {
                        MediaType = 0x00,
                        Address = new byte[4],
                        LayerNumber = 0x00,
                        FormatCode = 0x00,
                        AllocationLen = new byte[] { 0x01, 0x00 },
                        Flags = new byte[2],
                    };
                    structureCdbData = readDiscStructure.GetRequestCdbData(structureCdbData);
                    var structureDiagRequest = this.CdbRequestToDiagRequest(structureCdbData);
                    var structureResponse = await this.DiagIf.TransportDriveAtapiCommand(structureDiagRequest).ConfigureAwait(false);
                    structureBuf = structureResponse.TransferData;
                }
                catch
                {
                    return false;
                }

                JigLogManager.Instance.SetInfoAsync("Get Configuration.");
                var getConfiguration = new LanteVo.Command.Cdb.GetConfiguration();
                // Configuration is requested with a 256-byte allocation, and only byte 7 of it is
                // judged.
                var configCdbData = new LanteVo.Command.Cdb.GetConfiguration.RequestData()
                {
                    AllocationLen = new byte[] { 0x01, 0x00 },
                };
                configCdbData = getConfiguration.GetRequestCdbData(configCdbData);
                var configDiagRequest = this.CdbRequestToDiagRequest(configCdbData);
                var configResponse = await this.DiagIf.TransportDriveAtapiCommand(configDiagRequest).ConfigureAwait(false);
                var configBuf = configResponse.TransferData;

                // Checks run in order: disc information byte 2, configuration byte 7, structure
                // byte 4, structure byte 6, then PFI bytes 252 to 255. The first NG returns false,
                // and an empty spec skips that check.
                if (!JudgeDiscBuffer("DiscInfoBuf[2]", discInfoBuf[2], discInsertFt.DiscInfoBuf_2)) return false;

                var configMessage = $"ConfigBuf[7] {configBuf[7]:X2} [SPEC {discInsertFt.ConfigBuf_7}]";
                if (!string.IsNullOrEmpty(discInsertFt.ConfigBuf_7))
                {
                    // For DVDMRWSL the spec is split on commas and passes if any listed value
                    // equals byte 7, so a two-item list accepts either value. Other media compare
                    // byte 7 with the first converted byte of the whole spec.
                    var isConfigError = name == DVDMRWSL
                        ? !discInsertFt.ConfigBuf_7.Split(',').Select(i => JigExtensions.HexChange2Byte(i)[0]).ToArray().Contains(configBuf[7])
                        : JigExtensions.HexChange2Byte(discInsertFt.ConfigBuf_7)[0] != configBuf[7];
                    if (isConfigError)
                    {
                        JigLogManager.Instance.SetErrorAsync($"NG {configMessage}");
                        return false;
                    }
                }
                JigLogManager.Instance.SetInfoAsync($"OK {configMessage}");

                if (!JudgeDiscBuffer("DiscStructureBuf[4](Bit7-4)", (byte)((BitMaskDiscStructureBuf4 & structureBuf[4]) >> 4), discInsertFt.DiscStructureBuf_4)) return false;

                // Byte 6 is judged only when a spec is given. The media name decides whether bits
                // 7-5, bits 6-5 or the whole byte is compared.
                if (!string.IsNullOrEmpty(discInsertFt.DiscStructureBuf_6))
                {
                    string structure6Message;
                    bool isStructure6Error;
                    switch (name)
                    {
                        case DVDPRDLA:
                            {
                                var bit75 = (byte)((BitMaskDiscStructureBuf6A & structureBuf[6]) >> 5);
                                structure6Message = $"DiscStructureBuf[6](Bit7-5) {bit75:X2} [SPEC {discInsertFt.DiscStructureBuf_6}]";
                                isStructure6Error = JigExtensions.HexChange2Byte(discInsertFt.DiscStructureBuf_6)[0] != bit75;
                                break;
                            }
                        case DVDPRDLB:
                            {
                                var bit65 = (byte)((BitMaskDiscStructureBuf6B & structureBuf[6]) >> 5);
                                structure6Message = $"DiscStructureBuf[6](Bit6-5) {bit65:X2} [SPEC {discInsertFt.DiscStructureBuf_6}]";
                                // For DVDPRDLB the check fails when the spec byte is greater than
                                // or equal to bits 6-5, so the drive value must exceed it: spec 1
                                // passes 2 or 3 and fails 0 or 1.
                                isStructure6Error = JigExtensions.HexChange2Byte(discInsertFt.DiscStructureBuf_6)[0] >= bit65;
                                break;
                            }
                        default:
                            {
                                structure6Message = $"DiscStructureBuf[6] {structureBuf[6]:X2} [SPEC {discInsertFt.DiscStructureBuf_6}]";
                                isStructure6Error = JigExtensions.HexChange2Byte(discInsertFt.DiscStructureBuf_6)[0] != structureBuf[6];
                                break;
                            }
                    }

                    if (isStructure6Error)
                    {
                        JigLogManager.Instance.SetErrorAsync($"NG {structure6Message}");
                        return false;
                    }
                    JigLogManager.Instance.SetInfoAsync($"OK {structure6Message}");
                }

                // Bytes 252 to 255 form a big-endian 32-bit int, and the spec is parsed with
                // NumberStyles.HexNumber into the same type. Bytes 00 01 02 03 match a spec of
                // 00010203, and a leading byte of 0x80 or more gives a negative value on both
                // sides.
                var pfi = structureBuf[252] << 24 | structureBuf[253] << 16 | structureBuf[254] << 8 | structureBuf[255];
                var pfiMessage = $"PFI252_255 {pfi:X8} [SPEC {discInsertFt.PFI252_255}]";
                if (!string.IsNullOrEmpty(discInsertFt.PFI252_255))
                {
                    var pfiSpec = int.Parse(discInsertFt.PFI252_255, NumberStyles.HexNumber);
                    if (pfi != pfiSpec)
                    {
                        JigLogManager.Instance.SetErrorAsync($"NG {pfiMessage}");
                        return false;
                    }
                }
                JigLogManager.Instance.SetInfoAsync($"OK {pfiMessage}");

                return true;
            }

            // Reached only for a name with neither BD nor DVD. RequestAndResponse lets this
            // exception propagate to its outer catch, which ends the test as NG.
            var notIncludedMessage = "BD or DVD is not included.";
            JigLogManager.Instance.SetErrorAsync(notIncludedMessage);
            throw new FormatException(notIncludedMessage);
        }

        /// <summary>
        /// Compare one byte of a drive buffer with its spec and log the result.
        /// </summary>
        /// <param name="label">Buffer label for the log.</param>
        /// <param name="actual">Actual value.</param>
        /// <param name="spec">Spec value in hex. (Empty: no judgement)</param>
        /// <returns>True if the value is within spec.</returns>
        private static bool JudgeDiscBuffer(string label, byte actual, string spec)
        {
            var message = $"{label} {actual:X2} [SPEC {spec}]";
            // An empty or null spec always passes and is logged as OK. Otherwise the first byte
            // converted from the spec text must equal the value; an actual 0x02 is logged as "02".
            if (!string.IsNullOrEmpty(spec) && JigExtensions.HexChange2Byte(spec)[0] != actual)
            {
                JigLogManager.Instance.SetErrorAsync($"NG {message}");
                return false;
            }

            JigLogManager.Instance.SetInfoAsync($"OK {message}");
            return true;
        }

        /// <summary>
        /// Store the data log values.
        /// </summary>
        /// <param name="reqData">Request data. ("key":MediaName)</param>
        private void DataLogProcess(Dictionary<string, AutoRetryRequestData> reqData)
        {
            var storeProcess = default(DriveFtDataLog.StoreProcess);
            // Entries are written in the dictionary's order, with one Store call per key, reusing
            // one StoreProcess value.
            foreach (var dataLog in this.dataLogDic)
            {
                // Each key name joins the class name, the first media name and the category. For
                // media X the startup entry is "DiscInsertFt X Startup" with unit [msec], and the
                // Result entry has an empty category, so its name ends in a space.
                storeProcess.KeyName = $"{this.GetType().Name} {reqData.Keys.First()} {dataLog.Value[0]}";
                storeProcess.KeyType = dataLog.Value[1];
                storeProcess.Value = dataLog.Value[2];
                DriveFtDataLog.Instance.Store(storeProcess);
            }
        }

        #endregion

        #region Inner type

        /// <summary>
        /// Used judgement dictionary's data for store.
        /// </summary>
        private struct JudgeStore
        {
            /// <summary>Special constructor.</summary>
            /// <param name="isError"></param>
            /// <param name="message"></param>
            /// <param name="spec"></param>
            public JudgeStore(bool isError, string message, (string, string) spec)
            {
                // Holds the loading-time verdict from RequestAndResponse until
                // DiscInsertLoaderJudge reads it. The properties are set only here.
                this.IsError = isError;
                this.Message = message;
                this.Spec = spec;
            }

            /// <summary>Boolean value of judgement result.</summary>
            public bool IsError { get; private set; }

            /// <summary>Message of judgement result.</summary>
            public string Message { get; private set; }

            /// <summary>Spec value of judgement result.</summary>
            public (string, string) Spec { get; private set; }
        }

        /// <summary>
        /// DataLog Key Enum.
        /// </summary>
        private enum DataLogKey
        {
            /// <summary>
            /// Keys of dataLogDic. DataLogProcess follows the dictionary's order, so reordering
            /// these members does not change the output order.
            /// </summary>
            Result,
            LoadingTime,
            StartupTime,
            ChkmissFlag,
            DiscOutmask,
            DiscInmask,
            Chkmask,
        }

        #endregion
    }
}
