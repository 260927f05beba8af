/*
 * Dumps a byte buffer into a timestamped .txt file under the temporary log folder that the jig
 * response supplies, one offset and value per line. When JSON log output is on, it also hands the
 * saved file to LogDataJson. Store writes the file and records its name in SavedName.
 * MakeUploadLogFile reads that saved state through IsSaved and FixedSavedFilePath, so it comes
 * after Store.
 */
using static LanteVo.Common.JigStoreCmdResponse;
using LanteVo.Properties;
using log4net;
using log4net.Appender;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// Log File
    /// </summary>
    internal sealed class VEepromLog : Base.LogFile
    {
        public static VEepromLog Instance { get; private set; } = null;

        /// <summary>
        /// Serializes the directory check and the file write of concurrent Store calls on this
        /// instance.
        /// </summary>
        private readonly object locker = new object();

        /// <summary>
        /// VEeprom LogFile Name
        /// </summary>
        protected override sealed LogFileNameBase LogName { get; } = new LogFileName();

        private List<string> DeleteFileList { get; set; } = new List<string>();

        /// <summary>
        /// Constructor
        /// </summary>
        public VEepromLog() : base(0)
        {
        }

        static VEepromLog()
        {
            Instance = new VEepromLog();
        }

        public override void MakeUploadLogFile()
        {
            try
            {
                if (JigConfigSetting.IsJsonLogOutput && IsSaved)
                {
                    // The serial is KibanIdFileName cut at its first underscore; for example,
                    // "ABC_" yields "ABC".
                    var serial = (LogName as LogFileName).Serial;

                    LogDataJson.Instance.Store(Base.LogJsonBase.JsonLogCategory.VEepromLog, serial.Split('_').First(), FixedSavedFilePath);
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new JigCustomException(exception);
            }
        }

        public void Store(byte[] data)
        {
            try
            {
                // Takes the drive OpSerial, else the diagnostic DriveOpSerial from its sixth
                // character on, else empty; a DriveOpSerial shorter than five characters makes
                // Substring throw, which surfaces as JigCustomException.
                string serial = JigStoreCmdResponse.Drive.OpSerial.Data ?? JigStoreCmdResponse.Diag.DriveOpSerial.Data?.Substring(5) ?? string.Empty;

                (LogName as LogFileName).OpuSerial = (!String.IsNullOrEmpty(serial) ? (serial + "_") : String.Empty);
                
                lock (locker)
                {
                    if (!Directory.Exists(LogName.Directory))
                    {
                        Directory.CreateDirectory(LogName.Directory);
                    }

                    string path = LogName.Path;

                    // Overwrites any file at this path; an empty array leaves an empty file.
                    using (var sw = new StreamWriter(path))
                    {
                        // Each byte becomes one line of a four-digit hex offset, a tab and a
                        // two-digit hex value. Example: bytes 0x1F, 0xA0 give "0000\t1F" and
                        // "0001\tA0".
                        for (int i = 0; i < data.Length; ++i)
                        {
                            sw.Write(i.ToString("X4"));
                            sw.Write("\t");
                            sw.Write(Convert.ToInt16(data[i]).ToString("X2"));
                            sw.Write(Environment.NewLine);
                        }
                    }

                    // Recorded so that MakeUploadLogFile can later find the saved file.
                    LogName.SavedName = Path.GetFileNameWithoutExtension(path);

                    JigLogManager.Instance.SetInfoAsync("V-EEPROM Log save : " + LogName.Name);
                }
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

        protected override AppenderSkeleton CreateMasterAppender()
        {
            return null;
        }

        #region [ProtectedClass]

        /// <summary>
        /// LogFileName Structure
        /// </summary>
        private class LogFileName : Base.LogFile.LogFileNameBase
        {
            /// <summary>
            /// Both folders come from values held in the jig response rather than from Settings.
            /// </summary>
            public override string Directory => JigStoreCmdResponse.Common.TmpLogFolder.Data + @"/VEepromLog";

            public override string LogOpenDirectory => JigStoreCmdResponse.Common.LogFileOpenPath.Data + @"/VEepromLog";

            public string OpuSerial { get; set; }

            /// <summary>
            /// The source of the upload serial in MakeUploadLogFile.
            /// </summary>
            public string Serial => KibanIdFileName;

            /// <summary>
            /// ファイル名を返します。
            /// </summary>
            /// <value>生成した日付で命名したファイルを返す。</value>
            public override string Name => "VEEPDATA_" + SerialIdFileName + InspectionFileName + LineCodeFileName + JigNumberFileName + DateTime.Now.ToString("yyyyMMdd_HHmmss");

            /// <summary>
            /// 拡張子を返します。
            /// </summary>
            /// <value>定数".txt"を返す。</value>
            public override string Extension => ".txt";
        }

        #endregion
    }
}
