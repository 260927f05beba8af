/*
 * Records drive command traffic as timestamped lines passed to the base class's output buffer. The
 * master appender it supplies writes each message as a bare line to the temp path. Requests carry
 * a <<<<< prefix and responses a >>>>> prefix. CDBs and sense data appear as space-separated hex,
 * and diagnostic commands appear as compact JSON. Lines are produced only while drive inspection
 * is enabled. DetachFile drains and restarts the buffer, and MakeUploadLogFile hands the saved
 * file to the JSON log store under a serial.
 */
using LanteVo.Common.Log.Base;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Common.Log
{
    internal sealed class DriveCmdLog : LogFile
    {
        protected override LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>
        /// Runs the same detach-then-start sequence as DetachFile, but without waiting on pending
        /// output.
        /// </summary>
        public DriveCmdLog() : base(2048)
        {
            DetachFile(false);
            OutputBufferStart();
        }


        #region 共通

        static DriveCmdLog()
        {
            Instance = new DriveCmdLog();
        }
        public static DriveCmdLog Instance { get; private set; }

        #endregion


        #region 以下、シリアル専用

        private class LogFileName : LogFileNameBase
        {
            /// <summary>
            /// Both folders come from values held by JigStoreCmdResponse, not from application
            /// settings.
            /// </summary>
            public override string Directory =>
                $@"{JigStoreCmdResponse.Common.TmpLogFolder.Data}/CmdLog";
            public override string LogOpenDirectory =>
                $@"{JigStoreCmdResponse.Common.LogFileOpenPath.Data}/CmdLog";

            /// <summary>
            /// The timestamp is taken from DateTime.Now on every read of Name, so two reads a
            /// second apart give different names.
            /// </summary>
            public override string Name =>
                "CmdLog_" +
                ReferenceNumberFileName +
                SerialIdFileName +
                InspectionFileName +
                LineCodeFileName +
                JigNumberFileName +
                DateTime.Now.ToString("yyyyMMdd_HHmmss");

            public override string TempName => "CmdLog";

            public override string Extension => ".dat";

            /// <summary>
            /// MakeUploadLogFile uses only the part of this value before the first underscore.
            /// </summary>
            public string Serial => KibanIdFileName;
        }


        /// <summary>
        /// Waits for buffered lines to drain before ending the buffer, so nothing pending is lost
        /// when the file is detached. Buffering is then started again for later writes.
        /// </summary>
        public async Task DetachFile()
        {
            await OutputBufferIsEmptyAsync();
            await OutputBufferEndAsync();
            DetachFile(false);
            OutputBufferStart();
        }

        public override void MakeUploadLogFile()
        {
            try
            {
                // Stores nothing unless JSON log output is on and the base reports the file as
                // saved. A serial value such as AB12_X is stored under AB12.
                if (JigConfigSetting.IsJsonLogOutput && IsSaved)
                {
                    LogDataJson.Instance.Store(
                        LogJsonBase.JsonLogCategory.DriveCmdLog,
                        ((LogFileName)LogName).Serial.Split('_').First(),
                        FixedSavedFilePath);
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        public void Write(string msg)
        {
            // Messages are dropped, not buffered, while drive inspection is off.
            if (!JigConfigSetting.IsDriveInspection) { return; }
            // The time is UTC and carries its own format, [HH:mm:ss.fff], and the entry has a tab
            // as InsertEnd.
            var buf = new LogBuffer() { Time = DateTime.UtcNow, TimeFormat = "[HH:mm:ss.fff]", InsertEnd = "\t", Message = msg };
            LogWriteBuffer(buf);
        }

        public void WriteJobTag(string jobName)
        {
            // Marks the start of a job with an 80-dash rule followed by a $$$$$$$$$$ tag line.
            Write(new string('-', 80));
            Write($"$$$$$$$$$$ {jobName}");
        }

        public void WriteRequestCdbCommand(string name, byte[] cdb, byte[] transferData)
        {
            try
            {
                // CDBs are padded with zeros to 12 bytes, so a 6-byte CDB is logged followed by
                // six 00 fields. A CDB longer than 12 bytes makes BlockCopy throw, and that is
                // reported as JigCustomException.
                byte[] newCdb = new byte[12];
                Buffer.BlockCopy(cdb, 0, newCdb, 0, cdb.Length);

                const string Temp = "<<<<< ";
                Write(name);
                Write(Temp + BitConverter.ToString(newCdb).Replace("-", " "));
                if (transferData != null)
                {
                    Write(Temp + BitConverter.ToString(transferData).Replace("-", " "));
                }    
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        public void WriteResponseCdbCommand(uint? sensekey, uint? asc, uint? ascq, byte[] receiveData)
        {
            try
            {
                const string Temp = ">>>>> ";
                // Sense data is logged only when all three values are present, each as two hex
                // digits.
                if (sensekey != null && asc != null && ascq != null)
                {
                    Write(Temp + $"SenseKey/ASC/ASCQ = { sensekey.Value:X2}/{asc.Value:X2}/{ascq.Value:X2}");
                }

                if (receiveData != null && receiveData.Length > 0)
                {
                    // Each byte takes three characters in the dashed string (two digits plus a
                    // separator), so the length is count times 3 minus the final separator. Data
                    // over 255 bytes is cut to its first 255, so 300 bytes gives 764 characters,
                    // and 2 bytes gives 5.
                    var len = ((receiveData.Length > 255) ? 255 : receiveData.Length) * 3;
                    Write(Temp + BitConverter.ToString(receiveData).Replace("-", " ").Substring(0, len - 1));
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        public void WriteRequestDiagCommand(string name, object parameter)
        {
            const string Temp = "<<<<< ";
            Write($"Diag : {name}");
            // Null properties are omitted and the JSON stays on one line.
            Write(Temp + JsonConvert.SerializeObject(parameter, Formatting.None, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));
        }

        public void WriteResponseDiagCommand(object parameter)
        {
            const string Temp = ">>>>> ";
            Write(Temp + JsonConvert.SerializeObject(parameter, Formatting.None, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));
        }


        protected override log4net.Appender.AppenderSkeleton CreateMasterAppender()
        {
            // The layout writes only the message and a newline, because the buffered entry already
            // carries its timestamp.
            return new log4net.Appender.FileAppender
            {
                File = LogName.TempPath,
                Layout = new log4net.Layout.PatternLayout("%message%newline"),
            };
        }

        /// <summary>
        /// Entry handed to LogWriteBuffer. Its time and time format are kept apart from the message
        /// text.
        /// </summary>
        public class LogBuffer : LogBase.ILogCustomTimeBuffer
        {
            public DateTime Time { get; set; }
            public string TimeFormat { get; set; }
            public string InsertEnd { get; set; }
            public string Message { get; set; }
        }
        #endregion
    }
}
