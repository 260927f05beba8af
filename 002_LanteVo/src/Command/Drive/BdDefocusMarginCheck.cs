/*
 * Measures how far the drive's focus balance can be moved up and down while jitter stays within
 * the limits given in resData, and writes the results to the drive data log. RequestAndResponse
 * walks the seek positions in order. At each position it reads the current balance with GetFb and
 * seeks with VuSeek. It then shifts the balance up by Step, measures jitter, restores the balance,
 * and repeats the measurement with the balance shifted down. Every drive operation is a CDB sent
 * through DiagIf, and GetFb, SetFb and JitterMeasurement raise a JigCustomException with dialog
 * details when the result bytes differ from ResultOk. The first position where both sides pass
 * ends the loop; if none passes, the run fails, and StoreData writes whatever dataLogDic holds in
 * either case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LanteVo.Command.Diag;
using LanteVo.Command.Cdb;
using LanteVo.Common;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common.Log;

namespace LanteVo.Command.Drive
{
    class BdDefocusMarginCheck : DriveBase
    {
        /// <summary>
        /// Seek targets keyed by SeekPosition. Each four-byte array is passed unchanged both as the
        /// VuSeek PsnMsf and as the JitterMeasurement address, so the seek and the measurement use
        /// the same location.
        /// </summary>
        private Dictionary<SeekPosition, byte[]> seekPosition = new Dictionary<SeekPosition, byte[]> {
            {SeekPosition.Init, new byte[]{ 0x00, 0x10, 0x00, 0x00 } },
            {SeekPosition.First, new byte[]{ 0x00, 0x18, 0x00, 0x00 } },
            {SeekPosition.Second, new byte[]{ 0x00, 0x20, 0x00, 0x00 } }
        };

        /// <summary>
        /// Data-log entries per key: index 0 is the log key name, 1 its unit and 2 the value text.
        /// Index 2 is overwritten by each measurement and reset to "-" at the start of each run, so
        /// a side that was never measured is stored as "-".
        /// </summary>
        private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>
        {
            { DataLogKey.PJitterP, new string[]{"BDROM_DefocusMargin_PJitterP", "[%]", "-" } },
            { DataLogKey.PJitterN, new string[]{"BDROM_DefocusMargin_PJitterN", "[%]", "-" } }
        };

        public BdDefocusMarginCheck(DiagCommand diagCommand) : base(diagCommand) { }

        private enum DataLogKey
        {
            PJitterP,
            PJitterN
        }

        /// <summary>
        /// Declaration order sets the order in which positions are tried, because Enum.GetValues
        /// returns them sorted by value (Init, First, Second). The member count also sets the retry
        /// limit.
        /// </summary>
        public enum SeekPosition
        {
            Init,
            First,
            Second,
        }

        /// <summary>
        /// Offset in raw balance units, added for the positive side and subtracted for the negative
        /// side.
        /// </summary>
        private ushort Step
        {
            get { return 2048; }
        }

        /// <summary>
        /// Stops at the first position where both the positive and the negative offset give jitter
        /// no higher than its Max. It throws JigCustomException when every position fails or any
        /// drive command fails. resData must hold "P-Jitter-P" and "P-Jitter-N" entries whose Max
        /// converts to a double.
        /// </summary>
        public async Task RequestAndResponse(Dictionary<string, JigJsonDrive.RequestData> reqData, Dictionary<string, JigJsonDrive.ResponseDefocusMarginCheck> resData)
        {
            string className = this.GetType().Name;
            string funcName = "RequestAndResponse";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                // dataLogDic is an instance field, so without this reset the values from an
                // earlier call would be logged again if this run stops before measuring.
                foreach (var dataLog in dataLogDic)
                {
                    dataLog.Value[2] = "-";
                }

                // Holds the number of failed positions plus one: it starts at 1 and grows by one
                // per failure, so it reaches 4 after all three positions fail.
                int retry = 1;
                foreach (SeekPosition position in Enum.GetValues(typeof(SeekPosition)))
                {
                    // A fresh DiagIf is built for each position over the same DiagCommand.
                    DiagIf diagIf = new DiagIf(this.DiagCommand);

                    // The balance read here is written back after every offset measurement, so the
                    // drive leaves each position on its original balance whichever side fails.
                    byte[] fbalInit = await GetFb(diagIf);
                    await VuSeek(diagIf, seekPosition[position]);
                    // Reverse makes the first returned byte the high byte when BitConverter reads
                    // it on a little-endian host, and the sum is reversed back into that order.
                    // Only the first two bytes of fbalInit are used. Example: 0x04 0x00 reads as
                    // 1024; adding 2048 gives 3072, sent as 0x0C 0x00. The ushort cast wraps sums
                    // above 65535.
                    byte[] fbalP = BitConverter.GetBytes((ushort)(BitConverter.ToUInt16(fbalInit.Reverse().ToArray(), 0) + this.Step)).Reverse().ToArray();
                    await SetFb(diagIf, fbalP);

                    JitterMeasure jitterMeasure = new JitterMeasure();
                    // The raw two-byte result, read high byte first, is divided in double
                    // arithmetic by 45 squared and by 2 to the 6th, then square-rooted and
                    // multiplied by 100. Example: raw 0x0100 = 256 gives 256 / 2025 / 64 ≈
                    // 0.001975, whose root is ≈ 0.04444, so 4.444 is logged.
                    double pJitterP = Math.Pow(BitConverter.ToUInt16((await JitterMeasurement(diagIf, jitterMeasure.PJitter, seekPosition[position])).Reverse().ToArray(), 0) / Math.Pow(45, 2) / Math.Pow(2, 6), 0.5) * 100;
                    dataLogDic[DataLogKey.PJitterP][2] = pJitterP.ToString();
                    JigLogManager.Instance.SetInfoAsync($"P-Jitter:{pJitterP}");

                    // A value equal to Max passes; only a strictly greater value fails. A failed
                    // positive side skips the negative measurement and moves on to the next
                    // position.
                    if (pJitterP > Convert.ToDouble(resData["P-Jitter-P"].Max))
                    {
                        // The balance is restored before the next position, so that position
                        // starts from the original value.
                        await SetFb(diagIf, fbalInit);
                        retry++;
                    }
                    else
                    {
                        // Puts the drive back on the original balance before the second seek.
                        await SetFb(diagIf, fbalInit);

                        await VuSeek(diagIf, seekPosition[position]);
                        // Reads the same bytes as signed and subtracts Step; the ushort cast turns
                        // a negative result into its two's-complement form. Example: 1024 − 2048 =
                        // −1024, sent as 0xFC 0x00, while 3072 − 2048 = 1024 is sent as 0x04 0x00.
                        byte[] fbalN = BitConverter.GetBytes((ushort)(BitConverter.ToInt16(fbalInit.Reverse().ToArray(), 0) - this.Step)).Reverse().ToArray();
                        await SetFb(diagIf, fbalN);

                        double pJitterN = Math.Pow(BitConverter.ToUInt16((await JitterMeasurement(diagIf, jitterMeasure.PJitter, seekPosition[position])).Reverse().ToArray(), 0) / Math.Pow(45, 2) / Math.Pow(2, 6), 0.5) * 100;
                        dataLogDic[DataLogKey.PJitterN][2] = pJitterN.ToString();
                        JigLogManager.Instance.SetInfoAsync($"P-Jitter:{pJitterN}");

                        // Uses the same inclusive limit as the positive side, checked against the
                        // "P-Jitter-N" maximum.
                        if (pJitterN > Convert.ToDouble(resData["P-Jitter-N"].Max))
                        {
                            await SetFb(diagIf, fbalInit);
                            retry++;
                        }
                        else
                        {
                            // Both sides passed here, so the balance is restored and the loop
                            // stops, leaving retry at the number of failed positions plus one.
                            await SetFb(diagIf, fbalInit);
                            break;
                        }
                    }
                }

                // With three positions this is true only when all three failed (retry 4). A pass
                // at Second leaves retry at 3.
                if (retry > Enum.GetNames(typeof(SeekPosition)).Length)
                {
                    throw new ArgumentException("Retry Over");
                }
            }
            catch (Exception e)
            {
                // Every failure is wrapped again in a new JigCustomException after the retry
                // holder is updated. This includes a JigCustomException from a drive command and
                // the "Retry Over" error.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(e);
            }
            finally
            {
                // Runs on success and on failure, so values measured before an exception, or "-"
                // for sides never measured, still reach the data log.
                StoreData();
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Reads the focus balance and returns the FbalInitData bytes only when the result bytes
        /// equal ResultOk.
        /// </summary>
        private async Task<byte[]> GetFb(DiagIf diagIf)
        {
            string className = this.GetType().Name;
            string funcName = "GetFb";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                GetFb getFb = new GetFb();
                GetFb.RequestData reqData = new GetFb.RequestData();
                CdbRequestBase cdbReqData = getFb.GetRequestCdbData();
                DiagIf.DriveAtapiCommandRequestData diagReqData = CdbRequestToDiagRequest(cdbReqData);
                DiagIf.DriveAtapiCommandResponseData diagResData = await diagIf.TransportDriveAtapiCommand(diagReqData);
                GetFb.ResponseData cdbResData = getFb.ExtractResponseCdbData(diagResData.TransferData);

                JigLogManager.Instance.SetInfoAsync($"Result Data:{cdbResData.ResultData.ResultData.ToByteString()}");
                if (!cdbResData.ResultData.ResultData.SequenceEqual(ResultOk))
                {
                    // Throwing and catching the FormatException here gives it a stack trace. It
                    // then becomes the inner exception of a JigCustomException built with the CDB
                    // and response-NG types and the dialog messages.
                    try
                    {
                        throw new FormatException("Judgement is false.");
                    }
                    catch (Exception e)
                    {
                        JigCustomException je = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        je.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        je.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        var (commandResultTitle, commandResult) = JigNgDialogMsgMaker.Drive.CdbCommandResult(cdbResData.ResultData.ResultData);
                        je.AddNgDialogIndividualMessage(commandResultTitle, commandResult, true);
                        throw je;
                    }
                }

                JigLogManager.Instance.SetInfoAsync($"FBal Init:{cdbResData.FbalInitData.ResultData.ToByteString()}");
                return cdbResData.FbalInitData.ResultData;
            }
            catch (JigCustomException)
            {
                // Rethrows the JigCustomException built above unchanged, so the general catch
                // below does not wrap it a second time.
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Seeks to psnMsf with Pause off. The response is parsed, but its result bytes are not
        /// compared with ResultOk, so this step fails only when an exception is thrown.
        /// </summary>
        private async Task VuSeek(DiagIf diagIf, byte[] psnMsf)
        {
            string className = this.GetType().Name;
            string funcName = "VuSeek";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                VuSeek vuSeek = new VuSeek();
                VuSeek.RequestData reqData = new VuSeek.RequestData()
                {
                    Speed = 0x02,
                    Pause = vuSeek.PauseOff,
                    PsnMsf = psnMsf
                };
                CdbRequestBase cdbReqData = vuSeek.GetRequestCdbData(reqData);
                DiagIf.DriveAtapiCommandRequestData diagReqData = CdbRequestToDiagRequest(cdbReqData);
                DiagIf.DriveAtapiCommandResponseData diagResData = await diagIf.TransportDriveAtapiCommand(diagReqData);
                vuSeek.ExtractResponseCdbData(diagResData.TransferData);

                // Waits 50 ms after the seek response before returning, so the next balance or
                // jitter command is sent only after that pause.
                await Task.Delay(50);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Writes fb as the new focus balance. A result that differs from ResultOk becomes a
        /// JigCustomException in the same way as in GetFb.
        /// </summary>
        private async Task SetFb(DiagIf diagIf, byte[] fb)
        {
            string className = this.GetType().Name;
            string funcName = "SetFb";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                SetFb setFb = new SetFb();
                SetFb.RequestData reqData = new SetFb.RequestData()
                {
                    FBal = fb
                };
                CdbRequestBase cdbReqData = setFb.GetRequestCdbData(reqData);
                DiagIf.DriveAtapiCommandRequestData diagReqData = CdbRequestToDiagRequest(cdbReqData);
                DiagIf.DriveAtapiCommandResponseData diagResData = await diagIf.TransportDriveAtapiCommand(diagReqData);

                SetFb.ResponseData cdbResData = setFb.ExtractResponseCdbData(diagResData.TransferData);

                JigLogManager.Instance.SetInfoAsync($"Result Data:{cdbResData.ResultData.ResultData.ToByteString()}");
                if (!cdbResData.ResultData.ResultData.SequenceEqual(ResultOk))
                {
                    try
                    {
                        throw new FormatException("Judgement is false.");
                    }
                    catch (Exception e)
                    {
                        JigCustomException je = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        je.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        je.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        var (commandResultTitle, commandResult) = JigNgDialogMsgMaker.Drive.CdbCommandResult(cdbResData.ResultData.ResultData);
                        je.AddNgDialogIndividualMessage(commandResultTitle, commandResult, true);
                        throw je;
                    }
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Measures the jitter type chosen by the jitter byte at address and returns the raw
        /// JitterValueData bytes. RequestAndResponse converts them to a percentage.
        /// </summary>
        private async Task<byte[]> JitterMeasurement(DiagIf diagIf, byte jitter, byte[] address)
        {
            string className = this.GetType().Name;
            string funcName = "JitterMeasurement";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                JitterMeasure jitterMeasure = new JitterMeasure();
                // Mode is the sum of the two flag bytes, so both options go in one byte; the sum
                // equals a bitwise OR only while the flags share no bits.
                JitterMeasure.RequestData reqData = new JitterMeasure.RequestData()
                {
                    Jitter = jitter,
                    Address = address,
                    Mode = (byte)(jitterMeasure.SieMode + jitterMeasure.OnlyMeasureOneRevolution)
                };
                CdbRequestBase cdbReqData = jitterMeasure.GetRequestCdbData(reqData);
                DiagIf.DriveAtapiCommandRequestData diagReqData = CdbRequestToDiagRequest(cdbReqData);
                DiagIf.DriveAtapiCommandResponseData diagResData = await diagIf.TransportDriveAtapiCommand(diagReqData);
                JitterMeasure.ResponseData cdbResData = jitterMeasure.ExtractResponseCdbData(diagResData.TransferData);

                JigLogManager.Instance.SetInfoAsync($"Result Data:{cdbResData.ResultData.ResultData.ToByteString()}");
                if (!cdbResData.ResultData.ResultData.SequenceEqual(ResultOk))
                {
                    try
                    {
                        throw new FormatException("Judgement is false.");
                    }
                    catch (Exception e)
                    {
                        JigCustomException je = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        je.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        je.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        var (commandResultTitle, commandResult) = JigNgDialogMsgMaker.Drive.CdbCommandResult(cdbResData.ResultData.ResultData);
                        je.AddNgDialogIndividualMessage(commandResultTitle, commandResult, true);
                        throw je;
                    }
                }

                return cdbResData.JitterValueData.ResultData;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Writes one DriveDataLog entry for each dataLogDic key, taking the name, unit and value
        /// from indexes 0, 1 and 2.
        /// </summary>
        private void StoreData()
        {
            foreach (var dataLog in dataLogDic)
            {
                DriveDataLog.StoreProcess driveDataLogData = new DriveDataLog.StoreProcess();
                driveDataLogData.KeyName = dataLog.Value[0];
                driveDataLogData.KeyType = dataLog.Value[1];
                driveDataLogData.Value = dataLog.Value[2];
                DriveDataLog.Instance.Store(driveDataLogData);
            }
        }
    }
}
