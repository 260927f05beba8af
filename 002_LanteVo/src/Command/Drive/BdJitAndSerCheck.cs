/*
 * Runs a two-stage jitter and symbol-error measurement on a BD disc through diagnostic ATAPI
 * commands. Each measured value is judged against an upper limit taken from the response-spec
 * dictionary, and results go to the drive data log. InnerRequestAndResponse must run first on the
 * same instance: it records its P_Jitter value and sets the flag that OuterRequestAndResponse
 * checks before comparing its own P_Jitter against it. Each stage seeks to a PSN, issues the
 * Heroic setting, measures P_Jitter once and then repeats the two-command SER measurement ten
 * times. When only a spec judgement fails, the stage retries at the next of three fixed PSNs. All
 * measurement methods write into slot 2 of the shared dataLogDic arrays, and the finally blocks of
 * both stages flush that table to DriveDataLog.
 */
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common;
using LanteVo.Common.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// Stage state lives in instance fields, so one instance must serve both the inner call and the
    /// outer call that follows it.
    /// </summary>
    class BdJitAndSerCheck : DriveBase
    {
        /// <summary>
        /// Keys into resData. Each entry's Max string is an upper limit compared with a strict
        /// greater-than, so a value equal to the limit passes; an empty or null Max disables that
        /// judgement.
        /// </summary>
        private const string PJitter = "P_Jitter";
        private const string LdcCorrMax = "LDC_Corr_max";
        private const string LdcCorrAve = "LDC_Corr_ave";
        private const string LdcFail = "LDC_Fail";
        private const string BisCorrMax = "BIS_Corr_max";
        private const string BisCorrAve = "BIS_Corr_ave";
        private const string BisFail = "BIS_Fail";
        private const string PJitterDiff = "diff_P_Jitter";

        /// <summary>
        /// Each stage has three PSNs, so retryCount runs 0, 1, 2. A judge failure at 2 throws, so
        /// each stage makes at most three attempts.
        /// </summary>
        private const int RetryMax = 2;

        /// <summary>
        /// Each attempt collects this many LDC and BIS correction ratios, and the Max and Average
        /// of those samples are what get judged.
        /// </summary>
        private const int SerLoopMax = 10;

        /// <summary>
        /// Passed as SamplingCount in both PIO error requests of every SER measurement.
        /// </summary>
        private const byte PioMeasureSamplingCount = 1;

        /// <summary>
        /// Set only after InnerRequestAndResponse finishes without throwing;
        /// OuterRequestAndResponse refuses to run while it is false.
        /// </summary>
        private bool isInnerExist = false;
        /// <summary>
        /// P_Jitter percentage from the latest inner attempt; the outer stage subtracts it from its
        /// own value, so it must be set before Value is read.
        /// </summary>
        private double? pJitInnerVal = null;

        /// <summary>
        /// Each array holds name, unit and value; only index 2 changes. It holds "-" until a
        /// measurement writes a result, and the finally blocks turn every entry into one
        /// DriveDataLog record.
        /// </summary>
        private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>
        {
            { DataLogKey.Psn, new string[]{ "PSN", "[hex]", "-" } },
            { DataLogKey.PJit, new string[]{ "BDROM_P_Jit", "[%]", "-" } },
            { DataLogKey.PJitDec, new string[]{ "BDROM_P_Jit", "[dec]", "-" } },
            { DataLogKey.PJitDiff, new string[]{ "BDROM_PJit_Diff", "[%]", "-" } },
            { DataLogKey.LdcCorrMax, new string[]{ "BDROM_LDCCorrMAX", "[dec]", "-" } },
            { DataLogKey.LdcCorrAve, new string[]{ "BDROM_LDCCorrAVE", "[dec]", "-" } },
            { DataLogKey.LdcFail, new string[]{ "BDROM_LDCFail", "[dec]", "-" } },
            { DataLogKey.BisCorrMax, new string[]{ "BDROM_BISCorrMAX", "[dec]", "-" } },
            { DataLogKey.BisCorrAve, new string[]{ "BDROM_BISCorrAVE", "[dec]", "-" } },
            { DataLogKey.BisFail, new string[]{ "BDROM_BISFail", "[dec]", "-" } },
        };

        public BdJitAndSerCheck(DiagCommand diagCommand)
            : base(diagCommand)
        {
        }

        /// <summary>
        /// Measures at the inner PSNs and retries at the next PSN on a spec failure. On success it
        /// marks the inner stage done for OuterRequestAndResponse; reqData is not read.
        /// </summary>
        public async Task InnerRequestAndResponse(Dictionary<string, JigJsonDrive.RequestData> reqData, Dictionary<string, JigJsonDrive.ResponseJitAndSerCheck> resData)
        {
            try
            {
                // Values are reset once per call, not per attempt, so a field a later attempt does
                // not write keeps the earlier attempt's value.
                foreach (var data in dataLogDic)
                {
                    data.Value[2] = "-";
                }

                var retryCount = 0;
                // One PSN per attempt, indexed by retryCount.
                var psn = new byte[][]
                {
                    // first to try
                    new byte[]{0x00, 0x10, 0x00, 0x00},
                    new byte[]{0x00, 0x18, 0x00, 0x00},
                    new byte[]{0x00, 0x20, 0x00, 0x00},
                };
                while (true)
                {
                    dataLogDic[DataLogKey.Psn][2] = "0x" + psn[retryCount].ToByteString();
                    // Operation errors (a command result other than 0x4F 0x4B) and judge errors (a
                    // value over its spec) are tracked separately, because only judge errors lead
                    // to a retry.
                    var operationError = false;
                    var judgeError = false;
                    await VuSeek(psn[retryCount]);
                    // HeroicSetting returns true on failure, so its result ORs straight into
                    // operationError.
                    operationError |= await HeroicSetting();

                    // P_Jitter
                    var (isParam, isJudge, pJitVal) = await PJitterMeasurement(psn[retryCount], resData[PJitter].Max);
                    operationError |= isParam;
                    judgeError |= isJudge;
                    // Stored even when this attempt later fails; after the loop breaks it holds
                    // the value from the passing attempt, which the outer stage compares against.
                    pJitInnerVal = pJitVal;

                    var ldcCorr = new double[SerLoopMax];
                    var bisCorr = new double[SerLoopMax];
                    JigLogManager.Instance.SetInfoAsync($"SER Measurement Issue Count : {SerLoopMax}");
                    // Each SerMeasurement issues two device commands. A sample whose first command
                    // fails contributes 0 for both ratios, and the attempt then throws after
                    // judging.
                    for (var i = 0; i < SerLoopMax; i++)
                    {
                        var (isOpeErr, isJudgeErr, ldcCorrResult, bisCorrResult) = await SerMeasurement(psn[retryCount], resData[LdcFail].Max, resData[BisFail].Max);
                        operationError |= isOpeErr;
                        judgeError |= isJudgeErr;
                        ldcCorr[i] = ldcCorrResult;
                        bisCorr[i] = bisCorrResult;
                    }

                    // Example: nine LDC ratios of 0.1 and one of 0.5 give Max 0.5 and Average
                    // 0.14.
                    dataLogDic[DataLogKey.LdcCorrMax][2] = ldcCorr.Max().ToString();
                    dataLogDic[DataLogKey.LdcCorrAve][2] = ldcCorr.Average().ToString();
                    dataLogDic[DataLogKey.BisCorrMax][2] = bisCorr.Max().ToString();
                    dataLogDic[DataLogKey.BisCorrAve][2] = bisCorr.Average().ToString();

                    // The four statistics are judged before the operation check, so NG/OK lines
                    // for all of them are logged even when the attempt is about to throw.
                    JudgeSerSpec(ldcCorr.Max(), LdcCorrMax);
                    JudgeSerSpec(ldcCorr.Average(), LdcCorrAve);
                    JudgeSerSpec(bisCorr.Max(), BisCorrMax);
                    JudgeSerSpec(bisCorr.Average(), BisCorrAve);

                    // Operation errors throw at once without moving on to the next PSN.
                    if (operationError)
                    {
                        throw new FormatException($"Operation result Error.");
                    }

                    if (!judgeError)
                    {
                        break;
                    }

                    // Example: judge errors at PSN indexes 0 and 1 raise retryCount to 2; a third
                    // judge error then throws here.
                    if (retryCount >= RetryMax)
                    {
                        throw new ArgumentException($"Auto retry Error. Max over RetryCount : {retryCount}");
                    }

                    retryCount++;

                    // Local function declared inside the loop, so it ORs into the current
                    // attempt's judgeError. Max is parsed with double.Parse, and text that fails
                    // to parse throws into the catch below.
                    void JudgeSerSpec(double result, string resKeyName)
                    {
                        var isSpec = false;
                        if (!string.IsNullOrEmpty(resData[resKeyName].Max))
                        {
                            isSpec = result > double.Parse(resData[resKeyName].Max);
                        }

                        var judgeText = $"{resKeyName} SER Measurement Judge {result} [SPEC Max{resData[resKeyName].Max}]";
                        if (isSpec)
                        {
                            JigLogManager.Instance.SetErrorAsync("NG " + judgeText);
                        }
                        else
                        {
                            JigLogManager.Instance.SetInfoAsync("OK " + judgeText);
                        }
                        judgeError |= isSpec;
                    }
                }
                
                // Reached only through the break, that is, after an attempt with neither an
                // operation nor a judge error.
                isInnerExist = true;
            }
            catch (Exception ex)
            {
                // Every failure, including ones already wrapped, is wrapped again in
                // JigCustomException after the retry holder is updated.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on both success and failure, so values never reached stay "-" in the log.
                // PJitDiff is skipped because only the outer stage computes it.
                foreach (var data in dataLogDic)
                {
                    if (data.Key == DataLogKey.PJitDiff)
                    {
                        continue;
                    }

                    var storeData = new DriveDataLog.StoreProcess();
                    storeData.KeyName = data.Value[0];
                    storeData.KeyType = data.Value[1];
                    storeData.Value = data.Value[2];
                    DriveDataLog.Instance.Store(storeData);
                }
            }
        }

        /// <summary>
        /// Second stage at the outer PSNs. It rejects the call unless the inner stage completed on
        /// this instance, and it adds a judgement on the inner-versus-outer P_Jitter difference;
        /// reqData is not read.
        /// </summary>
        public async Task OuterRequestAndResponse(Dictionary<string, JigJsonDrive.RequestData> reqData, Dictionary<string, JigJsonDrive.ResponseJitAndSerCheck> resData)
        {
            try
            {
                foreach (var data in dataLogDic)
                {
                    data.Value[2] = "-";
                }

                // Guard that must pass before pJitInnerVal.Value is read below.
                if (!isInnerExist)
                {
                    var errText = "Inner BdJitAndSerCheck is not exist.";
                    JigLogManager.Instance.SetErrorAsync(errText);
                    throw new FormatException(errText);
                }

                var retryCount = 0;
                // Outer PSNs, with the first entry tried first.
                var psn = new byte[][]
                {
                    // first to try
                    new byte[]{0x00, 0xC2, 0xC2, 0x80},
                    new byte[]{0x00, 0xC0, 0x00, 0x00},
                    new byte[]{0x00, 0xBE, 0x00, 0x00},
                };
                while (true)
                {
                    // Hex text without separators; for example, {0x00, 0xC2, 0xC2, 0x80} is logged
                    // as 0x00C2C280.
                    dataLogDic[DataLogKey.Psn][2] = "0x" + BitConverter.ToString(psn[retryCount]).Replace("-", string.Empty);
                    var operationError = false;
                    var judgeError = false;
                    await VuSeek(psn[retryCount]);
                    operationError |= await HeroicSetting();

                    // P_Jitter
                    var (isParam, isJudge, pJitVal) = await PJitterMeasurement(psn[retryCount], resData[PJitter].Max);
                    operationError |= isParam;
                    judgeError |= isJudge;
                    // Absolute difference; for example, outer 8.2 and inner 7.5 give 0.7. If the
                    // measurement returned an operation error, pJitVal is 0, but operationError is
                    // already set, so the attempt throws later.
                    var subPJitter = Math.Abs(pJitVal - pJitInnerVal.Value);
                    dataLogDic[DataLogKey.PJitDiff][2] = subPJitter.ToString();
                    JigLogManager.Instance.SetInfoAsync("diff_P_Jitter Measurement Inner Judge.");
                    // With an empty diff spec, the difference is logged but not judged.
                    if (!string.IsNullOrEmpty(resData[PJitterDiff].Max))
                    {
                        // Strict greater-than, so a difference equal to the limit passes.
                        var isDiffPjit = subPJitter > double.Parse(resData[PJitterDiff].Max);
                        var judgeTextDiffPjit = $"{PJitterDiff} Measurement Inner Judge {subPJitter} [SPEC Max{resData[PJitterDiff].Max}]";
                        if (isDiffPjit)
                        {
                            JigLogManager.Instance.SetErrorAsync("NG " + judgeTextDiffPjit);
                        }
                        else
                        {
                            JigLogManager.Instance.SetInfoAsync("OK " + judgeTextDiffPjit);
                        }

                        judgeError |= isDiffPjit;
                    }

                    var ldcCorr = new double[SerLoopMax];
                    var bisCorr = new double[SerLoopMax];
                    JigLogManager.Instance.SetInfoAsync($"SER Measurement Issue Count : {SerLoopMax}");
                    for (var i = 0; i < SerLoopMax; i++)
                    {
                        var (isOpeErr, isJudgeErr, ldcCorrResult, bisCorrResult) = await SerMeasurement(psn[retryCount], resData[LdcFail].Max, resData[BisFail].Max);
                        operationError |= isOpeErr;
                        judgeError |= isJudgeErr;
                        ldcCorr[i] = ldcCorrResult;
                        bisCorr[i] = bisCorrResult;
                    }

                    dataLogDic[DataLogKey.LdcCorrMax][2] = ldcCorr.Max().ToString();
                    dataLogDic[DataLogKey.LdcCorrAve][2] = ldcCorr.Average().ToString();
                    dataLogDic[DataLogKey.BisCorrMax][2] = bisCorr.Max().ToString();
                    dataLogDic[DataLogKey.BisCorrAve][2] = bisCorr.Average().ToString();

                    JudgeSerSpec(ldcCorr.Max(), LdcCorrMax);
                    JudgeSerSpec(ldcCorr.Average(), LdcCorrAve);
                    JudgeSerSpec(bisCorr.Max(), BisCorrMax);
                    JudgeSerSpec(bisCorr.Average(), BisCorrAve);

                    // Same retry rules as the inner stage: operation errors throw at once, and
                    // judge errors move on to the next PSN until index 2.
                    if (operationError)
                    {
                        throw new FormatException("Operation result Error.");
                    }

                    if (!judgeError)
                    {
                        break;
                    }

                    if (retryCount >= RetryMax)
                    {
                        throw new ArgumentException($"Auto retry Error. Max over RetryCount : {retryCount}");
                    }

                    retryCount++;

                    void JudgeSerSpec(double result, string resKeyName)
                    {
                        var isSpec = false;
                        if (!string.IsNullOrEmpty(resData[resKeyName].Max))
                        {
                            isSpec = result > double.Parse(resData[resKeyName].Max);
                        }

                        var judgeText = $"{resKeyName} SER Measurement Judge {result} [SPEC Max{resData[resKeyName].Max}]";
                        if (isSpec)
                        {
                            JigLogManager.Instance.SetErrorAsync("NG " + judgeText);
                        }
                        else
                        {
                            JigLogManager.Instance.SetInfoAsync("OK " + judgeText);
                        }
                        judgeError |= isSpec;
                    }
                }
            }
            catch (Exception ex)
            {
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // Every key except PJitDiff gets an _Out suffix, so outer records are stored under
                // names distinct from the inner ones. PJitDiff is stored only here and keeps its
                // plain name.
                foreach (var data in dataLogDic)
                {
                    var storeData = new DriveDataLog.StoreProcess();
                    storeData.KeyName = data.Value[0];
                    if (data.Key != DataLogKey.PJitDiff)
                    {
                        storeData.KeyName += "_Out";
                    }

                    storeData.KeyType = data.Value[1];
                    storeData.Value = data.Value[2];
                    DriveDataLog.Instance.Store(storeData);
                }
            }
        }

        /// <summary>
        /// Seeks to the given PSN. The response is not inspected, so only an exception from the
        /// transport stops the stage here. JigCustomException passes through unchanged, and any
        /// other exception is wrapped.
        /// </summary>
        private async Task VuSeek(byte[] psn)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync($"VU SEEK.");
                var vuSeek = new VuSeek();
                var reqCdbData = new VuSeek.RequestData
                {
                    Speed = 0x02,
                    Pause = vuSeek.PauseOff,
                    PsnMsf = psn,
                };
                reqCdbData = vuSeek.GetRequestCdbData(reqCdbData);
                var reqDiag = CdbRequestToDiagRequest(reqCdbData);
                await DiagIf.TransportDriveAtapiCommand(reqDiag);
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
        /// Sends the Heroic setting command and returns true when the two result bytes are not 0x4F
        /// and 0x4B. It has no catch, so transport exceptions reach the caller's handler unwrapped.
        /// </summary>
        private async Task<bool> HeroicSetting()
        {
            JigLogManager.Instance.SetInfoAsync($"Heroic Control.");
            var heroic = new HeroicSetting();
            var reqCdbData = heroic.GetRequestCdbData();
            var reqDiag = CdbRequestToDiagRequest(reqCdbData);
            var resDiag = await DiagIf.TransportDriveAtapiCommand(reqDiag);
            var resCdbData = heroic.ExtractResponseCdbData(resDiag.TransferData);
            var JudgeText = $"Heroic Control. Result : {resCdbData.ResultData.ResultData[0].ToString("X2")}{resCdbData.ResultData.ResultData[1].ToString("X2")}";
            if (resCdbData.ResultData.ResultData[0] != 0x4F || resCdbData.ResultData.ResultData[1] != 0x4B)
            {
                JigLogManager.Instance.SetErrorAsync("NG " + JudgeText);
                return true;
            }

            JigLogManager.Instance.SetInfoAsync("OK " + JudgeText);
            return false;
        }

        /// <summary>
        /// Measures P_Jitter once at the PSN. It returns (true, false, 0) on a bad command result;
        /// otherwise it returns (false, over-spec, percentage) and writes both the raw and
        /// percentage values into dataLogDic.
        /// </summary>
        private async Task<(bool isErr, bool isJudge, double pJitVal)> PJitterMeasurement(byte[] psn, string pJitterMax)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync($"P_Jitter Measurement.");
                var jitterMeasure = new JitterMeasure();
                // Mode combines the two mode values by addition and casts the sum to byte.
                var reqCdbData = new JitterMeasure.RequestData
                {
                    Jitter = jitterMeasure.PJitter,
                    Address = psn,
                    Mode = (byte)(jitterMeasure.SieMode + jitterMeasure.OnlyMeasureOneRevolution),
                };
                reqCdbData = jitterMeasure.GetRequestCdbData(reqCdbData);
                var reqDiag = CdbRequestToDiagRequest(reqCdbData);
                var resDiag = await DiagIf.TransportDriveAtapiCommand(reqDiag);
                var resCdbData = jitterMeasure.ExtractResponseCdbData(resDiag.TransferData);
                var JudgeText = $"P_Jitter Measurement. Result : {resCdbData.ResultData.ResultData[0].ToString("X2")}{resCdbData.ResultData.ResultData[1].ToString("X2")}";
                if (resCdbData.ResultData.ResultData[0] != 0x4F || resCdbData.ResultData.ResultData[1] != 0x4B)
                {
                    JigLogManager.Instance.SetErrorAsync("NG " + JudgeText);
                    return (true, false, 0);
                }

                JigLogManager.Instance.SetInfoAsync("OK " + JudgeText);

                // judge
                var isPjit = false;
                // Big-endian 16-bit raw value from the first two bytes; for example, 0x7E and 0x90
                // give 32400.
                var num = (ushort)((resCdbData.JitterValueData.ResultData[0] << 8) | resCdbData.JitterValueData.ResultData[1]);
                // Percentage is sqrt(num / 45² / 2⁶) × 100; for num 32400 this is sqrt(16 / 64) ×
                // 100 = 50.
                var pJit = Math.Sqrt((num / Math.Pow(45, 2)) / Math.Pow(2, 6)) * 100;
                dataLogDic[DataLogKey.PJitDec][2] = num.ToString();
                dataLogDic[DataLogKey.PJit][2] = pJit.ToString();
                // An empty limit leaves isPjit false, so the value is logged as OK without any
                // check.
                if (!string.IsNullOrEmpty(pJitterMax))
                {
                    isPjit = pJit > double.Parse(pJitterMax);
                }

                JudgeText = $"{PJitter} Measurement {pJit}% [SPEC Max{pJitterMax}%]";
                if (isPjit)
                {
                    JigLogManager.Instance.SetErrorAsync("NG " + JudgeText);
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("OK " + JudgeText);
                }
                return (false, isPjit, pJit);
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
        /// Takes one SER sample at the PSN with two PIO error measurements. The first yields the
        /// LDC and BIS correction ratios and the LDC fail count; the second yields the BIS fail
        /// count. A bad result on either marks an operation error, but the other command still
        /// runs, and the ratios stay 0 when the first one fails.
        /// </summary>
        private async Task<(bool isErr, bool isJudge, double ldcVal, double bisVal)> SerMeasurement(byte[] psn, string ldcFailMax, string bisFailMax)
        {
            try
            {
                var operationError = false;
                var judgeError = false;
                double ldcResult = 0;
                double bisResult = 0;

                // One builder serves both requests; only BisSelect differs between them.
                var errorMeasure = new PioErrorMeasure();
                JigLogManager.Instance.SetInfoAsync($"SER Measurement 1st.");
                var reqCdbData = new PioErrorMeasure.RequestData
                {
                    Address = psn,
                    SamplingCount = PioMeasureSamplingCount,
                    BisSelect = errorMeasure.BisErrorCollectionCount,
                };
                reqCdbData = errorMeasure.GetRequestCdbData(reqCdbData, PioErrorMeasure.Media.Bd);
                var reqDiag = CdbRequestToDiagRequest(reqCdbData);
                var resDiag = await DiagIf.TransportDriveAtapiCommand(reqDiag);
                var resCdbData = errorMeasure.ExtractBdResponseCdbData(resDiag.TransferData);
                var JudgeText = $"SER Measurement 1st. Result : {resCdbData.ResultData.ResultData[0].ToString("X2")}{resCdbData.ResultData.ResultData[1].ToString("X2")}";
                if (resCdbData.ResultData.ResultData[0] != 0x4F || resCdbData.ResultData.ResultData[1] != 0x4B)
                {
                    JigLogManager.Instance.SetErrorAsync("NG " + JudgeText);
                    operationError = true;
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("OK " + JudgeText);

                    // judge1st
                    var ldcCorrect = (ushort)((resCdbData.LdcErrorCorrectionCount.ResultData[2] << 8) | resCdbData.LdcErrorCorrectionCount.ResultData[3]);
                    // The LDC count is read big-endian from bytes 2 and 3 and divided by 75392;
                    // for example, 37696 gives 0.5.
                    ldcResult = ldcCorrect / 75392.0;
                    var bisErr = (ushort)((resCdbData.BisCount.ResultData[0] << 8) | resCdbData.BisCount.ResultData[1]);
                    // The BIS count comes from bytes 0 and 1 divided by 1488; for example, 744
                    // gives 0.5.
                    bisResult = bisErr / 1488.0;
                    var isLdcFail = false;
                    var ldcErrCorrectFail = (ushort)((resCdbData.LdcErrorCorrectionFailCount.ResultData[2] << 8) | resCdbData.LdcErrorCorrectionFailCount.ResultData[3]);
                    // Each of the ten calls overwrites this, so the log keeps only the fail count
                    // from the latest sample whose first command succeeded.
                    dataLogDic[DataLogKey.LdcFail][2] = ldcErrCorrectFail.ToString();
                    if (!string.IsNullOrEmpty(ldcFailMax))
                    {
                        // int.Parse means a limit such as 1.5 throws FormatException, which is
                        // wrapped below.
                        isLdcFail = ldcErrCorrectFail > int.Parse(ldcFailMax);
                    }

                    JudgeText = $"{LdcFail} SER Measurement {ldcErrCorrectFail} [SPEC Max{ldcFailMax}]";
                    if (isLdcFail)
                    {
                        JigLogManager.Instance.SetErrorAsync("NG " + JudgeText);
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + JudgeText);
                    }
                    judgeError |= isLdcFail;
                }

                JigLogManager.Instance.SetInfoAsync($"SER Measurement 2nd.");
                reqCdbData = new PioErrorMeasure.RequestData
                {
                    Address = psn,
                    SamplingCount = PioMeasureSamplingCount,
                    BisSelect = errorMeasure.BisErrorCollectionFailCount,
                };
                reqCdbData = errorMeasure.GetRequestCdbData(reqCdbData, PioErrorMeasure.Media.Bd);
                reqDiag = CdbRequestToDiagRequest(reqCdbData);
                resDiag = await DiagIf.TransportDriveAtapiCommand(reqDiag);
                resCdbData = errorMeasure.ExtractBdResponseCdbData(resDiag.TransferData);
                JudgeText = $"SER Measurement 2nd. Result : {resCdbData.ResultData.ResultData[0].ToString("X2")}{resCdbData.ResultData.ResultData[1].ToString("X2")}";
                if (resCdbData.ResultData.ResultData[0] != 0x4F || resCdbData.ResultData.ResultData[1] != 0x4B)
                {
                    JigLogManager.Instance.SetErrorAsync("NG " + JudgeText);
                    operationError = true;
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("OK " + JudgeText);

                    // judge2nd
                    var isBisFail = false;
                    // Read from the same BisCount field as in the first request, but this request
                    // used a different BisSelect. The value here is judged against bisFailMax and
                    // logged as BIS_Fail.
                    var bisErrFail = (ushort)((resCdbData.BisCount.ResultData[0] << 8) | resCdbData.BisCount.ResultData[1]);
                    dataLogDic[DataLogKey.BisFail][2] = bisErrFail.ToString();
                    if (!string.IsNullOrEmpty(bisFailMax))
                    {
                        isBisFail = bisErrFail > int.Parse(bisFailMax);
                    }

                    JudgeText = $"{BisFail} SER Measurement {bisErrFail} [SPEC Max{bisFailMax}]";
                    if (isBisFail)
                    {
                        JigLogManager.Instance.SetErrorAsync("NG " + JudgeText);
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + JudgeText);
                    }
                    judgeError |= isBisFail;
                }

                // Ratios go back to the caller for Max and Average statistics, while the fail
                // counts are judged here for each sample.
                return (operationError, judgeError, ldcResult, bisResult);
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
        /// Identifies each logged quantity in dataLogDic; PJitDiff is written only by the outer
        /// stage.
        /// </summary>
        private enum DataLogKey
        {
            Psn,
            PJit,
            PJitDec,
            PJitDiff,
            LdcCorrMax,
            LdcCorrAve,
            LdcFail,
            BisCorrMax,
            BisCorrAve,
            BisFail,
        }
    }
}
