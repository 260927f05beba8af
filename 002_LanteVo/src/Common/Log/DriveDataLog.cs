/*
 * Collects one inspection result per run and appends it as a row to a tab-separated .dat file
 * named by date. Callers fill fixed columns by Key and add named, typed process columns through
 * the two Store overloads, then call Apply, which clears both collections in its finally block.
 * Each file starts with a column-name line and a type line. Apply reads these lines and lines up
 * the stored process values with the existing columns. When a run brings columns the file lacks,
 * Apply backs up the file and rewrites it with the wider header, padding earlier rows with '-'. If
 * another handle holds the file, numbered names are tried instead.
 */
using LanteVo.Common.Log.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanteVo.Common.Log
{
    internal sealed class DriveDataLog : LogFile
    {
        protected override LogFileNameBase LogName { get; } = new LogFileName();

        public DriveDataLog() : base(0) { }

        #region 以下、シリアル専用

        static DriveDataLog()
        {
            Instance = new DriveDataLog();
        }
        public static DriveDataLog Instance { get; set; }

        private const string NoData = "-";
        /// <summary>
        /// Field separator for both header lines and every data row.
        /// </summary>
        private const char Delimiter = '\t';

        /// <summary>
        /// The name includes the local date, giving one file per inspection, line code, jig number
        /// and day.
        /// </summary>
        private class LogFileName : LogFileNameBase
        {
            public override string Directory =>
                $@"{Properties.Settings.Default.LogPath}/Common/DataLog";

            public override string Name => "DataLog_" +
                                           InspectionFileName +
                                           LineCodeFileName +
                                           JigNumberFileName +
                                           DateTime.Now.ToString("yyyyMMdd");

            public override string TempName => "DataLog";

            public override string Extension => ".dat";

            public string Date { get; set; }
        }

        /// <summary>
        /// Fixed-column values for the current run. Storing the same key again replaces the earlier
        /// value.
        /// </summary>
        private Dictionary<Key, string> StoreKeyList { get; set; }
            = new Dictionary<Key, string>();

        /// <summary>
        /// Process columns for the current run, in call order. Entries with the same name and type
        /// are kept as separate columns.
        /// </summary>
        private List<StoreProcess> StoreProcessList { get; set; }
            = new List<StoreProcess>();

        /// <summary>
        /// Sets the order of the fixed columns. Max is their count and the field index where
        /// process columns begin. Existing files are read by position, so changing the count moves
        /// that boundary.
        /// </summary>
        public enum Key
        {
            SoftVersion = 0,
            Mode = 1,
            Name = 2,
            JigNo = 3,
            Judge = 4,
            Date = 5,
            Tact = 6,

            Max = 7,
        }
        /// <summary>
        /// KeyName and KeyType together identify a process column and form the two header lines.
        /// Value goes into the data row.
        /// </summary>
        public struct StoreProcess
        {
            public string KeyName { get; set; }
            public string KeyType { get; set; }
            public string Value { get; set; }
        }

        public void Store(Key key, string msg)
        {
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
            StoreProcessList.Add(item);
        }

        public void Clear()
        {
            StoreKeyList.Clear();
            StoreProcessList.Clear();
        }

        /// <summary>
        /// Appends the stored values as one row, with status supplying the Judge and Tact defaults.
        /// Stored values are cleared even when the write fails.
        /// </summary>
        public void Apply(JigController.Status status)
        {
            try
            {
                if (!Directory.Exists(LogName.Directory))
                {
                    Directory.CreateDirectory(LogName.Directory);
                }

                // ファイル名
                var path = LogName.Path;

                // ファイルが開けるか確認
                for (var num = 0; ; )
                {
                    // Gives up once the base name and _01 through _99 have all failed to open.
                    if (num > 99) { throw new FileLoadException("The file could not be opened."); }

                    // データ作成
                    if (!File.Exists(path))
                    {
                        // A new file's header uses the current run's process columns. Each fixed
                        // name is followed by a tab, and the type line has '-' under every fixed
                        // column.
                        using (var sw = new StreamWriter(path))
                        {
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

                            for (var key = Key.SoftVersion; key < Key.Max; key++)
                            {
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
                        // The exclusive open only checks that no other handle holds the file. It
                        // is closed at once.
                        using (var fs = File.Open(path,
                                                  FileMode.Open,
                                                  FileAccess.ReadWrite,
                                                  FileShare.None))
                        {
                            break;
                        }
                    }
                    catch
                    {
                        // Moves on to Name_01.dat, Name_02.dat and so on. Headers are written for
                        // a new candidate on the next pass.
                        num++;
                        path = Path.Combine(LogName.Directory, $"{LogName.Name}_{num:D2}{LogName.Extension}");
                    }
                }

                var storedItem = new List<StoreProcess>();

                // Reads the process columns already in the file from the two header lines,
                // skipping the first Max fields. Each column starts with the value '-'.
                using (var sr = new StreamReader(path))
                {
                    var fixedKeyName = sr.ReadLine().Split(Delimiter);
                    var fixedKeyType = sr.ReadLine().Split(Delimiter);

                    for (var i = (int)Key.Max; i < fixedKeyName.Length; i++)
                    {
                        var item = new StoreProcess() { KeyName = fixedKeyName[i], KeyType = fixedKeyType[i], Value = NoData };
                        storedItem.Add(item);
                    }
                }

                // Builds the full column list in file order. Existing header columns come first,
                // each with the current value if one was stored, and new columns are appended
                // below.
                var redundantItem = new List<StoreProcess>();
                foreach (var savedItem in storedItem)
                {
                    var whereItemList = StoreProcessList.Where(item => item.KeyName == savedItem.KeyName && item.KeyType == savedItem.KeyType).ToList();
                    if (whereItemList.Count > 0)
                    {
                        // リダンダントファイル用の設定
                        // 重複している分だけ後ろに移動していく
                        var index = whereItemList.FindIndex(0, item => item.KeyName == savedItem.KeyName && item.KeyType == savedItem.KeyType);
                        // When a name/type pair appears several times in the header, the k-th
                        // occurrence takes the k-th stored entry of that pair. The count of
                        // entries already placed tells how many matches the index is advanced.
                        var count = redundantItem.Count(item => item.KeyName == savedItem.KeyName && item.KeyType == savedItem.KeyType);
                        for (var i = 0; i < count; i++)
                        {
                            if (index == -1) { break; }
                            index = whereItemList.FindIndex(index + 1, item => item.KeyName == savedItem.KeyName && item.KeyType == savedItem.KeyType);
                        }

                        // For example, with header X,X and only X=1 stored, the first X gets 1.
                        // For the second X, the search past index 0 finds nothing, so it keeps
                        // '-'.
                        if (index == -1)
                        {
                            redundantItem.Add(savedItem);
                        }
                        else
                        {
                            redundantItem.Add(whereItemList[index]);
                        }
                    }
                    else
                    {
                        redundantItem.Add(savedItem);
                    }
                }

                var addedCount = 0;
                // Each stored entry uses up one matching header column, and entries left without
                // one become new columns. For example, with X once in the header and X stored
                // twice, the second X is appended as a new column and addedCount becomes 1.
                foreach (var storeItem in StoreProcessList)
                {
                    if (storedItem.Where(item => item.KeyName == storeItem.KeyName && item.KeyType == storeItem.KeyType).ToList().Count > 0)
                    {
                        var targetItem = storedItem.Where(item => item.KeyName == storeItem.KeyName && item.KeyType == storeItem.KeyType).First();
                        storedItem.Remove(targetItem);
                        
                    }
                    else
                    {
                        addedCount++;
                        redundantItem.Add(storeItem);
                    }
                }

                // Only a run that adds columns changes the header. The backup is taken first
                // because the file is then rewritten in place.
                if (addedCount > 0)
                {
                    CreateBackup(path);

                    // リダンダントファイル作成
                    var bodys = new List<string>();

                    // Keeps every data row and skips the two header lines.
                    using (var sr = new StreamReader(path))
                    {
                        sr.ReadLine();
                        sr.ReadLine();
                        while (sr.Peek() != -1)
                        {
                            bodys.Add(sr.ReadLine());
                        }
                    }

                    // New columns come last in redundantItem, so old rows stay aligned by
                    // appending addedCount '-' fields to each.
                    using (var sw = new StreamWriter(path))
                    {
                        for (var key = Key.SoftVersion; key < Key.Max; key++)
                        {
                            sw.Write(key.ToString());
                            sw.Write(Delimiter);
                        }

                        for (var i = 0; i < redundantItem.Count; i++)
                        {
                            sw.Write(redundantItem[i].KeyName);
                            if (i != redundantItem.Count - 1)
                            {
                                sw.Write(Delimiter);
                            }
                        }

                        sw.Write(Environment.NewLine);

                        for (var key = Key.SoftVersion; key < Key.Max; key++)
                        {
                            sw.Write(NoData);
                            sw.Write(Delimiter);
                        }

                        for (var i = 0; i < redundantItem.Count; i++)
                        {
                            sw.Write(redundantItem[i].KeyType);
                            if (i != redundantItem.Count - 1)
                            {
                                sw.Write(Delimiter);
                            }
                        }

                        sw.Write(Environment.NewLine);

                        foreach(var buf in bodys)
                        {
                            sw.Write(buf);
                            for (var i = 0; i < addedCount; i++)
                            {
                                sw.Write(Delimiter);
                                sw.Write(NoData);
                            }
                            sw.Write(Environment.NewLine);
                        }
                    }
                }

                // Writes the stored value for each fixed key, or else the default below, then each
                // column's value in header order.
                using (var sw = new StreamWriter(path, true))
                {
                    for (var key = Key.SoftVersion; key < Key.Max; key++)
                    {
                        if (StoreKeyList.ContainsKey(key))
                        {
                            sw.Write(StoreKeyList[key]);
                        }
                        else
                        {
                            // Name has no default here, so its field stays empty unless it was
                            // stored. Date is written in UTC, while the file name uses the local
                            // date.
                            switch (key)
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
                            }
                        }

                        sw.Write(Delimiter);
                    }

                    for (var i = 0; i < redundantItem.Count; i++)
                    {
                        sw.Write(redundantItem[i].Value);
                        if (i != redundantItem.Count - 1)
                        {
                            sw.Write(Delimiter);
                        }
                    }

                    sw.Write(Environment.NewLine);
                }

                // Records the file name actually written, which may be a numbered alternative.
                LogName.SavedName = Path.GetFileNameWithoutExtension(path);
            }
            catch (JigCustomException) { throw; }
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
        /// No log4net appender is supplied. Apply writes the file directly.
        /// </summary>
        protected override log4net.Appender.AppenderSkeleton CreateMasterAppender()
        {
            return null;
        }

        /// <summary>
        /// When SameFileList for the temp path returns backupMax files or more, the file with the
        /// oldest write time is deleted. The current file is then copied to the name
        /// SameFileNameReplaceRotate returns.
        /// </summary>
        private void CreateBackup(string path, int backupMax = 5)
        {
            try
            {
                var sameFileList = LogName.TempPath.SameFileList();
                if (sameFileList.Count() >= backupMax)
                {
                    var fileInfo = sameFileList.Select(fileName =>
                    {
                        return new FileInfo(fileName);
                    }).OrderBy(info => info.LastWriteTime).First();

                    JigLogManager.Instance.SetInfoAsync($@"Delete File : {fileInfo.FullName}");
                    File.Delete(fileInfo.FullName);
                }

                File.Copy(path, LogName.TempPath.SameFileNameReplaceRotate());
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        #endregion
    }
}
