/*
 * Reads the hardware condition through the diagnostic interface and compares the main SoC and
 * three local sensor temperatures with the limits in the response-data table. When the drive
 * connect-check flag is set, it also sends a GET TEMP command as an ATAPI transport, then reads
 * and judges the drive's operating temperature. Each exceeded limit is logged and collected
 * instead of thrown at once, so one run reports every failing reading together. A collected
 * failure or a bad command result ends as a JigCustomException, and two data-log records are
 * stored in the finally block whether the check passes or throws.
 */
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Common.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// Temperature judge built on a DiagCommand, which is passed straight to the base constructor.
    /// </summary>
    internal class TempCheck : DriveBase
    {
        /// <summary>
        /// Keys into the resData table; every sensor key read below must be present, since the
        /// Dictionary indexer throws KeyNotFoundException on a missing key and the outer catch
        /// turns that into an NG run.
        /// </summary>
        private const string SocTemp = "SocTemp"; // Key
        private const string LocalSensor1Temp = "LocalSensor1Temp"; // Key
        private const string LocalSensor2Temp = "LocalSensor2Temp"; // Key
        private const string LocalSensor3Temp = "LocalSensor3Temp"; // Key

        private const string ExhaustTemp = "ExhaustTemp"; // Key
        /// <summary>
        /// Used both as the resData key for the operating-temperature limit and as the name of the
        /// second data-log record.
        /// </summary>
        private const string OpTemp = "OpTemp"; // Key

        public TempCheck(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        #region Diag/Atapi Command

        /// <summary>
        /// Only resData is read: each entry's TemperatureMax string is the upper limit for one
        /// reading, and an empty or null limit skips that sensor entirely.
        /// </summary>
        public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseTempCheck> resData)
        {
            JigLogManager.Instance.SetInfoAsync(GetType().Name + "." + nameof(RequestAndResponse) + " Start");

            // The verdict record starts as OK and only the outer catch sets it to NG; the OpTemp
            // record starts as "-" and is set to the reading on a pass or to NG on a bad command
            // result, so it stays "-" when the reading exceeds its limit or GET TEMP is not sent.
            var tempCheckDataLog = new DriveDataLog.StoreProcess() { KeyName = "TempCheck", KeyType = "-", Value = "OK" };
            var opTempDataLog = new DriveDataLog.StoreProcess() { KeyName = OpTemp, KeyType = "-", Value = "-" };

            try
            {
                // Two lists filled in step: errorMessage builds the exception text, and errmsg
                // holds the title/value pairs shown on the NG dialog.
                var errorMessage = new List<string>();
                var errmsg = new List<(string, string)>();
                var hardwareCondition = await DiagIf.GetHardwareCondition();
                var mainSoCTemp = hardwareCondition.MainSocTemperature;
                var localSensor1Temp = hardwareCondition.LocalSensor1Temperature;
                var localSensor2Temp = hardwareCondition.LocalSensor2Temperature;
                var localSensor3Temp = hardwareCondition.LocalSensor3Temperature;
                var mainSoCTempMax = resData[SocTemp].TemperatureMax;
                var localSensor1TempMax = resData[LocalSensor1Temp].TemperatureMax;
                var localSensor2TempMax = resData[LocalSensor2Temp].TemperatureMax;
                var localSensor3TempMax = resData[LocalSensor3Temp].TemperatureMax;
                JigLogManager.Instance.SetInfoAsync("[Main Soc Temp:" + mainSoCTemp + "][Sensor1Temp:" + localSensor1Temp + "][Sensor2Temp:" + localSensor2Temp + "][Sensor3Temp:" + localSensor3Temp + "]");

                // ****** MainSoC Temp check Max ******
                if (!string.IsNullOrEmpty(mainSoCTempMax))
                {
                    var mainSoCResultMax = "Result : " + mainSoCTemp + " / Max : " + mainSoCTempMax;
                    // Both strings go through float.Parse, so a reading or limit that does not
                    // parse throws FormatException into the outer catch. The test is strict:
                    // reading "85.5" with max "80" fails, but a reading equal to the max passes.
                    if (float.Parse(mainSoCTemp) > float.Parse(mainSoCTempMax))
                    {
                        var socTempMaxMessage = "Soc Temp exceeds the maximum value. " + mainSoCResultMax;
                        JigLogManager.Instance.SetErrorAsync(socTempMaxMessage);
                        errorMessage.Add(socTempMaxMessage);
                        // The ?? "" guards keep SpecJudge from receiving null if the reading
                        // string is null.
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("Soc Temp", mainSoCTemp ?? "", mainSoCTempMax ?? ""));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("SoC Temp Max Judge Passed. " + mainSoCResultMax);
                    }
                }

                // ****** Local Sensor1 Temp check Max ******
                if (!string.IsNullOrEmpty(localSensor1TempMax))
                {
                    var localSensor1ResultMax = "Result : " + localSensor1Temp + " / Max : " + localSensor1TempMax;
                    // Same strict parse-and-compare as the SoC check; the key constant doubles as
                    // the label in the log and dialog text.
                    if (float.Parse(localSensor1Temp) > float.Parse(localSensor1TempMax))
                    {
                        var socTempMaxMessage = LocalSensor1Temp + " exceeds the maximum value. " + localSensor1ResultMax;
                        JigLogManager.Instance.SetErrorAsync(socTempMaxMessage);
                        errorMessage.Add(socTempMaxMessage);
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge(LocalSensor1Temp, localSensor1Temp ?? "", localSensor1TempMax ?? ""));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync(LocalSensor1Temp + " Max Judge Passed. " + localSensor1ResultMax);
                    }
                }

                // ****** Local Sensor2 Temp check Max ******
                if (!string.IsNullOrEmpty(localSensor2TempMax))
                {
                    var localSensor2ResultMax = "Result : " + localSensor2Temp + " / Max : " + localSensor2TempMax;
                    if (float.Parse(localSensor2Temp) > float.Parse(localSensor2TempMax))
                    {
                        var socTempMaxMessage = LocalSensor2Temp + " exceeds the maximum value. " + localSensor2ResultMax;
                        JigLogManager.Instance.SetErrorAsync(socTempMaxMessage);
                        errorMessage.Add(socTempMaxMessage);
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge(LocalSensor2Temp, localSensor2Temp ?? "", localSensor2TempMax ?? ""));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync(LocalSensor2Temp + " Max Judge Passed. " + localSensor2ResultMax);
                    }
                }

                // ****** Local Sensor3 Temp check Max ******
                if (!string.IsNullOrEmpty(localSensor3TempMax))
                {
                    var localSensor3ResultMax = "Result : " + localSensor3Temp + " / Max : " + localSensor3TempMax;
                    if (float.Parse(localSensor3Temp) > float.Parse(localSensor3TempMax))
                    {
                        var socTempMaxMessage = LocalSensor3Temp + " exceeds the maximum value. " + localSensor3ResultMax;
                        JigLogManager.Instance.SetErrorAsync(socTempMaxMessage);
                        errorMessage.Add(socTempMaxMessage);
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge(LocalSensor3Temp, localSensor3Temp ?? "", localSensor3TempMax ?? ""));
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync(LocalSensor3Temp + " Max Judge Passed. " + localSensor3ResultMax);
                    }
                }

                // Without the connect-check flag, no GET TEMP is sent and OpTemp is not judged at
                // all, so a run can pass on the four sensors alone.
                if (JigStoreCmdResponse.Drive.IsDoneDriveConnectCheck.Data)
                {
                    // Send cdb command
                    var cmd = new GetTemp();
                    // Builds the CDB for GET TEMP, converts it into a diagnostic request, sends
                    // it, and decodes the returned TransferData back through the same command
                    // object.
                    var diagGetTempCdbRequestData = cmd.GetRequestCdbData();
                    var diagDriveGetTempRequestData = CdbRequestToDiagRequest(diagGetTempCdbRequestData);

                    var diagGetTempResponseData = await DiagIf.TransportDriveAtapiCommand(diagDriveGetTempRequestData);

                    var getTempResponseData = cmd.ExtractResponseCdbData(diagGetTempResponseData.TransferData);
                    // ****** Check Result ******
                    var gteTempResultData = getTempResponseData.ResultData.ResultData;
                    // Joins the first two result bytes big-endian into one value: bytes 0x00 and
                    // 0x2D give 45, and bytes 0x01 and 0x02 give 258.
                    float opTemp = ((getTempResponseData.OpTempData.ResultData[0] << 8) | getTempResponseData.OpTempData.ResultData[1]);
                    // The limit is parsed before the result code is checked, so a missing or
                    // unparsable OpTemp limit throws even when the command itself failed.
                    var opTempMax = float.Parse(resData[OpTemp].TemperatureMax);
                    // Any difference from the expected OK result bytes, element by element, counts
                    // as a command failure.
                    if (!gteTempResultData.SequenceEqual(ResultOk))
                    {
                        // Throws and catches locally so that a live FormatException can be handed
                        // to JigCustomException as its cause.
                        try
                        {
                            opTempDataLog.Value = "NG";
                            JigLogManager.Instance.SetErrorAsync("Result Data: " + gteTempResultData.ToByteString());
                            throw new FormatException("GET TEMP command error.");
                        }
                        catch (Exception ex)
                        {
                            // Tagged as a CDB response-data NG, unlike the spec failures below, so
                            // the dialog shows the command name and the decoded result bytes.
                            var jigCustomException = new JigCustomException(ex, JigCustomException.CommandType.CDB,
                                                            JigCustomException.NgTypeIndex.CommandResponseDataNg);

                            jigCustomException.AddCommandName(
                                JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));

                            jigCustomException.AddNgDialogIndividualMessage(
                                JigNgDialogMsgMaker.Drive.CdbCommandName.key,
                                JigNgDialogMsgMaker.Drive.CdbCommandName.value, true);

                            var (title, value) = JigNgDialogMsgMaker.Drive.CdbCommandResult(gteTempResultData);

                            jigCustomException.AddNgDialogIndividualMessage(title, value, true);

                            // Caught by the outer catch, which marks the run NG and wraps it
                            // again.
                            throw jigCustomException;
                        }
                    }

                    var opTempResult = "Result : " + opTemp.ToString()
                                    + " / Max : " + opTempMax.ToString();
                    // Strict greater-than, as for the sensors; a reading equal to the limit
                    // passes.
                    if (opTemp > opTempMax)
                    {
                        var opTempMaxMessage = "OP Temp exceeds the maximum value. " + opTempResult;
                        JigLogManager.Instance.SetErrorAsync(opTempMaxMessage);
                        errorMessage.Add(opTempMaxMessage);
                        errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge("OP Temp", $"{opTemp}", $"{opTempMax}"));
                    }
                    else
                    {
                        // 正常時のOpTempのログを保存
                        opTempDataLog.Value = opTemp.ToString();
                        JigLogManager.Instance.SetInfoAsync("OpTemp Max Judge Passed. " + opTempResult);
                    }
                }

                // Max外れが1つでもある場合、例外処理
                if (errorMessage.Count != 0)
                {
                    // The collected messages are joined back to back, in check order, into one
                    // exception message.
                    StringBuilder sb = new StringBuilder();
                    foreach (var catchErrorMessage in errorMessage)
                    {
                        sb.Append(catchErrorMessage);
                    }
                    try
                    {
                        throw new ArgumentException(sb.ToString());
                    }
                    catch (Exception ex)
                    {
                        // Tagged as a spec NG, and every collected title/value pair is added so
                        // the dialog lists each exceeded limit.
                        var jigCustomException = new JigCustomException(ex,JigCustomException.CommandType.MoseDiag,
                            JigCustomException.NgTypeIndex.SpecNg);
                        jigCustomException.AddCommandName(
                            JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        
                        foreach (var (title, value) in errmsg)
                        {
                            jigCustomException.AddNgDialogIndividualMessage(title, value, true);
                        }
                        throw jigCustomException;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached by every failure path, including spec failures, parse errors, missing
                // keys and transport errors.
                tempCheckDataLog.Value = "NG";

                // Called on every failure before the exception is rethrown.
                JigRetryHolder.Instance.UpdateAllRetry();

                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on both pass and failure, so both records are stored on every call.
                CommonFunction(tempCheckDataLog, opTempDataLog);
            }
        }
        #endregion
        /// <summary>
        /// Stores the verdict record first and the OpTemp record second.
        /// </summary>
        private static void CommonFunction(DriveDataLog.StoreProcess tempCheckDataLog,
            DriveDataLog.StoreProcess opTempDataLog)
        {
            DriveDataLog.Instance.Store(tempCheckDataLog);
            DriveDataLog.Instance.Store(opTempDataLog);
        }
    }
}
