/*
 * Records audio clips from the configured device into .wav files in the temporary log folder and
 * handles their upload and deletion. Record starts the recorder on a fresh timestamped path,
 * waits, stops it and remembers the file name; the named wrappers only choose a prefix and default
 * durations. Names gather in SavedNameList until MakeUploadLogFile uploads them and empties the
 * list. Beep clips are also queued in DeleteFileList: Clear deletes them, while Apply drops the
 * queue so they are kept. The prefix-based Clear overloads delete every temporary-folder file
 * whose name starts with the prefix.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using log4net.Appender;
using System.Collections.Generic;

using LanteVo.Common.Log.Base;

namespace LanteVo.Common.Log
{
    sealed class SoundRecorderLog : LogFile
    {
        static SoundRecorderLog()
        {
            Instance = new SoundRecorderLog();
        }

        private class LogFileName : LogFileNameBase
        {
            public override string Directory => JigStoreCmdResponse.Common.TmpLogFolder.Data;

            public override string LogOpenDirectory => JigStoreCmdResponse.Common.LogFileOpenPath.Data;

            public override string Extension => ".wav";

            /// <summary>
            /// Prefix and tray id parts are empty or end with "_", so a Record call with no name
            /// starts straight with the serial part.
            /// </summary>
            public override string Name => PrefixFileName + SerialIdFileName + TrayIdFileName + InspectionFileName + LineCodeFileName + JigNumberFileName + DateTime.Now.ToString("yyyyMMdd_HHmmss");

            private string PrefixFileName
            {
                get
                {
                    if (!string.IsNullOrEmpty(this.Prefix))
                    {
                        return Prefix + "_";
                    }
                    return string.Empty;
                }
            }

            private string TrayIdFileName
            {
                get
                {
                    string name = string.Empty;

                    if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.TrayIdStr.Data))
                    {
                        name = JigStoreCmdResponse.Common.TrayIdStr.Data;
                    }

                    return !string.IsNullOrEmpty(name) ? name + "_" : string.Empty;
                }
            }

            /// <summary>
            /// Set by Record just before the path is built; the value lasts until the next Record.
            /// </summary>
            public string Prefix { private get; set; }

            public string Serial => KibanIdFileName;
        }

        protected override LogFileNameBase LogName { get; } = new LogFileName();

        private JigSound.Recorder Recorder { get; set; } = new JigSound.Recorder();

        /// <summary>
        /// Paths queued for deletion by Clear; only RecordBeep adds to it.
        /// </summary>
        private List<string> DeleteFileList { get; set; } = new List<string>();
        
        private List<string> SavedNameList { get; set; } = new List<string>();

        public SoundRecorderLog() : base(0)
        {

        }

        public static SoundRecorderLog Instance { get; private set; }

        /// <summary>
        /// Each prefix is both the start of the recorded file name and the search pattern used by
        /// the matching Clear method.
        /// </summary>
        private string PrefixDiscLoad => "DiscLoad";
        private string PrefixDiscEject => "DiscEject";
        private string PrefixFan => "Fan";
        private string PrefixBeep => "Beep";

        public override void MakeUploadLogFile()
        {
            try
            {
                if (JigConfigSetting.IsJsonLogOutput)
                {
                    // Each name is set on the shared SavedName in turn so the base class builds
                    // that file's path; with no recordings nothing is uploaded.
                    foreach (var name in SavedNameList)
                    {
                        LogName.SavedName = name;
                        LogDataJson.Instance.Store(LogJsonBase.JsonLogCategory.SoundRecorderLog,
                            ((LogFileName)this.LogName).Serial.Split(new char[] { '_' }).First(), FixedSavedFilePath);
                    }
                }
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
                // Cleared even when an upload fails, so the remaining names are not kept for a
                // later call.
                SavedNameList.Clear();
            }
        }

        /// <summary>
        /// Only forgets the queued beep files, so they stay on disk.
        /// </summary>
        public void Apply()
        {
            DeleteFileList.Clear();
        }

        public void Clear()
        {
            try
            {
                foreach (var fileName in DeleteFileList)
                {
                    if (File.Exists(fileName))
                    {
                        var fileInfo = new FileInfo(fileName);
                        // The read-only flag is cleared first because FileInfo.Delete fails on a
                        // read-only file.
                        if ((fileInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            fileInfo.Attributes = FileAttributes.Normal;
                        }

                        // A file that cannot be deleted is logged and skipped, so one locked file
                        // does not stop the rest.
                        try
                        {
                            fileInfo.Delete();
                        }
                        catch
                        {
                            JigLogManager.Instance.SetErrorAsync("Can not file delete. filename : " + fileName);
                        }
                    }
                    else
                    {
                        JigLogManager.Instance.SetErrorAsync("Registered in \"DeleteFileList\". But does not file exist. filename : " + fileName);
                    }
                }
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
                // Emptied even after failures, so files that could not be deleted are not retried
                // by a later Clear.
                DeleteFileList.Clear();
            }
        }

        public void Clear(string prefix)
        {
            try
            {
                // Searches only the top folder, matching names that begin with prefix: "Fan"
                // matches "Fan_….wav" and any other file starting with "Fan". An empty prefix
                // matches every file.
                var fileNames = Directory.EnumerateFiles(JigStoreCmdResponse.Common.TmpLogFolder.Data, prefix + "*");

                foreach (var fileName in fileNames)
                {
                    var fileInfo = new FileInfo(fileName);
                    if ((fileInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        fileInfo.Attributes = FileAttributes.Normal;
                    }

                    try
                    {
                        fileInfo.Delete();
                        JigLogManager.Instance.SetDebugAsync("File deleted. filename : " + fileName);
                    }
                    catch
                    {
                        JigLogManager.Instance.SetErrorAsync("Can not file delete. filename : " + fileName);
                    }
                }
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

        public void ClearDiscLoad()
        {
            try
            {
                Clear(PrefixDiscLoad);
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

        public void ClearDiscEject()
        {
            try
            {
                Clear(PrefixDiscEject);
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

        public void ClearFan()
        {
            try
            {
                Clear(PrefixFan);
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

        public async Task<string> Record(string name = "", int stopMs = 5000, int startMs = 0)
        {
            try
            {
                if (!Directory.Exists(LogName.Directory))
                {
                    Directory.CreateDirectory(LogName.Directory);
                }

                // A positive startMs delays the start of recording; zero or a negative value
                // starts at once.
                if (startMs > 0)
                {
                    await Task.Delay(startMs);
                }

                ((LogFileName)this.LogName).Prefix = name;
                // The prefix is set before the path is read, and the path is read once. The name
                // therefore carries the prefix and the time taken after the start delay.
                var fileName = LogName.Path;
                // With more than one device configured, the number and "- " go in front of the
                // device name, so 2 gives "2- " plus the name. With 1 or fewer the name is used
                // alone.
                var devName = JigFactoryIni.FeatureSettings.SoundRecordDeviceNum > 1 ? JigFactoryIni.FeatureSettings.SoundRecordDeviceNum + "- " : string.Empty;

                Recorder.Start(fileName, devName + Properties.Settings.Default.SoundRecordDeviceName);

                // stopMs sets the recording length; with zero or less, Stop follows Start
                // immediately.
                if (stopMs > 0)
                {
                    await Task.Delay(stopMs);
                }

                await Recorder.Stop();
                
                // The name is recorded only after Stop completes, so a recording that throws is
                // never queued for upload.
                LogName.SavedName = Path.GetFileNameWithoutExtension(fileName);
                SavedNameList.Add(LogName.SavedName);

                JigLogManager.Instance.SetDebugAsync("File Recorded. filename : " + fileName);

                return fileName;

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
        
        public async Task<string> RecordDiscLoad(int stopMs = 5000, int startMs = 0)
        {
            try
            {
                return await Record(PrefixDiscLoad, stopMs, startMs);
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

        public async Task<string> RecordDiscEject(int stopMs = 5000, int startMs = 0)
        {
            try
            {
                return await Record(PrefixDiscEject, stopMs, startMs);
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

        public async Task<string> RecordFan(int stopMs = 5000, int startMs = 0)
        {
            try
            {
                return await Record(PrefixFan, stopMs, startMs);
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

        /// <summary>
        /// Beep clips default to two seconds instead of five, and after recording they are queued
        /// for deletion by Clear.
        /// </summary>
        public async Task<string> RecordBeep(int stopMs = 2000, int startMs = 0)
        {
            try
            {
                var path = await Record(PrefixBeep, stopMs, startMs);

                // Added only after Record returns, so a failed recording leaves nothing in the
                // delete queue.
                DeleteFileList.Add(path);

                return path;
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

        protected override AppenderSkeleton CreateMasterAppender()
        {
            return null;
        }
    }
}
