/*
 * Sends the SetProductVersion drive command over the Diag ATAPI transport and checks the reply in
 * two steps: both error-code bytes must be zero, and the returned firmware product version text
 * must equal the first spec entry under "Version". The CDB request is built by SetProductVersion,
 * converted by the base class's CdbRequestToDiagRequest and sent through
 * DiagIf.TransportDriveAtapiCommand, and the same SetProductVersion instance parses the raw
 * transfer data back. Any exception inside the try ends as a JigCustomException after the retry
 * counters are raised, and one result record is written to DriveFtDataLog in the finally block.
 */
#pragma warning disable CA1305
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

using static LanteVo.Command.Diag.Interface.DiagIf;
using LanteVo.Command.Cdb;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Common.Log;
using LanteVo.Command.Diag;

namespace LanteVo.Command.Drive {

    /// <summary>
    /// ドライブPF情報書き込みコマンド実行クラス
    /// </summary>
    internal class FwProductVerWrite : DriveBase {

        #region const

        /// <summary>
        /// JSON規定：バージョン
        /// </summary>
        private const string KeyVersion = "Version";

        #endregion

        /*****************************************************************************/
        #region クラスの初期化

        public FwProductVerWrite(DiagCommand diagCommand) : base(diagCommand) {
        }

        #endregion

        /*****************************************************************************/
        #region Diagのリクエスト発行～レスポンスの書き込みまで

        /// <summary>
        /// Diagのリクエスト発行～レスポンスの書き込みまで
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        /// <returns></returns>
        public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseData> resData) {

            // The class and method names only tag the start log line.
            string className = GetType().Name;
            string funcName = nameof(RequestAndResponse);

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            //結果ログセット
            DriveFtDataLog.StoreProcess resultDataLog = new DriveFtDataLog.StoreProcess() { KeyName = "FwProductVerWrite", KeyType = "[hex]", Value = "-" };

            // Transport errors, parse errors, a missing "Version" key or an empty spec list all
            // land in the catch below.
            try {

                //CDBのリクエストデータを生成
                //-----------------------------------------------------
                SetProductVersion driveCommand = new SetProductVersion();
                // The driveCommand instance is kept so that it can also parse the response.
                SetProductVersion.RequestData cdbRequestData = driveCommand.GetRequestCdbData();
                //-----------------------------------------------------

                //CDBのリクエストデータを変換
                DriveAtapiCommandRequestData diagRequestData = CdbRequestToDiagRequest(cdbRequestData);

                //リクエスト発行～レスポンスデータ
                DriveAtapiCommandResponseData diagResponseData = await DiagIf.TransportDriveAtapiCommand(diagRequestData);

                //CDBのレスポンスデータを変換
                //-----------------------------------------------------
                SetProductVersion.ResponseData cdbResponseData = driveCommand.ExtractResponseCdbData(diagResponseData.TransferData);
                //-----------------------------------------------------

                //ErrorCodeチェック
                if (cdbResponseData.ErrorCode.ResultData[0] == 0 && cdbResponseData.ErrorCode.ResultData[1] == 0) {

                    //FwProductVerチェック
                    //-----------------------------------------------------
                    string fwProductVersionSpec = resData[KeyVersion].Spec.First();
                    // Reached only when the error code is [0x00,0x00]. The version bytes are
                    // rendered with ToByteString and compared by exact, case-sensitive string
                    // equality with the spec text.
                    string fwProductVersion = cdbResponseData.FwProductVersion.ResultData.ToByteString();
                    string fwProductVersionLogMsg = $"FW Product Version. result : {fwProductVersion}"
                                             + $" spec : {fwProductVersionSpec}";

                    // This is set before the comparison, but on a mismatch the outer catch
                    // replaces it with "NG", so the stored record shows the version only when it
                    // matches.
                    resultDataLog.Value = fwProductVersion;

                    //Spec不一致の場合はエラー
                    if (!fwProductVersion.Equals(fwProductVersionSpec)) {
                        //-----------------------------------------------------
                        try {
                            // The FormatException is thrown and caught at once so it can become
                            // the inner exception of a SpecNg JigCustomException that carries
                            // dialog messages.
                            JigLogManager.Instance.SetErrorAsync($"NG : {fwProductVersionLogMsg}");
                            throw new FormatException($"NG : {fwProductVersionLogMsg}");
                        } catch (Exception e) {

                            //エラーコードを投げる
                            JigCustomException jigException = new JigCustomException(e, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);

                            //NGダイアログ用メッセージを作成・セット
                            jigException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                            (string, string) ngMsg = JigNgDialogMsgMaker.Common.SpecJudge("FW Product Version", fwProductVersion ?? "", fwProductVersionSpec ?? "");
                            // The dialog entry holds the item label, the value read and the spec,
                            // with null replaced by an empty string.
                            jigException.AddNgDialogIndividualMessage(ngMsg.Item1, ngMsg.Item2);

                            // This exception still passes through the outer catch, which wraps it
                            // again and raises the retry counters.
                            throw jigException;
                        }
                    }

                    JigLogManager.Instance.SetInfoAsync($"OK : {fwProductVersionLogMsg}");
                    //-----------------------------------------------------

                } else {
                    //-----------------------------------------------------
                    string errorMessage = $"Error Code not 0x0000. result : {cdbResponseData.ErrorCode.ResultData.ToByteString()}";
                    
                    // A non-zero error code, for example [0x00,0x01], skips the version check, and
                    // this FormatException reaches the outer catch without any dialog details.
                    JigLogManager.Instance.SetErrorAsync(errorMessage);

                    throw new FormatException(errorMessage);
                    //-----------------------------------------------------
                }

            } catch (Exception e) {
                // This overwrites any version text recorded earlier, so every failure path logs
                // "NG".
                resultDataLog.Value = "NG";

                //Retryを増やす
                JigRetryHolder.Instance.UpdateAllRetry();
                // The retry counters are raised for every failure, including a spec mismatch,
                // before the exception is wrapped and rethrown.
                throw new JigCustomException(e);

            } finally {
                //結果ログ
                DriveFtDataLog.Instance.Store(resultDataLog);
            }

        }
        #endregion

    }

}
