/*
 * Appends one tab-separated test record per Apply call to a daily .dat file whose first two lines
 * are headers: a name row and a type row. Callers fill the fixed Key columns and a list of named,
 * typed process values through the two Store overloads, then call Apply. Apply picks a file it can
 * lock and reads the header already on disk. It lines the stored values up with the existing
 * columns and adds new columns when needed, backing the file up and padding old rows first, before
 * it writes the record. Apply empties both stores in its finally block, so each record needs a
 * fresh set of Store calls.
 */
using LanteVo.Common.Log.Base;
using log4net.Appender;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanteVo.Common.Log
{
    internal sealed class DriveFtDataLog : LogFile
    {
        /// <summary>
        /// Fixed leading columns of every row, in enum order. Max is not a column but their count
        /// (7); Apply uses it both as the loop bound and as the header index where process columns
        /// start.
        /// </summary>
        public enum Key
        {
            SoftVersion,
            Mode,
            Name,
            JigNo,
            Judge,
            Date,
            Tact,
            Max,
        }

        /// <summary>
        /// One process column: KeyName fills the first header row, KeyType the second, and Value
        /// the record row. Columns are matched by the pair of name and type, not by name alone.
        /// </summary>
        public struct StoreProcess
        {
            public string KeyName { get; set; }
            public string KeyType { get; set; }
            public string Value { get; set; }
        }

        public static DriveFtDataLog Instance { get; set; }

        /// <summary>
        /// Values for the fixed columns; a key missing here gets the default that Apply computes
        /// for it in its switch.
        /// </summary>
        private Dictionary<Key, string> StoreKeyList { get; set; } = new Dictionary<Key, string>();
        /// <summary>
        /// Process values in call order; items with the same name and type are all kept and map
        /// onto repeated header columns in that order.
        /// </summary>
        private List<StoreProcess> StoreProcessList { get; set; } = new List<StoreProcess>();

        protected override LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>
        /// Written in the type row under each fixed column, and as the value of any header column
        /// that got no stored value for this record.
        /// </summary>
        private const string NoData = "-";
        private const char Delimiter = '\t';

        static DriveFtDataLog() => Instance = new DriveFtDataLog();

        public DriveFtDataLog() : base(0) { }

        /// <summary>
        /// Sets or overwrites the value for a fixed column, so the last call for a key wins.
        /// </summary>
        public void Store(Key key, string msg)
        {
            if (this.StoreKeyList.ContainsKey(key))
            {
                this.StoreKeyList[key] = msg;
            }
            else
            {
                this.StoreKeyList.Add(key, msg);
            }
        }

        /// <summary>
        /// Appends without any check, so storing the same name and type twice yields two columns.
        /// </summary>
        public void Store(StoreProcess item) => this.StoreProcessList.Add(item);

        public void Clear()
        {
            StoreKeyList.Clear();
            StoreProcessList.Clear();
        }

        /// <summary>
        /// Call once per finished test. Exceptions other than JigCustomException are wrapped into
        /// one, and the stores are cleared on success and failure alike.
        /// </summary>
        public void Apply(JigController.Status status)
        {
            try
            {
                if (!Directory.Exists(LogName.Directory))
                {
                    Directory.CreateDirectory(LogName.Directory);
                }

                // ファイル名変更
                string filePath = LogName.Path;
                // Tries the base name, then Name_01 up to Name_99. A missing file is first created
                // with both header rows from the current store; the file is then accepted only if
                // it opens with FileShare.None. If another process holds it, the next suffix is
                // tried, and once index passes 99 the loop throws.
                int index = 0;
                while (true)
                {
                    if (index > 99)
                    {
                        throw new FileLoadException("The file could not be opened.");
                    }

                    if (!File.Exists(filePath))
                    {
                        using (var sw = new StreamWriter(filePath))
                        {
                            // Normal Data
                            for (var i = Key.SoftVersion; i < Key.Max; i++)
                            {
                                sw.Write(i.ToString());
                                sw.Write(Delimiter);
                            }

                            // Process names follow the fixed names. Because each fixed name is
                            // followed by a tab, an empty store leaves this row ending in a tab.
                            for (var i = 0; i < StoreProcessList.Count; i++)
                            {
                                sw.Write(StoreProcessList[i].KeyName);
                                if (i != StoreProcessList.Count - 1)
                                {
                                    sw.Write(Delimiter);
                                }
                            }
                            sw.Write(Environment.NewLine);

                            // Key type.
                            for (var i = Key.SoftVersion; i < Key.Max; i++)
                            {
                                // The type row has '-' under each fixed column so both header rows
                                // keep the same column positions.
                                sw.Write(NoData);
                                sw.Write(Delimiter);
                            }

                            for (var i = 0; i < StoreProcessList.Count; i++)
                            {
                                sw.Write(StoreProcessList[i].KeyType);
                                if (i != StoreProcessList.Count - 1)
                                {
                                    sw.Write(Delimiter);
                                }
                            }
                            sw.Write(Environment.NewLine);
                        }
                    }

                    try
                    {
                        // The handle is only a probe and is closed at once; the reader and writers
                        // below open the file again.
                        using (File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { break; }
                    }
                    catch
                    {
                        index++;
                        filePath = Path.Combine(LogName.Directory, $"{LogName.Name}_{index.ToString("D2")}{LogName.Extension}");
                    }
                }

                // ファイルに書かれている内容(ヘッダ部)を取得
                List<StoreProcess> savedList = new List<StoreProcess>();
                // Reads back the two header rows of the chosen file, which earlier runs may have
                // written with other process columns. Each column from index 7 on becomes a saved
                // entry whose Value is '-'.
                using (var sr = new StreamReader(filePath))
                {
                    string[] headers = sr.ReadLine().Split(Delimiter);
                    string[] types = sr.ReadLine().Split(Delimiter);

                    for (var i = (int)Key.Max; i < headers.Length; i++)
                    {
                        var item = new StoreProcess
                        {
                            KeyName = headers[i],
                            KeyType = types[i],
                            Value = NoData
                        };
                        savedList.Add(item);
                    }
                }

                // First pass builds the output columns in the file's existing order. It takes a
                // stored value when one with the same name and type is still free for that
                // position, and keeps the saved '-' entry otherwise.
                List<StoreProcess> createList = new List<StoreProcess>();
                foreach (var savedItem in savedList)
                {
                    // 一致する Key 検索
                    var matchList = StoreProcessList
                                    .Where(item => item.KeyName == savedItem.KeyName &&
                                           item.KeyType == savedItem.KeyType)
                                    .ToList();

                    if (matchList.Count > 0)
                    {
                        // 一致するものがある場合
                        int index2 = matchList.FindIndex(0, item => item.KeyName == savedItem.KeyName && item.KeyType == savedItem.KeyType);
                        // Skips as many matches as createList already holds for this name and
                        // type, so the n-th header column of a repeated pair gets the n-th stored
                        // item. Example: the header holds A/x twice and one A/x is stored. The
                        // first column gets the stored value; for the second, FindIndex from 1
                        // returns -1, so the saved '-' entry is kept.
                        for (var i = 0; i < createList.Count(item => item.KeyName == savedItem.KeyName && item.KeyType == savedItem.KeyType); i++)
                        {
                            if (index2 == -1)
                            {
                                break;
                            }

                            index2 = matchList.FindIndex(index2 + 1, item => item.KeyName == savedItem.KeyName && item.KeyType == savedItem.KeyType);
                        }

                        if (index2 == -1)
                        {
                            createList.Add(savedItem);
                        }
                        else
                        {
                            createList.Add(matchList[index2]);
                        }
                    }
                    else
                    {
                        // 一致するものがない場合
                        createList.Add(savedItem);
                    }
                }

                // 見つからなかった Key 検索
                int notContainsCount = 0;
                // Second pass consumes one saved column per stored item with the same name and
                // type. A stored item left without a saved column is a new column: it is appended
                // at the end of createList and counted. Example: the header has A/x once and the
                // store has A/x twice, so the second is new and notContainsCount becomes 1.
                foreach (var storeItem in StoreProcessList)
                {
                    // 一致する Key 検索
                    var matchList = savedList
                                    .Where(item => item.KeyName == storeItem.KeyName &&
                                           item.KeyType == storeItem.KeyType)
                                    .ToList();

                    if (matchList.Count() > 0)
                    {
                        // 一致するものがある場合
                        var removeItem = savedList.First(item => item.KeyName == storeItem.KeyName &&
                                                         item.KeyType == storeItem.KeyType);
                        // Removing the matched entry makes a later duplicate of the same pair see
                        // the next saved column, or none.
                        savedList.Remove(removeItem);
                    }
                    else
                    {
                        // 一致するものがない場合
                        notContainsCount++;
                        createList.Add(storeItem);
                    }
                }

                // 見つからなかった場合
                if (notContainsCount > 0)
                {
                    // バックアップ処理
                    CreateBackup(filePath);

                    // ファイル読み込み
                    List<string> text = new List<string>();
                    // After the backup copy, the data rows are held in memory and the file is
                    // rewritten from scratch with the widened headers.
                    using (var sr = new StreamReader(filePath))
                    {
                        // Skips the two old header rows; they are replaced by rows built from
                        // createList.
                        sr.ReadLine();
                        sr.ReadLine();
                        while (sr.Peek() != -1)
                        {
                            text.Add(sr.ReadLine());
                        }
                    }

                    using (var sw = new StreamWriter(filePath))
                    {
                        // 新ヘッダ部文字列の作成
                        for (var i = Key.SoftVersion; i < Key.Max; i++)
                        {
                            sw.Write(i.ToString());
                            sw.Write(Delimiter);
                        }

                        // ヘッダ部 main
                        for (var i = 0; i < createList.Count; i++)
                        {
                            sw.Write(createList[i].KeyName);
                            if (i != createList.Count - 1)
                            {
                                sw.Write(Delimiter);
                            }
                        }
                        sw.Write(Environment.NewLine);

                        // ヘッダ部 sub
                        for (var i = Key.SoftVersion; i < Key.Max; i++)
                        {
                            sw.Write(NoData);
                            sw.Write(Delimiter);
                        }

                        for (var i = 0; i < createList.Count; i++)
                        {
                            sw.Write(createList[i].KeyType);
                            if (i != createList.Count - 1)
                            {
                                sw.Write(Delimiter);
                            }
                        }
                        sw.Write(Environment.NewLine);

                        // データ部の作成
                        foreach (string t in text)
                        {
                            // Each old row gets one '-' per new column. New columns are the last
                            // ones in createList, so the padding lines up with them.
                            sw.Write(t);
                            for (int i = 0; i < notContainsCount; i++)
                            {
                                sw.Write(Delimiter);
                                sw.Write(NoData);
                            }
                            sw.Write(Environment.NewLine);
                        }
                    }
                }

                // Appends the record: fixed columns in enum order, each followed by a tab, then
                // the createList values in header order, where columns not stored this time carry
                // '-'.
                using (var sw = new StreamWriter(filePath, true))
                {
                    for (Key j = Key.SoftVersion; j < Key.Max; j++)
                    {
                        if (this.StoreKeyList.ContainsKey(j))
                        {
                            sw.Write(StoreKeyList[j]);
                        }
                        else
                        {
                            // Defaults for fixed keys that were not stored: Name has no case and
                            // is left empty, and Mode is '-'. Date is UTC time as yyyy/MM/dd
                            // HH:mm:ss, and Judge and Tact come from the given status.
                            switch (j)
                            {
                                case Key.SoftVersion:
                                    sw.Write(JigCommon.ApplicationVersionStr);
                                    break;
                                case Key.Mode:
                                    sw.Write(NoData);
                                    break;
                                case Key.JigNo:
                                    sw.Write(JigFactoryIni.LineSettings.JigNumber);
                                    break;
                                case Key.Judge:
                                    sw.Write(status.State.ToString());
                                    break;
                                case Key.Date:
                                    sw.Write(DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"));
                                    break;
                                case Key.Tact:
                                    sw.Write(status.Time.ToString());
                                    break;
                                default:
                                    break;
                            }
                        }
                        sw.Write(Delimiter);
                    }

                    for (var i = 0; i < createList.Count; i++)
                    {
                        sw.Write(createList[i].Value);
                        if (i != createList.Count - 1)
                        {
                            sw.Write(Delimiter);
                        }
                    }
                    sw.Write(Environment.NewLine);
                }

                // Records the name of the file actually used, including its _NN suffix if the base
                // file was locked.
                LogName.SavedName = Path.GetFileNameWithoutExtension(filePath);
                return;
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
                Clear();      // 当関数内では、かならずStore済LogItemListをクリアする
            }
        }

        protected override AppenderSkeleton CreateMasterAppender() => null;

        /// <summary>
        /// Keeps at most backupMax copies. When SameFileList on TempPath returns backupMax or more
        /// files, the one with the oldest last write time is deleted. The current file is then
        /// copied to the path that SameFileNameReplaceRotate returns. Errors are wrapped the same
        /// way as in Apply.
        /// </summary>
        private void CreateBackup(string path, int backupMax = 5)
        {
            try
            {
                var bkFileNames = LogName.TempPath.SameFileList();
                if (bkFileNames.Count() >= backupMax)
                {
                    var oldestFile = bkFileNames
                               .Select(fileName => new FileInfo(fileName))
                               .OrderBy(info => info.LastWriteTime)
                               .First();
                    JigLogManager.Instance.SetInfoAsync($"Delete File : {oldestFile.FullName}");
                    File.Delete(oldestFile.FullName);
                }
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

        private class LogFileName : LogFileNameBase
        {
            /// <summary>
            /// Files sit under the configured LogPath. Name ends in the local date, so each day
            /// starts a new file with its own header, while the Date column in records uses UTC.
            /// </summary>
            public override string Directory => LanteVo.Properties.Settings.Default.LogPath +
                                                "/Common/DataLog";

            public override string Name =>
            "DataLog_FT_" +
            this.LineCodeFileName +
            this.JigNumberFileName +
            DateTime.Now.ToString("yyyyMMdd");

            public override string TempName => "DataLog_FT_";
            public override string Extension { get; } = ".dat";
            public string Date { get; set; }

        }
    }
}
