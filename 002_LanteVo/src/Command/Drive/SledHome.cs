/*
 * Sends the MoveSliderHome command, logged as moving the optical pickup to the inner
 * circumference, and checks that its result bytes equal the base class's ResultOk. A mismatch is
 * logged and raised as a JigCustomException carrying the result for the NG dialog. A single
 * SledHome data-log entry is stored per call: OK, or NG when anything throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using LanteVo.Common;
using LanteVo.Common.Log;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Command.Cdb;
using static LanteVo.Common.JigJsonDrive;

namespace LanteVo.Command.Drive
{
    class SledHome : DriveBase
    {
        public SledHome(DiagCommand diagCommand) : base(diagCommand) { }

        /// <summary>
        /// リクエストデータとレスポンスデータ取得
        /// </summary>
        /// <param name="reqData">リクエストデータの集合</param>
        /// <param name="resData">レスポンスデータの集合</param>
        public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            string className = this.GetType().Name;
            string funcName = "RequestAndResponse";
            JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " Start");

            // Stays OK unless the catch below runs, and is stored in finally either way.
            var sledHomeDataLog = new DriveDataLog.StoreProcess
            {
                KeyName = "SledHome",
                KeyType = "[N/A]",
                Value = "OK"
            };
            try
            {
                // 光ピックアップ内周移動処理
                JigLogManager.Instance.SetInfoAsync("OP Inner circumference movement.");

                var sledHome = new MoveSliderHome();

                var sledHomeReq = sledHome.GetRequestCdbData();
                var sledHomeDiagReq = CdbRequestToDiagRequest(sledHomeReq);
                var sledHomeResData = await DiagIf.TransportDriveAtapiCommand(sledHomeDiagReq);

                var sledHomeRes = sledHome.ExtractResponseCdbData(sledHomeResData.TransferData);
                // Shows the first two result bytes as four hex digits, e.g. {0x00, 0x01} gives
                // "0001". Fewer than two bytes makes the indexing throw, which ends as NG.
                string resultStr = "Sled Home Result : " +
                    sledHomeRes.ResultData.ResultData[0].ToString("X2") +
                    sledHomeRes.ResultData.ResultData[1].ToString("X2");

                // Success needs the whole result array to equal ResultOk element by element, so a
                // length difference also fails.
                if (!sledHomeRes.ResultData.ResultData.SequenceEqual(this.ResultOk))
                {
                    try
                    {
                        JigLogManager.Instance.SetErrorAsync("NG " + resultStr);
                        // Thrown only to be caught at once and wrapped with the CDB
                        // command-response NG type.
                        throw new FormatException("NG " + resultStr);
                    }
                    catch (Exception e)
                    {
                        JigCustomException jce = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);
                        jce.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jce.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2);
                        // Builds the key and value text for the NG dialog from the raw result
                        // bytes.
                        var _ = JigNgDialogMsgMaker.Drive.CdbCommandResult(sledHomeRes.ResultData.ResultData);
                        string keyStr = _.Item1;
                        string resultValueStr = _.Item2;
                        jce.AddNgDialogIndividualMessage(keyStr, resultValueStr);
                        throw jce;
                    }
                }
                // No separator is added, so the log reads e.g. "OKSled Home Result : 0000".
                JigLogManager.Instance.SetInfoAsync("OK" + resultStr);
            }
            catch (Exception e)
            {
                sledHomeDataLog.Value = "NG";
                // Marks the entry NG, calls UpdateAllRetry and rethrows the failure wrapped in
                // another JigCustomException.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(e);
            }
            finally
            {
                DriveDataLog.Instance.Store(sledHomeDataLog);
                JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " End");
            }
        }
    }
}
