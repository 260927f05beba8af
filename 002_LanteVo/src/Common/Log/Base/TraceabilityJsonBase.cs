/*
 * Collects traceability values under string keys and writes them as one JSON log through
 * LogJsonBase. Setup registers, per key, a list of digit-count and pattern rules and an optional
 * cycle count. DataCheck validates a scanned serial against those rules, and IsSetCycle and
 * GetCycle read the cycle. Store, Remove and Load manage the values that CreateJson(category)
 * writes out. That call empties both dictionaries when it finishes, so keys must be registered
 * again before the next record is checked.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanteVo.Common.Log.Base
{
    /// <summary>トレーサビリティJSON形式ログ出力用抽象クラス </summary>
    public abstract class TraceabilityJsonBase : LogJsonBase
    {
        /// <summary>判定用に設定された切り分け文字列保存用Dictionary</summary>
        private Dictionary<string, SetupData> setupData =
            new Dictionary<string, SetupData>();

        /// <summary>保存する項目保存用Dictionary</summary>
        private Dictionary<string, string> storeData = new Dictionary<string, string>();

        /// <summary>
        /// トレーサビリティJSON形式ログ出力用抽象クラスのコンストラクタ
        /// </summary>
        public TraceabilityJsonBase()
        {
        }

        /// <summary>トレーサビリティ用判定クラス</summary>
        public class SetupData
        {
            /// <summary>サイクルテスト回数</summary>
            public int? Cycle { get; set; }
            /// <summary>シリアルの判定用列挙型</summary>
            public IList<JudgeData> Judge { get; set; }
        }

        /// <summary>トレーサビリティスキャン判定用データ型</summary>
        public class JudgeData
        {
            /// <summary>シリアルの桁数</summary>
            public int? Digits { get; set; }
            /// <summary>シリアルの判定文字列</summary>
            public string AnkiCheckString { get; set; }
        }

        /// <summary>
        /// トレーサビリティの判定方法の登録
        /// </summary>
        /// <param name="key">Tagを指定</param>
        /// <param name="setupData">判定するシリアルの長さ、判定する文字列、サイクルテスト回数</param>
        /// <returns></returns>
        public bool Setup(string key, SetupData setupData)
        {
            try
            {
                // A key already registered keeps its rules and false is returned without logging;
                // only Clear removes registrations.
                if (this.setupData.ContainsKey(key))
                {
                    return false;
                }

                // this.setupData is the field, while the parameter of the same name is the rule
                // set; the object is stored by reference, not copied.
                this.setupData.Add(key, setupData);
                var cycle = !setupData.Cycle.HasValue ? string.Empty : ", cycle: " + setupData.Cycle;
                var judges = string.Empty;
                // Builds one log line: key K with cycle 3 and rules {8, null} and {6, ^AB} logs
                // key: K, cycle: 3, (digits: 8), (digits: 6, anki check string: ^AB).
                foreach (var judge in setupData.Judge)
                {
                    var judgeCheck = judge.AnkiCheckString == null ? string.Empty :
                        ", anki check string: " + judge.AnkiCheckString;
                    judges += ", (digits: " + judge.Digits + judgeCheck + ")";
                }
                JigLogManager.Instance.SetInfoAsync(
                    "key: " + key + cycle + judges);
            }
            catch (JigCustomException)
            {
                // 既に作成済みの例外はそのままスロー
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

            return true;
        }

        /// <summary>
        /// keyが登録されているかチェックする
        /// </summary>
        /// <param name="key">Tagを指定</param>
        /// <returns></returns>
        public bool KeyExistCheck(string key)
        {
            return setupData.ContainsKey(key);
        }

        /// <summary>
        /// シリアルが判定基準にあっているかチェック
        /// </summary>
        /// <param name="key">Tag名</param>
        /// <param name="data">判定するシリアル</param>
        /// <returns></returns>
        public bool DataCheck(string key, string data)
        {
            // Rules are tried in order, and the first one that passes returns true. A rule passes
            // when Digits equals the data length and AnkiCheckString is null or matches. A null
            // Digits never equals an int, so such a rule is always skipped. If no rule passes, or
            // the list is empty, an error is logged and false is returned.
            try
            {
                JigLogManager.Instance.SetInfoAsync("Scanned data digits: " + data.Length);
                // An unregistered key throws KeyNotFoundException here, which the catch below
                // wraps into JigCustomException.
                foreach (var judge in setupData[key].Judge)
                {
                    JigLogManager.Instance.SetInfoAsync("Expected data digits: " + judge.Digits);

                    // 桁数チェック
                    if (data.Length != judge.Digits)
                    {
                        JigLogManager.Instance.SetInfoAsync("Digits is not match.");
                        continue;
                    }

                    // FlowチェックのNullチェック
                    if (judge.AnkiCheckString == null)
                    {
                        JigLogManager.Instance.SetInfoAsync("Digits check OK.");
                        return true;
                    }

                    // Regex.IsMatch finds the pattern anywhere unless it is anchored: for AB1234,
                    // a rule {6, 12} matches and returns true, while {6, ^12} fails and the next
                    // rule is tried.
                    JigLogManager.Instance.SetInfoAsync("Scanned data: " + data +
                                                    ", Anki check string: " + judge.AnkiCheckString);

                    // フロー判定
                    if (!Regex.IsMatch(data, judge.AnkiCheckString))
                    {
                        JigLogManager.Instance.SetInfoAsync("Digits check OK. But anki check string is not match.");
                        continue;
                    }

                    JigLogManager.Instance.SetInfoAsync("Digits Check OK. And Anki check OK.");
                    return true;
                }
                JigLogManager.Instance.SetErrorAsync("Digits or Anki check NG.");
            }
            catch (JigCustomException)
            {
                // 既に作成済みの例外はそのままスロー
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            return false;
        }

        /// <summary>
        /// 保存する情報を記録する
        /// </summary>
        /// <param name="key">Key名</param>
        /// <param name="value">保存するデータ</param>
        /// <returns></returns>
        public bool Store(string key, string value)
        {
            try
            {
                // Duplicate keys are rejected and the first value is kept; to change a value,
                // Remove the key and Store again.
                if (storeData.ContainsKey(key))
                {
                    JigLogManager.Instance.SetErrorAsync("Key is already registered : " + key);
                    return false;
                }
                storeData.Add(key, value);
                JigLogManager.Instance.SetInfoAsync("Stored Data: key: " + key + ", data: " + value);
            }
            catch (JigCustomException)
            {
                // 既に作成済みの例外はそのままスロー
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }

            return true;
        }

        /// <summary>
        /// 保存するデータを削除する
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool Remove(string key)
        {
            try
            {
                if (storeData.ContainsKey(key))
                {
                    JigLogManager.Instance.SetInfoAsync(
                        "Remove data. / Key:" + key + ", Data:" + storeData[key]);
                    storeData.Remove(key);
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync(
                        "Remove key is not found./ Key:" + key);
                }
            }
            catch (JigCustomException)
            {
                // 既に作成済みの例外はそのままスロー
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }

            // Returns true whether or not the key existed; the two cases differ only in the logged
            // message.
            return true;
        }

        /// <summary>
        /// 保持しているデータをすべて削除する
        /// </summary>
        public void Clear()
        {
            // Empties both values and rules, so Setup must be called again before DataCheck or the
            // cycle methods.
            storeData.Clear();
            setupData.Clear();
        }

        /// <summary>
        /// トレーサビリティのJSONファイルを作成する
        /// </summary>
        public void CreateJson(JsonLogCategory category)
        {
            try
            {
                // With no stored values no file is written, but the finally block still runs
                // Clear, discarding the rules too.
                if (storeData.Count == 0)
                {
                    return;
                }

                // System.DateTime is spelled out because the inherited DateTime method hides the
                // type name inside this class. The same instant feeds both the time field and the
                // file name.
                var now = System.DateTime.Now;

                var dateTime = DateTime(now);
                // A null KibanId.Data becomes none, used both as the target and in the file name.
                var kibanId = JigStoreCmdResponse.Common.KibanId.Data ?? "none";
                // For category Traceability, KibanId K1, Inspection I, LineCode L and JigNumber 7,
                // the name is Traceability-K1_I_L_7_ followed by the date and time to seconds;
                // OutputFile adds .json and, on collision, _2, _3 and so on.
                var outputFileName = category.ToString() + "-" + kibanId +
                           "_" + JigFactoryIni.LineSettings.Inspection +
                           "_" + JigFactoryIni.LineSettings.LineCode +
                           "_" + JigFactoryIni.LineSettings.JigNumber +
                           "_" + now.ToString("yyyyMMdd_HHmmss");

                // The dictionary itself is the payload and becomes a JSON object inside the
                // one-element data array. It is serialized before this call returns, so the Clear
                // in finally does not alter the written file.
                CreateJson(category,
                    kibanId,
                    dateTime,
                    storeData,
                    outputFileName);
            }
            catch (JigCustomException)
            {
                // 既に作成済みの例外はそのままスロー
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                Clear();
            }
        }

        /// <summary>
        /// データをロードし取得する
        /// 指定したキー名にデータがない場合、空文字列を返却する
        /// </summary>
        /// <param name="key">キー名</param>
        /// <returns>保管データ</returns>
        public string Load(string key)
        {
            try
            {
                // A missing key and a stored empty string both give an empty string, so callers
                // cannot tell them apart here.
                return storeData.ContainsKey(key) ? storeData[key] : string.Empty;
            }
            catch (JigCustomException)
            {
                // 既に作成済みの例外はそのままスロー
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// ボブ比較用のCycle回数が判定基準に設定されているか確認する
        /// </summary>
        /// <param name="key">Tagを指定</param>
        /// <returns>True:Set/False:notSet</returns>
        public bool IsSetCycle(string key)
        {
            try
            {
                if (!KeyExistCheck(key))
                {
                    JigLogManager.Instance.SetErrorAsync("Request key is not registered. : " + key);
                    // This ArgumentException is not a JigCustomException, so the catch below wraps
                    // it.
                    throw new ArgumentException("Request key is not registered. : " + key);
                }
                var cycle = setupData[key].Cycle;
                return cycle.HasValue;
            }
            catch (JigCustomException)
            {
                // 既に作成済みの例外はそのままスロー
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// ボブ比較用のCycle回数を取得する
        /// </summary>
        /// <param name="key">Tagを指定</param>
        /// <returns>Cycle回数</returns>
        public int GetCycle(string key)
        {
            try
            {
                // For an unregistered key, IsSetCycle throws a JigCustomException, which passes
                // through unchanged; a registered key without a cycle raises the ArgumentException
                // below, which is wrapped.
                if (!IsSetCycle(key))
                {
                    JigLogManager.Instance.SetErrorAsync("Cycle is not registered. / key : " + key);
                    throw new ArgumentException("Cycle is not registered. / key : " + key);
                }

                var cycle = setupData[key].Cycle;
                return cycle.Value;
            }
            catch (JigCustomException)
            {
                // 既に作成済みの例外はそのままスロー
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
    }
}
