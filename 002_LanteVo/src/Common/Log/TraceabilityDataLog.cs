/*
 * Collects one board's test values and appends them as one row to a daily tab-separated .dat
 * table. The table's first line holds column names and its second line holds column types. Six
 * fixed columns come first and take defaults from application and jig state when they are not
 * stored. Process columns follow and are matched to stored values by both name and type. Apply
 * finds a file it can open exclusively, backs up and widens the table when new name-type pairs
 * appear, and then appends the row. It always clears the stored values, and with no process values
 * stored it writes nothing.
 */
using System.IO;
using System;
using static LanteVo.JigController;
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
    internal sealed class TraceabilityDataLog : Base.LogFile
    {
        /// <summary>
        /// One process cell: KeyName and KeyType together identify its column, and Value is written
        /// in the row.
        /// </summary>
        public struct StoreProcess
        {
            public string KeyName { get; set; }
            public string KeyType { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Fixed leading columns in this order; (int)Max, which is 6, is the split index where
        /// process columns start, and Max is never written.
        /// </summary>
        public enum Key
        {
            SoftVersion = 0,
            SeqVersion,
            JigNo,
            Judge,
            Date,
            KibanID,
            Max
        }

        /// <summary>
        /// Instance
        /// </summary>
        public static TraceabilityDataLog Instance { get; private set; } = null;

        /// <summary>
        /// Fixed-key values for the next row; a missing key falls back to a default in Apply.
        /// </summary>
        private Dictionary<Key, string> StoreKeyList { get; set; } = new Dictionary<Key, string>();
        /// <summary>
        /// Process values for the next row in call order; repeated name-type pairs fill same-paired
        /// columns in turn.
        /// </summary>
        private List<StoreProcess> StoreProcessList { get; set; } = new List<StoreProcess>();

        /// <summary>
        /// TraceabilityData LogFile Name
        /// </summary>
        protected override sealed LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>
        /// Placeholder for missing cells, for padding old rows, and under the fixed columns in the
        /// type line.
        /// </summary>
        private const string NoData = "-";
        private const Char Delimiter = '\t';

        /// <summary>
        /// Constructor
        /// </summary>
        public TraceabilityDataLog() : base(0) { }

        static TraceabilityDataLog()
        {
            Instance = new TraceabilityDataLog();
        }

        /// <summary>
        /// Sets or replaces a fixed key's value, so the last call for a key wins.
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
        /// Appends without a duplicate check; order decides which same-paired column each item
        /// fills.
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

        public void Apply(Status status)
        {
            try
            {
                // Without process values there is no row to write; stored fixed keys are discarded
                // as well and no file is touched.
                if(StoreProcessList.Count == 0)
                {
                    Clear();

                    return;
                }

                if (!Directory.Exists(LogName.Directory))
                {
                    Directory.CreateDirectory(LogName.Directory);
                }

                string path = LogName.Path;

                // Suffix number for alternate files; 0 means the plain dated name.
                int increIndex = 0;


                // A missing file is created with both header lines; a file locked elsewhere moves
                // the search to _01, _02 and later names, and the loop throws after _99 also
                // fails.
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
                            for (Key key = Key.SoftVersion; key < Key.Max; ++key)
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

                            // Type line: "-" under each fixed column, then each item's KeyType, so
                            // it aligns cell for cell with the name line.
                            for (Key key = Key.SoftVersion; key < Key.Max; ++key)
                            {
                                sw.Write(NoData);
                                sw.Write(Delimiter);
                            }

                            for (int i = 0; i < StoreProcessList.Count; i++)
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
                        // Exclusive open only probes whether the file is free; the handle closes
                        // right away.
                        using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {
                            break;
                        }
                    }
                    catch
                    {
                        ++increIndex;

                        // Example: increIndex 7 gives the plain name plus "_07" and ".dat".
                        path = Path.Combine(LogName.Directory, LogName.Name + "_" + increIndex.ToString("D2") + LogName.Extension);
                    }
                }

                // Existing columns as name-type pairs from both header lines, each with a "-"
                // value.
                var savedList = new List<StoreProcess>();

                using (var sr = new StreamReader(path))
                {
                    var keyNameSplit = sr.ReadLine().Split(Delimiter);
                    // Types are read at the same index as names, so the type line needs at least
                    // as many cells as the name line.
                    var keyTypeSplit = sr.ReadLine().Split(Delimiter);

                    for (int i = (int)Key.Max; i < keyNameSplit.Length; ++i)
                    {
                        var item = new StoreProcess
                        {
                            KeyName = keyNameSplit[i],
                            KeyType = keyTypeSplit[i],
                            Value = NoData
                        };

                        savedList.Add(item);
                    }
                }

                var newList = new List<StoreProcess>();

                // Columns match only when both name and type are equal; a same-named column of
                // another type counts as different. Example: header Volt/V, Volt/V with stored
                // Volt/V=3.3 and Volt/mV=10 gives 3.3, then "-", and Volt/mV becomes a new column.
                foreach (var savedItem in savedList)
                {
                    var findItems = StoreProcessList.Where(item => item.KeyName == savedItem.KeyName && item.KeyType == savedItem.KeyType).ToList();

                    if (findItems.Count > 0)
                    {
                        int findIndex = findItems.FindIndex(0, item => item.KeyName == savedItem.KeyName && item.KeyType == savedItem.KeyType);
                        // The number of same-paired columns already placed is the number of
                        // matches to skip, so the n-th column takes the n-th stored item.
                        int sameCount = newList.Count(item => item.KeyName == savedItem.KeyName && item.KeyType == savedItem.KeyType);

                        for (int i = 0; i < sameCount; i++)
                        {
                            if (findIndex == -1)
                            {
                                break;
                            }

                            findIndex = findItems.FindIndex(findIndex + 1, item => item.KeyName == savedItem.KeyName && item.KeyType == savedItem.KeyType);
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

                // Counts stored items that find no free header column; they are appended as new
                // columns.
                int newItemCount = 0;

                // Each stored item consumes one matching header pair; leftovers, including repeats
                // beyond the file's existing columns, are appended to newList.
                foreach (var storeItem in StoreProcessList)
                {
                    if (savedList.Where(item => item.KeyName == storeItem.KeyName && item.KeyType == storeItem.KeyType).ToList().Count > 0)
                    {
                        var savedItem = savedList.Where(item => item.KeyName == storeItem.KeyName && item.KeyType == storeItem.KeyType).First();

                        savedList.Remove(savedItem);
                    }
                    else
                    {
                        ++newItemCount;

                        newList.Add(storeItem);
                    }
                }

                // New columns mean both header lines change, so the file is backed up and fully
                // rewritten.
                if (newItemCount > 0)
                {
                    CreateBackup(path);

                    var readedLines = new List<string>();

                    using (var sr = new StreamReader(path))
                    {
                        // Skips both header lines; only data rows are carried over.
                        sr.ReadLine();
                        sr.ReadLine();

                        while (sr.Peek() != -1)
                        {
                            readedLines.Add(sr.ReadLine());
                        }
                    }

                    using (var sw = new StreamWriter(path))
                    {
                        for (Key key = Key.SoftVersion; key < Key.Max; ++key)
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

                        // The type line is rebuilt the same way as when the file was first
                        // created.
                        for (Key key = Key.SoftVersion; key < Key.Max; ++key)
                        {
                            sw.Write(NoData);
                            sw.Write(Delimiter);
                        }

                        for (int i = 0; i < newList.Count; i++)
                        {
                            sw.Write(newList[i].KeyType);

                            if (i != newList.Count - 1)
                            {
                                sw.Write(Delimiter);
                            }
                        }

                        sw.Write(Environment.NewLine);

                        foreach (var str in readedLines)
                        {
                            sw.Write(str);

                            // One "-" per new column keeps old rows aligned with the widened
                            // header.
                            for (int i = 0; i < newItemCount; i++)
                            {
                                sw.Write(Delimiter);
                                sw.Write(NoData);
                            }

                            sw.Write(Environment.NewLine);
                        }
                    }
                }

                // Appends this run's row and ends it with a newline, so the next Apply starts on a
                // fresh line.
                using (var sw = new StreamWriter(path, true))
                {
                    for (Key key = Key.SoftVersion; key < Key.Max; ++key)
                    {
                        if (StoreKeyList.ContainsKey(key))
                        {
                            sw.Write(StoreKeyList[key]);
                        }
                        else
                        {
                            // Defaults: application and sequence versions, the jig number from the
                            // factory settings, the run state as Judge, the current time, and the
                            // stored KibanId, or "none" when it is null.
                            switch (key)
                            {
                                case Key.SoftVersion:
                                    sw.Write(JigCommon.ApplicationVersionStr);
                                    break;

                                case Key.SeqVersion:
                                    sw.Write(JigCommon.SeqPackageVersion);
                                    break;

                                case Key.JigNo:
                                    sw.Write(JigFactoryIni.LineSettings.JigNumber);
                                    break;

                                case Key.Judge:
                                    sw.Write(status.State.ToString());
                                    break;

                                case Key.Date:
                                    // The row time is UTC while the file name uses the local date,
                                    // so near midnight a row can show a different day than its
                                    // file.
                                    sw.Write(DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"));
                                    break;

                                case Key.KibanID:
                                    sw.Write(JigStoreCmdResponse.Common.KibanId.Data ?? "none");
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

                    sw.Write(Environment.NewLine);
                }

                // Records which file, possibly a suffixed one, received the row.
                LogName.SavedName = Path.GetFileNameWithoutExtension(path);
            }
            catch (JigCustomException)
            {
                // JigCustomException passes through unchanged; any other exception is wrapped.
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
        /// No log4net appender; Apply writes the file directly.
        /// </summary>
        protected override AppenderSkeleton CreateMasterAppender()
        {
            return null;
        }

        /// <summary>
        /// Copies the file to a rotating name under TempPath before it is rewritten, first deleting
        /// the copy with the oldest last write time when backupMax (default 5) or more exist; at
        /// most one copy is deleted per call.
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
            /// Files go under the configured log path in Common/TraceabilityDataLog; the name ends
            /// in the local date, so each day starts a new table.
            /// </summary>
            public override string Directory => Settings.Default.LogPath + @"/Common/TraceabilityDataLog";

            public string Date { get; set; }

            /// <summary>
            /// ファイル名を返します。
            /// </summary>
            /// <value>生成した日付で命名したファイルを返す。</value>
            public override string Name => "TraceabilityDataLog_" + InspectionFileName + LineCodeFileName + JigNumberFileName + DateTime.Now.ToString("yyyyMMdd");

            public override string TempName => "TraceabilityDataLog";

            /// <summary>
            /// 拡張子を返します。
            /// </summary>
            /// <value>定数".dat"を返す。</value>
            public override string Extension => ".dat";
        }
    }
}
