/*
 * Reads a Ti register from the drive through an ATAPI CDB command and checks one driver bit of its
 * value against an expected setting. The register address comes from reqData["Ti"].TiDriver, and
 * the expected bit comes from resData["Ti"].TiBit. The reply's result bytes must equal ResultOk
 * before the register value is judged. A failure at either stage is raised as a JigCustomException
 * carrying NG dialog messages. The "Motor Driver Check" log entry is stored as OK or NG in every
 * case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Common.Log;
using LanteVo.Command.Diag;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag.Interface;

namespace LanteVo.Command.Drive
{
    internal class DriverBitCheck : DriveBase
    {
        public DriverBitCheck(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        // TiドライバのDriver Bitのビット数
        protected int TiDriverDataBit => 1;
        // Driver Bitのシフト量
        protected int TiDriverBitShift => 1;

        public async Task RequestAndResponse(
            Dictionary<string, RequestDriverBitCheck> reqData,
            Dictionary<string, ResponseDriverBitCheck> resData
            )
        {
            // Starts as OK and is switched to NG only by the outer catch, so the finally block
            // always logs the final verdict.
            var motorDriverCheck = new DriveDataLog.StoreProcess
                {KeyName = "Motor Driver Check", KeyType = "-", Value = "OK"};

            try
            {
                // set request data
                var readTiRegister = new ReadTiRegister();

                // The TiDriver hex string is converted to bytes and only the first byte is used as
                // the register address; both "Ti" keys must exist in the dictionaries, or the
                // lookup throws into the outer catch.
                var requestData = new ReadTiRegister.RequestData
                {
                    // Motor DriverCheck
                    Address = reqData["Ti"].TiDriver.HexChange2Byte().First(),
                };

                var cdb = readTiRegister.GetRequestCdbData(requestData);
                var reqData1 = CdbRequestToDiagRequest(cdb);
                
                // request & response
                var resData1 = await DiagIf.TransportDriveAtapiCommand(reqData1);

                // extract response data
                var cdbResData = readTiRegister.ExtractResponseCdbData(resData1.TransferData);

                // 正常終了判定
                JigLogManager.Instance.SetInfoAsync("Result Data:" + cdbResData.ResultData.ResultData.ToByteString());
                // A result code other than ResultOk means the command failed, so the register
                // bytes are not judged and a CDB response NG is raised.
                if (!cdbResData.ResultData.ResultData.SequenceEqual(ResultOk))
                {
                    // The FormatException is thrown and caught here only so it can become the
                    // inner exception of the command NG built below.
                    try
                    {
                        throw new FormatException("Judgement is false.");
                    }
                    catch (Exception e)
                    {
                        var commandException = new JigCustomException(e,
                            JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        commandException.AddCommandName(
                            JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        // Command
                        commandException.AddNgDialogIndividualMessage(
                            JigNgDialogMsgMaker.Drive.CdbCommandName.Item1,
                            JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                        // Result
                        var (cmd, res) =
                            JigNgDialogMsgMaker.Drive.CdbCommandResult(cdbResData.ResultData.ResultData);
                        commandException.AddNgDialogIndividualMessage(cmd, res, true);
                        throw commandException;
                    }
                }

                // レジスタ値取得
                JigLogManager.Instance.SetInfoAsync("Regist Value:" + cdbResData.RegisterValue.ResultData.ToByteString());
                // The mask is TiDriverDataBit shifted left by TiDriverBitShift, which is 2. A
                // first register byte of 0x07 gives ti = 2, and a TiBit of 1 shifted the same way
                // also gives 2, so the two strings match.
                var ti = cdbResData.RegisterValue.ResultData.First() & (TiDriverDataBit << TiDriverBitShift);
                // Any exception from IsMatch is reported as a spec NG, showing the measured and
                // expected values side by side.
                try
                {
                    // 判定
                    IsMatch(ti.ToString(), (Convert.ToUInt32(resData["Ti"].TiBit) << TiDriverBitShift).ToString());
                }
                catch (Exception e)
                {
                    var specException = new JigCustomException(e,
                        JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                    specException.AddCommandName(
                        JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                    var (item1, item2) = 
                        JigNgDialogMsgMaker.Common.SpecJudge("TI DriverIC Version", ti.ToString(), (Convert.ToUInt32(resData["Ti"].TiBit) << TiDriverBitShift).ToString());
                    specException.AddNgDialogIndividualMessage(item1, item2, true);
                    throw specException;
                }

            }
            catch (Exception e)
            {
                // Every failure, including the NG exceptions built above, reaches this catch,
                // marks the log entry NG, updates the retries and is wrapped once more.
                motorDriverCheck.Value = "NG";
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(e);
            }
            finally
            {
                DriveDataLog.Instance.Store(motorDriverCheck);
            }
        }
    }
}
