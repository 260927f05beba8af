/*
 * Reads three calibration values from the drive with the GetAd command and judges each one against
 * an optional min/max range taken from the response spec. The request goes through the base
 * class's CdbRequestToDiagRequest and DiagIf.TransportDriveAtapiCommand. The reply's result field
 * must equal ResultOk; then the first byte of each value field is masked to its valid bits and
 * passed to CheckSpec. CheckSpec logs each value and appends failures to two shared lists, so all
 * three items are judged before one SpecNg exception reports every failing item together. Three
 * report records start as "NG" and are stored in the finally block whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text;

using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using LanteVo.Command.Cdb;
using LanteVo.Command.Diag;
using static LanteVo.Command.Diag.Interface.DiagIf;

namespace LanteVo.Command.Drive {

    /// <summary>
    /// 初期オフセット測定コマンド実行クラス
    /// </summary>
    internal class InitialOffset : DriveBase {

        /*****************************************************************************/
        #region const

        ///<summary>
        /// V14Trim項目
        ///</summary>
        private const string KeyV14Trim = "V14Trim";

        ///<summary>
        /// ADCGainError項目
        ///</summary>
        private const string KeyAdcGainError = "ADC_GainError";

        ///<summary>
        /// ADCOffsetError項目
        ///</summary>
        private const string KeyAdcOffsetError = "ADC_OffsetError";

        #endregion

        /*****************************************************************************/
        #region 算出用プロパティ

        private byte V14TrimBit { get { return 0b0000_1111; } }
        /// <summary>
        /// The masks keep only the low bits of the raw byte: 4 bits (0..15) for V14Trim and the ADC
        /// offset, and 5 bits (0..31) for the ADC gain error. For example, raw 0xB5 gives 5 under
        /// 0b0000_1111 and 21 under 0b0001_1111.
        /// </summary>
        private byte AdcGainErrorBit { get { return 0b0001_1111; } }
        private byte AdcOffsetBit { get { return 0b0000_1111; } }

        #endregion

        #region クラスの初期化
        public InitialOffset(DiagCommand diagCommand) : base(diagCommand) {
        }
        #endregion

        #region Diagのリクエスト発行～レスポンスの書き込みまで

        /// <summary>
        /// Diagのリクエスト発行～レスポンスの書き込みまで
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        /// <returns></returns>
        public async Task RequestAndResponse(Dictionary<string, RequestData> reqData, Dictionary<string, ResponseInitialOffset> resData) {

            //レポート用ログ
            Common.Log.DriveDataLog.StoreProcess v14TrimDataLog = new Common.Log.DriveDataLog.StoreProcess() { KeyName = KeyV14Trim, KeyType = "[dec]", Value = "NG" };
            // Each record starts as "NG" and is replaced by the decimal value once that value is
            // read, so a failure before reading leaves "NG" in the stored log.
            Common.Log.DriveDataLog.StoreProcess adcGainErrorDataLog = new Common.Log.DriveDataLog.StoreProcess() { KeyName = "ADCGainError", KeyType = "[dec]", Value = "NG" };
            Common.Log.DriveDataLog.StoreProcess adcOffsetErrorDataLog = new Common.Log.DriveDataLog.StoreProcess() { KeyName = "ADCOffsetError", KeyType = "[dec]", Value = "NG" };

            try {

                // errorMessage collects the log-style text for the exception message, and errmsg
                // collects the tuples for the NG dialog; CheckSpec appends to both together.
                List<string> errorMessage = new List<string>();
                List<(string, string)> errmsg = new List<(string, string)>();

                //CDBのリクエストデータを生成
                //-----------------------------------------------------
                GetAd driveCommand = new GetAd();
                GetAd.RequestData cdbRequestData = driveCommand.GetRequestCdbData();
                //-----------------------------------------------------

                //CDBのリクエストデータを変換
                DriveAtapiCommandRequestData diagRequestData = CdbRequestToDiagRequest(cdbRequestData);

                //リクエスト発行～レスポンスデータ
                DriveAtapiCommandResponseData diagResponseData = await DiagIf.TransportDriveAtapiCommand(diagRequestData);

                //CDBのレスポンスデータを変換
                //-----------------------------------------------------
                GetAd.ResponseData cdbResponseData = driveCommand.ExtractResponseCdbData(diagResponseData.TransferData);
                //-----------------------------------------------------
                //レスポンス結果のログ出力
                JigLogManager.Instance.SetInfoAsync($"Result Data:{cdbResponseData.ResultData.ResultData.ToByteString()}");

                // The whole result field must match ResultOk byte for byte and in length.
                // Otherwise no values are read and all three records stay "NG".
                if (!cdbResponseData.ResultData.ResultData.SequenceEqual(ResultOk)) {
                    try {
                        // This is thrown and caught at once so it can be wrapped in a
                        // CommandResponseDataNg JigCustomException that carries the CDB command
                        // name and the returned result bytes.
                        throw new FormatException("Judgement is false.");

                    } catch (Exception e) {

                        //エラーコードを投げる
                        JigCustomException jigException = new JigCustomException(e, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandResponseDataNg);

                        //NGダイアログ用メッセージを作成・セット
                        jigException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        jigException.AddNgDialogIndividualMessage(
                            JigNgDialogMsgMaker.Drive.CdbCommandName.Item1,
                            JigNgDialogMsgMaker.Drive.CdbCommandName.Item2
                        );
                        (string, string) cdbCMDResultNgMsg = JigNgDialogMsgMaker.Drive.CdbCommandResult(cdbResponseData.ResultData.ResultData);
                        jigException.AddNgDialogIndividualMessage(cdbCMDResultNgMsg.Item1, cdbCMDResultNgMsg.Item2);

                        throw jigException;
                    }
                }

                //値取得
                //-----------------------------------------------------
                byte v14TrimData = (byte)(cdbResponseData.V14TrimData.ResultData.First() & V14TrimBit);
                // The log value is set before the spec check, so an out-of-range value is still
                // recorded as a number.
                v14TrimDataLog.Value = v14TrimData.ToString();
                CheckSpec(KeyV14Trim, v14TrimData, resData, ref errorMessage, ref errmsg);

                byte adcGainErrorData = (byte)(cdbResponseData.AdcGainErrorData.ResultData.First() & AdcGainErrorBit);
                // Widening to Int16 leaves the decimal text unchanged; for example, 21 still logs
                // as "21".
                adcGainErrorDataLog.Value = Convert.ToInt16(adcGainErrorData).ToString();
                CheckSpec(KeyAdcGainError, adcGainErrorData, resData, ref errorMessage, ref errmsg);

                byte adcOffsetErrorData = (byte)(cdbResponseData.AdcOffsetErrorData.ResultData.First() & AdcOffsetBit);
                adcOffsetErrorDataLog.Value = Convert.ToInt16(adcOffsetErrorData).ToString();
                // CheckSpec records an out-of-range value instead of throwing, so all three items
                // are judged before any failure is reported.
                CheckSpec(KeyAdcOffsetError, adcOffsetErrorData, resData, ref errorMessage, ref errmsg);

                /*********************************************************************
                *
                *  SPECチェック
                *
                *********************************************************************/
                if (errorMessage.Count != 0) {
                    //メッセージ生成し、例外スロー
                    StringBuilder errorMessageforException = new StringBuilder();
                    // The messages are joined with no separator, in the order V14Trim, ADC gain
                    // error, ADC offset error, for example "NG V14Trim:9 SPEC:[Min:0 Max:8]NG
                    // ADC_GainError:...".
                    foreach (string message in errorMessage) {
                        errorMessageforException.Append(message);
                    }
                    try {
                        throw new ArgumentException(errorMessageforException.ToString());
                    } catch (Exception e) {

                        // This mirrors the result check above, but it is tagged as a spec NG for
                        // the Diag command.
                        JigCustomException jigException = new JigCustomException(e, JigCustomException.CommandType.MoseDiag, JigCustomException.NgTypeIndex.SpecNg);

                        //NGダイアログ用メッセージを作成・セット
                        jigException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                        // One dialog message is added for each failing item, in the same order as
                        // the checks.
                        foreach ((string, string) ngMsg in errmsg) {
                            jigException.AddNgDialogIndividualMessage(ngMsg.Item1, ngMsg.Item2);
                        }

                        throw jigException;
                    }
                }

            } catch (Exception e) {
                // Every failure, including both JigCustomExceptions above, is wrapped once more
                // here before it leaves the method.
                throw new JigCustomException(e);
            } finally {

                //結果ログ
                Common.Log.DriveDataLog.Instance.Store(v14TrimDataLog);
                // All three records are stored, in a fixed order, whether or not the method
                // succeeded.
                Common.Log.DriveDataLog.Instance.Store(adcGainErrorDataLog);
                Common.Log.DriveDataLog.Instance.Store(adcOffsetErrorDataLog);

            }
        }

        #endregion

        #region 処理

        /// <summary>
        /// Judges one value against inclusive bounds read from resData[itemName]; a missing key
        /// throws KeyNotFoundException into the caller's catch. Each call passes a byte, and
        /// CompareTo(object) compares it with the boxed byte parsed from the bound text.
        /// </summary>
        private static void CheckSpec<T>(string itemName, T result, Dictionary<string, ResponseInitialOffset> resData, ref List<string> errorMessage, ref List<(string, string)> errmsg) where T : IComparable {

            //SPECで定義されていない場合はOK扱い
            bool isNg = false;

            string offsetMin = resData[itemName].OffsetMin;
            // A null or empty bound means that side is not checked; with both bounds empty the
            // item passes.
            if (!String.IsNullOrEmpty(offsetMin)) {
                // Bounds are parsed as byte, so non-numeric text or text outside 0..255 throws and
                // fails the whole command. A value equal to a bound passes: with Min "0" and Max
                // "20", 20 is OK and 21 is NG.
                isNg |= result.CompareTo(byte.Parse(offsetMin)) < 0; //minより小さければfalse 
            }
            string offsetMax = resData[itemName].OffsetMax;
            // The |= keeps a failure already found against the minimum.
            if (!String.IsNullOrEmpty(offsetMax)) {
                isNg |= result.CompareTo(byte.Parse(offsetMax)) > 0; //maxより大きければfalse
            }

            //★値出力用のフォーマット
            string logMsg = $"{itemName}:{result.ToString()} SPEC:[Min:{offsetMin} Max:{offsetMax}]";

            //NG判定の場合、異常ログ出力
            if (isNg) {
                // The "NG " prefix goes into both the error log and the text later joined into the
                // exception message.
                logMsg = "NG " + logMsg;
                JigLogManager.Instance.SetErrorAsync(logMsg);
                errorMessage.Add(logMsg);
                // The dialog shows the spec in its own layout, for example "Min:[0] Max:[20]",
                // which differs from the log text.
                errmsg.Add(JigNgDialogMsgMaker.Common.SpecJudge(itemName, result.ToString(), $"Min:[{offsetMin}] Max:[{offsetMax}]"));
            } else {
                // A passing value is logged only as information and adds nothing to either list.
                JigLogManager.Instance.SetInfoAsync("OK " + logMsg);
            }
        }
        #endregion

    }

}
