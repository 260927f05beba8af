/*
 * Runs a tracking-error ratio check on a drive through diagnostic ATAPI commands and judges the
 * result against optional limits. Setup must run first. It fills the shared mediaDic field with
 * the response entries whose keys also appear in the request, and RequestAndResponse reads the
 * limit strings from there. RequestAndResponse accepts two media keys and picks inner and outer
 * seek addresses for the current auto-retry pass. For two rounds it measures amplitudes in DPP and
 * MPP mode at an inner and an outer position and forms a ratio from each round. The averaged ratio
 * is judged and retried when that is allowed, and RegistDataLog stores the values from a finally
 * block whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using Interface = LanteVo.Command.Diag.Interface;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Common.Log;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// TE ratio check command.
    /// </summary>
    class RdCheck : DriveBase
    {
        #region Private

        /// <summary>
        /// Filled by Setup and read by RequestAndResponse for the TeRatioMax and TeRatioMin
        /// strings. It stays null until Setup has run, so calling RequestAndResponse first fails on
        /// the lookup and surfaces as a JigCustomException from its outer catch.
        /// </summary>
        private Dictionary<string, ResponseRdCheck> mediaDic;

        /// <summary>
        /// To be stored processing.
        /// </summary>
        private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>()
        {
            { DataLogKey.TeRatio1, new[] { "[TE_ratio1]", "[dec]", "-" } },
            { DataLogKey.TeRatio2, new[] { "[TE_ratio2]", "[dec]", "-" } },
            { DataLogKey.TeRatio, new[] { "[TE_ratio]", "[dec]", "-" } },
        };
        #endregion

        #region Constant
        /// <summary>
        /// Media keys are compared with the first request key by ordinal string equality. Any other
        /// key makes RequestAndResponse throw before a drive command is sent.
        /// </summary>
        private const string BDRDL = "BD-R_DL";
        private const string BDRTL = "BD-R_TL";
        /// <summary>
        /// Number of ratio measurements averaged per pass. The judgment reads teRatios[0] and
        /// teRatios[1] by index, so this must stay at least 2.
        /// </summary>
        private const int TeRatioLoopMax = 2;
        /// <summary>
        /// Count sent to the drive per amplitude measurement, and also the bound of the logging
        /// loops. MeastureTeVpp returns TeAmpMax values, so those loops rely on this not exceeding
        /// TeAmpMax.
        /// </summary>
        private const int TeAmpMeasureCount = 10;
        /// <summary>
        /// Number of values MeastureTeVpp decodes from each response, and the multiplier for the
        /// expected size in its error message.
        /// </summary>
        private const int TeAmpMax = 10;
        /// <summary>
        /// The loop bound is trkRetryCount &lt;= TrkRetryMax, so Track Servo ON is attempted up to
        /// four times, that is three retries, before the retry-over error.
        /// </summary>
        private const int TrkRetryMax = 3;
        /// <summary>
        /// Whole-pass retries allowed when the ratio is out of spec and the request enables auto
        /// retry. retryCount then takes 0, 1 or 2, which also indexes the three-entry PSN tables.
        /// </summary>
        private const int AutoRetryMax = 2;
        #endregion

        #region Public
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="diagCommand">Diag Command</param>
        public RdCheck(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// Execute set up.
        /// </summary>
        /// <param name="reqData">Request data.</param>
        /// <param name="resData">Response data.</param>
        /// <returns></returns>
        public async Task Setup(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseRdCheck> resData)
        {
            try
            {
                // Recreated on every call, so entries from an earlier Setup never carry over into
                // the next check.
                mediaDic = new Dictionary<string, ResponseRdCheck>();

                foreach (var item in reqData)
                {
                    // Only keys present in both dictionaries are kept, and a request key without a
                    // response entry is skipped silently. If that key is the one measured, the
                    // skip shows up later as a KeyNotFoundException in RequestAndResponse.
                    if (resData.ContainsKey(item.Key))
                    {
                        ResponseRdCheck res = resData[item.Key];
                        mediaDic.Add(item.Key, res);
                    }
                }

                // Awaiting Task.Delay(0) gives the async method an await. The returned task is
                // already complete, so the method in effect runs synchronously to the end.
                await Task.Delay(0);
            }
            catch (Exception e)
            {
                // Any failure, such as a null dictionary, is rethrown wrapped in
                // JigCustomException, so callers see one exception type.
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Exec request and analise response.
        /// </summary>
        /// <param name="reqData">Request data.</param>
        /// <param name="resData">Response data.</param>
        /// <returns></returns>
        public async Task RequestAndResponse(Dictionary<string, AutoRetryRequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            // Everything below runs inside one try. Any exception, including the
            // JigCustomException instances built at each step, is caught at the end, the retry
            // holder is updated and the exception is wrapped again. The finally block stores the
            // data log in every case.
            try
            {
                // Counts auto-retry passes and also indexes innerPsn and outerPsn, so each retry
                // seeks a different pair of positions. For example, the second retry (retryCount
                // 2) uses the third entries.
                uint retryCount = 0;

                // Only the first request key is measured. An empty request dictionary makes First
                // throw InvalidOperationException, which is wrapped like any other failure.
                var mediaKey = reqData.Keys.First();
                // The auto-retry flag of that first request alone governs retries for the whole
                // check.
                bool isAutoRetry = reqData[mediaKey].IsAutoRetry;
                // Throws KeyNotFoundException when Setup did not keep this key, and
                // NullReferenceException when Setup never ran. The limit strings are parsed only
                // at judgment time, after all measurements.
                var teRatioMax = mediaDic[mediaKey].TeRatioMax;
                var teRatioMin = mediaDic[mediaKey].TeRatioMin;

                // Three four-byte seek addresses per area, one per auto-retry pass. Both tables
                // are chosen once here and stay fixed across retries.
                byte[][] innerPsn;
                byte[][] outerPsn;
                // An ordinal string comparison against the two supported media constants chooses
                // the address tables.
                if (mediaKey == BDRDL)
                {
                    // Index 0 is used on the first pass and indexes 1 and 2 on the auto retries,
                    // so each table's length must cover AutoRetryMax + 1 passes.
                    innerPsn = new[]
                    {
                        new[] { (byte)0x00, (byte)0x13, (byte)0x00, (byte)0x00 }, new[] { (byte)0x00, (byte)0x17, (byte)0x00, (byte)0x00 },
                        new[] { (byte)0x00, (byte)0x1B, (byte)0x00, (byte)0x00 },
                    };
                    outerPsn = new[]
                    {
                        new[] { (byte)0x00, (byte)0xC0, (byte)0x00, (byte)0x00 }, new[] { (byte)0x00, (byte)0xBC, (byte)0x00, (byte)0x00 },
                        new[] { (byte)0x00, (byte)0xB8, (byte)0x00, (byte)0x00 },
                    };
                }
                else if (mediaKey == BDRTL)
                {
                    // Same shape as the other media's tables: three inner and three outer
                    // addresses, selected by retryCount.
                    innerPsn = new[]
                    {
                        new[] { (byte)0x00, (byte)0x15, (byte)0x00, (byte)0x00 }, new[] { (byte)0x00, (byte)0x1A, (byte)0x00, (byte)0x00 },
                        new[] { (byte)0x00, (byte)0x1F, (byte)0x00, (byte)0x00 },
                    };
                    outerPsn = new[]
                    {
                        new[] { (byte)0x00, (byte)0xFB, (byte)0x00, (byte)0x00 }, new[] { (byte)0x00, (byte)0xF6, (byte)0x00, (byte)0x00 },
                        new[] { (byte)0x00, (byte)0xF1, (byte)0x00, (byte)0x00 },
                    };
                }
                else
                {
                    // Any other media key stops the check before a command is sent. The
                    // FormatException is wrapped by the outer catch, and the finally block still
                    // stores the data log.
                    var e = $"This media can not be used. Media name : {mediaKey}";
                    JigLogManager.Instance.SetErrorAsync(e);
                    throw new FormatException(e);
                }

                // One iteration is one full measurement pass. It leaves by break after an in-spec
                // result or by an exception, and continue starts another pass only from the
                // auto-retry branch.
                while (true)
                {
                    // Each pass starts by setting the read speed and issuing a Read at LBA 0
                    // before any seek. Both responses are discarded, so these two steps end the
                    // pass only if the awaited call itself throws.
                    JigLogManager.Instance.SetInfoAsync("SIE SET READ SPEED. SpeedType : 00  / Speed : 0020 ");
                    Cdb.SieSetReadSpeed sieSetReadSpeed = new Cdb.SieSetReadSpeed();
                    Cdb.SieSetReadSpeed.RequestData sieSetReadSpeedReq = new Cdb.SieSetReadSpeed.RequestData
                    {
                        SpeedType = 0x00,
                        Speed = new byte[] { 0x00, 0x20 }
                    };
                    // Every command in this method follows the same chain: build the CDB request,
                    // convert it with CdbRequestToDiagRequest, then await
                    // DiagIf.TransportDriveAtapiCommand.
                    var sieSetReadSpeedReqData = sieSetReadSpeed.GetRequestCdbData(sieSetReadSpeedReq);
                    var sieSetReadSpeedDiag = CdbRequestToDiagRequest(sieSetReadSpeedReqData);
                    await DiagIf.TransportDriveAtapiCommand(sieSetReadSpeedDiag);

                    JigLogManager.Instance.SetInfoAsync("LBA0 Read10 Move Inner OPT.");
                    // A zero-filled four-byte address selects LBA 0, and the same read is repeated
                    // after a passing judgment.
                    Cdb.Read readCmdOut = new Cdb.Read();
                    Cdb.Read.RequestData readOutReq = new Cdb.Read.RequestData()
                    {
                        LogicalBlockAddress = new byte[4],
                        TransferLength = new byte[] { 0, 0x20 },
                    };
                    var readOutReqData = readCmdOut.GetRequestCdbData(readOutReq);
                    var readOutRed = CdbRequestToDiagRequest(readOutReqData);
                    await DiagIf.TransportDriveAtapiCommand(readOutRed);

                    // Fixed 300 ms pause after the read; the measurement rounds start only after
                    // it.
                    await Task.Delay(300);

                    // Holds one ratio per round. It is re-created on every auto-retry pass, so
                    // values from earlier passes never enter the average.
                    var teRatios = new double[TeRatioLoopMax];
                    // Each round repeats the full inner and outer sequence, and both rounds seek
                    // the same two addresses of the current pass.
                    for (var teRatioNum = 0; teRatioNum < TeRatioLoopMax; teRatioNum++)
                    {
                        JigLogManager.Instance.SetInfoAsync($"TE Ratio. LoopCount : {teRatioNum + 1} / LoopMaxCount : {TeRatioLoopMax}");
                        JigLogManager.Instance.SetInfoAsync("Inner Area Measurement.");

                        // Seeks to this pass's inner address with pause on. The seek response is
                        // discarded.
                        JigLogManager.Instance.SetInfoAsync("VU SEEK (Pause ON). PSN : " + innerPsn[retryCount].ToByteString());
                        Cdb.VuSeek vuSeek = new Cdb.VuSeek();
                        Cdb.VuSeek.RequestData vuSeekReq = new Cdb.VuSeek.RequestData()
                        {
                            Speed = 2,
                            Pause = vuSeek.PauseOn,
                            PsnMsf = innerPsn[retryCount],
                        };
                        Cdb.VuSeek.RequestData vuSeekReqData = vuSeek.GetRequestCdbData(vuSeekReq);
                        Interface.DiagIf.DriveAtapiCommandRequestData vuSeekDiag = CdbRequestToDiagRequest(vuSeekReqData);
                        await DiagIf.TransportDriveAtapiCommand(vuSeekDiag);

                        JigLogManager.Instance.SetInfoAsync("Track Servo OFF (Pause OFF).");
                        Cdb.TrackServo trackServoOff = new Cdb.TrackServo();
                        Cdb.TrackServo.RequestData trkSrvReq1 = new Cdb.TrackServo.RequestData()
                        {
                            ModeA = Cdb.TrackServo.RequestData.ModeAType.OFF,
                            ModeB = Cdb.TrackServo.RequestData.ModeBType.Continuously
                        };
                        Cdb.TrackServo.RequestData trkSrvReqData1 = trackServoOff.GetRequestCdbData(trkSrvReq1);
                        Interface.DiagIf.DriveAtapiCommandRequestData trkSrvReqDiag1 = CdbRequestToDiagRequest(trkSrvReqData1);
                        Interface.DiagIf.DriveAtapiCommandResponseData trkSrvResDiag1 =
                            await DiagIf.TransportDriveAtapiCommand(trkSrvReqDiag1);
                        // Track servo is switched off before measuring. Its result must equal
                        // ResultOk byte for byte, as compared by SequenceEqual, or the check
                        // stops.
                        Cdb.TrackServo.ResponseData trkSrvResData1 = trackServoOff.ExtractResponseCdbData(trkSrvResDiag1.TransferData);
                        if (!trkSrvResData1.Result.ResultData.SequenceEqual(ResultOk))
                        {
                            // The local throw and catch give the JigCustomException a thrown
                            // FormatException as its inner exception. The catch then attaches the
                            // command name and the drive's result bytes for the NG dialog. Every
                            // result check in this file uses the same pattern.
                            try
                            {
                                var e = $"NG Track Servo OFF Error. Operation result : {trkSrvResData1.Result.ResultData.ToByteString()}";
                                JigLogManager.Instance.SetErrorAsync(e);
                                throw new FormatException(e);
                            }
                            catch (Exception e)
                            {
                                JigCustomException customEx = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                customEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2);
                                // CdbCommandResult turns the raw result bytes into a pair that is
                                // added as one individual dialog message.
                                var (cdbCommand, result) = JigNgDialogMsgMaker.Drive.CdbCommandResult(trkSrvResData1.Result.ResultData);
                                customEx.AddNgDialogIndividualMessage(cdbCommand, result);
                                throw customEx;
                            }
                        }

                        // Sets the inner test speed. The response is discarded, and the 500 ms
                        // wait below passes before any amplitude is read.
                        JigLogManager.Instance.SetInfoAsync("SPINDLE CAV ON. 2000rpm");
                        Cdb.SetSpindle setSpindle = new Cdb.SetSpindle();
                        Cdb.SetSpindle.RequestData setSpdReq = new Cdb.SetSpindle.RequestData()
                        {
                            Sw = 0x01,
                            Rpm = new byte[] { 0x07, 0xd0 },  // 2000rpm(0x07d0) Test Mode
                        };
                        Cdb.SetSpindle.RequestData setSpdReqData = setSpindle.GetRequestCdbData(setSpdReq);
                        Interface.DiagIf.DriveAtapiCommandRequestData setSpdReqDiag = CdbRequestToDiagRequest(setSpdReqData);
                        await DiagIf.TransportDriveAtapiCommand(setSpdReqDiag);

                        JigLogManager.Instance.SetInfoAsync("Wait 500ms for rotation.");
                        await Task.Delay(500);

                        JigLogManager.Instance.SetInfoAsync($"Measure TE AMP (DPP). MeasureCount : {TeAmpMeasureCount}");
                        var teDpp = new ushort[TeAmpMeasureCount];
                        // The array allocated on the line above is replaced by MeastureTeVpp's
                        // result, which always has TeAmpMax elements.
                        teDpp = await MeastureTeVpp(TeAmpMeasureCount);
                        // Logging by TeAmpMeasureCount stays in range only while that count does
                        // not exceed the returned length.
                        for (int ampScopeCyc = 0; ampScopeCyc < TeAmpMeasureCount; ampScopeCyc++)
                        {
                            JigLogManager.Instance.SetInfoAsync($"Measure TE AMP (DPP) Result[{ampScopeCyc + 1}] : {teDpp[ampScopeCyc]}");
                        }
                        // Average over ushort values through the int selector yields a double; for
                        // example, ten readings summing to 1234 give 123.4. This is the inner DPP
                        // average, the numerator of innerRatio.
                        double dppInAve = teDpp.Average(ave => ave);
                        JigLogManager.Instance.SetInfoAsync($"Average Measure TE AMP (DPP). DPPin_ave : {dppInAve}");

                        // The drive switches to MPP for the second measurement and back to DPP
                        // afterwards, so it is in DPP again for the following steps. Each switch
                        // must return ResultOk exactly.
                        JigLogManager.Instance.SetInfoAsync("Set Te Mode (DPP->MPP).");
                        Cdb.SetTeMode setTeModeMpp = new Cdb.SetTeMode();
                        Cdb.SetTeMode.RequestData setTeModeMppReq = new Cdb.SetTeMode.RequestData()
                        {
                            Action = Cdb.SetTeMode.RequestData.ActionType.SetTeMode,
                            Mode = Cdb.SetTeMode.RequestData.ModeType.Mpp,
                        };
                        Cdb.SetTeMode.RequestData setTeModeMppReqData = setTeModeMpp.GetRequestCdbData(setTeModeMppReq);
                        Interface.DiagIf.DriveAtapiCommandRequestData setTeModeMppReqDiag = CdbRequestToDiagRequest(setTeModeMppReqData);
                        Interface.DiagIf.DriveAtapiCommandResponseData setTeModeMppResDiag =
                            await DiagIf.TransportDriveAtapiCommand(setTeModeMppReqDiag);
                        Cdb.SetTeMode.ResponseData setTeModeMppResData = setTeModeMpp.ExtractResponseCdbData(setTeModeMppResDiag.TransferData);
                        if (!setTeModeMppResData.Result.ResultData.SequenceEqual(ResultOk))
                        {
                            try
                            {
                                var e = $"NG Set Te Mode (DPP->MPP) Error. Operation result : {setTeModeMppResData.Result.ResultData.ToByteString()}";
                                JigLogManager.Instance.SetErrorAsync(e);
                                throw new FormatException(e);
                            }
                            catch (Exception e)
                            {
                                JigCustomException customEx = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                customEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2);
                                var (cdbCommand, result) = JigNgDialogMsgMaker.Drive.CdbCommandResult(setTeModeMppResData.Result.ResultData);
                                customEx.AddNgDialogIndividualMessage(cdbCommand, result);
                                throw customEx;
                            }
                        }

                        JigLogManager.Instance.SetInfoAsync($"Measure TE AMP (MPP). MeasureCount : {TeAmpMeasureCount}");
                        var teMpp = new ushort[TeAmpMeasureCount];
                        teMpp = await MeastureTeVpp(TeAmpMeasureCount);
                        for (int ampScopeCyc = 0; ampScopeCyc < TeAmpMeasureCount; ampScopeCyc++)
                        {
                            JigLogManager.Instance.SetInfoAsync($"Measure TE AMP (MPP) Result[{ampScopeCyc + 1}] : {teMpp[ampScopeCyc]}");
                        }
                        // mppInAve here is the inner MPP average, the denominator of innerRatio.
                        double mppInAve = teMpp.Average(ave => ave);
                        JigLogManager.Instance.SetInfoAsync($"Average Measure TE AMP (MPP). MPPin_ave : {mppInAve}");

                        JigLogManager.Instance.SetInfoAsync("Set Te Mode (MPP->DPP).");
                        Cdb.SetTeMode setTeModeDpp = new Cdb.SetTeMode();
                        Cdb.SetTeMode.RequestData setTeModeDppReq = new Cdb.SetTeMode.RequestData()
                        {
                            Action = Cdb.SetTeMode.RequestData.ActionType.SetTeMode,
                            Mode = Cdb.SetTeMode.RequestData.ModeType.Dpp,
                        };
                        Cdb.SetTeMode.RequestData setTeModeDppReqData = setTeModeDpp.GetRequestCdbData(setTeModeDppReq);
                        Interface.DiagIf.DriveAtapiCommandRequestData setTeModeDppReqDiag = CdbRequestToDiagRequest(setTeModeDppReqData);
                        Interface.DiagIf.DriveAtapiCommandResponseData setTeModeDppResDiag =
                            await DiagIf.TransportDriveAtapiCommand(setTeModeDppReqDiag);
                        Cdb.SetTeMode.ResponseData setTeModeDppResData = setTeModeDpp.ExtractResponseCdbData(setTeModeDppResDiag.TransferData);
                        if (!setTeModeDppResData.Result.ResultData.SequenceEqual(ResultOk))
                        {
                            try
                            {
                                var e = $"NG Set Te Mode (MPP->DPP) Error. Operation result : {setTeModeDppResData.Result.ResultData.ToByteString()}";
                                JigLogManager.Instance.SetErrorAsync(e);
                                throw new FormatException(e);
                            }
                            catch (Exception e)
                            {
                                JigCustomException customEx = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                customEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2);
                                var (cdbCommand, result) = JigNgDialogMsgMaker.Drive.CdbCommandResult(setTeModeDppResData.Result.ResultData);
                                customEx.AddNgDialogIndividualMessage(cdbCommand, result);
                                throw customEx;
                            }
                        }

                        // Track Servo ON is tried with trkRetryCount from 0 to 3. A response whose
                        // first two result bytes are 0x4E and 0x47 requests a retry, any other
                        // result different from ResultOk fails at once, and ResultOk breaks out.
                        for (int trkRetryCount = 0; trkRetryCount <= TrkRetryMax; trkRetryCount++)
                        {
                            // Reset on each attempt, so only the latest response decides whether
                            // to retry.
                            bool isTrkRetry = false;

                            JigLogManager.Instance.SetInfoAsync("Track Servo ON (Pause On).");
                            Cdb.TrackServo trackServoOn = new Cdb.TrackServo();
                            Cdb.TrackServo.RequestData trkSrvReq2 = new Cdb.TrackServo.RequestData()
                            {
                                ModeA = Cdb.TrackServo.RequestData.ModeAType.ON,
                                ModeB = Cdb.TrackServo.RequestData.ModeBType.Continuously
                            };
                            Cdb.TrackServo.RequestData trkSrvReqData2 = trackServoOn.GetRequestCdbData(trkSrvReq2);
                            Interface.DiagIf.DriveAtapiCommandRequestData trkSrvReqDiag2 = CdbRequestToDiagRequest(trkSrvReqData2);
                            Interface.DiagIf.DriveAtapiCommandResponseData trkSrvResDiag2 =
                                await DiagIf.TransportDriveAtapiCommand(trkSrvReqDiag2);
                            Cdb.TrackServo.ResponseData trkSrvResData2 = trackServoOn.ExtractResponseCdbData(trkSrvResDiag2.TransferData);
                            // Only the first two result bytes are tested for the retry case, and
                            // this test runs before the ResultOk comparison. The indexing assumes
                            // the result has at least two bytes.
                            if ((trkSrvResData2.Result.ResultData[0] == 0x4E) && (trkSrvResData2.Result.ResultData[1] == 0x47))
                            {
                                isTrkRetry = true;
                                JigLogManager.Instance.SetInfoAsync($"Track Servo On. Retry Flag ON. Operation result : {trkSrvResData2.Result.ResultData.ToByteString()}");
                            }
                            else if (!trkSrvResData2.Result.ResultData.SequenceEqual(ResultOk))
                            {
                                try
                                {
                                    var e = $"NG Track Servo ON Error. Operation result : {trkSrvResData2.Result.ResultData.ToByteString()}";
                                    JigLogManager.Instance.SetErrorAsync(e);
                                    throw new FormatException(e);
                                }
                                catch (Exception e)
                                {
                                    JigCustomException customEx = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                    customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                    customEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2);
                                    var (cdbCommand, result) = JigNgDialogMsgMaker.Drive.CdbCommandResult(trkSrvResData2.Result.ResultData);
                                    customEx.AddNgDialogIndividualMessage(cdbCommand, result);
                                    throw customEx;
                                }
                            }

                            // A retry turns the servo off and waits one second. It throws once the
                            // last allowed attempt also asks for a retry; with TrkRetryMax 3, a
                            // retry request at trkRetryCount 3 ends the check.
                            if (isTrkRetry)
                            {
                                JigLogManager.Instance.SetInfoAsync("Track Servo OFF (Pause Off).");
                                Cdb.TrackServo trackServoOffRetry = new Cdb.TrackServo();
                                Cdb.TrackServo.RequestData trkSrvReqRetry1 = new Cdb.TrackServo.RequestData()
                                {
                                    ModeA = Cdb.TrackServo.RequestData.ModeAType.OFF,
                                    ModeB = Cdb.TrackServo.RequestData.ModeBType.Continuously
                                };
                                Cdb.TrackServo.RequestData trkSrvReqDataRetry1 = trackServoOffRetry.GetRequestCdbData(trkSrvReqRetry1);
                                Interface.DiagIf.DriveAtapiCommandRequestData trkSrvReqDiagRetry1 = CdbRequestToDiagRequest(trkSrvReqDataRetry1);
                                Interface.DiagIf.DriveAtapiCommandResponseData trkSrvResDiagRetry1 =
                                    await DiagIf.TransportDriveAtapiCommand(trkSrvReqDiagRetry1);
                                Cdb.TrackServo.ResponseData trkSrvResDataRetry1 = trackServoOffRetry.ExtractResponseCdbData(trkSrvResDiagRetry1.TransferData);
                                // The servo-off step inside a retry must also return ResultOk,
                                // otherwise it fails as a command NG rather than as a retry-over
                                // error.
                                if (!trkSrvResDataRetry1.Result.ResultData.SequenceEqual(ResultOk))
                                {
                                    try
                                    {
                                        var e = $"NG Track Servo OFF Retry Error. Operation result : {trkSrvResDataRetry1.Result.ResultData.ToByteString()}";
                                        JigLogManager.Instance.SetErrorAsync(e);
                                        throw new FormatException(e);
                                    }
                                    catch (Exception e)
                                    {
                                        JigCustomException customEx = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                        customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                        customEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2);
                                        var (cdbCommand, result) = JigNgDialogMsgMaker.Drive.CdbCommandResult(trkSrvResDataRetry1.Result.ResultData);
                                        customEx.AddNgDialogIndividualMessage(cdbCommand, result);
                                        throw customEx;
                                    }
                                }

                                JigLogManager.Instance.SetInfoAsync("1sec Wait.");
                                // The one-second wait happens on every retry, including the final
                                // one that then throws.
                                await Task.Delay(1000);

                                // Checked after the servo-off and the wait, so even the final
                                // failed attempt leaves tracking off before throwing.
                                if (trkRetryCount >= TrkRetryMax)
                                {
                                    var e = $"NG Track Servo retry over. RetryMax : {TrkRetryMax}";
                                    JigLogManager.Instance.SetErrorAsync(e);
                                    throw new FormatException(e);
                                }

                                // The logged count is one-based: after attempt 0 it reports
                                // RetryCount 1.
                                JigLogManager.Instance.SetInfoAsync($"Retry Track Servo. RetryCount : {trkRetryCount + 1}");
                            }
                            else
                            {
                                // A ResultOk response ends the loop with the servo on, and
                                // measurement continues.
                                break;
                            }
                        }

                        JigLogManager.Instance.SetInfoAsync("SPINDLE CAV undo rotation count.");
                        Cdb.SetSpindle setSpindleOff = new Cdb.SetSpindle();
                        // Sends the spindle command logged as undoing the rotation count, with Sw
                        // 0x04 and a zero rpm field. The response is discarded.
                        Cdb.SetSpindle.RequestData setSpdReqOff = new Cdb.SetSpindle.RequestData
                        {
                            Sw = 0x04,
                            Rpm = new byte[2],  // 0rpm
                        };
                        Cdb.SetSpindle.RequestData setSpdReqOffData = setSpindleOff.GetRequestCdbData(setSpdReqOff);
                        Interface.DiagIf.DriveAtapiCommandRequestData setSpdReqOffDiag = CdbRequestToDiagRequest(setSpdReqOffData);
                        await DiagIf.TransportDriveAtapiCommand(setSpdReqOffDiag);

                        // innerRatio = DPPin_ave / MPPin_ave; for example, 120.0 / 80.0 = 1.5. A
                        // zero MPP average gives Infinity, or NaN when both averages are zero, and
                        // either value flows on to the final judgment.
                        var innerRatio = dppInAve / mppInAve;

                        JigLogManager.Instance.SetInfoAsync("Outer Area Measurement.");

                        // The outer measurement repeats the inner sequence at this pass's outer
                        // address. It runs at 1650 rpm with a 300 ms wait instead of 2000 rpm with
                        // 500 ms.
                        JigLogManager.Instance.SetInfoAsync("VU SEEK (Pause ON). PSN : " + outerPsn[retryCount].ToByteString());
                        Cdb.VuSeek vuSeek2 = new Cdb.VuSeek();
                        Cdb.VuSeek.RequestData vuSeekReq2 = new Cdb.VuSeek.RequestData()
                        {
                            Speed = 2,
                            Pause = vuSeek2.PauseOn,
                            PsnMsf = outerPsn[retryCount],
                        };
                        Cdb.VuSeek.RequestData vuSeekReqData2 = vuSeek2.GetRequestCdbData(vuSeekReq2);
                        Interface.DiagIf.DriveAtapiCommandRequestData vuSeekDiag2 = CdbRequestToDiagRequest(vuSeekReqData2);
                        await DiagIf.TransportDriveAtapiCommand(vuSeekDiag2);

                        JigLogManager.Instance.SetInfoAsync("Track Servo OFF (Pause OFF).");
                        Cdb.TrackServo trackServoOff2 = new Cdb.TrackServo();
                        Cdb.TrackServo.RequestData trkSrvReq3 = new Cdb.TrackServo.RequestData()
                        {
                            ModeA = Cdb.TrackServo.RequestData.ModeAType.OFF,
                            ModeB = Cdb.TrackServo.RequestData.ModeBType.Continuously
                        };
                        Cdb.TrackServo.RequestData trkSrvReqData3 = trackServoOff2.GetRequestCdbData(trkSrvReq3);
                        Interface.DiagIf.DriveAtapiCommandRequestData trkSrvReqDiag3 = CdbRequestToDiagRequest(trkSrvReqData3);
                        Interface.DiagIf.DriveAtapiCommandResponseData trkSrvResDiag3 =
                            await DiagIf.TransportDriveAtapiCommand(trkSrvReqDiag3);
                        Cdb.TrackServo.ResponseData trkSrvResData3 = trackServoOff2.ExtractResponseCdbData(trkSrvResDiag3.TransferData);
                        // The outer servo-off has the same ResultOk requirement as the inner one.
                        if (!trkSrvResData3.Result.ResultData.SequenceEqual(ResultOk))
                        {
                            try
                            {
                                var e = $"NG Track Servo OFF Error. Operation result : {trkSrvResData3.Result.ResultData.ToByteString()}";
                                JigLogManager.Instance.SetErrorAsync(e);
                                throw new FormatException(e);
                            }
                            catch (Exception e)
                            {
                                JigCustomException customEx = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                customEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2);
                                var (cdbCommand, result) = JigNgDialogMsgMaker.Drive.CdbCommandResult(trkSrvResData3.Result.ResultData);
                                customEx.AddNgDialogIndividualMessage(cdbCommand, result);
                                throw customEx;
                            }
                        }

                        JigLogManager.Instance.SetInfoAsync("SPINDLE CAV ON. 1650rpm");
                        Cdb.SetSpindle setSpindle2 = new Cdb.SetSpindle();
                        Cdb.SetSpindle.RequestData setSpdReq2 = new Cdb.SetSpindle.RequestData()
                        {
                            Sw = 0x01,
                            Rpm = new byte[] { 0x06, 0x72 },  // 1650rpm(0x0672) Test Mode
                        };
                        Cdb.SetSpindle.RequestData setSpdReqData2 = setSpindle2.GetRequestCdbData(setSpdReq2);
                        Interface.DiagIf.DriveAtapiCommandRequestData setSpdReqDiag2 = CdbRequestToDiagRequest(setSpdReqData2);
                        await DiagIf.TransportDriveAtapiCommand(setSpdReqDiag2);

                        JigLogManager.Instance.SetInfoAsync("Wait 300ms for rotation.");
                        // Shorter settling wait than the inner 500 ms.
                        await Task.Delay(300);

                        JigLogManager.Instance.SetInfoAsync($"Measure TE AMP (DPP). MeasureCount : {TeAmpMeasureCount}");
                        // The variables are reused with swapped roles here. teMpp and mppInAve now
                        // hold the outer DPP readings and their average, as the DPPout_ave log
                        // line shows.
                        teMpp = new ushort[TeAmpMeasureCount];
                        teMpp = await MeastureTeVpp(TeAmpMeasureCount);
                        for (int ampScopeCyc = 0; ampScopeCyc < TeAmpMeasureCount; ampScopeCyc++)
                        {
                            JigLogManager.Instance.SetInfoAsync($"Measure TE AMP (DPP) Result[{ampScopeCyc + 1}] : {teMpp[ampScopeCyc]}");
                        }
                        // Reassigning mppInAve drops the inner MPP average. innerRatio was already
                        // computed and still carries it.
                        mppInAve = teMpp.Average(ave => ave);
                        JigLogManager.Instance.SetInfoAsync($"Average Measure TE AMP (DPP). DPPout_ave : {mppInAve}");

                        JigLogManager.Instance.SetInfoAsync("Set Te Mode (DPP->MPP).");
                        Cdb.SetTeMode setTeModeMpp2 = new Cdb.SetTeMode();
                        Cdb.SetTeMode.RequestData setTeModeMppReq2 = new Cdb.SetTeMode.RequestData()
                        {
                            Action = Cdb.SetTeMode.RequestData.ActionType.SetTeMode,
                            Mode = Cdb.SetTeMode.RequestData.ModeType.Mpp,
                        };
                        Cdb.SetTeMode.RequestData setTeModeMppReqData2 = setTeModeMpp2.GetRequestCdbData(setTeModeMppReq2);
                        Interface.DiagIf.DriveAtapiCommandRequestData setTeModeMppReqDiag2 = CdbRequestToDiagRequest(setTeModeMppReqData2);
                        Interface.DiagIf.DriveAtapiCommandResponseData setTeModeMppResDiag2 =
                            await DiagIf.TransportDriveAtapiCommand(setTeModeMppReqDiag2);
                        Cdb.SetTeMode.ResponseData setTeModeMppResData2 = setTeModeMpp2.ExtractResponseCdbData(setTeModeMppResDiag2.TransferData);
                        if (!setTeModeMppResData2.Result.ResultData.SequenceEqual(ResultOk))
                        {
                            try
                            {
                                var e = $"NG Set Te Mode (DPP->MPP) Error. Operation result : {setTeModeMppResData2.Result.ResultData.ToByteString()}";
                                JigLogManager.Instance.SetErrorAsync(e);
                                throw new FormatException(e);
                            }
                            catch (Exception e)
                            {
                                JigCustomException customEx = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                customEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2);
                                var (cdbCommand, result) = JigNgDialogMsgMaker.Drive.CdbCommandResult(setTeModeMppResData2.Result.ResultData);
                                customEx.AddNgDialogIndividualMessage(cdbCommand, result);
                                throw customEx;
                            }
                        }

                        JigLogManager.Instance.SetInfoAsync($"Measure TE AMP (MPP). MeasureCount : {TeAmpMeasureCount}");
                        // teDpp and dppInAve now hold the outer MPP readings and their average,
                        // which are logged as MPPout_ave.
                        teDpp = new ushort[TeAmpMeasureCount];
                        teDpp = await MeastureTeVpp(TeAmpMeasureCount);
                        for (int ampScopeCyc = 0; ampScopeCyc < TeAmpMeasureCount; ampScopeCyc++)
                        {
                            JigLogManager.Instance.SetInfoAsync($"Measure TE AMP (MPP) Result[{ampScopeCyc + 1}] : {teDpp[ampScopeCyc]}");
                        }
                        // dppInAve loses the inner DPP value here; only innerRatio still reflects
                        // it.
                        dppInAve = teDpp.Average(ave => ave);
                        JigLogManager.Instance.SetInfoAsync($"Average Measure TE AMP (MPP). MPPout_ave : {dppInAve}");

                        JigLogManager.Instance.SetInfoAsync("Set Te Mode (MPP->DPP).");
                        Cdb.SetTeMode setTeModeDpp2 = new Cdb.SetTeMode();
                        Cdb.SetTeMode.RequestData setTeModeDppReq2 = new Cdb.SetTeMode.RequestData()
                        {
                            Action = Cdb.SetTeMode.RequestData.ActionType.SetTeMode,
                            Mode = Cdb.SetTeMode.RequestData.ModeType.Dpp,
                        };
                        Cdb.SetTeMode.RequestData setTeModeDppReqData2 = setTeModeDpp2.GetRequestCdbData(setTeModeDppReq2);
                        Interface.DiagIf.DriveAtapiCommandRequestData setTeModeDppReqDiag2 = CdbRequestToDiagRequest(setTeModeDppReqData2);
                        Interface.DiagIf.DriveAtapiCommandResponseData setTeModeDppResDiag2 =
                            await DiagIf.TransportDriveAtapiCommand(setTeModeDppReqDiag2);
                        Cdb.SetTeMode.ResponseData setTeModeDppResData2 = setTeModeDpp2.ExtractResponseCdbData(setTeModeDppResDiag2.TransferData);
                        if (!setTeModeDppResData2.Result.ResultData.SequenceEqual(ResultOk))
                        {
                            try
                            {
                                var e = $"NG Set Te Mode (MPP->DPP) Error. Operation result : {setTeModeDppResData2.Result.ResultData.ToByteString()}";
                                JigLogManager.Instance.SetErrorAsync(e);
                                throw new FormatException(e);
                            }
                            catch (Exception e)
                            {
                                JigCustomException customEx = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                customEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2);
                                var (cdbCommand, result) = JigNgDialogMsgMaker.Drive.CdbCommandResult(setTeModeDppResData2.Result.ResultData);
                                customEx.AddNgDialogIndividualMessage(cdbCommand, result);
                                throw customEx;
                            }
                        }

                        // Same bounded Track Servo ON retry as after the inner measurement, with
                        // the same limit of four attempts.
                        for (int trkRetryCount = 0; trkRetryCount <= TrkRetryMax; trkRetryCount++)
                        {
                            bool isTrkRetry = false;

                            JigLogManager.Instance.SetInfoAsync("Track Servo ON (Pause On).");
                            Cdb.TrackServo trackServoOn2 = new Cdb.TrackServo();
                            Cdb.TrackServo.RequestData trkSrvReq2 = new Cdb.TrackServo.RequestData()
                            {
                                ModeA = Cdb.TrackServo.RequestData.ModeAType.ON,
                                ModeB = Cdb.TrackServo.RequestData.ModeBType.Continuously
                            };
                            Cdb.TrackServo.RequestData trkSrvReqData2 = trackServoOn2.GetRequestCdbData(trkSrvReq2);
                            Interface.DiagIf.DriveAtapiCommandRequestData trkSrvReqDiag2 = CdbRequestToDiagRequest(trkSrvReqData2);
                            Interface.DiagIf.DriveAtapiCommandResponseData trkSrvResDiag2 =
                                await DiagIf.TransportDriveAtapiCommand(trkSrvReqDiag2);
                            Cdb.TrackServo.ResponseData trkSrvResData2 = trackServoOn2.ExtractResponseCdbData(trkSrvResDiag2.TransferData);
                            if ((trkSrvResData2.Result.ResultData[0] == 0x4E) && (trkSrvResData2.Result.ResultData[1] == 0x47))
                            {
                                // Unlike the inner loop, this branch sets the retry flag without
                                // logging the result bytes.
                                isTrkRetry = true;
                            }
                            else if (!trkSrvResData2.Result.ResultData.SequenceEqual(ResultOk))
                            {
                                try
                                {
                                    var e = $"NG Track Servo ON Error. Operation result : {trkSrvResData2.Result.ResultData.ToByteString()}";
                                    JigLogManager.Instance.SetErrorAsync(e);
                                    throw new FormatException(e);
                                }
                                catch (Exception e)
                                {
                                    JigCustomException customEx = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                    customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                    customEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2);
                                    var (cdbCommand, result) = JigNgDialogMsgMaker.Drive.CdbCommandResult(trkSrvResData2.Result.ResultData);
                                    customEx.AddNgDialogIndividualMessage(cdbCommand, result);
                                    throw customEx;
                                }
                            }

                            if (isTrkRetry)
                            {
                                JigLogManager.Instance.SetInfoAsync("Track Servo OFF (Pause Off).");
                                Cdb.TrackServo trackServoOffRetry = new Cdb.TrackServo();
                                Cdb.TrackServo.RequestData trkSrvReqRetry1 = new Cdb.TrackServo.RequestData()
                                {
                                    ModeA = Cdb.TrackServo.RequestData.ModeAType.OFF,
                                    ModeB = Cdb.TrackServo.RequestData.ModeBType.Continuously
                                };
                                Cdb.TrackServo.RequestData trkSrvReqDataRetry1 = trackServoOffRetry.GetRequestCdbData(trkSrvReqRetry1);
                                Interface.DiagIf.DriveAtapiCommandRequestData trkSrvReqDiagRetry1 = CdbRequestToDiagRequest(trkSrvReqDataRetry1);
                                Interface.DiagIf.DriveAtapiCommandResponseData trkSrvResDiagRetry1 =
                                    await DiagIf.TransportDriveAtapiCommand(trkSrvReqDiagRetry1);
                                Cdb.TrackServo.ResponseData trkSrvResDataRetry1 = trackServoOffRetry.ExtractResponseCdbData(trkSrvResDiagRetry1.TransferData);
                                if (!trkSrvResDataRetry1.Result.ResultData.SequenceEqual(ResultOk))
                                {
                                    try
                                    {
                                        var e = $"NG Track Servo OFF Retry Error. Operation result : {trkSrvResDataRetry1.Result.ResultData.ToByteString()}";
                                        JigLogManager.Instance.SetErrorAsync(e);
                                        throw new FormatException(e);
                                    }
                                    catch (Exception e)
                                    {
                                        JigCustomException customEx = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                                        customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                        customEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2);
                                        var (cdbCommand, result) = JigNgDialogMsgMaker.Drive.CdbCommandResult(trkSrvResDataRetry1.Result.ResultData);
                                        customEx.AddNgDialogIndividualMessage(cdbCommand, result);
                                        throw customEx;
                                    }
                                }

                                JigLogManager.Instance.SetInfoAsync("1sec Wait.");
                                await Task.Delay(1000);

                                if (trkRetryCount >= TrkRetryMax)
                                {
                                    var e = $"NG Track Servo retry over. RetryMax : {TrkRetryMax}";
                                    JigLogManager.Instance.SetErrorAsync(e);
                                    throw new FormatException(e);
                                }

                                JigLogManager.Instance.SetInfoAsync($"Retry Track Servo. RetryCount : {trkRetryCount + 1}");
                            }
                            else
                            {
                                break;
                            }
                        }

                        // The spindle is restored after the outer measurement just as after the
                        // inner one, before the round's ratio is computed.
                        JigLogManager.Instance.SetInfoAsync("SPINDLE CAV undo rotation count.");
                        Cdb.SetSpindle setSpindleOff2 = new Cdb.SetSpindle();
                        Cdb.SetSpindle.RequestData setSpdReqOff2 = new Cdb.SetSpindle.RequestData
                        {
                            Sw = 0x04,
                            Rpm = new byte[2],  // 0rpm
                        };
                        Cdb.SetSpindle.RequestData setSpdReqOffData2 = setSpindleOff2.GetRequestCdbData(setSpdReqOff2);
                        Interface.DiagIf.DriveAtapiCommandRequestData setSpdReqOffDiag2 = CdbRequestToDiagRequest(setSpdReqOffData2);
                        await DiagIf.TransportDriveAtapiCommand(setSpdReqOffDiag2);


                        // Because of the reused variables this is DPPout_ave / MPPout_ave, the
                        // same orientation as innerRatio; for example, 90.0 / 60.0 = 1.5.
                        var outerRatio = mppInAve / dppInAve;
                        // The round's ratio is outer over inner. With the example values, 1.5 /
                        // 1.5 = 1.0, and Infinity or NaN from either area passes through.
                        var teRatio = outerRatio / innerRatio;
                        // Stored by round index. A round that throws leaves the pass entirely, so
                        // the average only ever sees fully filled slots.
                        teRatios[teRatioNum] = teRatio;
                    }

                    // Either limit check can set this. Both checks always run, so both errors can
                    // be logged for one result.
                    var isNgJudge = false;
                    
                    // The judged value is the mean of the round ratios; for example, 0.98 and 1.04
                    // average to 1.01.
                    double teRatioAve = teRatios.Average();
                    // Indexes 0 and 1 are read directly, which relies on TeRatioLoopMax being at
                    // least two.
                    JigLogManager.Instance.SetInfoAsync($"TE_ratio1 : {teRatios[0]} / TE_ratio2 : {teRatios[1]} / TE_ratio : {teRatioAve}");

                    // Overwrites the value element of each log entry, which starts as "-" on a new
                    // instance. The dictionary is an instance field, so these values persist for
                    // later calls on the same object, and each failing auto-retry pass overwrites
                    // the previous one's.
                    dataLogDic[DataLogKey.TeRatio1][2] = teRatios[0].ToString();
                    dataLogDic[DataLogKey.TeRatio2][2] = teRatios[1].ToString();
                    dataLogDic[DataLogKey.TeRatio][2] = teRatioAve.ToString();

                    // A null or empty limit disables that bound. Otherwise double.Parse uses the
                    // current culture, and a malformed string throws FormatException, which the
                    // outer handler wraps.
                    if (!string.IsNullOrEmpty(teRatioMax))
                    {
                        var teRatioMaxD = double.Parse(teRatioMax);
                        // NaN fails every comparison, so the explicit IsNaN test is what marks a
                        // NaN average as NG. Positive Infinity is caught by the comparison itself.
                        if (teRatioAve > teRatioMaxD || double.IsNaN(teRatioAve))
                        {
                            JigLogManager.Instance.SetErrorAsync($"TE Ratio Max Judge Error. Result : {teRatioAve} / Max : {teRatioMaxD}");
                            isNgJudge = true;
                        }
                    }

                    if (!string.IsNullOrEmpty(teRatioMin))
                    {   
                        var teRatioMinD = double.Parse(teRatioMin);
                        // Same rule as the maximum: negative Infinity fails through the
                        // comparison, and NaN fails through IsNaN.
                        if (teRatioAve < teRatioMinD || double.IsNaN(teRatioAve))
                        {
                            JigLogManager.Instance.SetErrorAsync($"TE Ratio Min Judge Error. Result : {teRatioAve} / Min : {teRatioMinD}");
                            isNgJudge = true;
                        }
                    }

                    // Built from the raw limit strings, so a missing limit shows as blank text in
                    // the message.
                    var judgeComment = $"TE Ratio {teRatioAve} [SPEC Max {teRatioMax} Min {teRatioMin}]";
                    if (isNgJudge)
                    {
                        JigLogManager.Instance.SetErrorAsync($"NG {judgeComment}");
                        // Retries only when the request enables auto retry and fewer than
                        // AutoRetryMax retries have been used. A failing check therefore runs at
                        // most three passes, each at the next address pair.
                        if (isAutoRetry && retryCount < AutoRetryMax)
                        {
                            JigLogManager.Instance.SetInfoAsync($"Auto retry execute. RetryCount : {retryCount}");
                            // Incremented before continue, so the next pass selects the next
                            // innerPsn and outerPsn entries.
                            retryCount++;
                            continue;
                        }
                        else
                        {
                            // An exhausted or disabled retry is reported as a spec NG rather than
                            // a command NG, with the ratio and its limits as the dialog entry.
                            try
                            {
                                var e = $"Auto retry Error. [RetryCount : {retryCount} / AutoRetry : {isAutoRetry}]";
                                JigLogManager.Instance.SetErrorAsync(e);
                                throw new ArgumentException(e);
                            }
                            catch (Exception e)
                            {
                                JigCustomException customEx = new JigCustomException(e, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                                customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                // SpecJudge receives the item label, the averaged ratio as text
                                // and the limit text, for example "Max 1.2 Min 0.8".
                                var (specItem, specValue) = JigNgDialogMsgMaker.Common.SpecJudge("TE Ratio", $"{teRatioAve}", $"Max {teRatioMax} Min {teRatioMin}");
                                customEx.AddNgDialogIndividualMessage(specItem, specValue);
                                throw customEx;
                            }
                        }
                    }
                    else
                    {
                        // An in-spec average ends the loop; only this path reaches the closing
                        // read below.
                        JigLogManager.Instance.SetInfoAsync($"OK {judgeComment}");
                        break;
                    }
                }

                // After a passing judgment, a final Read at LBA 0 is issued, as at the start of
                // each pass. Its response is discarded.
                JigLogManager.Instance.SetInfoAsync("LBA0 Read10 Move Inner OPT.");
                Cdb.Read readCmdOut2 = new Cdb.Read();
                Cdb.Read.RequestData readOutReq2 = new Cdb.Read.RequestData()
                {
                    LogicalBlockAddress = new byte[4],
                    TransferLength = new byte[] { 0, 0x20 },
                };
                var readOutReqData2 = readCmdOut2.GetRequestCdbData(readOutReq2);
                var readOutRed2 = CdbRequestToDiagRequest(readOutReqData2);
                await DiagIf.TransportDriveAtapiCommand(readOutRed2);
            }
            catch (Exception e)
            {
                // Every failure reaches this handler, including the JigCustomException thrown
                // above. UpdateAllRetry runs before the exception is wrapped again.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(e);
            }
            finally
            {
                // Runs on success and failure alike, so the log receives the last computed ratios
                // or the values already present. An empty reqData would also throw here, and an
                // exception from a finally block replaces the one in flight.
                RegistDataLog(reqData);
            }
        }

        /// <summary>
        /// Measure TE AMP.
        /// </summary>
        /// <param name="measureCount">Measure Count.</param>
        /// <returns>TE AMP for "measureCount" times.</returns>
        private async Task<ushort[]> MeastureTeVpp(int measureCount)
        {
            // Sends one measure command that asks the drive for measureCount readings, then
            // decodes TeAmpMax big-endian 16-bit values from the response.
            ushort[] retTeVpp;

            Cdb.MeasureTeVpp measureTeVpp = new Cdb.MeasureTeVpp();
            // Convert.ToByte throws OverflowException for counts outside 0 to 255. TrackServo 0x01
            // and Flags 0x80 are passed unchanged to the CDB builder.
            Cdb.MeasureTeVpp.RequestData measureTeVppReq = new Cdb.MeasureTeVpp.RequestData()
            {
                MeasureCount = Convert.ToByte(measureCount),
                TrackServo = 0x01,
                Flags = 0x80,
            };
            Cdb.MeasureTeVpp.RequestData measureTeVppReqData = measureTeVpp.GetRequestCdbData(measureTeVppReq);
            Interface.DiagIf.DriveAtapiCommandRequestData measureTeVppDiag = CdbRequestToDiagRequest(measureTeVppReqData);
            Interface.DiagIf.DriveAtapiCommandResponseData measureTeVppRes = await DiagIf.TransportDriveAtapiCommand(measureTeVppDiag);

            // Unlike several commands in RequestAndResponse, this response is parsed and its
            // result is checked.
            Cdb.MeasureTeVpp.ResponseData measureTeVppResData = measureTeVpp.ExtractResponseCdbData(measureTeVppRes.TransferData);
            // A result different from ResultOk ends the measurement with a command NG that carries
            // the result bytes.
            if (!measureTeVppResData.Result.ResultData.SequenceEqual(ResultOk))
            {
                try
                {
                    var e = $"NG Measure TE AMP Error. Operation result : {measureTeVppResData.Result.ResultData.ToByteString()}";
                    JigLogManager.Instance.SetErrorAsync(e);
                    throw new FormatException(e);
                }
                catch (Exception e)
                {
                    JigCustomException customEx = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                    customEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                    customEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2);
                    var (cdbCommand, result) = JigNgDialogMsgMaker.Drive.CdbCommandResult(measureTeVppResData.Result.ResultData);
                    customEx.AddNgDialogIndividualMessage(cdbCommand, result);
                    throw customEx;
                }
            }

            var jigLogMessage = $"OK Measure TE AMP. Operation result : {measureTeVppResData.Result.ResultData.ToByteString()}";
            JigLogManager.Instance.SetInfoAsync(jigLogMessage);

            // The length is read big-endian from two bytes; for example, 0x00 and 0x14 give 20. It
            // is used only in the error message.
            int dataLength = (measureTeVppResData.DataLength.ResultData[0] << 8) |
                measureTeVppResData.DataLength.ResultData[1];
            // DataLengthCheck is computed by the response type. When it is false, decoding is
            // skipped and a plain FormatException is thrown, which the caller's outer catch wraps.
            if (!measureTeVppResData.DataLengthCheck)
            {
                // The expected size shown is TeAmpMax times DataLengthOffset; for example, an
                // offset of 2 gives 20.
                var e = $"NG Measure TE AMP Error. ResponseDataSize is invalid. Data Size: {dataLength} / Expected: {(TeAmpMax * measureTeVppResData.DataLengthOffset)}";
                JigLogManager.Instance.SetErrorAsync(e);
                throw new FormatException(e);
            }

            // The result length is TeAmpMax regardless of measureCount.
            retTeVpp = new ushort[TeAmpMax];

            for (int teVppCyc = 0; teVppCyc < TeAmpMax; teVppCyc++)
            {
                // Each value joins two bytes, high byte first; for example, 0x01 and 0x2C give
                // 300. The cast keeps the 16-bit result.
                retTeVpp[teVppCyc] = (ushort)((measureTeVppResData.TeVppResult[teVppCyc].ResultData[0] << 8) |
                    (measureTeVppResData.TeVppResult[teVppCyc].ResultData[1]));
            }

            return retTeVpp;
        }
        #endregion Public
        #region Private

        /// <summary>
        /// To be stored processing performed.
        /// </summary>
        /// <param name="reqData">Request data.</param>
        private void RegistDataLog(Dictionary<string, AutoRetryRequestData> reqData)
        {
            // The prefix comes from the runtime type name, which gives "RdCheck_" for this class.
            var prefix = string.Concat(GetType().Name, "_");

            // Stores all three entries on every call, including any still holding "-".
            foreach (var item in dataLogDic)
            {
                // KeyName concatenates the prefix, the measured media key and the bracketed label,
                // for example RdCheck_BD-R_DL[TE_ratio1]. KeyType is the unit tag and Value the
                // stored text.
                DriveFtDataLog.StoreProcess kvp = new DriveFtDataLog.StoreProcess()
                {
                    KeyName = prefix + reqData.Keys.First() + item.Value[0],
                    KeyType = item.Value[1],
                    Value = item.Value[2]
                };
                // One Store call per entry through the shared DriveFtDataLog instance.
                DriveFtDataLog.Instance.Store(kvp);
            }
        }

        /// <summary>
        /// To be stored processing keys.
        /// </summary>
        private enum DataLogKey
        {
            /// <summary>
            /// Keys of dataLogDic. TeRatio1 and TeRatio2 receive the per-round ratios and TeRatio
            /// their average, as filled in RequestAndResponse.
            /// </summary>
            TeRatio1,
            TeRatio2,
            TeRatio,
        }
        #endregion
    }
}
