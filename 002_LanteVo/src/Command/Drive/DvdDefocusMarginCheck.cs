/*
 * Measures DVD jitter with the focus balance (FBal) shifted up and down from the drive's current
 * value, and checks each result against spec maxima. RequestAndResponse runs the sequence for one
 * seek position. It reads the current FBal with GetFb, seeks with VuSeek, writes FBal plus Step
 * with SetFb, sends Heroic, and takes a DC and a P jitter reading through JitterMeasurement. It
 * then repeats with FBal minus Step and restores the original FBal between and after the two
 * halves. Each helper wraps one ATAPI CDB command sent through DiagIf. All helpers except VuSeek
 * throw JigCustomException unless the result bytes equal ResultOk. Readings collect in the shared
 * dataLogDic, which Store writes to DriveDataLog in a finally block whether the check passes or
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Command.Cdb;
using LanteVo.Common;
using LanteVo.Common.Log;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// dataLogDic is instance state shared by every call on the same instance; RequestAndResponse
    /// resets its values at the start of each run.
    /// </summary>
    internal class DvdDefocusMarginCheck : DriveBase
    {
        #region Parameter

        /// <summary>
        /// The member order sets the order in which positions are tried, because Enum.GetValues
        /// returns them by value. The member count, three, is also the retry limit checked after
        /// the loop.
        /// </summary>
        public enum SeekPosition
        {
            Init,
            First,
            Second,
        }

        /// <summary>
        /// Four-byte target for each position. The same array is sent as PsnMsf to VuSeek and as
        /// Address to JitterMeasurement, and its hex string is logged as the PSN.
        /// </summary>
        private Dictionary<SeekPosition, byte[]> seekPosition = new Dictionary<SeekPosition, byte[]>()
        {
            { SeekPosition.Init, new byte[] { 0x00, 0x03, 0x00, 0x00 } },
            { SeekPosition.First, new byte[] { 0x00, 0x04, 0x00, 0x00 } },
            { SeekPosition.Second, new byte[] { 0x00, 0x05, 0x00, 0x00 } },
        };

        private enum DataLogKey
        {
            Psn,
            DcJitterP,
            PJitterP,
            DcJitterN,
            PJitterN,
        }

        /// <summary>
        /// Each entry is {log key name, unit label, value}, and only index 2 changes. Values are
        /// set as each reading finishes and are not cleared between seek positions. If a retry
        /// fails earlier than the previous position did, the later readings from the previous
        /// position stay in place.
        /// </summary>
        private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>()
        {
            { DataLogKey.Psn, new string[] { "DVD_DefocusMargin_PSN","[hex]","-" } }, /*save PSN : hex value*/
            { DataLogKey.DcJitterP, new string[] { "DVD_DefocusMargin_DCJitterP","[%]","-" }},
            { DataLogKey.PJitterP, new string[] { "DVD_DefocusMargin_PJitterP","[%]","-" }},
            { DataLogKey.DcJitterN, new string[] { "DVD_DefocusMargin_DCJitterN","[%]","-" }},
            { DataLogKey.PJitterN, new string[] { "DVD_DefocusMargin_PJitterN","[%]","-" }},
        };

        #endregion

        public DvdDefocusMarginCheck(DiagCommand diagCommand) : base(diagCommand)
        {

        }

        /// <summary>
        /// Offset applied to the 16-bit FBal in both directions: 0x0500 = 1280.
        /// </summary>
        private ushort Step
        {
            get { return 0b0000_0101_0000_0000; }
        }

        /// <summary>
        /// Scale for raw DC jitter readings before the square root. For example, raw 1000 gives
        /// sqrt(38.146973) ≈ 6.18.
        /// </summary>
        private double JitterCoefficient
        {
            get { return 0.038146973; } /*JitterDataConverterCoefficient*/
        }

        public async Task RequestAndResponse(Dictionary<string, JigJsonDrive.AutoRetryRequestData> reqData, Dictionary<string, JigJsonDrive.ResponseDefocusMarginCheck> resData)
        {
            var className = this.GetType().Name;
            var funcName = "RequestAndResponse";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                // Resetting to "-" stops values from an earlier run on this instance being stored
                // again for readings this run never reaches.
                foreach(var item in dataLogDic)
                {
                    item.Value[2] = "-";
                }

                // retry counts attempts from 1 and rises only on failures with auto-retry on.
                // Three failures in a row leave it at 4, which exceeds the position count and
                // raises the error after the loop.
                var retry = 1;
                var isAutoRetry = reqData["AutoRetry"].IsAutoRetry;
                var isError = true;
                var errmsg = new List<(string, string)>();

                // The loop reaches the next position only through continue, after a failed check
                // with auto-retry on. A position that passes all four checks hits the final break,
                // so the remaining positions are skipped.
                foreach (SeekPosition position in Enum.GetValues(typeof(SeekPosition)))
                {
                    // These are reset per position, so after the loop isError and errmsg describe
                    // only the last position tried.
                    isError = false;
                    errmsg.Clear();

                    var diagIf = new DiagIf(DiagCommand);

                    // Read before the seek and the shift, this is the baseline that every
                    // SetFb(diagIf, fbalInit) below restores.
                    var fbalInit = await GetFb(diagIf);
                    await VuSeek(diagIf, seekPosition[position]);
                    JigLogManager.Instance.SetInfoAsync($"VU SEEK. PSN : {seekPosition[position].ToByteString()}");
                    // Records the PSN of the current position; a retry at the next position
                    // overwrites it.
                    dataLogDic[DataLogKey.Psn][2] = seekPosition[position].ToByteString();
                    // On a little-endian host, reading the reversed bytes decodes the FBal as
                    // big-endian; Step is then added, and the ushort cast wraps on overflow.
                    // Example: fbalInit {0x12,0x34} gives 0x1234 = 4660, plus 1280 = 5940 =
                    // 0x1734.
                    var setFb = (ushort)(BitConverter.ToUInt16(fbalInit.Reverse().ToArray(), 0) + Step);
                    // Converts back to big-endian bytes for the drive, so 5940 becomes
                    // {0x17,0x34}.
                    var tempByteArr = BitConverter.GetBytes(setFb).Reverse().ToArray();
                    JigLogManager.Instance.SetInfoAsync($"FBal Target: {setFb}");
                    await SetFb(diagIf, tempByteArr);
                    // Heroic is sent after each FBal change and again before each P jitter
                    // reading.
                    await Heroic(diagIf);

                    // JitterMeasure is created here only to supply its DcJitter and PJitter
                    // selector bytes.
                    var jm = new JitterMeasure();
                    var dcJitterPData = await JitterMeasurement(diagIf, jm.DcJitter, seekPosition[position]);
                    // The raw reading is decoded big-endian, the same way as the FBal value.
                    var dcJitterP = BitConverter.ToUInt16(dcJitterPData.Reverse().ToArray(), 0);
                    var calcDcJitterP = Math.Pow(dcJitterP * JitterCoefficient, 0.5);
                    JigLogManager.Instance.SetInfoAsync($"DC-Jitter-P value: {dcJitterP}");
                    dataLogDic[DataLogKey.DcJitterP][2] = calcDcJitterP.ToString(); /*save DC-Jitter-P : TEXT value*/
                    // Spec Max is held as text and parsed for the comparison; a value equal to Max
                    // passes.
                    var message = $"DC-Jitter-P: {calcDcJitterP} SPEC[{resData["DC-Jitter-P"].Max}]";
                    if (calcDcJitterP > Convert.ToDouble(resData["DC-Jitter-P"].Max))
                    {
                        isError = true;
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("DC-Jitter-P", calcDcJitterP.ToString(), resData["DC-Jitter-P"].Max));
                        // With auto-retry on, the baseline FBal is restored before moving to the
                        // next position. Without it, the loop stops and the check after the loop
                        // throws.
                        if (isAutoRetry)
                        {
                            await SetFb(diagIf, fbalInit);
                            JigLogManager.Instance.SetInfoAsync($"Retry {message}");
                            retry++;
                            continue;
                        }
                        else
                        {
                            JigLogManager.Instance.SetErrorAsync($"NG {message}");
                            break;
                        }
                    }
                    JigLogManager.Instance.SetInfoAsync($"{message}");

                    await Heroic(diagIf);

                    var pJitterPData = await JitterMeasurement(diagIf, jm.PJitter, seekPosition[position]);
                    var pJitterP = BitConverter.ToUInt16(pJitterPData.Reverse().ToArray(), 0);
                    JigLogManager.Instance.SetInfoAsync($"P-Jitter-P value: {pJitterP}");
                    // P jitter scale is sqrt(raw / 28² / 2⁶) × 100, which is sqrt(raw / 50176) ×
                    // 100. Example: raw 2007 gives 0.04, then 0.2, then 20.0.
                    var calcPJitterP = Math.Pow(pJitterP / Math.Pow(0x1C, 2) / Math.Pow(2, 6), 0.5) * 100;
                    dataLogDic[DataLogKey.PJitterP][2] = calcPJitterP.ToString(); /*save P-Jitter-P : TEXT value*/
                    message = $"P-Jitter-P:{calcPJitterP} SPEC:[{resData["P-Jitter-P"].Max}]";
                    if (calcPJitterP > Convert.ToDouble(resData["P-Jitter-P"].Max))
                    {
                        isError = true;
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("P-Jitter-P", calcPJitterP.ToString(), resData["P-Jitter-P"].Max));
                        if (isAutoRetry)
                        {
                            await SetFb(diagIf, fbalInit);
                            JigLogManager.Instance.SetInfoAsync($"Retry {message}");
                            retry++;
                            continue;
                        }
                        else
                        {
                            JigLogManager.Instance.SetErrorAsync($"NG {message}");
                            break;
                        }
                    }
                    JigLogManager.Instance.SetInfoAsync(message);

                    // Restoring the baseline and seeking again makes the negative half start from
                    // the same state as the positive half.
                    await SetFb(diagIf, fbalInit);
                    await VuSeek(diagIf, seekPosition[position]);

                    // Here the baseline is read as a signed 16-bit value, Step is subtracted, and
                    // the result is cast to ushort, wrapping below zero. Example: 0x1234 = 4660,
                    // minus 1280 = 3380 = 0x0D34; 0x0100 = 256, minus 1280 = −1024, which wraps to
                    // 0xFC00.
                    var setFb02 = (ushort)(BitConverter.ToInt16(fbalInit.Reverse().ToArray(), 0) - Step);
                    var ubyteArr = BitConverter.GetBytes(setFb02).Reverse().ToArray();
                    await SetFb(diagIf, ubyteArr);
                    await Heroic(diagIf);

                    var dcJitterNData = await JitterMeasurement(diagIf, jm.DcJitter, seekPosition[position]);
                    var dcJitterN = BitConverter.ToUInt16(dcJitterNData.Reverse().ToArray(), 0);
                    // Uses the same DC scaling as the positive half.
                    var calcDcJitterN = Math.Pow(dcJitterN * JitterCoefficient, 0.5);
                    JigLogManager.Instance.SetInfoAsync($"DC-Jitter-N value: {dcJitterN}");
                    dataLogDic[DataLogKey.DcJitterN][2] = calcDcJitterN.ToString(); /*save DC-Jitter-N :TEXT value*/
                    message = $"DC-Jitter-N:{calcDcJitterN} SPEC:[{resData["DC-Jitter-N"].Max}]";
                    if (calcDcJitterN > Convert.ToDouble(resData["DC-Jitter-N"].Max))
                    {
                        isError = true;
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("DC-Jitter-N", calcDcJitterN.ToString(), resData["DC-Jitter-N"].Max));
                        if (isAutoRetry)
                        {
                            await SetFb(diagIf, fbalInit);
                            JigLogManager.Instance.SetInfoAsync($"Retry {message}");
                            retry++;
                            continue;
                        }
                        else
                        {
                            JigLogManager.Instance.SetErrorAsync($"NG {message}");
                            break;
                        }
                    }
                    JigLogManager.Instance.SetInfoAsync($"{message}");

                    await Heroic(diagIf);

                    var pJitterNData = await JitterMeasurement(diagIf, jm.PJitter, seekPosition[position]);
                    var pJitterN = BitConverter.ToUInt16(pJitterNData.Reverse().ToArray(), 0);
                    JigLogManager.Instance.SetInfoAsync($"P-Jitter-N value: {pJitterN}");
                    // Uses the same P scaling as the positive half.
                    var calcPJitterN = (Math.Pow(pJitterN / Math.Pow(0x1C, 2) / Math.Pow(2, 6), 0.5) * 100);
                    dataLogDic[DataLogKey.PJitterN][2] = calcPJitterN.ToString(); /*save P-Jitter-N : TEXT value*/
                    message = $"P-Jitter-N: {calcPJitterN} SPEC:[{resData["P-Jitter-N"].Max}]";
                    if (calcPJitterN > Convert.ToDouble(resData["P-Jitter-N"].Max))
                    {
                        isError = true;
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("P-Jitter-N", calcPJitterN.ToString(), resData["P-Jitter-N"].Max));
                        if (isAutoRetry)
                        {
                            await SetFb(diagIf, fbalInit);
                            JigLogManager.Instance.SetInfoAsync($"Retry {message}");
                            retry++;
                            continue;
                        }
                        else
                        {
                            JigLogManager.Instance.SetErrorAsync($"NG {message}");
                            break;
                        }
                    }
                    JigLogManager.Instance.SetInfoAsync($"{message}");

                    // Restores the baseline FBal once all four readings have passed.
                    await SetFb(diagIf, fbalInit);

                    // A full pass ends the loop at this position.
                    break;
                }

                // Fails when a check failed without auto-retry, or when auto-retry used up every
                // position (retry reaches 4 after three failures). With auto-retry, a pass at the
                // second position leaves retry at 2 and no error.
                if ((isAutoRetry == false && isError) || retry > Enum.GetNames(typeof(SeekPosition)).Length)
                {
                    // The ArgumentException is thrown and caught locally so it becomes the inner
                    // exception of a JigCustomException tagged as a spec NG.
                    try
                    {
                        var message = $"Retry Error. [RetryCount: {retry} / AutoRetry: {isAutoRetry}]";
                        JigLogManager.Instance.SetErrorAsync(message);
                        throw new ArgumentException(message);
                    }
                    catch(Exception ex)
                    {
                        var jcex = new JigCustomException(ex, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                        jcex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        // Adds each spec message from the last position tried to the NG dialog.
                        foreach(var errmsgitem in errmsg)
                        {
                            var (errorMsg, specData) = errmsgitem;
                            jcex.AddNgDialogIndividualMessage(errorMsg, specData, true);
                        }

                        throw jcex;
                    }
                }
            }
            catch(Exception ex)
            {
                // Every failure reaches this catch, including the spec JigCustomException above,
                // and is wrapped once more after the retry holder is updated.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // Store runs on both success and failure, so every reading taken is logged.
                Store();
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Reads the drive's current FBal with one CDB command and returns the FbalInitData bytes.
        /// RequestAndResponse decodes them as a big-endian value and later restores them as they
        /// are.
        /// </summary>
        private async Task<Byte[]> GetFb(DiagIf diagIf)
        {
            var className = this.GetType().Name;
            var funcName = "GetFb";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                var getFb = new GetFb();
                var cdbData = getFb.GetRequestCdbData();

                var reqDiagData = CdbRequestToDiagRequest(cdbData);

                var resDiagData = await diagIf.TransportDriveAtapiCommand(reqDiagData);

                var resCdbData = getFb.ExtractResponseCdbData(resDiagData.TransferData);
                JigLogManager.Instance.SetInfoAsync($"Result Data:{resCdbData.ResultData.ResultData.ToByteString()}");
                // Any result bytes other than ResultOk count as a command failure.
                if (ResultOk.SequenceEqual(resCdbData.ResultData.ResultData) == false)
                {
                    // Throwing and catching locally builds a JigCustomException with the
                    // FormatException inside. It is tagged as a CDB response NG and carries the
                    // command name and result bytes for the NG dialog.
                    try
                    {
                        throw new FormatException("Judgement is false.");
                    }
                    catch (Exception ex)
                    {
                        var jcex = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jcex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jcex.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        var (individualMessageCdbResult, specDataCdbResult) = JigNgDialogMsgMaker.Drive.CdbCommandResult(resCdbData.ResultData.ResultData);
                        jcex.AddNgDialogIndividualMessage(individualMessageCdbResult, specDataCdbResult, true);
                        throw jcex;
                    }
                }
                JigLogManager.Instance.SetInfoAsync($"FBal Init:{resCdbData.FbalInitData.ResultData.ToByteString()}");

                return resCdbData.FbalInitData.ResultData;
            }
            catch (JigCustomException)
            {
                // Already-built exceptions pass through unchanged; any other exception is wrapped
                // once below.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Sends the HeroicSetting command with no parameters, checks only its result bytes and
        /// returns nothing.
        /// </summary>
        private async Task Heroic(DiagIf diagIf)
        {
            var className = this.GetType().Name;
            var funcName = "Heroic";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                var heroicSetting = new HeroicSetting();
                var cdbData = heroicSetting.GetRequestCdbData();

                var reqDiagData = CdbRequestToDiagRequest(cdbData);

                var resDiagData = await diagIf.TransportDriveAtapiCommand(reqDiagData);

                var resCdbData = heroicSetting.ExtractResponseCdbData(resDiagData.TransferData);
                JigLogManager.Instance.SetInfoAsync($"Result Data:{resCdbData.ResultData.ResultData.ToByteString()}");
                if (ResultOk.SequenceEqual(resCdbData.ResultData.ResultData) == false)
                {
                    try
                    {
                        throw new FormatException("Judgement is false.");
                    }
                    catch (Exception ex)
                    {
                        var jcex = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jcex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jcex.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        var (individualMessageCdbResult, specDataCdbResult) = JigNgDialogMsgMaker.Drive.CdbCommandResult(resCdbData.ResultData.ResultData);
                        jcex.AddNgDialogIndividualMessage(individualMessageCdbResult, specDataCdbResult, true);
                        throw jcex;
                    }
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
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Seeks to psnMsf at speed 0x02 with pause off. Unlike the other helpers, it judges no
        /// result bytes, so failure here comes only from exceptions.
        /// </summary>
        private async Task VuSeek(DiagIf diagIf, byte[] psnMsf)
        {
            var className = this.GetType().Name;
            var funcName = "VuSeek";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                var vuSeek = new VuSeek();
                var reqCdbData = new VuSeek.RequestData()
                {
                    Speed = 0x02,
                    Pause = vuSeek.PauseOff,
                    PsnMsf = psnMsf
                };
                var cdbData = vuSeek.GetRequestCdbData(reqCdbData);

                var reqDiagData = CdbRequestToDiagRequest(cdbData);

                var resDiagData = await diagIf.TransportDriveAtapiCommand(reqDiagData);

                var resCdbData = vuSeek.ExtractResponseCdbData(resDiagData.TransferData);
                // Waits 50 ms after the seek before returning; the caller then logs the PSN and
                // sets FBal.
                await Task.Delay(50);
                return;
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
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Writes fb as the FBal field of a SetFb CDB. Callers pass either the baseline from GetFb
        /// or a shifted two-byte big-endian value.
        /// </summary>
        private async Task SetFb(DiagIf diagIf, byte[] fb)
        {
            var className = this.GetType().Name;
            var funcName = "SetFb";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                var setFb = new SetFb();
                var reqCdbData = new SetFb.RequestData()
                {
                    FBal = fb,
                };
                var cdbData = setFb.GetRequestCdbData(reqCdbData);

                var reqDiagData = CdbRequestToDiagRequest(cdbData);

                var resDiagData = await diagIf.TransportDriveAtapiCommand(reqDiagData);

                var resCdbData = setFb.ExtractResponseCdbData(resDiagData.TransferData);
                JigLogManager.Instance.SetInfoAsync($"Result Data:{resCdbData.ResultData.ResultData.ToByteString()}");
                if (ResultOk.SequenceEqual(resCdbData.ResultData.ResultData) == false)
                {
                    try
                    {
                        throw new FormatException("Judgement is false.");
                    }
                    catch (Exception ex)
                    {
                        var jcex = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jcex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jcex.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        var (individualMessageCdbResult, specDataCdbResult) = JigNgDialogMsgMaker.Drive.CdbCommandResult(resCdbData.ResultData.ResultData);
                        jcex.AddNgDialogIndividualMessage(individualMessageCdbResult, specDataCdbResult, true);
                        throw jcex;
                    }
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
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// jitter selects the measurement type (JitterMeasure.DcJitter or PJitter), and address is
        /// the seek-position bytes. It measures one revolution and returns the raw JitterValueData
        /// bytes, which callers decode big-endian and scale.
        /// </summary>
        private async Task<Byte[]> JitterMeasurement(DiagIf diagIf, byte jitter, byte[] address)
        {
            var className = this.GetType().Name;
            var funcName = "JitterMeasurement";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                var jitterMeasure = new JitterMeasure();
                var reqCdbData = new JitterMeasure.RequestData()
                {
                    Jitter = jitter,
                    Address = address,
                    Mode = jitterMeasure.OnlyMeasureOneRevolution,
                };
                var cdbData = jitterMeasure.GetRequestCdbData(reqCdbData);

                var reqDiagData = CdbRequestToDiagRequest(cdbData);

                var resDiagData = await diagIf.TransportDriveAtapiCommand(reqDiagData);

                var resCdbData = jitterMeasure.ExtractResponseCdbData(resDiagData.TransferData);
                JigLogManager.Instance.SetInfoAsync($"Result Data:{resCdbData.ResultData.ResultData.ToByteString()}");
                if (ResultOk.SequenceEqual(resCdbData.ResultData.ResultData) == false)
                {
                    try
                    {
                        throw new FormatException("Judgement is false.");
                    }
                    catch (Exception ex)
                    {
                        var jcex = new JigCustomException(ex, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jcex.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jcex.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        var (individualMessageCdbResult, specDataCdbResult) = JigNgDialogMsgMaker.Drive.CdbCommandResult(resCdbData.ResultData.ResultData);
                        jcex.AddNgDialogIndividualMessage(individualMessageCdbResult, specDataCdbResult, true);
                        throw jcex;
                    }
                }

                return resCdbData.JitterValueData.ResultData;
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
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Writes every dataLogDic entry (key name, unit and current value) to DriveDataLog;
        /// entries this run never reached keep "-".
        /// </summary>
        private void Store()
        {
            foreach (var dataLogDicItem in dataLogDic)
            {
                var storeProcess = new DriveDataLog.StoreProcess
                {
                    KeyName = dataLogDicItem.Value[0],
                    KeyType = dataLogDicItem.Value[1],
                    Value = dataLogDicItem.Value[2],
                };
                DriveDataLog.Instance.Store(storeProcess);
            }
        }
    }
}
