/*
 * Collects one tray's values in memory and appends them as one tab-separated row to a daily .dat
 * table. The table's header line lists the fixed TrayId column first, then named process columns.
 * Callers fill the row with the two Store overloads and then call Apply. Apply finds or creates a
 * file it can open exclusively and lines the stored values up with the header's columns. When new
 * column names appear, it backs the file up and widens it before writing the row. Apply empties
 * the stored values in its finally block, so they are cleared whether or not the write succeeds.
 */
using System.IO;
using System;
using static LanteVo.Common.JigStoreCmdResponse;
using System.Collections.Generic;
using LanteVo.Properties;
using System.Linq;
using log4net.Appender;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// Log File
    /// </summary>
    internal sealed class HvtDataLog : Base.LogFile
    {
        /// <summary>
        /// One process cell: KeyName selects the header column and Value is the text written under
        /// it.
        /// </summary>
        public struct StoreProcess
        {
            public string KeyName { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Fixed leading columns, written before any process column in every header and row;
        /// (int)Max is the split index where process columns begin, and Max itself is never
        /// written.
        /// </summary>
        public enum Key
        {
            TrayId = 0,
            Max
        }

        /// <summary>
        /// Shared instance built by the static constructor; the pending values live in this object,
        /// so Store and Apply must go through the same instance.
        /// </summary>
        public static HvtDataLog Instance { get; set; } = null;

        /// <summary>
        /// HvtData LogFile Name
        /// </summary>
        protected override sealed LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>
        /// Fixed-key values for the next row; a key without an entry gets a default in Apply.
        /// </summary>
        private Dictionary<Key, string> StoreKeyList { get; set; } = new Dictionary<Key, string>();
        /// <summary>
        /// Process values for the next row in call order; duplicate names are kept and fill
        /// same-named columns in turn.
        /// </summary>
        private List<StoreProcess> StoreProcessList { get; set; } = new List<StoreProcess>();

        /// <summary>
        /// Written for a column with no value in this row, and as padding when old rows gain new
        /// columns.
        /// </summary>
        private const string NoData = "-";
        private const Char Delimiter = '\t';

        /// <summary>
        /// Constructor
        /// </summary>
        public HvtDataLog() : base(0) { }

        static HvtDataLog()
        {
            Instance = new HvtDataLog();
        }

        /// <summary>
        /// Sets or replaces a fixed key's value; a later call for the same key overwrites the
        /// earlier one.
        /// </summary>
        public void Store(Key key, string msg)
        {
            if(StoreKeyList.ContainsKey(key))
            {
                StoreKeyList[key] = msg;

                return;
            }

            StoreKeyList.Add(key, msg);
        }

        /// <summary>
        /// Appends without a duplicate check, so two items with one KeyName fill two same-named
        /// columns.
        /// </summary>
        public void Store(StoreProcess item)
        {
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
                if (!Directory.Exists(LogName.Directory))
                {
                    Directory.CreateDirectory(LogName.Directory);
                }

                string path = LogName.Path;

                // Suffix number for alternate files; 0 means the plain dated name.
                int increIndex = 0;


                // A missing file is first created with a header built from the current process
                // names; a file held elsewhere moves the search to the _01, _02 and later names,
                // and the loop throws once _99 has failed as well.
                while (true)
                {
                    if (increIndex > 99)
                    {
                        throw new System.IO.FileLoadException("The file could not be opened.");
                    }

                    if (!File.Exists(path))
                    {
                        using (var sw = new StreamWriter(path))
                        {
                            // Each fixed key name is followed by a delimiter, so the process names
                            // continue the same line.
                            for (Key key = Key.TrayId; key < Key.Max; ++key)
                            {
                                sw.Write(key.ToString());
                                sw.Write(Delimiter);
                            }

                            for (int i = 0; i < StoreProcessList.Count; i++)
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

                    try
                    {
                        // FileShare.None fails while another handle holds the file; the handle is
                        // closed at once, so this only probes availability.
                        using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {
                            break;
                        }
                    }
                    catch
                    {
                        ++increIndex;

                        // Example: with increIndex 3 the path becomes the plain name plus "_03"
                        // and ".dat"; "D2" keeps the suffix at two digits.
                        path = Path.Combine(LogName.Directory, LogName.Name + "_" + increIndex.ToString("D2") + LogName.Extension);
                    }
                }

                // Columns already in the file, each paired with a "-" value.
                var savedList = new List<StoreProcess>();

                using (var sr = new StreamReader(path))
                {
                    var keyNameSplit = sr.ReadLine().Split(Delimiter);

                    // Starting at (int)Key.Max skips the TrayId column; a header created with no
                    // process names ends in a delimiter, which gives one empty-named column here.
                    for (int i = (int)Key.Max; i < keyNameSplit.Length; ++i)
                    {
                        var item = new StoreProcess
                        {
                            KeyName = keyNameSplit[i],
                            Value = NoData
                        };

                        savedList.Add(item);
                    }
                }

                // Row values in header order, followed by any columns new to this file.
                var newList = new List<StoreProcess>();

                // The n-th header column of a name takes the n-th stored item of that name and
                // keeps "-" once those run out. Example: header A, B, A with stored A=1, A=2 gives
                // A=1, B=-, A=2; with only A=1 stored, the second A gets "-".
                foreach (var savedItem in savedList)
                {
                    var findItems = StoreProcessList.Where(item => item.KeyName == savedItem.KeyName).ToList();

                    if (findItems.Count > 0)
                    {
                        int findIndex = findItems.FindIndex(0, item => item.KeyName == savedItem.KeyName);
                        // The number of same-named columns already placed is the number of matches
                        // to skip.
                        int sameCount = newList.Count(item => item.KeyName == savedItem.KeyName);

                        for (int i = 0; i < sameCount; i++)
                        {
                            if (findIndex == -1)
                            {
                                break;
                            }

                            findIndex = findItems.FindIndex(findIndex + 1, item => item.KeyName == savedItem.KeyName);
                        }

                        if (findIndex == -1)
                        {
                            newList.Add(savedItem);
                        }
                        else
                        { 
                            newList.Add(findItems[findIndex]);
                        }
                    }
                    else
                    {
                        newList.Add(savedItem);
                    }
                }

                // Counts stored items that find no free header column; they become new columns at
                // the end.
                int newItemCount = 0;

                // Each stored item uses up one same-named header column, and items left over are
                // appended. Example: header A with stored A=1, C=5 gives newItemCount 1 and the
                // row A=1, C=5; header A with stored A=1, A=2 adds a second A column.
                foreach (var storeItem in StoreProcessList)
                {
                    if (savedList.Where(item => item.KeyName == storeItem.KeyName).ToList().Count > 0)
                    {
                        var savedItem = savedList.Where(item => item.KeyName == storeItem.KeyName).First();

                        savedList.Remove(savedItem);
                    }
                    else
                    {
                        ++newItemCount;

                        newList.Add(storeItem);
                    }
                }

                // The header has to change, so the file is backed up, its data rows are read, and
                // the whole file is rewritten under the widened header.
                if (newItemCount > 0)
                {
                    CreateBackup(path);

                    var readedLines = new List<string>();

                    using (var sr = new StreamReader(path))
                    {
                        // Discards the old header; only data rows are carried over.
                        sr.ReadLine();

                        while (sr.Peek() != -1)
                        {
                            readedLines.Add(sr.ReadLine());
                        }
                    }

                    using (var sw = new StreamWriter(path))
                    {
                        for (Key key = Key.TrayId; key < Key.Max; ++key)
                        {
                            sw.Write(key.ToString());
                            sw.Write(Delimiter);
                        }

                        for (int i = 0; i < newList.Count; i++)
                        {
                            sw.Write(newList[i].KeyName);

                            if (i != newList.Count - 1)
                            {
                                sw.Write(Delimiter);
                            }
                        }

                        sw.Write(Environment.NewLine);

                        foreach (var str in readedLines)
                        {
                            sw.Write(str);

                            // Adds one "-" cell per new column, so old rows line up with the
                            // widened header.
                            for (int i = 0; i < newItemCount; i++)
                            {
                                sw.Write(Delimiter);
                                sw.Write(NoData);
                            }

                            sw.Write(Environment.NewLine);
                        }
                    }
                }

                // Opens in append mode: the fixed keys come first, each followed by a delimiter,
                // then the values in newList order.
                using (var sw = new StreamWriter(path, true))
                {
                    for (Key key = Key.TrayId; key < Key.Max; ++key)
                    {
                        if (StoreKeyList.ContainsKey(key))
                        {
                            sw.Write(StoreKeyList[key]);
                        }
                        else
                        {
                            // A TrayId not given through Store is taken from the stored jig
                            // response.
                            switch (key)
                            {
                                case Key.TrayId:
                                    sw.Write(JigStoreCmdResponse.Common.TrayIdStr.Data);
                                    break;
                            }
                        }

                        sw.Write(Delimiter);
                    }


                    for (int i = 0; i < newList.Count; i++)
                    {
                        sw.Write(newList[i].Value);

                        if (i != newList.Count - 1)
                        {
                            sw.Write(Delimiter);
                        }
                    }
                    
                }

                // Records which file, possibly a suffixed one, received the row.
                LogName.SavedName = Path.GetFileNameWithoutExtension(path);
            }
            catch (JigCustomException)
            {
                // JigCustomException passes through unchanged; any other exception is wrapped, so
                // callers see one exception type.
                throw;
            }
            catch (System.Exception exception)
            {
                throw new JigCustomException(exception);
            }
            finally
            {
                Clear();
            }
        }

        /// <summary>
        /// Supplies no log4net appender; this class writes its files itself in Apply.
        /// </summary>
        protected override AppenderSkeleton CreateMasterAppender()
        {
            return null;
        }

        /// <summary>
        /// Copies the file to a rotating name under TempPath before it is rewritten. When backupMax
        /// (default 5) or more copies already exist, the one with the oldest last write time is
        /// deleted first; each call deletes at most one file.
        /// </summary>
        private void CreateBackup(string path, int backupMax = 5)
        {
            try
            {
                var sameFileList = JigExtensions.SameFileList(LogName.TempPath);

                if (sameFileList.Count() >= backupMax)
                {
                    var oldestFileName = sameFileList.Select(fileName => new FileInfo(fileName)).OrderBy(info => info.LastWriteTime).First();

                    JigLogManager.Instance.SetInfoAsync("Delete File : " + oldestFileName.FullName);

                    File.Delete(oldestFileName.FullName);
                }

                File.Copy(path, JigExtensions.SameFileNameReplaceRotate(LogName.TempPath));
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (System.Exception exception)
            {
                throw new JigCustomException(exception);
            }
        }

        /// <summary>
        /// LogFileName Structure
        /// </summary>
        private class LogFileName : Base.LogFile.LogFileNameBase
        {
            /// <summary>
            /// Files go under the configured log path in Common/DataLog; Name ends in the local
            /// date (yyyyMMdd), so each day starts a new table.
            /// </summary>
            public override string Directory => Settings.Default.LogPath + @"/Common/DataLog";

            public string Date { get; set; }

            /// <summary>
            /// ファイル名を返します。
            /// </summary>
            /// <value>生成した日付で命名したファイルを返す。</value>
            public override string Name => "DataLog_HVT_" + LineCodeFileName + JigNumberFileName + DateTime.Now.ToString("yyyyMMdd");

            public override string TempName => "DataLog";

            /// <summary>
            /// 拡張子を返します。
            /// </summary>
            /// <value>定数".dat"を返す。</value>
            public override string Extension => ".dat";
        }
    }
}
