/*
 * Reads the TI2060 status variable from the drive with a GET SPECIFIC VARIABLE CDB sent over the
 * diag ATAPI transport. It checks that the operation result equals ResultOk, then formats the
 * two-byte write/read check flag as hex and matches it against the first CheckFlag spec. Either
 * failed check becomes a JigCustomException with NG dialog details. The outer handler marks the
 * stored record NG, updates all retries and wraps the exception again, and the finally block
 * stores the OK/NG record in DriveDataLog.
 */
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Common.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Command.Drive
{
    class DriverSifCheck : DriveBase
    {
        public DriverSifCheck(DiagCommand diagCommand) : base(diagCommand) { }

        public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            // The record starts as OK and only the outer catch changes it, so a run that reaches
            // the end is logged as OK.
            var driverSifCheck = new DriveDataLog.StoreProcess()
            {
                KeyName = "Driver SIF Check",
                KeyType = "-",
                Value = "OK"
            };

            try
            {
                JigLogManager.Instance.SetInfoAsync($"Get Driver SIF Status.");
                var cdb = new GetSpecificVariable();
                var cdbReqData = new GetSpecificVariable.RequestData()
                {
                    VariableType = GetSpecificVariable.RequestData.VariableTypeT.TI2060Status
                };

                // GetRequestCdbData returns the request with its CDB filled in from VariableType,
                // and that result replaces cdbReqData before it is converted to a diag request.
                cdbReqData = cdb.GetRequestCdbData(cdbReqData);
                var diagReqData = CdbRequestToDiagRequest(cdbReqData);
                var diagResData = await DiagIf.TransportDriveAtapiCommand(diagReqData);

                var cdbResData = cdb.ExtractResponseCdbData(diagResData.TransferData);

                // The operation result must match ResultOk byte for byte; any difference,
                // including a different length, counts as an error.
                if (!cdbResData.ResultData.ResultData.SequenceEqual(ResultOk))
                {
                    var errormessage = $"GET SPECIFIC VARIABLE TI2060 Status Operation Error. Operation result : {cdbResData.ResultData.ResultData.ToByteString()}";
                    JigLogManager.Instance.SetErrorAsync(errormessage);
                    // The FormatException is thrown and caught on the spot so it can be wrapped as
                    // a CDB CommandResponseDataNg exception carrying the command names and the
                    // CdbCommandResult message for the NG dialog.
                    try
                    {
                        throw new FormatException(errormessage);
                    }
                    catch (Exception exception)
                    {
                        JigCustomException customException = new JigCustomException(exception, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        customException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        customException.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        var cmdResult = JigNgDialogMsgMaker.Drive.CdbCommandResult(cdbResData.ResultData.ResultData);
                        customException.AddNgDialogIndividualMessage(cmdResult.Item1, cmdResult.Item2, true);
                        throw customException;
                    }
                }
                // The first two flag bytes are read big-endian and formatted as four uppercase hex
                // digits; e.g. 0x01 and 0x0A give 0x010A, shown as "010A". At least two bytes must
                // be present or the indexing throws.
                var resultString = ((cdbResData.ResultWriteReadCheckFlag.ResultData[0] << 8) | cdbResData.ResultWriteReadCheckFlag.ResultData[1]).ToString("X4");
                JigLogManager.Instance.SetInfoAsync($"WriteEna_Register Write/Read CheckFlag: {resultString} SPEC[{resData["CheckFlag"].Spec.First()}]");

                try
                {
                    // Whatever IsMatch throws here is wrapped as SpecNg with the SifCheckFlag
                    // label, the actual string and the first CheckFlag spec.
                    IsMatch(resultString, resData["CheckFlag"].Spec.First());
                }
                catch (Exception exception)
                {
                    JigCustomException customException = new JigCustomException(exception, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                    customException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                    var retMsg = JigNgDialogMsgMaker.Common.SpecJudge("SifCheckFlag", resultString, resData["CheckFlag"].Spec.First());
                    customException.AddNgDialogIndividualMessage(retMsg.Item1, retMsg.Item2, true);
                    throw customException;
                }
            }
            catch (Exception exception)
            {
                // Every failure path, including the two JigCustomException cases above, ends here:
                // the record becomes NG, all retries are updated and the exception is wrapped once
                // more.
                driverSifCheck.Value = "NG";
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(exception);
            }
            finally
            {
                // Storing in finally records the outcome on both success and failure.
                DriveDataLog.Instance.Store(driverSifCheck);
            }
        }
    }
}
