/*
 * Runs a trick-play seek aging test on the drive for one media entry and records its results.
 * Setup pairs each request with the response spec of the same key into mediaDic, which
 * RequestAndResponse later reads, so Setup must run first. RequestAndResponse sets the read speed,
 * issues two READ(10) seeks from the start LBA, then starts the drive aging through DiagIf and
 * judges the returned status, slowdown count and access times against the spec. Access-time
 * overruns can be retried when auto retry is on; every other failure becomes a JigCustomException.
 * The measured values are kept in dataLogDic and written to the drive data log in the finally
 * block, and the seek time log is stored only after a pass leaves the loop without an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common;
using LanteVo.Common.Log;

using JigJsonDiag = LanteVo.Common.JigJsonDiag;
using JigJsonDrive = LanteVo.Common.JigJsonDrive;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// Each instance holds one set of request/spec pairs from Setup and one set of data-log values,
    /// both reused across calls to RequestAndResponse.
    /// </summary>
    internal class TrickPlaySeek : DriveBase
    {
        /// <summary>
        /// Passed along with the class name and media name when the seek time log is stored after a
        /// run.
        /// </summary>
        private const string InspectionShort = "TrickPS_";

        // Class Memberss
        private Dictionary<string, Tuple<JigJsonDrive.RequestTrickPlaySeek, JigJsonDrive.ResponseTrickPlaySeek>> mediaDic;
        /// <summary>
        /// Counts retries, not attempts: with 2, a failing access-time check runs the aging at most
        /// three times before giving up.
        /// </summary>
        private readonly int retryMax = 2;
        /// <summary>
        /// Two-byte big-endian transfer length for the first, dummy READ(10); the second read uses
        /// the request's Len instead.
        /// </summary>
        private readonly byte[] read10Length = { 0x00, 0x20 };  // 32

        /// <summary>
        /// Each row is display name, unit and value; the value starts as "-" and is overwritten
        /// during a run. The dictionary lives on the instance, so values from an earlier call
        /// remain until replaced, and all rows are written out in the finally block of
        /// RequestAndResponse.
        /// </summary>
        private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>
        {
            { DataLogKey.Lba, new[]{"TrickPlayLBA", "[hex]", "-"} },
            { DataLogKey.Max, new[]{"TrickPlayMax", "[msec]", "-"} },
            { DataLogKey.Ave, new[]{"TrickPlayAve", "[msec]", "-"} },
            { DataLogKey.SlowDownCount, new[]{"TrickPlaySlowDownCountMax", "[dec]", "-"} }
        };

        // Constructor
        public TrickPlaySeek(DiagCommand diagCommand) : base(diagCommand)
        {
            // Starts empty, so a call to RequestAndResponse before Setup fails on the lookup
            // inside its try block and is wrapped like any other failure.
            mediaDic = new Dictionary<string, Tuple<JigJsonDrive.RequestTrickPlaySeek, JigJsonDrive.ResponseTrickPlaySeek>>();
        }

        // Public Methods
        /// <summary>
        /// Process
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        /// <returns></returns>
        public async Task Setup(
            Dictionary<string, JigJsonDrive.RequestTrickPlaySeek> reqData,
            Dictionary<string, JigJsonDrive.ResponseTrickPlaySeek> resData)
        {
            // Each call discards the pairs from any previous Setup.
            mediaDic = new Dictionary<string, Tuple<JigJsonDrive.RequestTrickPlaySeek, JigJsonDrive.ResponseTrickPlaySeek>>();

            foreach (var media in reqData)
            {
                // Only keys present in both dictionaries are kept; a request with no matching spec
                // is dropped silently. Since reqData is itself a dictionary, the Add below never
                // meets a duplicate key.
                if (resData.ContainsKey(media.Key))
                {
                    var response = resData[media.Key];

                    mediaDic.Add(media.Key, new Tuple<JigJsonDrive.RequestTrickPlaySeek, JigJsonDrive.ResponseTrickPlaySeek>(media.Value, response));
                }
            }
            // Task.Delay(0) returns an already completed task; the method has no other awaited
            // work.
            await Task.Delay(0);
        }

        /// <summary>
        /// Request And Response
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        /// <returns></returns>
        public async Task RequestAndResponse(Dictionary<string, JigJsonDrive.AutoRetryRequestData> reqData, Dictionary<string, JigJsonDrive.ResponseData> resData)
        {
            var classType = this.GetType().Name;
            var methodName = "RequestAndResponse";

            JigLogManager.Instance.SetInfoAsync($"{classType}.{methodName} Start");

            var isRetry = false;
            byte[] seekTimeLog = null;

            // Only the first media key is tested. This lookup sits outside the try, so an empty
            // reqData throws InvalidOperationException unwrapped and the data log is not written.
            var mediaName = reqData.Keys.First();

            try
            {
                // The auto-retry flag comes from the request entry of that same first key.
                var isAutoRetry = reqData[mediaName].IsAutoRetry;

                var mediaReqDic = new Dictionary<string, JigJsonDrive.RequestTrickPlaySeek>();
                var mediaResDic = new Dictionary<string, JigJsonDrive.ResponseTrickPlaySeek>();

                // The request and its spec are copied into single-entry dictionaries keyed by the
                // media name; a key missing from Setup throws KeyNotFoundException here, which the
                // outer catch wraps.
                mediaReqDic.Add(mediaName, mediaDic[mediaName].Item1);
                mediaResDic.Add(mediaName, mediaDic[mediaName].Item2);

                // Declared outside the loop so retries accumulate across passes; only the
                // access-time branch increments it.
                var retryCount = 0;

                while (true)
                {
                    // Other
                    try
                    {
                        // Both are reset on each pass so a retry does not inherit the flag or the
                        // seek log from the failed attempt.
                        isRetry = false;
                        seekTimeLog = null;

                        // double SEEK for avoiding deceleration of the control from LBA:0
                        {
                            // SetReadSpeed
                            var sieRequestData = new SieSetReadSpeed.RequestData
                            {
                                SpeedType = mediaReqDic[mediaName].SpeedType.HexChange2Byte().First(),
                                Speed = mediaReqDic[mediaName].Speed.HexChange2Byte(),
                            };

                            JigLogManager.Instance.SetInfoAsync("SIE SET READ SPEED. SpeedType : " + sieRequestData.SpeedType.ToString("X2") + " / Speed : " + sieRequestData.Speed.ToByteString());

                            // - Request CDB
                            var cdbSieSetReadSpeed = new SieSetReadSpeed();
                            // The returned request, with its CDB built, replaces the original and
                            // is what gets converted for the diag transport.
                            sieRequestData = cdbSieSetReadSpeed.GetRequestCdbData(sieRequestData);

                            // - Request Diag
                            var diagRequest = CdbRequestToDiagRequest(sieRequestData);

                            var diagResponse = new JigJsonDiag.ResponseData() { Judge = "finished|error" };
                            await DiagIf.TransportDriveAtapiCommand(diagRequest, diagResponse);

                            // Dummy Seek
                            await TransportDummySeekCommand(read10Length);

                            JigLogManager.Instance.SetInfoAsync("Spindle Wait 300ms.");
                            // The 300 ms pause separates the dummy read from the valid read that
                            // follows.
                            await Task.Delay(300);

                            // Valid Seek
                            await TransportDummySeekCommand(BitConverter.GetBytes(short.Parse(mediaReqDic[mediaName].Len)).Reverse().ToArray());

                        }
                        JigLogManager.Instance.SetInfoAsync("Start Trick Play Seek.");

                        var mediaReq = mediaReqDic[mediaName];
                        var mediaRes = mediaResDic[mediaName];

                        // SpeedType, Speed and StartLba are parsed as hex (Speed "1A" gives 26),
                        // while SkipLba, N, the three time values and Len are parsed as decimal;
                        // Fua is always 1.
                        var requestData = new DiagIf.StartDriveAgingRequestData()
                        {
                            AgingType = (int?)DiagIf.AgingType.TrickPlaySeek,
                            MediaType = (int?)this.GetStartDriveAgingDiscMedia(mediaName),
                            SpeedType = Convert.ToInt32(mediaReq.SpeedType, 16),
                            Speed = Convert.ToUInt32(mediaReq.Speed, 16),
                            StartLba = Convert.ToUInt32(mediaReq.StartLba, 16),
                            LbaSpace = Convert.ToUInt32(mediaReq.SkipLba),
                            NumberOfTrials = Convert.ToUInt16(mediaReq.N),
                            AgingTimeout = Convert.ToUInt32(mediaReq.AgingCountUpdateTime_C),
                            AccessLength = Convert.ToUInt32(mediaReq.Len),
                            MaxAccessTimeSpec = Convert.ToUInt32(mediaReq.MaxAccessTime_A),
                            AverageAccessTimeSpec = Convert.ToUInt32(mediaReq.AveAccessTime_B),
                            Fua = 1,
                        };

                        JigLogManager.Instance.SetInfoAsync("<<<<< agingType : " + requestData.AgingType);
                        JigLogManager.Instance.SetInfoAsync("<<<<< speedType : " + requestData.SpeedType?.ToString("X2") + "h");
                        JigLogManager.Instance.SetInfoAsync("<<<<< speed : " + requestData.Speed?.ToString("X4") + "h");
                        JigLogManager.Instance.SetInfoAsync("<<<<< startLba : " + (requestData.StartLba?.ToBytes().ToByteString() ?? string.Empty) + "h");
                        JigLogManager.Instance.SetInfoAsync("<<<<< lbaSpace : " + requestData.LbaSpace);
                        JigLogManager.Instance.SetInfoAsync("<<<<< numberOfTrials: " + requestData.NumberOfTrials);
                        JigLogManager.Instance.SetInfoAsync("<<<<< agingTimeout : " + requestData.AgingTimeout + "ms");
                        JigLogManager.Instance.SetInfoAsync("<<<<< accessLength : " + requestData.AccessLength);
                        JigLogManager.Instance.SetInfoAsync("<<<<< maxAccessTimeSpec : " + requestData.MaxAccessTimeSpec + "ms");
                        JigLogManager.Instance.SetInfoAsync("<<<<< averageAccessTimeSpec: " + requestData.AverageAccessTimeSpec + "ms");
                        JigLogManager.Instance.SetInfoAsync("<<<<< fua: " + requestData.Fua);

                        var diagResponseData = new JigJsonDiag.ResponseData() { Judge = "finished|error" };
                        // The aging runs on the drive and returns its status, error code,
                        // access-time statistics, slowdown count, last access LBA and optional
                        // seek time log in Parameter.
                        var responseData = await DiagIf.StartDriveAging(requestData, diagResponseData);
                        // The sense key, ASC and ASCQ become a key/value message pair that is
                        // logged now and added to the NG dialog on an error status.
                        var senseCode = JigNgDialogMsgMaker.Drive.SenseCode((responseData.Parameter.SenseKey, responseData.Parameter.Asc, responseData.Parameter.Ascq));

                        JigLogManager.Instance.SetInfoAsync("##### " + senseCode.key + ": " + senseCode.value);

                        // A copy of the drive's seek time log is held until the loop ends; it is
                        // stored only if the pass leaves the loop through break.
                        if (responseData.Parameter.SeekTimeLog != null)
                        {
                            seekTimeLog = new byte[responseData.Parameter.SeekTimeLog.Length];
                            Buffer.BlockCopy(responseData.Parameter.SeekTimeLog, 0, seekTimeLog, 0, seekTimeLog.Length);
                        }

                        JigLogManager.Instance.SetInfoAsync(">>>>> aveAccessTime : " + responseData.Parameter.AverageAccessTime);
                        JigLogManager.Instance.SetInfoAsync(">>>>> maxAccessTime : " + responseData.Parameter.MaxAccessTime);
                        JigLogManager.Instance.SetInfoAsync(">>>>> minAccessTime : " + responseData.Parameter.MinAccessTime);
                        JigLogManager.Instance.SetInfoAsync(">>>>> lastAccessLba : " + (responseData.Parameter.LastAccessLba?.ToBytes().ToByteString() ?? string.Empty) + "h");
                        JigLogManager.Instance.SetInfoAsync(">>>>> maxSlowdownCount : " + responseData.Parameter.MaxSlowDownCount);

                        // These are recorded before any judgment so the finally block writes the
                        // measured values even when the run fails; a null result leaves null in
                        // the row.
                        dataLogDic[DataLogKey.Max][2] = responseData.Parameter.MaxAccessTime?.ToString();
                        dataLogDic[DataLogKey.Ave][2] = responseData.Parameter.AverageAccessTime?.ToString();
                        dataLogDic[DataLogKey.SlowDownCount][2] = responseData.Parameter.MaxSlowDownCount?.ToString();

                        // Statuses other than finished and error skip both judgments and reach the
                        // break, so they count as success.
                        if (responseData.Parameter.Status.Equals(DiagFinishedStatus))
                        {
                            JigLogManager.Instance.SetInfoAsync("Judge Max Slow Down Count. Spec : " + mediaRes.MaxDecelerationNum + ", Result : " + responseData.Parameter.MaxSlowDownCount);

                            // check max deceleration
                            if (responseData.Parameter.MaxSlowDownCount > Convert.ToInt32(mediaRes.MaxDecelerationNum))
                            {
                                try
                                {
                                    var slowDownResult = "\"Slow Down Count\" exceeds the maximum value. Max";
                                    JigLogManager.Instance.SetErrorAsync(slowDownResult);
                                    // The exception is thrown and caught at once so its message
                                    // becomes the inner exception of the spec-NG custom exception
                                    // built below.
                                    throw new FormatException(slowDownResult);
                                }
                                catch (Exception ex)
                                {
                                    // This JigCustomException leaves the loop and is wrapped again
                                    // by the outermost catch, which also calls UpdateAllRetry.
                                    var customException = new JigCustomException(ex, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                                    customException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(StartDriveAging)));

                                    var specMsg = JigNgDialogMsgMaker.Common.SpecJudge("MaxSlowDownCount", $"{responseData.Parameter.MaxSlowDownCount}", mediaRes.MaxDecelerationNum ?? string.Empty);
                                    customException.AddNgDialogIndividualMessage(specMsg.key, specMsg.value, true);

                                    throw customException;
                                }
                            }
                        }
                        else if (responseData.Parameter.Status.Equals(DiagErrorStatus))
                        {
                            // Filled by JudgeDiagErrorCode and reused in every error message and,
                            // if non-empty, in the final custom exception.
                            var errorCodeMessage = string.Empty;
                            var errorResult = $"Start Drive Aging ErrorCode : 0x{responseData.Parameter.ErrorCode:X8}";

                            // Collects each access-time value that exceeded its limit, as measured
                            // value and spec limit, for the NG dialog.
                            var specNg = new Dictionary<string, Tuple<string, string>>();

                            try
                            {
                                // not Retry Error
                                if (DiagIf.JudgeDiagErrorCode(responseData.Parameter.ErrorCode.Value, DiagIf.DriveErrorCodeEnum.DriveAgingError, out errorCodeMessage))
                                {
                                    // Aging errors and aging timeouts are never retried: their
                                    // FormatException goes to the general catch below and is
                                    // reported as a command response status NG.
                                    JigLogManager.Instance.SetErrorAsync(errorResult + ", " + errorCodeMessage);
                                    throw new FormatException(errorResult + ", " + errorCodeMessage);
                                }

                                // not Retry Error
                                if (DiagIf.JudgeDiagErrorCode(responseData.Parameter.ErrorCode.Value, DiagIf.DriveErrorCodeEnum.DriveAgingTimeOutError, out errorCodeMessage))
                                {
                                    JigLogManager.Instance.SetErrorAsync(errorResult + ", " + errorCodeMessage);
                                    throw new FormatException(errorResult + ", " + errorCodeMessage);
                                }

                                // Retryable Access Over
                                if (DiagIf.JudgeDiagErrorCode(responseData.Parameter.ErrorCode.Value, DiagIf.DriveErrorCodeEnum.DriveAccessTimeOverError, out errorCodeMessage))
                                {
                                    // Access-time overruns are the only retryable case, and only
                                    // when the measured maximum or average actually exceeds the
                                    // request's limit.
                                    JigLogManager.Instance.SetErrorAsync(errorResult + ", " + errorCodeMessage);

                                    // Retryable Access Time Max Over
                                    if (responseData.Parameter.MaxAccessTime > uint.Parse(mediaReq.MaxAccessTime_A))
                                    {
                                        isRetry = true;
                                        JigLogManager.Instance.SetErrorAsync("Seek Time Max exceeds the maximum value. Result : " + Convert.ToString(responseData.Parameter.MaxAccessTime) + " /  Max : " + mediaReq.MaxAccessTime_A);

                                        specNg.Add("MaxAccessTime", new Tuple<string, string>(Convert.ToString(responseData.Parameter.MaxAccessTimeA) ?? string.Empty, mediaReq.MaxAccessTime_A));
                                    }

                                    // Retryable Access Time Average Over
                                    if (responseData.Parameter.AverageAccessTime > uint.Parse(mediaReq.AveAccessTime_B))
                                    {
                                        isRetry = true;
                                        JigLogManager.Instance.SetErrorAsync("Seek Time Average exceeds the maximum value. Result : " + Convert.ToString(responseData.Parameter.AverageAccessTime) + " /  Max : " + mediaReq.AveAccessTime_B);

                                        specNg.Add("AverageAccessTime", new Tuple<string, string>(Convert.ToString(responseData.Parameter.AverageAccessTime) ?? string.Empty, mediaReq.AveAccessTime_B));
                                    }

                                    try
                                    {
                                        // A retry needs both an exceeded limit and auto retry
                                        // turned on; an exceeded limit with auto retry off fails
                                        // at once with ArgumentException.
                                        if (isRetry)
                                        {
                                            if (isAutoRetry)
                                            {
                                                // Example with retryMax 2: the first failure raises
                                                // retryCount to 1 and continues, the second raises
                                                // it to 2, and the third fails this check and
                                                // throws.
                                                if (retryCount < retryMax)
                                                {
                                                    retryCount++;

                                                    JigLogManager.Instance.SetInfoAsync("Retry count : " + retryCount);

                                                    // continue restarts the loop from the read-speed
                                                    // setup and both seeks, not just the aging command.
                                                    continue;
                                                }
                                                else
                                                {
                                                    throw new FormatException("Exceed RetryCount. Retry Max : " + retryMax);
                                                }
                                            }
                                            else
                                            {
                                                var resultRetry = $"AutoRetry Error. [AutoRetry: {isAutoRetry}]";
                                                JigLogManager.Instance.SetErrorAsync(resultRetry);
                                                throw new ArgumentException(resultRetry);
                                            }
                                        }

                                        // Reached when the error code is an access-time overrun
                                        // but neither measured value exceeds its limit; that case
                                        // is still reported as spec NG, with no spec lines.
                                        JigLogManager.Instance.SetErrorAsync(errorResult + ", " + errorCodeMessage);
                                        throw new FormatException(errorResult + ", " + errorCodeMessage);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Every failure from the access-time branch, including the
                                        // exhausted retry, becomes a spec NG listing each exceeded
                                        // limit.
                                        var customException = new JigCustomException(ex, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                                        customException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(StartDriveAging)));

                                        // spec目視
                                        foreach (var specDic in specNg)
                                        {
                                            var specMsg = JigNgDialogMsgMaker.Common.SpecJudge(specDic.Key, specDic.Value.Item1 ?? string.Empty, specDic.Value.Item2 ?? string.Empty);
                                            customException.AddNgDialogIndividualMessage(specMsg.key, specMsg.value, true);
                                        }

                                        throw customException;
                                    }
                                }

                                // Error
                                JigLogManager.Instance.SetErrorAsync(errorResult + ", " + errorCodeMessage);
                                // Any error code not matched above ends here and is reported
                                // through the general catch.
                                throw new FormatException(errorResult + ", " + errorCodeMessage);
                            }
                            catch (JigCustomException)
                            {
                                // Without doing reprocessing
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // Plain exceptions from the error branch, including the
                                // unretryable codes and parse failures, become a command response
                                // status NG carrying the sense code, trial count, last access LBA
                                // when present and the error-code message when one was found.
                                var customException = new JigCustomException(ex, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.CommandResponseStatusNg);
                                customException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(StartDriveAging)));

                                var messageList = JigNgDialogMsgMaker.Diag.GetDiagCommandResponse(
                                    JigStoreCmdResponse.Diag.UpdateDriveFirmwareVersion.Data,
                                    responseData.Parameter.Status,
                                    responseData.Parameter.ErrorCode);

                                // Ng dialog MSG
                                customException.AddNgDialogIndividualMessage(messageList, true);

                                customException.AddNgDialogIndividualMessage(senseCode.key, "  " + senseCode.value, true);
                                customException.AddNgDialogIndividualMessage("number of trials", "  " + mediaReq.N, true);

                                if (responseData.Parameter.LastAccessLba.HasValue)
                                {
                                    if (!string.IsNullOrEmpty(responseData.Parameter.LastAccessLba.ToString()))
                                    {
                                        customException.AddNgDialogIndividualMessage("Last Access LBA", "  0x" + responseData.Parameter.LastAccessLba.Value.ToString("X8"), true);
                                    }
                                }

                                if (!String.IsNullOrEmpty(errorCodeMessage))
                                {
                                    customException.AddErrorMessage(errorCodeMessage);
                                }

                                throw customException;
                            }
                        }

                        // Leaving the loop here is the only path that keeps seekTimeLog for
                        // storing.
                        break;
                    }
                    catch
                    {
                        throw;
                    }
                }

                // A drive that returns no seek time log stores nothing.
                if (seekTimeLog != null)
                {
                    JigLogManager.Instance.SetInfoAsync("Get Seek Time Log.");
                    TrickPlaySeekTimeLog.Instance.Store(this.GetType().Name, InspectionShort, ExtractMediaName(mediaName), seekTimeLog);
                }

                // Both the dummy and the valid seek read from the request's StartLba and differ
                // only in transfer length; the local function captures mediaReqDic and mediaName
                // from the enclosing method.
                async Task TransportDummySeekCommand(byte[] len)
                {
                    var cdb = new Read();
                    var requestData = new Read.RequestData
                    {
                        LogicalBlockAddress = JigExtensions.HexChange2Byte(mediaReqDic[mediaName].StartLba),
                        TransferLength = len,
                    };

                    // The LBA row of the data log is set from each read issued, so it holds the
                    // start LBA as a byte string.
                    dataLogDic[DataLogKey.Lba][2] = requestData.LogicalBlockAddress.ToByteString();

                    JigLogManager.Instance.SetInfoAsync("READ(10). LBA : " + dataLogDic[DataLogKey.Lba][2]);

                    requestData = cdb.GetRequestCdbData(requestData);
                    var data = CdbRequestToDiagRequest(requestData);

                    var resInfo = new JigJsonDiag.ResponseData() { Judge = "finished|error" };

                    await DiagIf.TransportDriveAtapiCommand(data, resInfo);
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try, including custom exceptions already built, is
                // wrapped once more after UpdateAllRetry is called on the retry holder.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // The finally block writes all four rows whether the run succeeds or fails, each
                // name prefixed with the media name, so media "Disc1" gives "Disc1 TrickPlayMax".
                // The same store value is reused, with all three fields set before each Store
                // call.
                var store = default(DriveFtDataLog.StoreProcess);
                foreach (var row in dataLogDic)
                {
                    store.KeyName = mediaName + " " + row.Value[0];
                    store.KeyType = row.Value[1];
                    store.Value = row.Value[2];
                    DriveFtDataLog.Instance.Store(store);
                }
            }
        }

        /// <summary>
        /// Names the four data-log rows; Lba is filled by each read, the other three from the aging
        /// result.
        /// </summary>
        private enum DataLogKey
        {
            Lba = 0,
            Max,
            Ave,
            SlowDownCount,
        }
    }
}
