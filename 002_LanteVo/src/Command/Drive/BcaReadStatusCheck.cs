/*
 * Sends GET BCA READ STATUS to the drive through the diagnostic ATAPI transport. It compares the
 * returned status byte with the first spec value for the media named by the first request key.
 * Per-attempt read-retry and AFE heroic-setting counts are kept in a shared table. The finally
 * block writes that table to the drive data log as one record per entry. An NG status gets one
 * startup retry before failing, but only when auto retry is on for the media and the jig is in
 * loader mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Command.Diag;
using LanteVo.Command.Diag.Interface;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Common.Log;
using GetBcaReadStatusCdb = LanteVo.Command.Cdb.GetBcaReadStatus;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// BCAのリードステータスを読んで判定
    ///
    /// </summary>
    /// <seealso cref="DriveBase" />
    internal class BcaReadStatusCheck : DriveBase
    {
        /// <summary>
        /// These keys select rows of dataLogDic, one per data log record.
        /// </summary>
        private enum DataLogKey
        {
            Result,
            ReadRetryTimes,
            HeroicSettingNumber,
        }

        /// <summary>
        /// Each row holds the key name, key type and value, in that order. Only the value at index
        /// 2 changes. The rows belong to the instance, so their values stay the same from one call
        /// to the next.
        /// </summary>
        private Dictionary<DataLogKey, string[]> dataLogDic = new Dictionary<DataLogKey, string[]>
        {
            { DataLogKey.Result,              new []{ "BCAReadStatusCheck",     "[N/A]",  "OK" } },
            { DataLogKey.ReadRetryTimes,      new []{ "BCA_ReadRetryTimes",     "[dec]",  "-"  } },
            { DataLogKey.HeroicSettingNumber, new []{ "AFE_HeroicSettingNumber","[dec]",  "-"  } },
        };

        public BcaReadStatusCheck(DiagCommand diagCommand) : base(diagCommand) { }

        public async Task RequestAndResponse(
            Dictionary<string, AutoRetryRequestData> reqData,
            Dictionary<string, ResponseData> resData)
        {
            var className = GetType().Name;
            var funcName = nameof(RequestAndResponse);
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                var mediaName = reqData.Keys.First();
                bool isRetry = false;
                var isAutoRetry = reqData[mediaName].IsAutoRetry;
                // The first Spec entry is the target status, so an empty Spec list throws here and
                // fails the check.
                var targetBcaReadStatus = resData[mediaName].Spec.First();

                // The loop runs at most two attempts. An NG result either throws at once or runs
                // one startup retry. After that isRetry is true, so a second NG always throws.
                while (true)
                {
                    var getBcaReadStatus = new GetBcaReadStatusCdb();
                    var request = getBcaReadStatus.GetRequestCdbData();
                    var diagReq = CdbRequestToDiagRequest(request);

                    var diagRes = await DiagIf.TransportDriveAtapiCommand(diagReq);

                    var cdbRes = getBcaReadStatus.ExtractResponseCdbData(diagRes.TransferData);
                    // Only the first byte of each response field is used.
                    var bcaReadStatus = cdbRes.BCAReadStatus.ResultData.First();
                    var readRetryTimes = cdbRes.ReadRetryTimes.ResultData.First();
                    var afeHeroicSettingNumber = cdbRes.AFEHeroicSettingNumber.ResultData.First();

                    JigLogManager.Instance.SetInfoAsync($"[Read Retry Times : {readRetryTimes}]");
                    JigLogManager.Instance.SetInfoAsync($"[AFE Heroic Setting : {afeHeroicSettingNumber}]");

                    // These are overwritten on every attempt, so the stored record holds the
                    // values from the last attempt.
                    dataLogDic[DataLogKey.ReadRetryTimes][2] = readRetryTimes.ToString();
                    dataLogDic[DataLogKey.HeroicSettingNumber][2] = afeHeroicSettingNumber.ToString();

                    // No spec value, no judgment.
                    if (string.IsNullOrEmpty(targetBcaReadStatus))
                    {
                        // With an empty spec, the counts are still logged, but the status is never
                        // judged.
                        break;
                    }

                    // Convert.ToByte reads the spec as a decimal string. For example, "3" becomes
                    // 3, while text that is not a number or values above 255 throw and lead to an
                    // NG result.
                    var targetStatus = Convert.ToByte(targetBcaReadStatus);
                    var matchMsg = $"BCA Read Status {bcaReadStatus} [SPEC {targetStatus}]";

                    // BCA Read Status, OK.
                    if (bcaReadStatus == targetStatus)
                    {
                        break;
                    }

                    // BCA Read Status, NG, AutoRetyが無効
                    if (!isAutoRetry || !JigConfigSetting.IsLoaderMode|| isRetry)
                    {
                        // The throw is caught at once so it can be wrapped in a JigCustomException
                        // marked SpecNg, with a dialog message showing the actual and spec values.
                        try
                        {
                            matchMsg = $"NG {matchMsg} Retry Error. [Auto Retry : {isAutoRetry}]";
                            JigLogManager.Instance.SetInfoAsync(matchMsg);
                            throw new ArgumentException(matchMsg);
                        }
                        catch (Exception ex)
                        {
                            var execpt = new JigCustomException(ex, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                            execpt.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                            var (msg, spec) = JigNgDialogMsgMaker.Common.SpecJudge(
                                "BCA Read Status", $"{bcaReadStatus}", targetStatus.ToString());
                            execpt.AddNgDialogIndividualMessage(msg, spec, true);
                            throw execpt;
                        }
                    }

                    JigLogManager.Instance.SetInfoAsync($"Retry {matchMsg}");

                    #region ### Startup Retry ###
                    JigLogManager.Instance.SetInfoAsync($"Startup Retry. media: {reqData.Keys.First()}");
                    // A startup retry for this media comes before the next attempt. A failure
                    // there ends the loop through the outer catch.
                    await StartupRetry(reqData.Keys.First());
                    #endregion ### Startup Retry ###

                    isRetry = true;
                }
            }
            catch (Exception ex)
            {
                // Only this step sets Result to NG. Nothing in this class sets it back to OK.
                dataLogDic[DataLogKey.Result][2] = "NG";
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(ex);
            }
            finally
            {
                // One record is stored per table row on both success and failure. The two count
                // rows keep "-" if no response was read.
                var dataLogResult = new DriveFtDataLog.StoreProcess();
                foreach (var item in dataLogDic)
                {
                    dataLogResult.KeyName = item.Value[0];
                    dataLogResult.KeyType = item.Value[1];
                    dataLogResult.Value = item.Value[2];
                    DriveFtDataLog.Instance.Store(dataLogResult);
                }
            }
        }
    }
}
