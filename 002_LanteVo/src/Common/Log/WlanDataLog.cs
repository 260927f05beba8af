/*
 * Collects one inspection result in memory and appends it as a row of a tab-separated data file
 * named with the line code, jig number and current date. Fixed columns come from values set with
 * Store(Key, …) or from defaults, and further columns are named by the StoreProcess items added
 * with Store(StoreProcess). Apply matches those items to the file's existing header, backs the
 * file up and adds unseen names as new columns, writes the row, and then clears everything
 * collected. The base logging machinery is not used: CreateMasterAppender returns null and the
 * buffer capacity is zero.
 */
using LanteVo.Common.Log.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// WlanCheck検査ログ
    /// </summary>
    internal sealed class WlanDataLog : LogFile
    {
        #region フィールド

        /// <summary>
        /// NoData fills cells that have no value: existing header columns the current row does not
        /// supply, and new columns in rows written before those columns existed.
        /// </summary>
        private const string NoData = "-";
        private const char Delimiter = '\t';

        /// <summary>
        /// Max counts the fixed columns and marks where named process columns start in the header;
        /// the six fixed names take indexes 0 to 5, so process columns begin at index 6.
        /// </summary>
        public enum Key
        {
            SoftVersion,
            BoardId,
            JigLogName,
            JigNo,
            Judge,
            Date,

            Max,
        }

        /// <summary>
        /// KeyName is the column header and Value is the cell written under it. Several items may
        /// share a KeyName, and they then fill successive columns of that name.
        /// </summary>
        public struct StoreProcess
        {
            public string KeyName { get; set; }
            public string Value { get; set; }
        }
        #endregion フィールド

        /// <summary>
        /// WlanCheckLogLogFileNameクラス
        /// </summary>
        private class LogFileName : LogFileNameBase
        {
            public string Date { get; set; }
            public override string Directory => LanteVo.Properties.Settings.Default.LogPath + @"/Common/DataLog";
            /// <summary>
            /// Name is rebuilt from the current local date on every access, so calls made on
            /// different days target different files.
            /// </summary>
            public override string Name => "DataLog_WLAN_" + LineCodeFileName + JigNumberFileName + DateTime.Now.ToString("yyyyMMdd");
            public override string TempName => "DataLog";
            public override string Extension => ".dat";
        }

        /// <summary>
        /// A single name object is kept, so the SavedName set by Apply stays readable through
        /// IsSaved and SavedFilePath.
        /// </summary>
        protected override LogFileNameBase LogName { get; } = new LogFileName();

        private Dictionary<Key, string> StoreKeyList { get; set; } = new Dictionary<Key, string>();
        private List<StoreProcess> StoreProcessList { get; set; } = new List<StoreProcess>();

        static WlanDataLog()
        {
            Instance = new WlanDataLog();
        }

        /// <summary>
        /// コンストラクター
        /// </summary>
        public WlanDataLog() : base(0)
        {
        }

        /// <summary>
        /// このクラスのシングルトンインスタンスを取得する。
        /// </summary>
        /// <returns>シングルトンインスタンス</returns>
        public static WlanDataLog Instance { get; set; }

        public void Store(Key key, string msg)
        {
            // A later call for the same key replaces the earlier value, and a stored value
            // overrides the default that Apply writes for that column.
            if (StoreKeyList.ContainsKey(key))
            {
                StoreKeyList[key] = msg;
            }
            else
            {
                StoreKeyList.Add(key, msg);
            }
        }

        public void Store(StoreProcess item)
        {
            // Items keep their call order and duplicates are kept; Apply maps them to header
            // columns by name in that order.
            StoreProcessList.Add(item);
        }

        public void Clear()
        {
            StoreKeyList.Clear();
            StoreProcessList.Clear();
        }

        public void Apply()
        {
            try
            {
                // With no process items nothing is written, but the finally block still clears the
                // stored keys.
                if (StoreProcessList.Count == 0)
                {
                    return;
                }

                // ディレクトリがない場合は、作成する。
                if (!Directory.Exists(LogName.Directory))
                {
                    Directory.CreateDirectory(LogName.Directory);
                }

                var path = LogName.Path;
                var index = 0;
                // Looks for a file that can be opened exclusively: Name.dat first, then
                // Name_01.dat up to Name_99.dat. Each missing file is created with a header first,
                // and if all 100 are locked a FileLoadException is thrown and then wrapped.
                while (true)
                {
                    if (index > 99)
                    {
                        throw new FileLoadException("The file could not be opened.");
                    }

                    // ファイルがない場合は、作成する。
                    if (!File.Exists(path))
                    {
                        using (var sw = new StreamWriter(path))
                        {
                            // A new header lists the six fixed names, each followed by a tab, and
                            // then the current process names separated by tabs, for example Date,
                            // a tab, A, a tab, B.
                            for (var key = Key.SoftVersion; key < Key.Max; key++)
                            {
                                sw.Write(key.ToString());
                                sw.Write(Delimiter);
                            }
                            for (var i = 0; i < StoreProcessList.Count; i++)
                            {
                                sw.Write(StoreProcessList[i].KeyName);
                                if (i != StoreProcessList.Count - 1)
                                {
                                    sw.Write(Delimiter);
                                }
                            }
                            sw.Write(Environment.NewLine);
                        }
                    }

                    // File lock check.
                    try
                    {
                        // The exclusive open only tests for a lock and is closed at once; the file
                        // is opened again for reading and writing below.
                        using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {
                            break;
                        }
                    }
                    catch
                    {
                        index++;
                        path = Path.Combine(LogName.Directory, LogName.Name + "_" + index.ToString("D2") + LogName.Extension);
                    }
                }

                var saveList = new List<StoreProcess>();
                using (var reader = new StreamReader(path))
                {
                    var keys = reader.ReadLine().Split(Delimiter);
                    // Each header entry from index Key.Max onward becomes a placeholder item with
                    // the value "-", one per existing process column, in header order.
                    for (var i = (int)Key.Max; i < keys.Length; i++)
                    {
                        var item = new StoreProcess()
                        {
                            KeyName = keys[i],
                            Value = NoData
                        };
                        saveList.Add(item);
                    }
                }

                var writeList = new List<StoreProcess>();

                // Builds the output in existing header order, where the n-th column of a name
                // takes the n-th stored item with that name. With columns A, A and stored A=1,
                // A=2, the first A finds no earlier A in writeList and takes A=1. The second A
                // counts one earlier A, skips one match and takes A=2. A column with no remaining
                // match keeps "-".
                foreach (var savedItem in saveList)
                {
                    var storeItem = StoreProcessList.Where(item => item.KeyName == savedItem.KeyName).ToList();
                    if (storeItem.Count > 0)
                    {
                        var index2 = storeItem.FindIndex(0, item => item.KeyName == savedItem.KeyName);
                        var matchCount = writeList.Where(item => item.KeyName == savedItem.KeyName).Count();
                        for (var i = 0; i < matchCount; i++)
                        {
                            if (index2 == -1)
                            {
                                break;
                            }
                            index2 = storeItem.FindIndex(index2 + 1, item => item.KeyName == savedItem.KeyName);
                        }

                        if (index2 == -1)
                        {
                            writeList.Add(savedItem);
                        }
                        else
                        {
                            writeList.Add(storeItem[index2]);
                        }
                    }
                    else
                    {
                        writeList.Add(savedItem);
                    }
                }

                // 不足キーを補う
                //  例)
                //  1. 未作成 or カラムが空の状態
                //    1行目 Key : Key1 Key2 Key3 Key4
                //    2行目 Key :
                //    
                //  2. 作成済みで新規サーバーVerで取得キーが増加した場合。
                //    1行目 Key : Key1 Key2(New) Key3 Key4
                //                  
                //                Key2の値が-になる。
                var storedCount = 0;
                // Stored items that no header column matched are appended as new columns, and each
                // match consumes one saveList entry. With one A column and stored A=1, A=2, the
                // first A is consumed and the second becomes a new A column, so storedCount is 1.
                foreach (var storeItem in StoreProcessList)
                {
                    if (saveList.Where(item => item.KeyName == storeItem.KeyName).ToList().Count > 0)
                    {
                        // 保存済みキーがすでにあるので、Removeする。
                        // 同キー名で使いまわしている場合に、2つ目以降の処理のために
                        // Removeして処理する。
                        var itemss = saveList.Where(item => item.KeyName == storeItem.KeyName).First();
                        saveList.Remove(itemss);
                    }
                    else
                    {
                        storedCount++;
                        writeList.Add(storeItem);
                    }
                }

                // 更新情報があれば、更新する。
                if (storedCount > 0)
                {
                    // 書き込み前のステートを戻すため
                    CreateBackup(path);

                    // When new columns were added, a backup copy was made first and the file is
                    // then rewritten. The header gets all of writeList's names, and every existing
                    // row is padded with one tab and "-" per new column, so with one new column a
                    // row ending in b now ends in b, a tab and "-".
                    var dataLines = new List<string>();
                    using (var reader = new StreamReader(path))
                    {
                        // Key情報スキップ
                        reader.ReadLine();
                        while (reader.Peek() != -1)
                        {
                            dataLines.Add(reader.ReadLine());
                        }
                    }

                    using (var sw = new StreamWriter(path))
                    {
                        for (var key = Key.SoftVersion; key < Key.Max; key++)
                        {
                            sw.Write(key.ToString());
                            sw.Write(Delimiter);
                        }

                        for (var i = 0; i < writeList.Count; i++)
                        {
                            sw.Write(writeList[i].KeyName);
                            if (i != writeList.Count - 1)
                            {
                                sw.Write(Delimiter);
                            }
                        }
                        sw.Write(Environment.NewLine);

                        foreach (var line in dataLines)
                        {
                            sw.Write(line);
                            for (var i = 0; i < storedCount; i++)
                            {
                                sw.Write(Delimiter);
                                sw.Write(NoData);
                            }
                            sw.Write(Environment.NewLine);
                        }
                    }
                }

                // 基本情報を書き込む。
                using (var sw = new StreamWriter(path, true))
                {
                    // The row follows the header layout: six fixed values, each followed by a tab,
                    // then writeList values in column order. A fixed value comes from Store(Key,
                    // …) when set and otherwise from a default. Judge has no default, so its cell
                    // is empty unless it was stored.
                    for (var key = Key.SoftVersion; key < Key.Max; key++)
                    {
                        if (StoreKeyList.ContainsKey(key))
                        {
                            sw.Write(StoreKeyList[key]);
                        }
                        else
                        {
                            switch (key)
                            {
                                case Key.SoftVersion:
                                    sw.Write(JigCommon.ApplicationVersionStr);
                                    break;
                                case Key.BoardId:
                                    sw.Write(JigStoreCmdResponse.Common.KibanId.Data);
                                    break;
                                case Key.JigLogName:
                                    sw.Write(LogName.Directory + "\\" + LogName.Name + LogName.Extension);
                                    break;
                                case Key.JigNo:
                                    sw.Write(JigFactoryIni.LineSettings.JigNumber);
                                    break;
                                case Key.Date:
                                    // The Date cell uses UTC time, while Name uses the local date.
                                    sw.Write(DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"));
                                    break;
                            }
                        }
                        sw.Write(Delimiter);
                    }

                    for (var i = 0; i < writeList.Count; i++)
                    {
                        sw.Write(writeList[i].Value);
                        if (i != writeList.Count - 1)
                        {
                            sw.Write(Delimiter);
                        }
                    }
                    sw.Write(Environment.NewLine);
                }

                // ファイルが確定される前のファイル名を保持する。
                // JIG_LOGにファイルパスを記載する為。
                LogName.SavedName = Path.GetFileNameWithoutExtension(path);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on success, early return and failure alike, so each Apply starts from an
                // empty collection and no values carry over to the next row.
                Clear();
            }
        }

        protected override log4net.Appender.AppenderSkeleton CreateMasterAppender()
        {
            // Returning null makes the base constructor skip logger setup; this class writes its
            // file directly instead.
            return null;
        }

        /// <summary>
        /// 指定したパスにバックアップを作成する
        /// </summary>
        /// <param name="path">対象のパス</param>
        /// <param name="backupMax">最大バックアップ数</param>
        private void CreateBackup(string path, int backupMax = 5)
        {
            try
            {
                // Counts the files that SameFileList returns for the temporary path. When there
                // are backupMax or more, only the single oldest by last write time is deleted
                // before the copy is made, so one call removes at most one file.
                var backupPathList = LogName.TempPath.SameFileList();
                if (backupPathList.Count() >= backupMax)
                {
                    // 最終書き込み日時が一番古いファイルを取得する。
                    var deleteFile = backupPathList.Select(fileName => new FileInfo(fileName)).OrderBy(info => info.LastWriteTime).First();
                    JigLogManager.Instance.SetInfoAsync("Delete File : " + deleteFile.FullName);
                    File.Delete(deleteFile.FullName);
                }

                // バックアップする。
                File.Copy(path, LogName.TempPath.SameFileNameReplaceRotate());
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
    }
}
