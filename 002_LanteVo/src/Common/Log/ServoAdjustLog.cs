/*
 * Appends one tab-separated row of servo adjustment values per call to a log file kept per media
 * name, and writes that file directly instead of through a log4net appender. SaveAppend copies a
 * ServoAdjustData object into StoreKeyList and finds a file it can open exclusively. It reads that
 * file's header and matches the extra named columns after the fixed Key block against
 * StoreProcessList. If new extra columns appear, it backs up the file, rewrites it with a wider
 * header and pads the old rows. It then appends the row, and the finally block calls Clear so no
 * values carry into the next call.
 */
using LanteVo.Common.Log.Base;
using log4net.Appender;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// Performance check log handling class
    /// </summary>
    internal sealed class ServoAdjustLog : LogFile
    {
        private const string NoData = "-";
        private const char Delimiter = '\t';

        /// <summary>
        /// Generate a file name for the log file.
        /// </summary>
        private class LogFileName : LogFileNameBase
        {
            /// <summary>
            /// Set by SaveAppend before any path is built. It is both the subfolder under
            /// LogPath/Common and the file-name prefix, and the date part of Name gives one file
            /// per media per local day.
            /// </summary>
            public string MediaName { get; set; }

            // Log save directory
            public override string Directory => (Properties.Settings.Default.LogPath + @"/Common/" + MediaName);

            // Log save file name
            public override string Name => (MediaName + "_" + InspectionFileName + LineCodeFileName + JigNumberFileName + DateTime.Now.ToString("yyyyMMdd"));

            // Temporary file name
            public override string TempName => "ServoAdjustLog";

            // Temporary file extension
            public override string Extension => ".dat";

            public string Date { get; set; }
        }

        /// <summary>
        /// Object for storing values.
        /// </summary>
        public struct StoreProcess
        {
            /// <summary>
            /// Item name.
            /// </summary>
            public string KeyName { get; set; }

            /// <summary>
            /// Log value.
            /// </summary>
            public string Value { get; set; }
        }

        /// <summary>
        /// Servo adjustment values to save.
        /// </summary>
        public class ServoAdjustData
        {
            /// <summary>
            /// Values are kept as strings and written as given. SaveAppend copies each property
            /// into the Key member of the same name, so file columns follow the Key order, not the
            /// order of these properties.
            /// </summary>
            public string Psn { get; set; }
            public string VgaosM { get; set; }
            public string VgaosS1 { get; set; }
            public string VgaosS2 { get; set; }
            public string Aoffset { get; set; }
            public string Boffset { get; set; }
            public string Coffset { get; set; }
            public string Doffset { get; set; }
            public string Eoffset { get; set; }
            public string Foffset { get; set; }
            public string Goffset { get; set; }
            public string Hoffset { get; set; }
            public string KbMfe { get; set; }
            public string KsMfe { get; set; }
            public string KbSfe { get; set; }
            public string KsSfe { get; set; }
            public string KsfeNorm { get; set; }
            public string KfeShift { get; set; }
            public string KfeNorm { get; set; }
            public string KteShift { get; set; }
            public string KteNorm { get; set; }
            public string TeBias { get; set; }
            public string KbMpp { get; set; }
            public string KsMpp { get; set; }
            public string KbSpp { get; set; }
            public string KsSpp { get; set; }
            public string TiltMargin { get; set; }
            public string XPosMain { get; set; }
            public string YPosMain { get; set; }
            public string KsppNorm { get; set; }
            public string KceShift { get; set; }
            public string KceNorm { get; set; }
            public string CeBias { get; set; }
            public string SbadShift { get; set; }
            public string SbadNorm { get; set; }
            public string RfAtt { get; set; }
            public string RfFgagup { get; set; }
            public string RfAgcGain { get; set; }
            public string RfGcdac { get; set; }
            public string FcsLoopGain { get; set; }
            public string TrkLoopGain { get; set; }
            public string TiltRel { get; set; }
            public string Fb { get; set; }
            public string ExpRel { get; set; }
            public string HomePosOffset { get; set; }
            public string ThermoTemp { get; set; }
            public string FeLevel { get; set; }
            public string PiLevel { get; set; }
            public string SurfPiLevel { get; set; }
            public string FeGain { get; set; }
            public string TeGain { get; set; }
            public string SbadGain { get; set; }
            public string RfGain { get; set; }
            public string Tilt { get; set; }
            public string Sa { get; set; }
            public string RfvgaFixval { get; set; }
            public string RfvgaRealgain { get; set; }
            public string PiLevelLowGain { get; set; }
            public string PiLevelRatio { get; set; }
            public string RfvgaRealgainIni { get; set; }
        }

        /// <summary>
        /// Item index list.
        /// </summary>
        public enum Key
        {
            /// <summary>
            /// Declaration order is the column order of the fixed block. The header reader skips
            /// the first (int)Key.Max fields without checking their names, so inserting, removing
            /// or reordering members shifts every later column against files already on disk.
            /// </summary>
            DriveSerial,
            OpuSerial,
            /// <summary>
            /// DriveSerial, OpuSerial, Date and Time are never put in StoreKeyList. Their values
            /// are filled in while the row is written.
            /// </summary>
            Date,
            Time,
            Psn,
            VgaosM,
            VgaosS1,
            VgaosS2,
            Aoffset,
            Boffset,
            Coffset,
            Doffset,
            Eoffset,
            Foffset,
            Goffset,
            Hoffset,
            KbMfe,
            KsMfe,
            KbSfe,
            KsSfe,
            KsfeNorm,
            KfeShift,
            KfeNorm,
            KteShift,
            KteNorm,
            TeBias,
            KbMpp,
            KsMpp,
            KbSpp,
            KsSpp,
            TiltMargin,
            XPosMain,
            YPosMain,
            KsppNorm,
            KceShift,
            KceNorm,
            CeBias,
            SbadShift,
            SbadNorm,
            RfAtt,
            RfFgagup,
            RfAgcGain,
            RfGcdac,
            FcsLoopGain,
            TrkLoopGain,
            TiltRel,
            Fb,
            ExpRel,
            HomePosOffset,
            ThermoTemp,
            FeLevel,
            PiLevel,
            SurfPiLevel,
            PiLevelLowGain,
            RfvgaFixval,
            RfvgaRealGain,
            FeGain,
            TeGain,
            SbadGain,
            RfGain,
            Tilt,
            Sa,
            PiLevelRatio,
            RfvgaRealGainIni,
            /// <summary>
            /// Sentinel, not a column. Its value, 64 here, bounds every header and row loop and is
            /// the index where the extra columns start in the split header.
            /// </summary>
            Max
        }

        /// <summary>
        /// List of values to save.
        /// </summary>
        private Dictionary<Key, string> StoreKeyList { get; set; } = new Dictionary<Key, string>();

        /// <summary>
        /// List of values that are not excluded from the header.
        /// </summary>
        private List<StoreProcess> StoreProcessList { get; set; } = new List<StoreProcess>();

        /// <summary>
        /// The static constructor creates the one shared instance. Its LogFileName, including
        /// MediaName, is reused and overwritten by every SaveAppend call.
        /// </summary>
        static ServoAdjustLog() => Instance = new ServoAdjustLog();

        protected override LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>
        /// CreateMasterAppender returns null for this class, and the file is read and written with
        /// StreamReader/StreamWriter in SaveAppend.
        /// </summary>
        public ServoAdjustLog() : base(0) { }

        /// <summary>
        /// Single instance.
        /// </summary>
        public static new ServoAdjustLog Instance { get; set; }

        /// <summary>
        /// Initialize a value.
        /// </summary>
        public void Clear()
        {
            // SaveAppend calls this from finally, so both lists are empty after every call,
            // whether it succeeded or failed. MediaName is not reset.
            StoreKeyList.Clear();
            StoreProcessList.Clear();
        }

        /// <summary>
        /// Perform processing to store a new value.
        /// </summary>
        /// <param name="mediaName">Media name to save</param>
        /// <param name="servoData">Data storage object</param>
        public void SaveAppend(string mediaName, ServoAdjustData servoData)
        {
            ((LogFileName)LogName).MediaName = mediaName;

            // Each assignment overwrites the previous entry for that key. A null property stays
            // null here and is written as an empty field, because writing a null string outputs
            // nothing.
            StoreKeyList[Key.Psn] = servoData.Psn;
            StoreKeyList[Key.VgaosM] = servoData.VgaosM;
            StoreKeyList[Key.VgaosS1] = servoData.VgaosS1;
            StoreKeyList[Key.VgaosS2] = servoData.VgaosS2;
            StoreKeyList[Key.Aoffset] = servoData.Aoffset;
            StoreKeyList[Key.Boffset] = servoData.Boffset;
            StoreKeyList[Key.Coffset] = servoData.Coffset;
            StoreKeyList[Key.Doffset] = servoData.Doffset;
            StoreKeyList[Key.Eoffset] = servoData.Eoffset;
            StoreKeyList[Key.Foffset] = servoData.Foffset;
            StoreKeyList[Key.Goffset] = servoData.Goffset;
            StoreKeyList[Key.Hoffset] = servoData.Hoffset;
            StoreKeyList[Key.KbMfe] = servoData.KbMfe;
            StoreKeyList[Key.KsMfe] = servoData.KsMfe;
            StoreKeyList[Key.KbSfe] = servoData.KbSfe;
            StoreKeyList[Key.KsSfe] = servoData.KsSfe;
            StoreKeyList[Key.KsfeNorm] = servoData.KsfeNorm;
            StoreKeyList[Key.KfeShift] = servoData.KfeShift;
            StoreKeyList[Key.KfeNorm] = servoData.KfeNorm;
            StoreKeyList[Key.KteShift] = servoData.KteShift;
            StoreKeyList[Key.KteNorm] = servoData.KteNorm;
            StoreKeyList[Key.TeBias] = servoData.TeBias;
            StoreKeyList[Key.KbMpp] = servoData.KbMpp;
            StoreKeyList[Key.KsMpp] = servoData.KsMpp;
            StoreKeyList[Key.KbSpp] = servoData.KbSpp;
            StoreKeyList[Key.KsSpp] = servoData.KsSpp;
            StoreKeyList[Key.TiltMargin] = servoData.TiltMargin;
            StoreKeyList[Key.XPosMain] = servoData.XPosMain;
            StoreKeyList[Key.YPosMain] = servoData.YPosMain;
            StoreKeyList[Key.KsppNorm] = servoData.KsppNorm;
            StoreKeyList[Key.KceShift] = servoData.KceShift;
            StoreKeyList[Key.KceNorm] = servoData.KceNorm;
            StoreKeyList[Key.CeBias] = servoData.CeBias;
            StoreKeyList[Key.SbadShift] = servoData.SbadShift;
            StoreKeyList[Key.SbadNorm] = servoData.SbadNorm;
            StoreKeyList[Key.RfAtt] = servoData.RfAtt;
            StoreKeyList[Key.RfFgagup] = servoData.RfFgagup;
            StoreKeyList[Key.RfAgcGain] = servoData.RfAgcGain;
            StoreKeyList[Key.RfGcdac] = servoData.RfGcdac;
            StoreKeyList[Key.FcsLoopGain] = servoData.FcsLoopGain;
            StoreKeyList[Key.TrkLoopGain] = servoData.TrkLoopGain;
            StoreKeyList[Key.Tilt] = servoData.Tilt;
            StoreKeyList[Key.TiltRel] = servoData.TiltRel;
            StoreKeyList[Key.Fb] = servoData.Fb;
            StoreKeyList[Key.ExpRel] = servoData.ExpRel;
            StoreKeyList[Key.Sa] = servoData.Sa;
            StoreKeyList[Key.HomePosOffset] = servoData.HomePosOffset;
            StoreKeyList[Key.ThermoTemp] = servoData.ThermoTemp;
            StoreKeyList[Key.FeLevel] = servoData.FeLevel;
            StoreKeyList[Key.PiLevel] = servoData.PiLevel;
            StoreKeyList[Key.FeGain] = servoData.FeGain;
            StoreKeyList[Key.TeGain] = servoData.TeGain;
            StoreKeyList[Key.SbadGain] = servoData.SbadGain;
            StoreKeyList[Key.RfGain] = servoData.RfGain;
            StoreKeyList[Key.SurfPiLevel] = servoData.SurfPiLevel;
            StoreKeyList[Key.PiLevelLowGain] = servoData.PiLevelLowGain;
            StoreKeyList[Key.RfvgaFixval] = servoData.RfvgaFixval;
            StoreKeyList[Key.RfvgaRealGain] = servoData.RfvgaRealgain;
            StoreKeyList[Key.PiLevelRatio] = servoData.PiLevelRatio;
            StoreKeyList[Key.RfvgaRealGainIni] = servoData.RfvgaRealgainIni;

            try
            {
                //----------------------------------------------------------
                // Create a save directory.
                //----------------------------------------------------------
                if (!Directory.Exists(LogName.Directory))
                {
                    // CreateDirectory also creates any missing parent folders, such as
                    // LogPath/Common.
                    Directory.CreateDirectory(LogName.Directory);
                }

                //----------------------------------------------------------
                // Open the file for saving.
                //----------------------------------------------------------
                string path = LogName.Path;
                // i counts failed exclusive opens. If a candidate file does not exist, it is
                // created with a header first. After the 100th failure, i is 100 and the next pass
                // throws FileLoadException.
                for (int i = 0; true;)
                {
                    // Generate a save file name.
                    if (99 < i) throw new FileLoadException(@"The file could not be opened."); // Exit if it fails 100 times in a row
                    if (!File.Exists(path))
                    {
                        using (StreamWriter file = new StreamWriter(path))
                        {
                            // Output of the item name only
                            for (Key key = 0; key < Key.Max; key++)
                            {
                                // The header holds the enum member names. Each fixed name,
                                // including the last, is followed by a tab, and the extra names
                                // are tab-joined with no trailing tab.
                                file.Write(key.ToString());
                                file.Write((char)0x09);
                            }
                            for (int i2 = 0; i2 < StoreProcessList.Count; i2++)
                            {
                                file.Write(StoreProcessList[i2].KeyName);
                                if (i2 != (StoreProcessList.Count - 1))
                                {
                                    file.Write((char)0x09);
                                }
                            }
                            // With no extra columns, the header ends in a tab. Splitting it then
                            // gives one empty name at index Key.Max, and that empty name is
                            // carried as an extra column whose value is "-".
                            file.Write(Environment.NewLine);
                        }
                    }
                    try
                    {
                        // The open with FileShare.None only tests that nothing else holds the
                        // file. The handle is closed at once, and break leaves the loop with path
                        // fixed for the reads and writes below.
                        using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                            break;
                    }
                    catch
                    {
                        // When there is an exclusion, switch to another file name and return to the beginning.
                        i++;
                        // Fallback names are numbered with two digits after the base name. For
                        // example, after three failures the path ends in "_03" plus the extension.
                        // Each name gets its own header if it is new.
                        path = Path.Combine(LogName.Directory, LogName.Name + "_" + (i).ToString("D2") + LogName.Extension);
                    }
                }

                //----------------------------------------------------------
                // Check the header of the save file, and create a header list according to it.
                //----------------------------------------------------------
                List<StoreProcess> savedProcessList = new List<StoreProcess>();

                using (StreamReader file = new StreamReader(path))
                {
                    // On an empty file, ReadLine returns null and Split throws. The outer catch
                    // wraps that exception in JigCustomException.
                    var headerList = file.ReadLine().Split((char)0x09);
                    // Skip the output item in the first half
                    for (int i = (int)Key.Max; i < headerList.Length; i++)
                    {
                        // Every extra column already in the file starts with "-", which stands for
                        // no value from this call.
                        StoreProcess item = new StoreProcess() { KeyName = headerList[i], Value = @"-" };
                        savedProcessList.Add(item);
                    }
                }

                //----------------------------------------------------------
                // Correct header and values
                //----------------------------------------------------------
                // Correct header
                List<StoreProcess> copyProcessList = new List<StoreProcess>();
                // Header order stored → Create a header list (maintain order) with the order at the save destination
                foreach (var savedItem in savedProcessList)
                {
                    // It extracts only with the same name as the header item
                    var copyList = StoreProcessList.Where(item => item.KeyName == savedItem.KeyName).ToList();
                    // copyList holds only items with this name, so index starts at 0 whenever
                    // copyList is not empty.
                    if (copyList.Count > 0)
                    {
                        int index = copyList.FindIndex(0, item => item.KeyName == savedItem.KeyName);
                        // If items with the same name were already copied, skip that many

                        var sameNameCount = copyProcessList.Count(item => item.KeyName == savedItem.KeyName);
                        for (int i = 0; i < sameNameCount; i++)
                        {
                            // Exit when the end of the list is reached
                            if (index == -1)
                            {
                                break;
                            }
                            // A start index equal to copyList.Count is allowed and returns -1.
                            // That -1 sends this occurrence to the saved placeholder.
                            index = copyList.FindIndex(index + 1, item => item.KeyName == savedItem.KeyName);
                        }

                        if (index == -1)
                        {
                            copyProcessList.Add(savedItem);
                        }
                        else
                        {
                            copyProcessList.Add(copyList[index]);
                        }
                    }
                    else
                    {
                        copyProcessList.Add(savedItem);
                    }
                }

                // Comparison with the header to be stored
                // Generate a list of additional headers
                int count = 0;
                // Each store item consumes one header occurrence of its name. Items left over
                // count as new columns and are added after all existing ones. For example, with
                // header extras "A","B" and store items "A","C", count becomes 1 and the columns
                // are A, B("-"), C.
                foreach (var storeItem in StoreProcessList)
                {
                    // It removes the same header as saved already
                    var sameKeyItems = savedProcessList.Where(item => item.KeyName == storeItem.KeyName).ToList();
                    if (sameKeyItems.Count > 0)
                    {
                        // Remove on this struct list deletes the first entry equal by value. All
                        // saved entries with this name share Value "-", so exactly one occurrence
                        // is removed.
                        StoreProcess actualItem = savedProcessList.Where(item => item.KeyName == storeItem.KeyName).First();
                        savedProcessList.Remove(actualItem);
                    }
                    else
                    {
                        // Also register with the copy list if not in the list → Update the file with the number added
                        count++;
                        copyProcessList.Add(storeItem);
                    }
                }

                // Update file if there are additional headers
                if (count > 0)
                {
                    // Create backup
                    CreateBackup(path);

                    // Extract all lines of the save file and save in the list
                    List<string> saveList = new List<string>();
                    using (StreamReader file = new StreamReader(path))
                    {
                        // Discard header
                        file.ReadLine();

                        //Read to the end, store in savelist
                        while (file.Peek() != -1)
                        {
                            // All data rows are held in memory, because the StreamWriter below
                            // truncates the file before writing it again.
                            saveList.Add(file.ReadLine());
                        }
                    }

                    // Delete old file and save master file collectively
                    using (StreamWriter file = new StreamWriter(path))
                    {
                        // Overwrite the header
                        for (Key key = 0; key < Key.Max; key++)
                        {
                            // This header is written in the same format as a new file's header,
                            // but with the reconciled order, so later calls find the same columns.
                            file.Write(key.ToString());
                            file.Write((char)0x09);
                        }
                        for (int i2 = 0; i2 < copyProcessList.Count; i2++)
                        {
                            file.Write(copyProcessList[i2].KeyName);
                            if (i2 != (copyProcessList.Count - 1))
                            {
                                file.Write((char)0x09);
                            }
                        }
                        file.Write(Environment.NewLine);

                        // Write the body
                        foreach (var line in saveList)
                        {
                            // New columns are always at the end of copyProcessList, so padding
                            // each old row's end with count "-" fields keeps the columns aligned.
                            // For example, count 2 adds "\t-\t-".
                            file.Write(line);
                            for (int i = 0; i < count; i++)
                            {
                                file.Write((char)0x09);
                                file.Write(@"-");
                            }
                            file.Write(Environment.NewLine);
                        }
                    }
                }

                //----------------------------------------------------------
                // Add and save data.
                //----------------------------------------------------------
                // Open the save file in append mode
                using (StreamWriter file = new StreamWriter(path, true))
                {
                    // Output of the values
                    for (Key key = 0; key < Key.Max; key++)
                    {
                        // Get value from dictionary (write default value if it does not exist)
                        if (StoreKeyList.ContainsKey(key))
                        {
                            // Every key that SaveAppend assigned is written from the dictionary.
                            // Only the four keys handled below take the other branch.
                            file.Write(StoreKeyList[key]);
                        }
                        else
                        {
                            switch (key)
                            {
                                case Key.DriveSerial:
                                    // If the shared drive serial is null, the field is "-".
                                    file.Write(JigStoreCmdResponse.Common.DriveSerial.Data ?? @"-");
                                    break;
                                case Key.OpuSerial:
                                    // The Drive value is used first. The Diag value is used
                                    // without its first five characters, and a string shorter than
                                    // five makes Substring throw, which the outer catch wraps.
                                    file.Write(JigStoreCmdResponse.Drive.OpSerial.Data ?? JigStoreCmdResponse.Diag.DriveOpSerial.Data?.Substring(5) ?? @"-");
                                    break;
                                case Key.Date:
                                    // Date and Time are taken in UTC while the file name uses
                                    // local time, so near midnight a row's date can differ from
                                    // the date in its file name.
                                    file.Write(DateTime.UtcNow.ToString("yyyy/MM/dd"));
                                    break;
                                case Key.Time:
                                    file.Write(DateTime.UtcNow.ToString("HH:mm:ss"));
                                    break;
                                default:
                                    break;
                            }
                        }
                        // The tab after each fixed field matches the tab after each fixed name in
                        // the header.
                        file.Write((char)0x09);
                    }

                    for (int i = 0; i < copyProcessList.Count; i++)
                    {
                        // Values are written in header order. Columns this call did not provide
                        // get "-".
                        file.Write(copyProcessList[i].Value);
                        if (i != (copyProcessList.Count - 1))
                        {
                            file.Write((char)0x09);
                        }
                    }
                    file.Write(Environment.NewLine);

                }

                // Records the file actually used, without its extension. When a fallback name was
                // needed, this includes the "_NN" suffix.
                LogName.SavedName = Path.GetFileNameWithoutExtension(path);
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on success and on failure, so stored values never leak into the next call.
                Clear();
            }
        }

        protected override AppenderSkeleton CreateMasterAppender() => null;

        /// <summary>
        /// Creates the same file by rotating the back number in the same folder.
        /// </summary>
        /// <param name="path">File path used for source</param>
        private void CreateBackup(string path, int backupMax = 5)
        {
            try
            {
                // If the list already holds backupMax files (default 5) or more, only the one with
                // the oldest LastWriteTime is deleted before the new copy is made.
                IEnumerable<string> fileList = LogName.TempPath.SameFileList();
                if (fileList.Count() >= backupMax)
                {
                    var file = fileList.Select((string fileName) => new FileInfo(fileName)).OrderBy((FileInfo info) => info.LastWriteTime).First();
                    JigLogManager.Instance.SetInfoAsync("Delete File : " + file.FullName);
                    File.Delete(file.FullName);
                }
                // File.Copy without overwrite throws if the target exists. That error is rethrown
                // as JigCustomException like any other non-Jig error.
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
