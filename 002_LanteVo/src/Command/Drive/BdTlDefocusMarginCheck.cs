/*
 * Measures i-MLSE jitter on the drive with the FBal value shifted up and then down by a fixed step
 * from its initial reading. Both results are judged against the maximums in the response spec, and
 * FBal is restored between and after the measurements. RequestAndResponse drives the sequence,
 * while GetFb, VuSeek, SetFb and JitterMeasurement each build one CDB and send it through
 * DiagIf.TransportDriveAtapiCommand. The seek positions double as retry attempts when auto-retry
 * is on: a failure moves on to the next position, and a pass ends the loop. Results go into
 * dataLogDic, whose value slot per key is overwritten during the run and written out by
 * DataLogStore from the finally block.
 */
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common;
using LanteVo.Common.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Command.Drive
{
    internal class BdTlDefocusMarginCheck : DriveBase
    {
        /// <summary>
        /// Maps each seek position to the 4-byte address used both as the VuSeek PsnMsf target and
        /// as the JitterMeasurement address; the same bytes are logged as the PSN. Lookups are by
        /// enum, so every SeekPosition member needs an entry here or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<SeekPosition, byte[]> seekPosition = new Dictionary<SeekPosition, byte[]>()
        {
            { SeekPosition.Init,  new byte[]{ 0x00, 0x10, 0x00, 0x00} },
            { SeekPosition.First, new byte[]{ 0x00, 0x18, 0x00, 0x00} },
            { SeekPosition.Second,new byte[]{ 0x00, 0x20, 0x00, 0x00} },
        };

        /// <summary>
        /// Each value holds { key name, unit, current value }, and only index 2 changes. Because
        /// the arrays live in an instance field, values persist between calls on the same instance
        /// until RequestAndResponse resets them.
        /// </summary>
        private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>()
        {
            { DataLogKey.Psn,    new[] { "BDTL_DefocusMargin_PSN",    "[hex]", "-" } },
            { DataLogKey.IMlseP, new[] { "BDTL_DefocusMargin_iMlseP",  "[%]",   "-" } },
            { DataLogKey.IMlseN, new[] { "BDTL_DefocusMargin_iMlseN",  "[%]",   "-" } },
        };

        public BdTlDefocusMarginCheck(DiagCommand diagCommand) : base(diagCommand)
        {

        }

        /// <summary>
        /// Enum.GetValues returns members sorted by value, so this order is the order positions are
        /// tried, and the member count of three is the auto-retry limit checked after the loop.
        /// </summary>
        public enum SeekPosition
        {
            Init,
            First,
            Second,
        };

        private enum DataLogKey
        {
            Psn,
            IMlseP,
            IMlseN,
        }

        /// <summary>
        /// Offset applied to the initial FBal in both directions: 0x0F00 is 3840 counts, added for
        /// the P measurement and subtracted for the N measurement.
        /// </summary>
        private ushort Step => (ushort)0xF00;


        /// <summary>
        /// Reads the initial FBal, seeks, measures i-MLSE at FBal+Step and FBal-Step, and compares
        /// each against Max from resData. reqData must contain "AutoRetry" and resData must contain
        /// "iMLSE-Jitter-P" and "iMLSE-Jitter-N", or the indexers throw. Any failure surfaces as
        /// JigCustomException, and BGS is turned back on and the log stored whether the check
        /// passed or not.
        /// </summary>
        public async Task RequestAndResponse(Dictionary<string, JigJsonDrive.AutoRetryRequestData> reqData,  Dictionary<string, JigJsonDrive.ResponseDefocusMarginCheck> resData)
        {
            // using local variable
            string className = GetType().Name;
            string funcName = nameof(RequestAndResponse);

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            try
            {
                // initialize data log result.
                foreach (var temp in dataLogDic)
                {
                    // Reset so a value not measured in this run is stored as "-" rather than one
                    // left over from a previous call.
                    temp.Value[2] = "-";
                }

                // Starts at 1 and grows by one per spec failure under auto-retry, so it exceeds
                // the position count only when every position failed.
                int retry = 1;
                bool isAutoRetry = reqData["AutoRetry"].IsAutoRetry;
                bool isError = false;
                // Pair with empty texts; it is replaced by a real spec message on each spec
                // failure and feeds the NG dialog if the run fails.
                var errType = JigNgDialogMsgMaker.Common.SpecJudge(string.Empty, string.Empty, string.Empty);
                // Each pass is one attempt at one position; passing both checks breaks out, so
                // later positions are used only as retries.
                foreach (var position in (SeekPosition[])System.Enum.GetValues(typeof(SeekPosition)))
                {
                    // Cleared per attempt so the post-loop check reflects only the last position
                    // tried.
                    isError = false;
                    var diagIf = new DiagIf(DiagCommand);

                    var bgs = new BgsSetting();
                    // BGS is switched off before each attempt and switched back on only in the
                    // finally block.
                    await BgsSetting(bgs.BgsOff);

                    // get fbal init
                    byte[] fbalInit = await GetFb(diagIf);

                    // save data log
                    dataLogDic[DataLogKey.Psn][2] = seekPosition[position].ToByteString();
                    JigLogManager.Instance.SetInfoAsync("PSN: " + dataLogDic[DataLogKey.Psn][2]);

                    // seek
                    await VuSeek(diagIf, seekPosition[position]);

                    // fBal + Step
                    var fbal = BitConverter.GetBytes((ushort)(BitConverter.ToUInt16(fbalInit.Reverse().ToArray(), 0) + Step)).Reverse().ToArray();
                    // The value written here is the initial FBal read as a big-endian 16-bit
                    // number plus Step, converted back to big-endian: {0x12,0x34} gives 0x1234 +
                    // 0x0F00 = 0x2134, then {0x21,0x34}. The ushort cast wraps, so 0xF800 becomes
                    // 0x0700.
                    await SetFb(diagIf, fbal);

                    // jitter measurement
                    var cdb = new JitterMeasure();
                    // The returned jitter bytes are read big-endian, the same way as FBal.
                    var iMlseP = (uint)BitConverter.ToUInt16((await JitterMeasurement(diagIf, cdb.IMlse, seekPosition[position])).Reverse().ToArray(),0);
                    JigLogManager.Instance.SetInfoAsync("i-MLSE-P value:" + iMlseP);

                    // save data log
                    double tempIMlseP = ((double)iMlseP / 100);
                    // Dividing the raw count by 100 gives percent, e.g. 1234 becomes 12.34. This
                    // value is both logged and compared with the spec.
                    dataLogDic[DataLogKey.IMlseP][2] = tempIMlseP.ToString();

                    // spec
                    string message = $"iMLSE Jitter-P:{tempIMlseP} SPEC:[{resData["iMLSE-Jitter-P"].Max}]";
                    // Only a value strictly above Max fails; a value equal to Max passes.
                    if (tempIMlseP > Convert.ToDouble(resData["iMLSE-Jitter-P"].Max))
                    {
                        isError = true;
                        errType = JigNgDialogMsgMaker.Common.SpecJudge("iMLSE Jitter-P", tempIMlseP.ToString(), "Max " + resData["iMLSE-Jitter-P"].Max);
                        if (isAutoRetry)
                        {
                            // Under auto-retry, FBal is restored and the N measurement is skipped
                            // for this position before the loop moves on to the next one.
                            await SetFb(diagIf, fbalInit);
                            JigLogManager.Instance.SetInfoAsync("Retry " + message);
                            retry++;
                            continue;
                        }
                        else
                        {
                            // Without auto-retry the first spec failure ends the loop, and isError
                            // stays set so the post-loop check throws.
                            JigLogManager.Instance.SetErrorAsync("NG " + message);
                            break;
                        }
                    }
                    JigLogManager.Instance.SetInfoAsync(message);

                    // fBal init
                    await SetFb(diagIf, fbalInit);
                    // Seeks again after restoring FBal, so the N measurement starts from the same
                    // position with the initial FBal in place.
                    await VuSeek(diagIf, seekPosition[position]);

                    // fBal - Step
                    fbal = BitConverter.GetBytes((ushort)(BitConverter.ToInt16(fbalInit.Reverse().ToArray(), 0) - Step)).Reverse().ToArray();
                    // The bytes are read signed here, but after the ushort cast the low 16 bits
                    // equal unsigned subtraction: 0x0500 - 0x0F00 = -0x0A00, which becomes 0xF600.
                    await SetFb(diagIf, fbal);

                    // jitter measurement
                    uint iMlseN = (uint)BitConverter.ToUInt16((await JitterMeasurement(diagIf, cdb.IMlse, seekPosition[position])).Reverse().ToArray(), 0);
                    JigLogManager.Instance.SetInfoAsync($"i-MLSE-N value: {iMlseN}");

                    double tempIMlseN = ((double)iMlseN / 100);
                    // If a later position fails on P after an earlier one reached N, this slot
                    // still holds the earlier position's N value.
                    dataLogDic[DataLogKey.IMlseN][2] = tempIMlseN.ToString();

                    // spec
                    message = $"iMLSE Jitter-N:{tempIMlseN} SPEC:[{resData["iMLSE-Jitter-N"].Max}]";
                    if (tempIMlseN > Convert.ToDouble(resData["iMLSE-Jitter-N"].Max))
                    {
                        isError = true;
                        errType = JigNgDialogMsgMaker.Common.SpecJudge("iMLSE-Jitter-N", tempIMlseN.ToString(), "Max " + resData["iMLSE-Jitter-N"].Max);
                        if (isAutoRetry)
                        {
                            await SetFb(diagIf, fbalInit);
                            JigLogManager.Instance.SetInfoAsync("Retry " + message);
                            retry++;
                            continue;
                        }
                        else
                        {
                            JigLogManager.Instance.SetErrorAsync("NG " + message);
                            break;
                        }
                    }
                    JigLogManager.Instance.SetInfoAsync(message);
                    // Both checks passed, so FBal is restored and no further positions are tried.
                    await SetFb(diagIf, fbalInit);
                    break;
                }

                // && binds before ||, so this reads (no auto-retry and a failure) or (retry > 3).
                // With auto-retry, failing Init and First then passing Second leaves retry at 3
                // and passes; failing all three gives 4 and throws.
                if ((!isAutoRetry) && isError || (retry) > ((SeekPosition[])System.Enum.GetValues(typeof(SeekPosition))).Length)
                {
                    try
                    {
                        // Thrown and caught at once so it can be wrapped as a SpecNg
                        // JigCustomException carrying the errType message for the NG dialog.
                        string errMsg = $"Retry Error. [RetryCount: {retry} / AutoRetry: {isAutoRetry}]";
                        JigLogManager.Instance.SetErrorAsync(errMsg);
                        throw new ArgumentException(errMsg);
                    }
                    catch (Exception ex)
                    {
                        JigCustomException jigEx = new JigCustomException(
                            ex,
                            JigCustomException.CommandType.MoseDiag,
                            JigCustomException.NgTypeIndex.SpecNg);

                        jigEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jigEx.AddNgDialogIndividualMessage(errType.Item1, errType.Item2, true);

                        throw jigEx;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception from the try lands here, including the JigCustomException built
                // above, and is wrapped once more after JigRetryHolder.UpdateAllRetry is called.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                var bgs = new BgsSetting();
                // Runs after success or failure, so the data log is stored with whatever values
                // were recorded, and "-" for any not reached.
                await BgsSetting(bgs.BgsOn);

                DataLogStore();

                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Sends the GetFb CDB and returns the FbalInitData bytes, which the caller offsets and
        /// later writes back unchanged. A result other than ResultOk throws a CDB
        /// CommandResponseDataNg JigCustomException whose dialog text names the CDB command and
        /// describes the result bytes.
        /// </summary>
        private async Task<byte[]> GetFb(DiagIf diagIf)
        {
            // using local variable
            string className = GetType().Name;
            string funcName = nameof(GetFb);

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            try
            {
                // call
                var cdb = new LanteVo.Command.Cdb.GetFb();

                // request
                var reqData = new GetFb.RequestData();
                var cdbReqData = cdb.GetRequestCdbData();

                var diagRequestData = CdbRequestToDiagRequest(cdbReqData);
                var diagResponseData = await diagIf.TransportDriveAtapiCommand(diagRequestData);
                var resData = cdb.ExtractResponseCdbData(diagResponseData.TransferData);

                // confirm result logic
                JigLogManager.Instance.SetInfoAsync("Result Data:" + resData.ResultData.ResultData.ToByteString());
                if (!resData.ResultData.ResultData.SequenceEqual(ResultOk))
                {
                    try
                    {
                        throw new FormatException("Judgement is false.");
                    }
                    catch (Exception ex)
                    {
                        JigCustomException jigEx = new JigCustomException(
                            ex,
                            JigCustomException.CommandType.CDB,
                            JigCustomException.NgTypeIndex.CommandResponseDataNg);

                        jigEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jigEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        var (className1, exMessage) = JigNgDialogMsgMaker.Drive.CdbCommandResult(resData.ResultData.ResultData);
                        jigEx.AddNgDialogIndividualMessage(className1, exMessage, true);

                        throw jigEx;
                    }
                }

                JigLogManager.Instance.SetInfoAsync("FBal Init:" + resData.FbalInitData.ResultData.ToByteString());

                return resData.FbalInitData.ResultData;
            }
            catch (JigCustomException)
            {
                // A JigCustomException built above passes through unchanged; anything else, such
                // as a transport failure, is wrapped below.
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
        /// Seeks to psnMsf at speed 2 with pause off, then waits 50 ms before returning. Success is
        /// not judged from the response here, and every exception, JigCustomException included, is
        /// wrapped in a new JigCustomException.
        /// </summary>
        private async Task VuSeek(DiagIf diagIf, byte[] psnMsf)
        {
            // using local variable
            string className = GetType().Name;
            string funcName = nameof(VuSeek);

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            try
            {
                // call
                var cdb = new VuSeek();

                // request
                var reqData = new VuSeek.RequestData
                {
                    Speed = 2,
                    Pause = cdb.PauseOff,
                    PsnMsf = psnMsf
                };
                var cdbReqData = cdb.GetRequestCdbData(reqData);

                var diagRequestData = CdbRequestToDiagRequest(cdbReqData);
                var diagResponseData = await diagIf.TransportDriveAtapiCommand(diagRequestData);
                var resData = cdb.ExtractResponseCdbData(diagResponseData.TransferData);

                await Task.Delay(50);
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
        /// Writes fb as the FBal value through the SetFb CDB; RequestAndResponse uses it both for
        /// the shifted values and to restore the initial one. Result judgement and exception
        /// handling follow GetFb.
        /// </summary>
        private async Task SetFb(DiagIf diagIf, byte[] fb)
        {
            // using local variable
            string className = GetType().Name;
            string funcName = nameof(SetFb);

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            try
            {
                // call
                var cdb = new SetFb();

                // request
                var reqData = new SetFb.RequestData
                {
                    FBal = fb
                };
                var cdbReqData = cdb.GetRequestCdbData(reqData);

                var diagRequestData = CdbRequestToDiagRequest(cdbReqData);
                var diagResponseData = await diagIf.TransportDriveAtapiCommand(diagRequestData);
                var resData = cdb.ExtractResponseCdbData(diagResponseData.TransferData);

                // confirm result logic
                JigLogManager.Instance.SetInfoAsync("Result Data:" + resData.ResultData.ResultData.ToByteString());
                if (!resData.ResultData.ResultData.SequenceEqual(ResultOk))
                {
                    try
                    {
                        throw new FormatException("Judgement is false.");
                    }
                    catch (Exception ex)
                    {
                        JigCustomException jigEx = new JigCustomException(
                            ex,
                            JigCustomException.CommandType.CDB,
                            JigCustomException.NgTypeIndex.CommandResponseDataNg);

                        jigEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jigEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        var (className1, exMessage) = JigNgDialogMsgMaker.Drive.CdbCommandResult(resData.ResultData.ResultData);
                        jigEx.AddNgDialogIndividualMessage(className1, exMessage, true);

                        throw jigEx;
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
        /// Measures the jitter type selected by jitter at address and returns the raw
        /// JitterValueData bytes; scaling to percent is left to the caller. Result judgement
        /// follows GetFb.
        /// </summary>
        private async Task<byte[]> JitterMeasurement(DiagIf diagIf, byte jitter, byte[] address)
        {
            // using local variable
            string className = GetType().Name;
            string funcName = nameof(JitterMeasurement);

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            try
            {
                // call
                var cdb = new JitterMeasure();

                // request
                var reqData = new JitterMeasure.RequestData
                {
                    Jitter = jitter,
                    Address = address,
                    Mode = (byte)(cdb.SieMode + cdb.OnlyMeasureOneRevolution),
                };
                var cdbReqData = cdb.GetRequestCdbData(reqData);

                var diagRequestData = CdbRequestToDiagRequest(cdbReqData);
                var diagResponseData = await diagIf.TransportDriveAtapiCommand(diagRequestData);
                var resData = cdb.ExtractResponseCdbData(diagResponseData.TransferData);


                // confirm result logic
                JigLogManager.Instance.SetInfoAsync("Result Data:" + resData.ResultData.ResultData.ToByteString());
                if (!resData.ResultData.ResultData.SequenceEqual(ResultOk))
                {
                    try
                    {
                        throw new FormatException("Judgement is false.");
                    }
                    catch (Exception ex)
                    {
                        JigCustomException jigEx = new JigCustomException(
                            ex,
                            JigCustomException.CommandType.CDB,
                            JigCustomException.NgTypeIndex.CommandResponseDataNg);

                        jigEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jigEx.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        var (className1, exMessage) = JigNgDialogMsgMaker.Drive.CdbCommandResult(resData.ResultData.ResultData);
                        jigEx.AddNgDialogIndividualMessage(className1, exMessage, true);

                        throw jigEx;
                    }
                }

                return resData.JitterValueData.ResultData;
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
        /// Writes one record per data-log key with its name, unit and current value. A single
        /// StoreProcess value is reused, with each field overwritten before every Store call.
        /// </summary>
        private void DataLogStore()
        {
            DriveDataLog.StoreProcess tmp = default(DriveDataLog.StoreProcess);

            foreach (var temp in dataLogDic)
            {
                tmp.KeyName = temp.Value[0];
                tmp.KeyType = temp.Value[1];
                tmp.Value = temp.Value[2];
                DriveDataLog.Instance.Store(tmp);
            }
        }
    }

}
