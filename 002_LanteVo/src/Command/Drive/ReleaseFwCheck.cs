/*
 * Checks the drive's firmware identity from an Inquiry response and, for versions at or above
 * FwVersionMin, sends a vendor-unique init command that must return one exact sense code. The
 * inquiry text is compared with the first Spec string of the FirmFile response entry, which must
 * exist. The last four characters are then parsed as a decimal version whose parity decides the
 * outcome: an even version fails, an odd one runs OnVuCommand, and a version below the minimum is
 * only logged. Every failure is raised as an exception and wrapped in JigCustomException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag.Interface;
using static LanteVo.Command.Diag.Interface.DiagIf;


namespace LanteVo.Command.Drive
{
    /// <summary>
    /// Fw Version格納処理クラス
    /// </summary>
    class ReleaseFwCheck : DriveBase
    {
        /// <summary>
        /// FIRM_FILE.JSON
        /// </summary>
        private const string FirmFile = "FirmFile";

        /// <summary>
        /// InqiiryString
        /// </summary>
        private const string InqiiryString = ".*SONY.*";

        /// <summary>
        /// FwVersionMin
        /// </summary>
        private const int FwVersionMin = 1063;
        
        /// <summary>
        /// 不正SenseKey
        /// </summary>
        private const uint InvalidSenseKey = 0x05;

        /// <summary>
        /// 不正Asc
        /// </summary>
        private const uint InvalidAsc = 0x20;

        /// <summary>
        /// 不正Ascq
        /// </summary>
        private const uint InvalidAscq = 0x00;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="diagCommand">Mose Diag</param>
        public ReleaseFwCheck(DiagCommand diagCommand) : base(diagCommand) { }

        /// <summary>
        /// RequestAndResponse
        /// </summary>
        /// <param name="reqData">requestdata</param>
        /// <param name="resData">responsedata</param>
        /// <returns></returns>
        public async System.Threading.Tasks.Task RequestAndResponse(
            Dictionary<string, RequestData> reqData,
            Dictionary<string, ResponseData> resData)
        {
            string className = this.GetType().Name;
            string methodname = nameof(RequestAndResponse);
            JigLogManager.Instance.SetInfoAsync(className + "." + methodname + " Start");

            try
            {
                /* SPEC Inquiryが正しいか判断 */
                JigLogManager.Instance.SetInfoAsync("Check inquiry For Release FW Check.");


                string inquiry = string.Empty;
                {
                    Inquiry obj = new Inquiry();

                    /* 要求データ作成 */
                    Inquiry.RequestData reqCdbData = obj.GetRequestCdbData(InquriyDataSize);

                    /* 要求データをMose用に変換 */
                    DiagIf.DriveAtapiCommandRequestData reqMoseData = CdbRequestToDiagRequest(reqCdbData);

                    /* CDB送信 */
                    DiagIf.DriveAtapiCommandResponseData resMoseData = await DiagIf.TransportDriveAtapiCommand(reqMoseData);

                    /* データ解析、結果返却 */
                    System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
                    // The response is parsed twice, once for the firmware-version field and once
                    // for the inquiry field. Only the inquiry text is judged; the version text is
                    // just appended to the log line.
                    string fwByteStr = enc.GetString(obj.ExtractResponseCdbData(resMoseData.TransferData).FwVersionData.ResultData);
                    inquiry = enc.GetString(obj.ExtractResponseCdbData(resMoseData.TransferData).InquiryData.ResultData);
                    JigLogManager.Instance.SetInfoAsync("##### Inquiry : " + inquiry + fwByteStr);
                }

                // A missing FirmFile entry or an empty Spec list throws. When a spec is present, a
                // mismatch is logged without the OK prefix and processing continues.
                if (resData.ContainsKey(FirmFile) &&
                    resData[FirmFile].Spec.Count() != 0)
                {
                    string spec = resData[FirmFile].Spec.First();
                    string judgeMsg = "Judge inquiry : " + inquiry + "[SPEC: " + spec + "]";
                    if (inquiry == spec)
                    {
                        JigLogManager.Instance.SetInfoAsync("OK " + judgeMsg);
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync(judgeMsg);
                    }
                }
                else
                {
                    const string emsg = "FirmFile Spec is not set.";
                    JigLogManager.Instance.SetErrorAsync(emsg);
                    throw new ArgumentException(emsg);
                }

                // The version is the last four characters of the inquiry read as a decimal
                // integer. An inquiry ending in "1065" gives 1065, which is at least 1063 and odd,
                // so the VU command runs; "1064" fails as even, and "1061" is only logged. Text
                // shorter than four characters, or four characters that are not an integer, throws
                // here.
                int fwVersion = int.Parse(inquiry.Substring(inquiry.Length - 4));
                if (fwVersion >= FwVersionMin)
                {
                    /* FW version１ケタ目が偶数ならNG */
                    if (fwVersion % 2 == 0)
                    {
                        string emsg2 = string.Format("NG Release FW version is \"even number\". FW Version:[{0}]", fwVersion);
                        JigLogManager.Instance.SetErrorAsync(emsg2);
                        throw new ArgumentException(emsg2);
                    }
                    else
                    {

                        /* Ok */
                        JigLogManager.Instance.SetInfoAsync(string.Format("OK Release FW version is \"odd number\". FW Version:[{0}]", fwVersion));

                        // The VU command runs only on this branch, after the version has passed
                        // both the minimum and the parity check.
                        await OnVuCommand();

                    }
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync(string.Format("FW Version was less {0}. FW Version:[{1}]", FwVersionMin, fwVersion));
                }

            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Sends the first VuInit CDB and passes the "finished|error" judge string to the transport
        /// call. It then requires the sense key, ASC and ASCQ to equal the three constants; any
        /// other combination, including all zeros, throws ArgumentException.
        /// </summary>
        private async System.Threading.Tasks.Task OnVuCommand()
        {
            JigLogManager.Instance.SetInfoAsync("VU Command 1st.");

            VuInit cdb = new VuInit();

            /* 要求データ作成 */
            VuInit.RequestData reqCdbData = cdb.GetRequestCdbData(VuInit.CdbName.First);

            /* 要求データをMose用に変換 */
            DiagIf.DriveAtapiCommandRequestData reqMoseData = CdbRequestToDiagRequest(reqCdbData);
            /* Hold時はFinish|Errorが設定されてくるので正常と判断する */
            JigJsonDiag.ResponseData resData = new JigJsonDiag.ResponseData { Judge = "finished|error" };
            /* CDB送信 */
            DiagIf.DriveAtapiCommandResponseData resMoseData = await DiagIf.TransportDriveAtapiCommand(reqMoseData, resData);

            // All three values must match at once. The empty branch then falls through to the
            // success log after the if.
            if (resMoseData.SenseKey == InvalidSenseKey &&
                resMoseData.Asc == InvalidAsc &&
                resMoseData.Ascq == InvalidAscq)
            {
                //NOP
            }
            else
            {
                string emsg = "SenseCode is invalid. SenseCode:[" + resMoseData.SenseCodeMessage + "]";
                JigLogManager.Instance.SetErrorAsync(emsg);
                throw new ArgumentException(emsg);
            }
            /* Ok */
            JigLogManager.Instance.SetInfoAsync("SenseCode is correct. SenseCode:[" + resMoseData.SenseCodeMessage + "]");
        }
    }
}
