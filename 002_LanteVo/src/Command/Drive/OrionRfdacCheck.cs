/*
 * Reads RFDAC values from the drive with one GetRfdac command, takes the first byte of the
 * blank-hysteresis low and high results, and checks each against hex Min/Max limits from resData.
 * Each value has two log records, one for DriveDataLog and one for DriveFtDataLog. All four start
 * as "-" and are filled in as each byte is read. The finally block stores all four whether the
 * checks pass or throw, so a failure still leaves a log line for every key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common;
using LanteVo.Common.Log;

namespace LanteVo.Command.Drive
{
    internal class OrionRfdacCheck : DriveBase
    {
        /// <summary>
        /// Keys looked up in resData; a missing key makes the indexer throw KeyNotFoundException,
        /// which the outer catch wraps.
        /// </summary>
        private const string BlankHysLow = "BLANK_HYS_LOW";
        private const string BlankHysHigh = "BLANK_HYS_HIGH";

        public OrionRfdacCheck(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        public async Task RequestAndResponse(Dictionary<string, JigJsonDrive.RequestData> reqData, Dictionary<string, JigJsonDrive.ResponseOrionRfdacCheck> resData)
        {
            // Value stays "-" if the command fails before the byte is read, or if the low check
            // throws before the high byte is reached.
            DriveDataLog.StoreProcess blankHysLowDataLog = new DriveDataLog.StoreProcess
            {
                KeyName = "OrionSDM_DAC_Check_BLANK_HYS_LOW",
                KeyType = "[dec]",
                Value = "-",
            };

            DriveDataLog.StoreProcess blankHysHighDataLog = new DriveDataLog.StoreProcess
            {
                KeyName = "OrionSDM_DAC_Check_BLANK_HYS_HIGH",
                KeyType = "[dec]",
                Value = "-",
            };

            DriveFtDataLog.StoreProcess blankHysLowDataLogFt = new DriveFtDataLog.StoreProcess
            {
                KeyName = "OrionSDM_DAC_Check_BLANK_HYS_LOW",
                KeyType = "[dec]",
                Value = "-",
            };

            DriveFtDataLog.StoreProcess blankHysHighDataLogFt = new DriveFtDataLog.StoreProcess
            {
                KeyName = "OrionSDM_DAC_Check_BLANK_HYS_HIGH",
                KeyType = "[dec]",
                Value = "-",
            };

            try
            {
                JigLogManager.Instance.SetInfoAsync($"Get RFDAC Check.");

                // -------------------------------------------------------------
                void Check(string resKey, byte compareValue)
                {
                    // Limits are parsed as hex and are inclusive: with Max "80" (128), a value of
                    // 0x80 passes and 0x81 fails. An empty or null limit is skipped, so a spec
                    // with neither limit passes any value. A limit that is not valid hex, or is
                    // above FF, makes Convert.ToByte throw into the outer catch.
                    var judge = false;
                    var max = resData[resKey].Max;
                    if (!string.IsNullOrEmpty(max))
                    {
                        judge |= compareValue > Convert.ToByte(max, 16);
                    }

                    var min = resData[resKey].Min;
                    if (!string.IsNullOrEmpty(min))
                    {
                        judge |= compareValue < Convert.ToByte(min, 16);
                    }

                    var msg = $"{resKey} RFDAC Check {compareValue:X2} [SPEC: Min{min} Max{max}]";
                    if (judge)
                    {
                        // The FormatException is thrown and caught at once so it can be wrapped as
                        // a spec NG JigCustomException with the command name and a spec dialog
                        // line showing the value in two-digit hex; the outer catch then wraps it
                        // again.
                        try
                        {
                            msg = $"NG {msg}";
                            JigLogManager.Instance.SetErrorAsync(msg);
                            throw new FormatException(msg);
                        }
                        catch (Exception error)
                        {
                            var customError = new JigCustomException(error, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                            var asmName = JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand));
                            customError.AddCommandName(asmName);
                            var spec = JigNgDialogMsgMaker.Common.SpecJudge($"{resKey} RFDAC Check", $"{compareValue:X2}", $"Min {min} Max {max}");
                            customError.AddNgDialogIndividualMessage(spec.Item1, spec.Item2, true);
                            throw customError;
                        }
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync($"OK {msg}");
                    }
                }
                // -------------------------------------------------------------

                var getRfdac = new GetRfdac();
                var getRfdacRequest = getRfdac.GetRequestCdbData();
                var getRfdacDiagRequest = CdbRequestToDiagRequest(getRfdacRequest);
                // Both values come from the transfer data of this one response.
                var getRfdacDiagResponse = await DiagIf.TransportDriveAtapiCommand(getRfdacDiagRequest);
                var getRfdacData = getRfdac.ExtractResponseCdbData(getRfdacDiagResponse.TransferData);

                var blankHysLowByte = getRfdacData.BlankHysLowData.ResultData[0];
                blankHysLowDataLog.Value = blankHysLowByte.ToString();
                blankHysLowDataLogFt.Value = blankHysLowByte.ToString();
                // Low is logged and checked before high is read, so an NG low leaves both high log
                // records at "-".
                Check(BlankHysLow, blankHysLowByte);

                var blankHysHighByte = getRfdacData.BlankHysHighData.ResultData[0];
                blankHysHighDataLog.Value = blankHysHighByte.ToString();
                blankHysHighDataLogFt.Value = blankHysHighByte.ToString();
                Check(BlankHysHigh, blankHysHighByte);
            }
            catch (Exception error)
            {
                // Every failure, including a spec NG from Check, ends up here and is rethrown
                // wrapped in a new JigCustomException.
                JigRetryHolder.Instance.UpdateAllRetry(); // リトライ発生状態を更新
                throw new JigCustomException(error);
            }
            finally
            {
                // Runs after success or failure, so all four keys are written, with "-" for any
                // value that was not reached.
                DriveDataLog.Instance.Store(blankHysLowDataLog);
                DriveDataLog.Instance.Store(blankHysHighDataLog);

                DriveFtDataLog.Instance.Store(blankHysLowDataLogFt);
                DriveFtDataLog.Instance.Store(blankHysHighDataLogFt);
            }
        }
    }
}
