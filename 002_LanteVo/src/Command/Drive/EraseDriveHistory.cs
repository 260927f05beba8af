/*
 * Sends the erase-drive-history CDB over the diag ATAPI transport, turns the returned error code
 * bytes into a hex string and matches it against the first ErrorCode spec. Failures are wrapped in
 * JigCustomException after all retries are updated, and the finally block stores the OK or NG
 * outcome in DriveDataLog.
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
    class EraseDriveHistory : DriveBase
    {
        public EraseDriveHistory(DiagCommand diagCommand) : base(diagCommand) { }

        public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            var eraseDriveHistory = new DriveDataLog.StoreProcess()
            {
                KeyName = "Erase Drive History",
                KeyType = "-",
                Value = "OK"
            };

            try
            {
                // The qualified Command.Cdb name is needed because this class has the same name as
                // the CDB class.
                var eraseDrive = new Command.Cdb.EraseDriveHistory();
                var reqCdbData = eraseDrive.GetRequestCdbData();
                
                var diagReqData = CdbRequestToDiagRequest(reqCdbData);
                var diagResData = await DiagIf.TransportDriveAtapiCommand(diagReqData);

                var resCdbData = eraseDrive.ExtractResponseCdbData(diagResData.TransferData);
                // BitConverter.ToString yields dash-separated uppercase hex pairs, so bytes 0x00
                // 0x1A become "00-1A" and then "001A" once the dashes are removed.
                var result = BitConverter.ToString(resCdbData.ErrorCodeData.ResultData).Replace("-", string.Empty);

                JigLogManager.Instance.SetInfoAsync($"ErrorCode:{result}");

                try
                {
                    // Whatever IsMatch throws here becomes a SpecNg exception naming ErrorCode,
                    // with the actual and expected values for the dialog.
                    IsMatch(result, resData["ErrorCode"].Spec.First());
                }
                catch (Exception exception)
                {
                    JigCustomException customException = new JigCustomException(exception, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                    customException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                    var retmsg = JigNgDialogMsgMaker.Common.SpecJudge("ErrorCode", result ?? string.Empty, resData["ErrorCode"].Spec.First() ?? string.Empty);
                    customException.AddNgDialogIndividualMessage(retmsg.Item1, retmsg.Item2, true);
                    throw customException;
                }
            }
            catch (Exception exception)
            {
                // Any failure, including the SpecNg one above, sets the stored record to NG before
                // the retries are updated.
                eraseDriveHistory.Value = "NG";
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(exception);
            }
            finally
            {
                DriveDataLog.Instance.Store(eraseDriveHistory);
            }
        }
    }
}
