/*
 * Loads a table of device error codes from a Shift-JIS CSV in the settings directory into one
 * shared dictionary, then answers lookups by error number and facility name. Load must run before
 * GetError, because the dictionary is created only in Load. Each row is keyed by its ErrorCode and
 * FacilityName, and its value pairs a message built from Output and Message with a flag taken from
 * IsInspectionError. Exceptions other than JigCustomException are wrapped in JigCustomException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LanteVo.Common
{

    /// <summary>
    /// 設備エラーコードクラス
    /// </summary>
    internal sealed class JigFacilityErrorCode
    {
        private const string FileName = "FacilityErrorCode.csv";
        private const string FileEncodeName = "shift-jis";

        /// <summary>
        /// クラス(インスタンス)をprivateにする
        /// </summary>
        private static JigFacilityErrorCode instance = new JigFacilityErrorCode();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public JigFacilityErrorCode()
        {
        }

        /// <summary>
        /// エラーコードリストの取得、設定
        /// </summary>
        private Dictionary<string, Tuple<string, bool>> FacilityErrorDic { get; set; }

        /// <summary>
        /// ファイルパスの取得
        /// </summary>
        private string FilePath
        {
            get
            {
                return Path.Combine(JigCommon.SettingPathBase, FileName);
            }
        }

        /// <summary>
        /// エラーコードファイルの読込み
        /// </summary>
        public static void Load()
        {
            // 指定の列が見つからなければソフト起動時エラーとする
            void ThrowColumnNotFound(int elemNo, string column)
            {
                // Array.IndexOf yields -1 for an absent header name. Matching is exact and
                // case-sensitive, so a name with extra spaces also counts as missing.
                if (elemNo == -1)
                {
                    JigLogManager.Instance.SetErrorAsync($"\"{column}\" column not found.");
                    throw new FormatException($"\"{column}\" column not found.");
                }
            }

            try
            {
                // A new dictionary replaces any earlier one before reading, so a reload discards
                // old entries, and a failure midway leaves only the rows read so far.
                instance.FacilityErrorDic = new Dictionary<string, Tuple<string, bool>>();
                using (var sr = new StreamReader(instance.FilePath, Encoding.GetEncoding(FileEncodeName)))
                {
                    // ヘッダー行から各値の位置を取得
                    string firstLine = sr.ReadLine();
                    // Fields are split on every comma with no quoting, so no field, Message
                    // included, may contain a comma. Columns may come in any order because their
                    // positions are looked up by name.
                    string[] firstItem = firstLine.Split(',');
                    int errorCodeNo = Array.IndexOf(firstItem, "ErrorCode");
                    int facilityNameNo = Array.IndexOf(firstItem, "FacilityName");
                    int outputNo = Array.IndexOf(firstItem, "Output");
                    int messageNo = Array.IndexOf(firstItem, "Message");
                    int isInspecitonErrorNo = Array.IndexOf(firstItem, "IsInspectionError");

                    // 指定の列が見つからなければソフト起動時エラーとする
                    ThrowColumnNotFound(errorCodeNo, "ErrorCode");
                    ThrowColumnNotFound(facilityNameNo, "FacilityName");
                    ThrowColumnNotFound(outputNo, "Output");
                    ThrowColumnNotFound(messageNo, "Message");
                    ThrowColumnNotFound(isInspecitonErrorNo, "IsInspectionError");

                    // 値の取得
                    while (sr.Peek() > -1)
                    {
                        // A row with too few fields for the columns used throws
                        // IndexOutOfRangeException, which aborts the load as JigCustomException.
                        var item = sr.ReadLine().Split(',');
                        // For example, a row with ErrorCode "12", FacilityName "B", Output "X",
                        // Message "Jam" and IsInspectionError "1" is stored under key "12[B]" with
                        // ("[X]Jam", true). Any flag text other than exactly "1" gives false.
                        var tuple = new Tuple<string, bool>("[" + item[outputNo] + "]" + item[messageNo],
                                                            item[isInspecitonErrorNo] == "1" ? true : false);        // 2つの戻り値をTuple型に格納

                        // Add throws on a repeated code and facility pair, so a duplicate makes
                        // the whole load fail.
                        instance.FacilityErrorDic.Add(item[errorCodeNo] + "[" + item[facilityNameNo] + "]", tuple);
                    }
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception e) { throw new JigCustomException(e); }
        }

        /// <summary>
        /// Tries each '|'-separated facility name in order and returns on the first match.
        /// Continuing the example, error 12 with "A|B" misses "12[A]", hits "12[B]", sets message
        /// to "[B][X]Jam" and returns true. The CSV code must equal ushort.ToString(), so "012"
        /// never matches 12. With no match, a warning is logged, message is empty and the result is
        /// false.
        /// </summary>
        public static bool GetError(ushort error, string facilityName, out string message)
        {
            try
            {
                // 設備番号が複数ある場合は | で結合して渡してくる為、分割して抽出する
                foreach (var fName in facilityName.Split('|'))
                {
                    var errKey = error.ToString() + "[" + fName + "]";
                    if (instance.FacilityErrorDic.ContainsKey(errKey))
                    {
                        message = "[" + fName + "]" + instance.FacilityErrorDic[errKey].Item1;
                        return instance.FacilityErrorDic[errKey].Item2;
                    }
                }

                JigLogManager.Instance.SetWarnAsync(string.Format("There is no registered error code:\"{0}\" in \"{1}\"", error, FileName));
                message = String.Empty;
                return false;
            }
            catch (JigCustomException) { throw; }
            catch (Exception e) { throw new JigCustomException(e); }
        }
    }
}
