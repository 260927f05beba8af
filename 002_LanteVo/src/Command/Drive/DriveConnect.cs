/*
 * Mounts the drive and, when the JSON response for the Inquiry key lists spec versions, reads the
 * drive's firmware version with an Inquiry command and requires its first 17 characters to match
 * one of them. The version read is stored in JigStoreCmdResponse, and the connect check is flagged
 * done only when every step succeeds. Any failure updates retry state and is rethrown wrapped in a
 * JigCustomException.
 */
using LanteVo.Common;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static LanteVo.Common.JigJsonDrive;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// DriveConnectクラス。
    /// </summary>
    internal class DriveConnect : DriveBase
    {
        /// <summary>
        /// Both the spec list and the NG dialog text are read from resData under this key; if
        /// resData lacks it, the lookup throws KeyNotFoundException after mounting.
        /// </summary>
        private const string ResponseKeyName = "Inquiry";

        //--------------------
        // Public Methods
        //--------------------
        /// <summary>
        /// DriveConnectクラスのコンストラクタ。
        /// </summary>
        /// <param name="diagCommand">Diagコマンド</param>
        public DriveConnect(DiagCommand diagCommand)
            : base(diagCommand)
        {
        }

        /// <summary>
        /// リクエスト処理とレスポンス処理を行います。
        /// </summary>
        /// <param name="reqData">JSON定義のレクエストデータ格納用のDictionary</param>
        /// <param name="resData">JSON定義のレスポンスデータ格納用のDictionary</param>
        public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData)
        {
            string className = this.GetType().Name;
            string methodName = "RequestAndResponse";

            JigLogManager.Instance.SetInfoAsync($"{className}.{methodName} Start");

            try
            {
                // マウント
                await this.DiagIf.MountDrive();

                // A null or empty spec list skips the version check entirely, and the connect
                // still counts as done.
                if (resData[ResponseKeyName].Spec != null && resData[ResponseKeyName].Spec.Count > 0)
                {
                    JigLogManager.Instance.SetInfoAsync($"Judge firmware version.");

                    bool isMatchVersion = false;
                    // インクワイエリを送信
                    Inquiry inquiry = new Inquiry();
                    Inquiry.RequestData reqCdbData = inquiry.GetRequestCdbData(InquriyDataSize);
                    var reqDiagData = this.CdbRequestToDiagRequest(reqCdbData);
                    var resDiagData = await this.DiagIf.TransportDriveAtapiCommand(reqDiagData);
                    ASCIIEncoding asciiEncoding = new ASCIIEncoding();
                    // The reported string is the inquiry data bytes followed by the firmware
                    // version bytes, both decoded as ASCII.
                    string fwVersion = asciiEncoding.GetString(inquiry.ExtractResponseCdbData(resDiagData.TransferData).FwVersionData.ResultData);
                    string version = asciiEncoding.GetString(inquiry.ExtractResponseCdbData(resDiagData.TransferData).InquiryData.ResultData) + fwVersion;

                    JigStoreCmdResponse.Drive.DriveVersion.Data = version;

                    // Substring(0, 17) throws if the decoded string is shorter than 17 characters,
                    // and that failure is wrapped like the others.
                    JigLogManager.Instance.SetInfoAsync("version.Substring17 : " + version.Substring(0, 17));
                    JigLogManager.Instance.SetInfoAsync($"Start matching for the first 17 characters");
                    JigLogManager.Instance.SetInfoAsync("Result : " + version);

                    foreach (string spec in resData[ResponseKeyName].Spec)
                    {
                        // Each spec has the text from GetInquiryFwMode appended before comparing.
                        // Only the first 17 characters of both strings count, so anything past
                        // that position is ignored.
                        string targetVersion = spec + this.GetInquiryFwMode();
                        string matchInfo = "Target : " + targetVersion;

                        // 先頭17文字が一緻していれば合格と判断する
                        if (version.Substring(0, 17).Equals(targetVersion.Substring(0, 17)))
                        {
                            isMatchVersion = true;
                            JigLogManager.Instance.SetInfoAsync(matchInfo + " : matched!");
                            // The first matching spec ends the search, and later specs are not
                            // logged.
                            break;
                        }
                        else
                        {
                            JigLogManager.Instance.SetInfoAsync(matchInfo + " : not matched");
                        }
                    }

                    if (isMatchVersion == false)
                    {
                        try
                        {
                            throw new FormatException("Firmware versions do not match.");
                        }
                        catch (Exception literalException)
                        {
                            /// グレバンにVersionも出力したいので、NgDialogExtraInformationを使って出力。
                            var innerException = new JigCustomException(literalException, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);
                            innerException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                            // The dialog shows the full version read and all specs, separated by "
                            // / ".
                            var (specJudgePrefix, specJudgeMessage) = JigNgDialogMsgMaker.Common.SpecJudge(
                                "Firmware versions",
                                version,
                                string.Join(" / ", resData[ResponseKeyName].Spec)
                            );
                            innerException.AddNgDialogIndividualMessage(specJudgePrefix, specJudgeMessage, true);
                            throw innerException;
                        }
                    }
                }

                // Set only when the mount succeeds and, if configured, the version check passes.
                JigStoreCmdResponse.Drive.IsDoneDriveConnectCheck.Data = true;
            }
            catch (Exception e)
            {
                // Retry state is updated before the exception, SpecNg or otherwise, leaves wrapped
                // in a new JigCustomException.
                JigRetryHolder.Instance.UpdateAllRetry();
                throw new JigCustomException(e);
            }
        }
    }
}
