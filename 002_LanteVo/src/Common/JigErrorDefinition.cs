/*
 * Loads error definitions from a Shift-JIS CSV in the settings folder into a lookup keyed first by
 * class name, then by function name. It also resolves a JigCustomException.Info to its numeric
 * codes and message. Load must run before GetErrorData, and both work on one static instance whose
 * temp dictionary each Load rebuilds. Load checks every row and logs each bad one through
 * JigLogManager, then keeps reading. It throws a FileFormatException only after the last line, and
 * only if some row failed. GetErrorData builds substitute entries with function code 0xFFFF when a
 * name is not defined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace LanteVo.Common
{
    /// <summary>
    /// エラー定義
    /// </summary>
    internal sealed class JigErrorDefinition
    {

        /// <summary> ファイル名 </summary>
        private const string FileName = "MappsErrorCode.csv";

        /// <summary> エンコード名 </summary>
        private const string FileEncodeName = "shift-jis";

        /// <summary> 最大読込行数 </summary>
        private const uint MaxReadRow = 65535;

        /// <summary> クラスエラーコードのフォーマット長 </summary>
        private const uint ClassErrCodeLen = 10;

        /// <summary> 関数エラーコードのフォーマット長 </summary>
        private const uint FuncErrCodeLen = 6;

        /// <summary> CSV定義列 </summary>
        private enum ColumnName
        {
            /// <summary> クラス名 </summary>
            ClassName,

            /// <summary> 関数名 </summary>
            FuncName,

            /// <summary> クラスエラーコード </summary>
            ClassErrCode,

            /// <summary> 関数エラーコード </summary>
            FuncErrCode,

            /// <summary> エラーメッセージ </summary>
            Message,

            /// <summary> エラー詳細 </summary>
            Detail,

            /// <summary>
            /// Max is not a column: its value, 6, is the column count used below to pad short rows.
            /// </summary>
            Max
        }

        /// <summary> エラー定義情報 </summary>
        public class Data
        {
            /// <summary> クラスエラーコード </summary>
            public uint ClassNo { get; private set; }

            /// <summary> 関数エラーコード </summary>
            public ushort FuncNo { get; private set; }

            /// <summary> エラーメッセージ </summary>
            public string Message { get; private set; }

            /// <summary> コンストラクタ </summary>
            /// <param name="classNo"></param>
            /// <param name="funcNo"></param>
            /// <param name="message"></param>
            public Data(uint classNo, ushort funcNo, string message)
            {
                ClassNo = classNo;
                FuncNo = funcNo;
                Message = message;
            }

            /// <summary>
            /// エラーコードをstring型にして返与する。
            /// </summary>
            /// <returns></returns>
            public string ErrorCodeToString()
            {
                // X8 and X4 zero-pad, so the result is always 14 characters, e.g. ClassNo 0x12 and
                // FuncNo 0x3 give "0x000000120003".
                return "0x" + ClassNo.ToString("X8") + FuncNo.ToString("X4");
            }

        }

        /// <summary> 保存用ファイルフルパス </summary>
        private string FilePath
        {
            // The path is built on every access from JigCommon.SettingPathBase, so a changed base
            // is used by the next Load.
            get { return Path.Combine(JigCommon.SettingPathBase, FileName); }
        }

        /// <summary> インスタンス </summary>
        private static JigErrorDefinition instance = new JigErrorDefinition();

        /// <summary> 作業用辞書 </summary>
        private Dictionary<string, Dictionary<string, Data>> temp;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public JigErrorDefinition()
        {
        }

        /// <summary>
        /// ファイルを読込してデータ構造に展開。
        /// </summary>
        /// <exception cref="IOException"></exception>
        /// <exception cref="FileFormatException"></exception>
        /// <exception cref="FormatException"></exception>
        public static void Load()
        {
            try
            {
                bool isError = false;

                // Entries from an earlier Load are dropped here; if this Load throws, temp keeps
                // the rows added before the throw, and GetErrorData no longer sees null.
                instance.temp = new Dictionary<string, Dictionary<string, Data>>();

                using (StreamReader sr = new StreamReader(instance.FilePath, System.Text.Encoding.GetEncoding(FileEncodeName)))
                {
                    // The first line is taken as a header and discarded unchecked; a file with
                    // only a header, or an empty file, leaves an empty dictionary and no error.
                    sr.ReadLine();  // ヘッダー用改行読み捨て

                    // row counts data lines from 1, without the header, and is the number written
                    // in every log message below.
                    uint row = 0;
                    while (!sr.EndOfStream)
                    {
                        // 回復不能な上限値チェック
                        if (row < MaxReadRow)
                        {
                            row++;
                        }
                        else
                        {
                            throw new FileFormatException("Row maximum number reached. Interrupt reading. max read count is \"" + MaxReadRow + "\"");
                        }

                        // EndOfStream was false, so ReadLine returns a line here. Splitting on
                        // every comma means a comma inside a field shifts the later columns, and
                        // columns after Detail are ignored.
                        List<string> lists = new List<string>(sr.ReadLine().Split(','));

                        // Padding to six entries lets the indexed checks below run on short rows,
                        // so a missing column is logged as "not set" rather than throwing
                        // ArgumentOutOfRangeException; e.g. "A,B,0x00000001" gets three empty
                        // strings appended.
                        if (lists.Count < (int)ColumnName.Max)
                        {
                            int addCount = ((int)ColumnName.Max) - lists.Count;
                            for (int i = 0; i < addCount; i++)
                            {
                                lists.Add(string.Empty);
                            }
                        }

                        // 必須項目存在チェック(FormatExceptionで処理が中断しないようにここで潰す)
                        // フォーマットチェック
                        // 定義名重複チェック

                        if (string.IsNullOrEmpty(lists[(int)ColumnName.ClassName]))
                        {
                            isError = true;
                            JigLogManager.Instance.SetErrorAsync("Row Line : " + row + " / Message : " + "Class name is not set.");
                        }
                        else if (string.IsNullOrEmpty(lists[(int)ColumnName.FuncName]))
                        {
                            isError = true;
                            JigLogManager.Instance.SetErrorAsync("Row Line : " + row + " / Message : " + "Func name is not set.");
                        }
                        else if (string.IsNullOrEmpty(lists[(int)ColumnName.ClassErrCode]))
                        {
                            isError = true;
                            JigLogManager.Instance.SetErrorAsync("Row Line : " + row + " / Message : " + "Class error code is not set.");
                        }
                        else if (lists[(int)ColumnName.ClassErrCode].Length != ClassErrCodeLen)
                        {
                            isError = true;
                            JigLogManager.Instance.SetErrorAsync("Row Line : " + row + " / Message : " + "Class error code length is not \"" + ClassErrCodeLen + "\".");
                        }
                        else if (string.IsNullOrEmpty(lists[(int)ColumnName.FuncErrCode]))
                        {
                            isError = true;
                            JigLogManager.Instance.SetErrorAsync("Row Line : " + row + " / Message : " + "Func error code is not set.");
                        }
                        else if (lists[(int)ColumnName.FuncErrCode].Length != FuncErrCodeLen)
                        {
                            isError = true;
                            JigLogManager.Instance.SetErrorAsync("Row Line : " + row + " / Message : " + "Func error code length is not \"" + FuncErrCodeLen + "\".");
                        }
                        else if (string.IsNullOrEmpty(lists[(int)ColumnName.Message]))
                        {
                            isError = true;
                            JigLogManager.Instance.SetErrorAsync("Row Line : " + row + " / Message : " + "Error message is not set.");
                        }
                        else if (string.IsNullOrEmpty(lists[(int)ColumnName.Detail]))
                        {
                            isError = true;
                            JigLogManager.Instance.SetErrorAsync("Row Line : " + row + " / Message : " + "Information is not set.");
                        }
                        else
                        {
                            // Names are trimmed before use as keys, and the dictionaries use the
                            // default case-sensitive comparer, so " Foo" and "Foo" share a key but
                            // "foo" does not.
                            string className = lists[(int)ColumnName.ClassName].Trim();
                            string funcName = lists[(int)ColumnName.FuncName].Trim();
                            uint clsNo;
                            ushort funcNo;

                            // AllowHexSpecifier accepts bare hex digits only, so the first two
                            // characters are removed whatever they are. A field such as
                            // "0x0000ABCD" leaves eight digits, which always fit a uint, and a
                            // six-character function code leaves four, which fit a ushort.
                            if (!uint.TryParse(lists[(int)ColumnName.ClassErrCode].Trim().Remove(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out clsNo))
                            {
                                isError = true;
                                JigLogManager.Instance.SetErrorAsync("Row Line : " + row + " / Message : " + "Class error code can not parse.");
                            }
                            else if (!ushort.TryParse(lists[(int)ColumnName.FuncErrCode].Trim().Remove(0,2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out funcNo))
                            {
                                isError = true;
                                JigLogManager.Instance.SetErrorAsync("Row Line : " + row + " / Message : " + "Func error code can not parse.");
                            }
                            else
                            {
                                string errMes = lists[(int)ColumnName.Message];
                                string info = string.Empty;

                                // The Data built here stores errMes as its message;
                                // the Detail column is not passed on.
                                Data data = new Data(clsNo, funcNo, errMes);

                                // On a duplicate class and function pair the first row kept wins;
                                // the later row is only warned about and does not set isError, so
                                // it never makes Load fail.
                                if (instance.temp.ContainsKey(className))
                                {
                                    if (instance.temp[className].ContainsKey(funcName))
                                    {
                                        JigLogManager.Instance.SetWarnAsync(string.Format("The same key name exists : {0}.{1}", className, funcName));
                                    }
                                    else
                                    {
                                        instance.temp[className].Add(funcName, data);
                                    }
                                }
                                else
                                {
                                    // Each inner dictionary is created holding its first entry, so
                                    // none is ever empty, which GetErrorData relies on when it
                                    // calls First.
                                    Dictionary<string, Data> dic = new Dictionary<string, Data>() { { funcName, data } };
                                    instance.temp.Add(className, dic);
                                }
                            }
                        }
                    }
                }

                // Throwing only after the loop lets one run log every bad row before Load fails.
                if (isError)
                {
                    throw new FileFormatException("File Format Error. Please check the error code file.");
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// エラー定義情報を取得する。
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        /// <exception cref="KeyNotFoundException"></exception>
        /// <exception cref="NullReferenceException"></exception>
        public static Data GetErrorData(JigCustomException.Info info)
        {
            // temp stays null only until the first Load call, even when that Load throws.
            if (instance.temp == null)
            {
                throw new NullReferenceException("Load has not been execute.");
            }

            // These names are used as keys unchanged, so they must match the trimmed CSV names
            // exactly, including case.
            var cls = info.ClassName;
            var func = info.FuncName;

            if (instance.temp.ContainsKey(cls))
            {
                // For a known class with an unknown function, the class code of the first stored
                // entry for that class is paired with 0xFFFF, and the message carries
                // info.ToString().
                if (instance.temp[cls].ContainsKey(func))
                {
                    return instance.temp[cls][func];
                }
                else
                {
                    //定義されていない関数名だった場合、定義済みの関数のクラスエラーコードをを返す。
                    return new Data(instance.temp[cls].First().Value.ClassNo, 0xFFFF, string.Format("funcName Not Found : {0}", info.ToString()));

                }
            }
            else
            {
                //定義されていないクラス名だった場合FFFFFFFFをクラスエラーコードとして返す。
                return new Data(uint.MaxValue, 0xFFFF, string.Format("clsName Not Found : {0}", info.ToString()));

            }
        }

    }
}
