/*
 * Reads the drive's traceability record with one diagnostic ATAPI command and writes its fields to
 * the log as text. The request is built as a CDB, converted for the diagnostic interface and sent,
 * and the transfer data is parsed into per-field results. Those results are then formatted one by
 * one; nothing is returned or compared, and any failure is wrapped in JigCustomException.
 */
using System;
using System.Collections.Generic;

using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Command.Diag.Interface;
using LanteVo.Command.Cdb;
using static LanteVo.Command.Diag.Interface.DiagIf;

using System.Text;

namespace LanteVo.Command.Drive
{
    /// <summary>
    /// Traceability読み込み処理クラス
    /// </summary>
    class GetTraceability : DriveBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="diagCommand">Mose Diag</param>
        public GetTraceability(DiagCommand diagCommand) : base(diagCommand) { }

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
                // The same TraceabilityInfo instance both builds the request CDB and later parses
                // the reply.
                TraceabilityInfo tra = new TraceabilityInfo();

                TraceabilityInfo.RequestData traReqData = new TraceabilityInfo.RequestData();

                /* CDBデータ作成 */
                traReqData = tra.GetRequestCdbData(traReqData);

                /* 要求データをMose用に変換 */
                DiagIf.DriveAtapiCommandRequestData traReqMoseData = CdbRequestToDiagRequest(traReqData);

                /* CDB送信 */
                DiagIf.DriveAtapiCommandResponseData traResMoseData = await DiagIf.TransportDriveAtapiCommand(traReqMoseData);

                /* データ解析、結果返却 */
                TraceabilityInfo.ResponseData traResCdbData = tra.ExtractResponseCdbData(traResMoseData.TransferData);
               
                
                /* ログに出す */
                ASCIIEncoding enc = new System.Text.ASCIIEncoding();


                // DriveGenMajor
                byte major = traResCdbData.DriveGenerationMajorData.ResultData[0];
                // DriveGenMinor
                byte minor = traResCdbData.DriveGenerationMinorData.ResultData[0];

                // Each byte becomes two-digit uppercase hex, joined by a dot; for example, 0x03
                // and 0x1A give "03.1A".
                string DriveGe =
                    Convert.ToString(major, 16).ToUpper().PadLeft(2, '0') +
                    "." +
                    Convert.ToString(minor, 16).ToUpper().PadLeft(2, '0');

                JigLogManager.Instance.SetInfoAsync("DRIVE_GEN[" + DriveGe + "]");

                /* ↓後ほどPTCコマンドのシリアルNo.比較処理で使用する為ログのみ出しておく */

                // DriveSerialNo
                string DriveS = traResCdbData.DriveSerialNumberData.ResultData.ToByteString().ToUpper();
                // The serial number goes to the debug level, while the other fields are logged as
                // info.
                JigLogManager.Instance.SetDebugAsync("DRIVE_SERIAL[" + DriveS + "]");

                // Supplementary SerialNo
                string optSerial = traResCdbData.OpSerialNumberData.ResultData.ToByteString().ToUpper();
                JigLogManager.Instance.SetInfoAsync("DRIVE_OPT_SERIAL[" + optSerial + "]");

                // OpId
                string optId = traResCdbData.OpIdData.ResultData.ToByteString().ToUpper();
                JigLogManager.Instance.SetInfoAsync("DRIVE_OPT_ID[" + optId + "]");

                // BuLot
                string buLot = traResCdbData.BuLotData.ResultData.ToByteString().ToUpper();
                JigLogManager.Instance.SetInfoAsync("DRIVE_BU_LOT[" + buLot + "]");

                // Software Version
                string softVer = String.Empty;
                // Each byte is written in decimal, with dots between bytes and none after the
                // last, so bytes 1, 2 and 10 give "1.2.10". An empty array leaves softVer empty.
                for (int i = 0; i < traResCdbData.SoftVersionData.ResultData.Length; i++)
                {
                    softVer += Convert.ToString(traResCdbData.SoftVersionData.ResultData[i]);

                    if ((i + 1) != traResCdbData.SoftVersionData.ResultData.Length)
                    {
                        softVer += ".";
                    }
                }
                JigLogManager.Instance.SetInfoAsync("DRIVE_DEN_SOFT_VER[" + softVer + "]");

                // FW Version
                string fwVer = enc.GetString(traResCdbData.DriveFwData.ResultData);
                // Decoded as ASCII, so any byte above 0x7F shows as '?' in the logged text.
                JigLogManager.Instance.SetInfoAsync("DRIVE_DEN_FIRM_VER[" + fwVer + "]");

                // ProcessID
                string processId = Convert.ToString(traResCdbData.ProcessIdData.ResultData[0], 16).ToUpper().PadLeft(2, '0');
                // The single-byte IDs from here on are formatted like the generation bytes: the
                // first byte as two-digit uppercase hex, so 0x5 becomes "05".
                JigLogManager.Instance.SetInfoAsync("DRIVE_PROCESS_ID[" + processId + "]");

                // Board ID
                string pwbId = Convert.ToString(traResCdbData.BoardIdData.ResultData[0], 16).ToUpper().PadLeft(2, '0');
                JigLogManager.Instance.SetInfoAsync("DRIVE_PWB_ID[" + pwbId + "]");

                // Motor Driver ID
                string pwdrvId = Convert.ToString(traResCdbData.MotorDriveIdData.ResultData[0], 16).ToUpper().PadLeft(2, '0');
                JigLogManager.Instance.SetInfoAsync("DRIVE_PWDRV_ID[" + pwdrvId + "]");

                // 18インチ対応
                // Loading Type
                string loadType = Convert.ToString(traResCdbData.LoadingTypeData.ResultData[0], 16).ToUpper().PadLeft(2, '0');
                JigLogManager.Instance.SetInfoAsync("DRIVE_LOADING_TYPE[" + loadType + "]");
            }
            catch (Exception ex)
            {
                // Any failure, such as an empty result array indexed above, is rethrown as a
                // JigCustomException.
                throw new JigCustomException(ex);
            }

        }
    }
}
