/*
 * Runs a drive SDRAM test and records its outcome as four data-log entries. Two VuInit commands,
 * First then Second, are sent before the SdramTest command. Its response yields the result, total
 * error count, first error address and first error data, each turned into a hex string. The first
 * result byte decides between pass (0x00) and failure (0x01, which throws a JigCustomException
 * with NG dialog details). The per-instance dataLogDic holds the values between steps, and
 * DataLogFunc writes them out in the finally block, so the entries are stored on every call,
 * failed ones included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Command.Cdb;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Common.Log;

namespace LanteVo.Command.Drive
{
    class SdramCheck : DriveBase
    {
        enum DataLogKey { SdramCheckResult, TotalErrNum, FirstAddr, FirstData };
        /// <summary>
        /// Each array is {log key name, value type, value}. Only index 2 is written during a run,
        /// and it holds "-" until a step fills it in. The arrays live for the whole instance, hence
        /// the reset at the start of RequestAndResponse.
        /// </summary>
        private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]> {
            {DataLogKey.SdramCheckResult, new string[]{ "SDRAMCheckResult", "[N/A]", "-" } },
            {DataLogKey.TotalErrNum, new string[]{ "TotalErrNum", "[dec]", "-" } },
            {DataLogKey.FirstAddr, new string[]{ "FirstAddr", "[hex]", "-" } },
            {DataLogKey.FirstData, new string[]{ "FirstData", "[hex]", "-" } }
        };
        public SdramCheck(DiagCommand diagCommand) : base(diagCommand) { }

        /// <summary>
        /// リクエストデータとレスポンスデータ取得
        /// </summary>
        /// <param name="reqData">リクエストデータの集合</param>
        /// <param name="resData">レスポンスデータの集合</param>
        public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            try
            {
                // Clears values left from an earlier call on the same instance, so a failure this
                // time cannot log stale results.
                foreach (var items in dataLogDic)
                {
                    items.Value[2] = "-";
                }

                // SDRAM転送モードセット処理(1回目)
                var vuInit = new VuInit();
                // The same VuInit instance builds both requests, First and then Second, and both
                // are sent before the test command.
                var vuInitReq = vuInit.GetRequestCdbData(VuInit.CdbName.First);
                var diagVuInitReq = CdbRequestToDiagRequest(vuInitReq);
                await DiagIf.TransportDriveAtapiCommand(diagVuInitReq);

                // SDRAM転送モードセット処理(2回目)
                vuInitReq = vuInit.GetRequestCdbData(VuInit.CdbName.Second);
                diagVuInitReq = CdbRequestToDiagRequest(vuInitReq);
                await DiagIf.TransportDriveAtapiCommand(diagVuInitReq);

                var sdram = new SdramTest();
                var sdramReq = sdram.GetRequestCdbData();
                var sdramDiagReq = CdbRequestToDiagRequest(sdramReq);
                var _ = await DiagIf.TransportDriveAtapiCommand(sdramDiagReq);

                var sdramRes = sdram.ExtractResponseCdbData(_.TransferData);
                // BitConverter.ToString gives dash-separated hex such as "01-00-2A", and removing
                // the dashes yields "01002A" for the log and the NG dialog.
                string resultData = BitConverter.ToString(sdramRes.ResultData.ResultData).Replace("-", string.Empty);
                string totalErrorNum = BitConverter.ToString(sdramRes.TotalErrorNumData.ResultData).Replace("-", string.Empty);
                string firstErrorAddress = BitConverter.ToString(sdramRes.FirstErrorAddressData.ResultData).Replace("-", string.Empty);
                string firstErrorData = BitConverter.ToString(sdramRes.FirstErrorDataData.ResultData).Replace("-", string.Empty);

                // Only the first result byte is judged. Any value other than 0x00 or 0x01 matches
                // neither case: no exception is raised, the result entry stays "-", and the three
                // detail values are still recorded below.
                switch (sdramRes.ResultData.ResultData[0])
                {
                    case 0x00:  // SDRAM test finished and No error.

                        JigLogManager.Instance.SetInfoAsync("Result: Pass");
                        dataLogDic[DataLogKey.SdramCheckResult][2] = "OK";
                        break;

                    case 0x01:  // SDRAM test failure.

                        JigLogManager.Instance.SetInfoAsync("Result: " + resultData);
                        JigLogManager.Instance.SetInfoAsync("Total error num: " + totalErrorNum);
                        JigLogManager.Instance.SetInfoAsync("First error address: " + firstErrorAddress);
                        JigLogManager.Instance.SetInfoAsync("First error data: " + firstErrorData);

                        // Set before throwing so the finally block logs NG. The three detail
                        // entries stay "-" because the assignments after the switch are skipped.
                        dataLogDic[DataLogKey.SdramCheckResult][2] = "NG";

                        try
                        {
                            // Thrown only to be caught at once and wrapped in a JigCustomException
                            // typed as a spec NG.
                            throw new FormatException("SDRAM test failure");
                        }
                        catch (Exception e)
                        {
                            var jce = new JigCustomException(e, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                            jce.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                            // SpecJudge gets the label, the measured hex string and the expected
                            // value. Only Result has an expectation ("00"), while the error
                            // details pass an empty one.
                            var specJudge = JigNgDialogMsgMaker.Common.SpecJudge("Result", resultData, 0x00.ToString("X2"));
                            jce.AddNgDialogIndividualMessage(specJudge.Item1, specJudge.Item2);
                            specJudge = JigNgDialogMsgMaker.Common.SpecJudge("Total error num", totalErrorNum, string.Empty);
                            jce.AddNgDialogIndividualMessage(specJudge.Item1, specJudge.Item2);
                            specJudge = JigNgDialogMsgMaker.Common.SpecJudge("First error address", firstErrorAddress, string.Empty);
                            jce.AddNgDialogIndividualMessage(specJudge.Item1, specJudge.Item2);
                            specJudge = JigNgDialogMsgMaker.Common.SpecJudge("First error data", firstErrorData, string.Empty);
                            jce.AddNgDialogIndividualMessage(specJudge.Item1, specJudge.Item2);
                            throw jce;
                        }
                }

                // Reached on 0x00 and on unmatched result bytes, and records whatever the drive
                // reported for the error fields.
                dataLogDic[DataLogKey.TotalErrNum][2] = totalErrorNum;
                dataLogDic[DataLogKey.FirstAddr][2] = firstErrorAddress;
                dataLogDic[DataLogKey.FirstData][2] = firstErrorData;
                return;
            }
            catch (Exception e)
            {
                // Every exception, including the spec-NG one above, is wrapped again before it
                // leaves this method.
                throw new JigCustomException(e);
            }
            finally
            {
                // Runs after success or failure, so all four entries are stored with whatever
                // values were set by then.
                DataLogFunc();
            }
        }

        /// <summary>
        /// データログ保存
        /// </summary>
        private void DataLogFunc()
        {
            // One StoreProcess is filled and stored per dictionary entry, with key name, type and
            // value taken from indices 0, 1 and 2.
            DriveDataLog.StoreProcess store = default(DriveDataLog.StoreProcess);

            foreach (var item in dataLogDic)
            {
                store.KeyName = item.Value[0];
                store.KeyType = item.Value[1];
                store.Value = item.Value[2];
                DriveDataLog.Instance.Store(store);
            }
        }
    }
}
