/*
 * Decides the shared sequence-skip flag, Common.IsSeqSkip.Data, from state already collected in
 * the JigStoreCmdResponse stores: board ID, Diag hardware and model type, tray-ID model, PLC flags
 * and drive presence. The methods write the flag in different ways. Some assign it outright, while
 * others only set it to true or OR into it, so a true left by an earlier rule survives them. Most
 * rules need their source value populated first, and they throw when KibanId, the Diag types or
 * the tray-ID model are unset. Exceptions raised inside the try blocks, including the
 * ArgumentException and KeyNotFoundException thrown here, reach callers wrapped in
 * JigCustomException.
 */
using LanteVo.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LanteVo.Command.Arbitrary
{
    internal class SequenceSkip : ArbitraryBase
    {
        /// <summary>
        /// Maps the Diag hardware type to the name that request HwType patterns are matched
        /// against, and None maps to its own enum name. An enum value that is not a key here makes
        /// the lookup in IfHwTypeAndModelTypeFromDiag throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Common.JigStoreCmdResponse.Diag.HwTypeEnum, string> hwTypeDic = new Dictionary<Common.JigStoreCmdResponse.Diag.HwTypeEnum, string>()
        {
            {Common.JigStoreCmdResponse.Diag.HwTypeEnum.None, Common.JigStoreCmdResponse.Diag.HwTypeEnum.None.ToString() },
            {Common.JigStoreCmdResponse.Diag.HwTypeEnum.PS5, "Eiger" },
            {Common.JigStoreCmdResponse.Diag.HwTypeEnum.PS5DE, "Denali" },
            {Common.JigStoreCmdResponse.Diag.HwTypeEnum.Devkit, "Sancarlo" }
        };

        /// <summary>
        /// Maps the Diag model type to its request-side name: CEX becomes "Console" and the other
        /// two keep their enum names. Unknown is not a key, so callers reject it before looking it
        /// up.
        /// </summary>
        private readonly Dictionary<Common.JigStoreCmdResponse.Diag.ModelTypeEnum, string> modelTypeDic = new Dictionary<Common.JigStoreCmdResponse.Diag.ModelTypeEnum, string>()
        {
            {Common.JigStoreCmdResponse.Diag.ModelTypeEnum.CEX, "Console" },
            {Common.JigStoreCmdResponse.Diag.ModelTypeEnum.Testkit, Common.JigStoreCmdResponse.Diag.ModelTypeEnum.Testkit.ToString() },
            {Common.JigStoreCmdResponse.Diag.ModelTypeEnum.Devkit, Common.JigStoreCmdResponse.Diag.ModelTypeEnum.Devkit.ToString() }
        };

        public SequenceSkip(ArbitraryCommand arbitraryCommand) : base(arbitraryCommand)
        {
        }

        /// <summary>
        /// 無条件でシーケンススキップを有効にする
        /// </summary>
        /// <param name="req">クライアント要求パラメタ</param>
        /// <param name="res">振り分け用レスポンスパラメタ</param>
        /// <returns>Task</returns>
        public async Task ForceSkip(JigJsonArbitrary.NonRequestData req, JigJsonArbitrary.NonResponseData res)
        {
            try
            {
                // Unconditional: this overwrites any earlier value with true and reads nothing
                // from req or res.
                Common.JigStoreCmdResponse.Common.IsSeqSkip.Data = true;

                // Task.Delay(0) returns an already completed task, so this await only gives the
                // async method something to await, and execution carries on synchronously.
                await Task.Delay(0);
            }
            catch (Exception e)
            {
                // Any failure is rethrown wrapped in JigCustomException.
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Kiban_idの先頭5桁が一致していたらシーケンススキップを有効にする
        /// </summary>
        /// <param name="req">クライアント要求パラメタ</param>
        /// <param name="res">振り分け用レスポンスパラメタ</param>
        /// <returns>Task</returns>
        public async Task IfBoardIdFirst5Digits(JigJsonArbitrary.RequestData req, JigJsonArbitrary.NonResponseData res)
        {
            await Task.Delay(0);

            try
            {
                var kibanIdTop5 = string.Empty;

                // A null or empty KibanId is rejected. A KibanId of one to four characters passes
                // this check, but Substring(0, 5) then throws ArgumentOutOfRangeException, which
                // the catch also wraps.
                if (!string.IsNullOrEmpty(Common.JigStoreCmdResponse.Common.KibanId.Data))
                {
                    // The five leading characters become the regex pattern and res.Judge is the
                    // text searched, so the flag is true when those characters appear anywhere in
                    // Judge. For example, prefix "ABCDE" with Judge "XXXXX|ABCDE" gives On.
                    // Characters with regex meaning in the prefix act as pattern syntax.
                    kibanIdTop5 = Common.JigStoreCmdResponse.Common.KibanId.Data.Substring(0, 5);
                }
                else
                {
                    var error = "KibanId is not set.";

                    JigLogManager.Instance.SetErrorAsync(error);
                    // The error is logged first and then thrown, and the catch below turns this
                    // ArgumentException into a JigCustomException, so callers see only the
                    // wrapper.
                    throw new ArgumentException(error);
                }

                // 正規表現オブジェクトを生成
                var reg = new Regex(kibanIdTop5);

                // 正規表現に一致するか確かめる
                Common.JigStoreCmdResponse.Common.IsSeqSkip.Data = reg.IsMatch(res.Judge);

                // The flag was assigned rather than OR-ed, so a non-match clears any skip an
                // earlier rule set. The log reports the resulting state.
                var onOFF = Common.JigStoreCmdResponse.Common.IsSeqSkip.Data ? "On" : "Off";

                JigLogManager.Instance.SetInfoAsync("KibanID: " + kibanIdTop5 + " / sequence skip : " + onOFF);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// DiagPri.exeからDriveの存在が取得できなかった場合にシーケンススキップを有効にする
        /// </summary>
        /// <param name="req">クライアント要求パラメタ</param>
        /// <param name="res">振り分け用レスポンスパラメタ</param>
        /// <returns>Task</returns>
        public async Task IfDriveNonExist(JigJsonArbitrary.RequestData req, JigJsonArbitrary.NonResponseData res)
        {
            // Assigns the negation of IsDriveExist, overwriting any earlier value. There is no
            // try/catch in this method, so its exceptions are not wrapped in JigCustomException.
            Common.JigStoreCmdResponse.Common.IsSeqSkip.Data = Common.JigStoreCmdResponse.Common.IsDriveExist.Data ? false : true;
            var onOFF = Common.JigStoreCmdResponse.Common.IsSeqSkip.Data ? "On" : "Off";

            JigLogManager.Instance.SetInfoAsync("Drive inspection skip flag : " + onOFF);

            await Task.Delay(0);
        }

        /// <summary>
        /// modelTypeが戻り値に含まれていたらシーケンススキップを有効にする
        /// </summary>
        /// <param name="req">クライアント要求パラメタ</param>
        /// <param name="res">振り分け用レスポンスパラメタ</param>
        /// <returns>Task</returns>
        public async Task IfModelType(JigJsonArbitrary.InspectionSkipByModelTypeRequestData req, JigJsonArbitrary.NonResponseData res)
        {
            try
            {
                // ModelTypeを取得(ドライブ結果のレスポンスから)
                var dataType = Common.JigStoreCmdResponse.Diag.ModelType.Data;
                // Unknown means Diag has not reported a model yet, so matching is refused instead of
                // treated as no match.
                if (dataType == Common.JigStoreCmdResponse.Diag.ModelTypeEnum.Unknown)
                {
                    JigLogManager.Instance.SetErrorAsync("There is no modelType.");
                    throw new ArgumentException("There is no modelType.");
                }

                // req.ModelType is the pattern and the enum name is the searched text, so pattern
                // "CEX|Testkit" against "Testkit" matches. A match only sets the flag to true, and
                // a miss leaves whatever value an earlier rule left.
                if (Regex.IsMatch(dataType.ToString(), req.ModelType))
                {
                    Common.JigStoreCmdResponse.Common.IsSeqSkip.Data = true;
                }

                var onOFF = Common.JigStoreCmdResponse.Common.IsSeqSkip.Data ? "On" : "Off";

                JigLogManager.Instance.SetInfoAsync("modelType: " + dataType.ToString() + " / sequence skip : " + onOFF);

                await Task.Delay(0);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// 工程フラグが全てTrueだった場合にシーケンススキップを有効にする
        /// </summary>
        /// <param name="req">クライアント要求パラメタ</param>
        /// <param name="res">工程フラグ戻り値用レスポンスパラメタ</param>
        /// <returns>Task</returns>
        public async Task IfKouteiFlagOn(JigJsonArbitrary.RequestData req, JigJsonArbitrary.KouteiResponseData res)
        {
            await Task.Delay(0);

            try
            {
                // JudgeKouteiFlag is inherited from the base class and receives the flag address
                // and Judge text from the response. Only a true result writes the flag, while a
                // false result just logs and leaves the flag unchanged.
                if (JudgeKouteiFlag(res.Address, res.Judge))
                {
                    Common.JigStoreCmdResponse.Common.IsSeqSkip.Data = true;

                    JigLogManager.Instance.SetInfoAsync("Skip on. Koute flag address : " + res.Address + "");

                    // Returning here keeps the "Skip off" line from also being logged.
                    return;
                }

                JigLogManager.Instance.SetInfoAsync("Skip off. Koute flag address : " + res.Address + "");
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// 指定された工程フラグでない場合にシーケンススキップを有効にする
        /// </summary>
        /// <param name="req">クライアント要求パラメタ</param>
        /// <param name="res">工程フラグ戻り値用レスポンスパラメタ</param>
        /// <returns>Task</returns>
        public async Task SetSkipByKouteiFlagCS(JigJsonArbitrary.RequestData req, JigJsonArbitrary.KouteiResponseData res)
        {
            await Task.Delay(0);

            try
            {
                // Same shape as IfKouteiFlagOn, but the decision comes from JudgeKouteiFlagCS, and
                // a false result leaves the flag as it was.
                if (JudgeKouteiFlagCS(res.Address, res.Judge))
                {
                    Common.JigStoreCmdResponse.Common.IsSeqSkip.Data = true;

                    JigLogManager.Instance.SetInfoAsync("Skip on. Koute flag address : " + res.Address + "");

                    return;
                }

                JigLogManager.Instance.SetInfoAsync("Skip off. Koute flag address : " + res.Address + "");
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// SDKのバージョンがジャッジリストのバージョンより下のときにシーケンススキップを有効にする
        /// </summary>
        /// <param name="req">クライアント要求パラメタ</param>
        /// <param name="res">振り分け用レスポンスパラメタ</param>
        /// <returns>Task</returns>
        public async Task SkipBySdkVerCS(JigJsonArbitrary.RequestData req, JigJsonArbitrary.NonResponseData res)
        {
            await Task.Delay(0);

            try
            {
                // JudgeSdkVerCS receives only res.Judge, and the log treats Judge as the version
                // threshold. A true result sets the flag, and a false result leaves it untouched.
                if (JudgeSdkVerCS(res.Judge))
                {
                    Common.JigStoreCmdResponse.Common.IsSeqSkip.Data = true;

                    JigLogManager.Instance.SetInfoAsync("Skip on. SDK is less than " + res.Judge + ".");

                    return;
                }

                JigLogManager.Instance.SetInfoAsync("Skip off. SDK is " + res.Judge + " or higher.");
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// DiagユーティリティよりHW ModelとModel Typeを取得し判別結果と比較してシーケンススキップフラグを算出する
        /// </summary>
        /// <param name="req">クライアント要求パラメタ</param>
        /// <param name="res">ACKを除く全応答パラメタ</param>
        /// <returns>Task</returns>
        public async Task IfHwTypeAndModelTypeFromDiag(JigJsonArbitrary.ModelCheckFromDiagRequestData req, JigJsonArbitrary.NonResponseData res)
        {
            try
            {
                string hwDiag;
                // Diag must have reported a hardware type. None is rejected before the dictionary
                // lookup, even when the request gives no HwType.
                if (Common.JigStoreCmdResponse.Diag.HwType.Data == Common.JigStoreCmdResponse.Diag.HwTypeEnum.None)
                {
                    var error = "HW Type from Diag is not set.";

                    JigLogManager.Instance.SetErrorAsync(error);
                    throw new ArgumentException(error);
                }

                hwDiag = hwTypeDic[Common.JigStoreCmdResponse.Diag.HwType.Data];

                bool hwTypeFlag;
                if (string.IsNullOrEmpty(req.HwType))
                {
                    // 条件リクエストがない場合は常にtrue扱い
                    hwTypeFlag = true;
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("Request HwType : " + req.HwType + " / Diag HwType : " + hwDiag);
                    if (hwDiag == hwTypeDic[Common.JigStoreCmdResponse.Diag.HwTypeEnum.None])
                    {
                        var error = "HW Type from Diag is none.";

                        JigLogManager.Instance.SetErrorAsync(error);
                        throw new ArgumentException(error);
                    }

                    // The Diag name is the pattern and req.HwType is the searched text. A request
                    // listing several names, such as "NameA|NameB", is therefore true when the
                    // Diag name occurs anywhere in it.
                    var hwTypeReg = new Regex(hwDiag);
                    hwTypeFlag = hwTypeReg.IsMatch(req.HwType);
                }

                string modelDiag;
                // Unknown is rejected here because it is not a modelTypeDic key. Any other enum
                // value missing from the dictionary fails at the lookup below with
                // KeyNotFoundException.
                if (Common.JigStoreCmdResponse.Diag.ModelType.Data == Common.JigStoreCmdResponse.Diag.ModelTypeEnum.Unknown)
                {
                    var error = "Model Type from Diag is not set.";

                    JigLogManager.Instance.SetErrorAsync(error);
                    throw new ArgumentException(error);
                }

                modelDiag = modelTypeDic[Common.JigStoreCmdResponse.Diag.ModelType.Data];

                bool modelTypeFlag;
                if (string.IsNullOrEmpty(req.ModelType))
                {
                    // 条件リクエストがない場合は常にtrue扱い
                    modelTypeFlag = true;
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("Request ModelType : " + req.ModelType + " / Diag ModelType : " + modelDiag);

                    // As with HwType, the Diag name is the pattern. For example, Diag CEX gives
                    // "Console", which matches a request of "Console|Testkit".
                    var modelTypeReg = new Regex(modelDiag);
                    modelTypeFlag = modelTypeReg.IsMatch(req.ModelType);
                }

                // Both conditions must hold, and the result overwrites the flag. Leaving both
                // request fields empty therefore yields On, provided Diag reported both types.
                Common.JigStoreCmdResponse.Common.IsSeqSkip.Data = hwTypeFlag && modelTypeFlag;

                var onOFF = Common.JigStoreCmdResponse.Common.IsSeqSkip.Data ? "On" : "Off";
                JigLogManager.Instance.SetInfoAsync("model: " + hwDiag + "(" + modelDiag + ") / sequence skip : " + onOFF);

                await Task.Delay(0);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// 工程SWが搬送ID情報から取得したモデルと一致するかから算出したシーケンススキップを設定する
        /// </summary>
        /// <param name="req">クライアント要求パラメタ</param>
        /// <param name="res">ACKを除く全応答パラメタ</param>
        /// <returns>Task</returns>
        public async Task IfModelInfoFromTrayId(JigJsonArbitrary.ModelCheckRequestData req, JigJsonArbitrary.NonResponseData res)
        {
            try
            {
                var model = Common.JigStoreCmdResponse.Common.ModelInfoFromTrayId.Data;

                // Unknown means Tray ID discrimination has not run yet. The error is raised as
                // KeyNotFoundException but is still wrapped below.
                if (model == Common.JigStoreCmdResponse.Common.Model.Unknown)
                {
                    JigLogManager.Instance.SetErrorAsync("Model discrimination from Tray ID is not performed.");
                    throw new KeyNotFoundException("Model discrimination from Tray ID is not performed.");
                }

                // Compares the request text with the enum name exactly and case-sensitively. The
                // result overwrites the flag, so a mismatch clears an earlier skip.
                Common.JigStoreCmdResponse.Common.IsSeqSkip.Data = req.Model == model.ToString();

                var onOFF = Common.JigStoreCmdResponse.Common.IsSeqSkip.Data ? "On" : "Off";

                JigLogManager.Instance.SetInfoAsync("model: " + model.ToString() + " / sequence skip : " + onOFF);

                await Task.Delay(0);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Kibanコミットチェック
        /// </summary>
        /// <param name="req">クライアント要求パラメタ</param>
        /// <param name="res">ACKを除く全応答パラメタ</param>
        /// <returns>Task</returns>
        public async Task IfKibanCommitExist(JigJsonArbitrary.NonRequestData req, JigJsonArbitrary.NonResponseData res)
        {
            try
            {
                // Only a present board sets the flag. An absent board leaves any earlier true in
                // place, and the log shows the combined state.
                if (Common.JigStoreCmdResponse.Common.IsBoardExist.Data)
                {
                    Common.JigStoreCmdResponse.Common.IsSeqSkip.Data = true;
                }

                var isKiban = Common.JigStoreCmdResponse.Common.IsBoardExist.Data ? "Exist" : "Not Exist";
                var onOFF = Common.JigStoreCmdResponse.Common.IsSeqSkip.Data ? "On" : "Off";

                JigLogManager.Instance.SetInfoAsync("BoardID Exist: " + isKiban + " / sequence skip : " + onOFF);

                await Task.Delay(0);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// 予プレ実行有無スキップ
        /// </summary>
        /// <param name="req">クライアント要求パラメタ</param>
        /// <param name="res">ACKを除く全応答パラメタ</param>
        /// <returns>Task</returns>
        public async Task IfPreinstallNonExecute(JigJsonArbitrary.NonRequestData req, JigJsonArbitrary.NonResponseData res)
        {
            try
            {
                // OR-assignment: the flag becomes true when CheckPreinstall returns false, and
                // this rule never clears it.
                Common.JigStoreCmdResponse.Common.IsSeqSkip.Data |= !JigExtensions.CheckPreinstall();

                JigLogManager.Instance.SetInfoAsync($"sequence skip : {Common.JigStoreCmdResponse.Common.IsSeqSkip.Data}");

                await Task.Delay(0);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// CN9スキップ機能        ※本スキップはKibanIdのCN9が"FまたはG"であった場合に有効に動きます
        /// </summary>
        /// <param name="req">クライアント要求パラメタ</param>
        /// <param name="res">ACKを除く全応答パラメタ</param>
        /// <returns>Task</returns>
        public async Task IfNonCn9(JigJsonArbitrary.NonRequestData req, JigJsonArbitrary.NonResponseData res)
        {
            try
            {
                // KibanIdの15桁目を取得
                if (string.IsNullOrEmpty(Common.JigStoreCmdResponse.Common.KibanId.Data))
                {
                    var error = "KibanId is not set.";

                    JigLogManager.Instance.SetErrorAsync(error);
                    throw new ArgumentException(error);
                }
                
                // Takes the fifteenth character, so KibanId needs at least 15 characters, or
                // Substring throws and the catch wraps the exception.
                var checkCn9 = Common.JigStoreCmdResponse.Common.KibanId.Data.Substring(14, 1);

                // 正規表現オブジェクトを生成
                var reg = new Regex(checkCn9);
                // 正規表現に一致するか確かめる
                Common.JigStoreCmdResponse.Common.IsSeqSkip.Data |= !reg.IsMatch("F|G");

                // The single character is the pattern and "F|G" is the text searched. An 'F' or
                // 'G' matches and leaves the flag as it was, while an 'A' finds no match and sets
                // it true. The OR keeps any earlier true.
                JigLogManager.Instance.SetInfoAsync($"Model: {checkCn9} / sequence skip : {Common.JigStoreCmdResponse.Common.IsSeqSkip.Data}");

                await Task.Delay(0);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// TIMマージ印字時間を確認して、印字から規定時間以下ならシーケンススキップ
        /// </summary>
        /// <param name="req">クライアント要求パラメタ</param>
        /// <param name="res">ACKを除く全応答パラメタ</param>
        /// <returns>Task</returns>
        public async Task IfTimPrintTimeCheck(JigJsonArbitrary.NonRequestData req, JigJsonArbitrary.NonResponseData res)
        {
            try
            {
                // Assigns the inverse of the PLC TIM check flag, overwriting earlier results. The
                // log wording follows the same inversion, reporting "On" when IsTimCheck is false.
                Common.JigStoreCmdResponse.Common.IsSeqSkip.Data = !Common.JigStoreCmdResponse.Plc.IsTimCheck.Data;

                JigLogManager.Instance.SetInfoAsync("TIM print time check skip " + (Common.JigStoreCmdResponse.Plc.IsTimCheck.Data ? "Off" : "On") + ".");

                await Task.Delay(0);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// PLC32の自動ケーブルin/出機能。On時はシーケンススキップをOn、Off時はシーケンススキップをOffにする
        /// </summary>
        /// <param name="req">クライアント要求パラメタ</param>
        /// <param name="res">ACKを除く全応答パラメタ</param>
        /// <returns>Task</returns>
        public async Task IfAutoCableInOut(JigJsonArbitrary.NonRequestData req, JigJsonArbitrary.NonResponseData res)
        {
            try
            {
                var data = Common.JigStoreCmdResponse.Plc.IsAutoCableInOut.Data;

                // Copies the PLC auto cable in/out flag straight into the skip flag, overwriting
                // any earlier value in both directions.
                Common.JigStoreCmdResponse.Common.IsSeqSkip.Data = data;

                JigLogManager.Instance.SetInfoAsync("Auto cable in/out " + (data ? "On" : "Off") + ".");

                await Task.Delay(0);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }
    }
}
