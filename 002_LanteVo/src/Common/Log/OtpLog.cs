/*
 * Stores binary data as .bin files in the temporary log folder and later uploads every file saved
 * since the previous upload. Each Save writes one file and appends its name to SavedNameList.
 * MakeUploadLogFile replays those names through the shared SavedName property so the base class
 * resolves each file in turn, then empties the list. For drive inspection the files go to an "Otp"
 * subfolder, otherwise straight into the temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using log4net.Appender;
using System.Collections.Generic;

using LanteVo.Common.Log.Base;

namespace LanteVo.Common.Log
{
    sealed class OtpLog : LogFile
    {
        static OtpLog()
        {
            Instance = new OtpLog();
        }

        private class LogFileName : LogFileNameBase
        {
            public override string Directory
            {
                get
                {
                    // Evaluated on every access rather than stored, so the folder follows the
                    // inspection mode in effect at that moment.
                    if (JigConfigSetting.IsDriveInspection)
                    {
                        return JigStoreCmdResponse.Common.TmpLogFolder.Data + @"/Otp";
                    }
                    return JigStoreCmdResponse.Common.TmpLogFolder.Data;
                }
            }
            public override string LogOpenDirectory
            {
                get
                {
                    if (JigConfigSetting.IsDriveInspection)
                    {
                        return JigStoreCmdResponse.Common.LogFileOpenPath.Data + @"/Otp";
                    }
                    return JigStoreCmdResponse.Common.LogFileOpenPath.Data;
                }
            }

            /// <summary>
            /// The name has one-second resolution: two saves within the same second produce the
            /// same path, and WriteAllBytes replaces the earlier file.
            /// </summary>
            public override string Name => "OTP_" + KibanIdFileName + DateTime.Now.ToString("yyyyMMdd_HHmmss");

            public override string Extension => ".bin";
            
            public string Serial => KibanIdFileName;
        }

        protected override LogFileNameBase LogName { get; } = new LogFileName();
        
        private List<string> SavedNameList { get; set; } = new List<string>();

        public OtpLog() : base(0)
        {

        }

        public static OtpLog Instance { get; private set; }

        public override void MakeUploadLogFile()
        {
            try
            {
                if (JigConfigSetting.IsJsonLogOutput)
                {
                    // SavedName is overwritten for each entry and ends holding the last name. With
                    // an empty list nothing is uploaded, but the folder setting is still checked.
                    foreach (var name in SavedNameList)
                    {
                        LogName.SavedName = name;
                        // The upload key is the KibanIdFileName text before its first underscore.
                        LogDataJson.Instance.Store(LogJsonBase.JsonLogCategory.OtpLog,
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
                // Cleared in finally, so a failed upload also drops the remaining names instead of
                // keeping them for the next call.
                SavedNameList.Clear();
            }
        }
        
        public void Save(byte[] data)
        {
            try
            {
                if (!Directory.Exists(LogName.Directory))
                {
                    Directory.CreateDirectory(LogName.Directory);
                }

                // Path is read once because the name holds the current time, so the file written
                // and the name recorded match.
                var path = LogName.Path;

                File.WriteAllBytes(path, data);

                LogName.SavedName = Path.GetFileNameWithoutExtension(path);
                SavedNameList.Add(LogName.SavedName);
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
