using LanteVo.Common.Log.Base;
using log4net.Appender;
using log4net.Layout;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// Class handling log output related to ALPC
    /// </summary>
    internal sealed class PlcLog : LogFile
    {
        /// <summary>
        /// Generate a file name for the log file.
        /// </summary>
        private class LogFileName : LogFileNameBase
        {
            public string Date { get; set; }

            // Log save directory
            public override string Directory
            {
                get
                {
                    // In drive-inspection mode logs go to a PlcLog subfolder. LogOpenDirectory
                    // makes the same choice, so change both together or the open path will point
                    // away from the saved file.
                    if (JigConfigSetting.IsDriveInspection)
                    {
                        return JigStoreCmdResponse.Common.TmpLogFolder.Data + @"/PlcLog";
                    }
                    else
                    {
                        return JigStoreCmdResponse.Common.TmpLogFolder.Data;
                    }
                }
            }

            public override string LogOpenDirectory
            {
                get
                {
                    if (JigConfigSetting.IsDriveInspection)
                    {
                        return JigStoreCmdResponse.Common.LogFileOpenPath.Data + @"/PlcLog";
                    }
                    else
                    {
                        return JigStoreCmdResponse.Common.LogFileOpenPath.Data;
                    }
                }
            }

            // Log save file name
            public override string Name => "PlcLog_" + SerialIdFileName + InspectionFileName + LineCodeFileName + JigNumberFileName + DateTime.Now.ToString("yyyyMMdd_HHmmss");

            // Temporary file name
            public override string TempName => "PlcLog";

            public string Serial => KibanIdFileName;
        }

        /// <summary>
        /// The static constructor creates the single shared instance, so the base constructor,
        /// DetachFile and OutputBufferStart all run on first use of the class.
        /// </summary>
        static PlcLog() => Instance = new PlcLog();

        protected override LogFileNameBase LogName { get; } = new LogFileName();

        public new static PlcLog Instance { get; private set; }

        /// <summary>
        /// The buffer is capped at 2048 records. The constructor binds a file before starting the
        /// buffer, so the first queued message already has a target.
        /// </summary>
        public PlcLog() : base(2048)
        {
            DetachFile(false);

            OutputBufferStart();
        }

        /// <summary>
        /// Disconnect from file.
        /// </summary>
        public async Task DetachFile()
        {
            // Wait until every queued message is written, then stop the buffer. Detaching earlier
            // would drop pending messages or send them to the next file.
            await OutputBufferIsEmptyAsync();
            await OutputBufferEndAsync();

            DetachFile(false);

            // Restart output only after the new file is bound, so later messages land in it.
            OutputBufferStart();
        }

        /// <summary>
        /// Create a file that is uploaded to the server (for performance logs).
        /// </summary>
        public override void MakeUploadLogFile()
        {
            try
            {
                // An upload entry is made only when JSON output is on and a file has actually been
                // saved.
                if (JigConfigSetting.IsJsonLogOutput && IsSaved)
                {
                    // Only the part of Serial before the first underscore is used: "A_B_C" gives
                    // "A". A Serial with no underscore is passed whole.
                    LogDataJson.Instance.Store(LogJsonBase.JsonLogCategory.PlcLog, ((LogFileName)LogName).Serial.Split('_').First(), FixedSavedFilePath);
                }
            }
            catch (JigCustomException) { throw; }
            catch (Exception ex)
            {
                // Any other exception is wrapped, so callers see only JigCustomException. A
                // JigCustomException is rethrown unchanged.
                throw new JigCustomException(ex);
            }
        }

        // << Log output functions (Error, Fatal, Info, Warn) >>
        public void Error(string msg) => LogWrite(LogBase.LogLevel.Error, msg);
        public void Fatal(string msg) => LogWrite(LogBase.LogLevel.Fatal, msg);
        public void Info(string msg) => LogWrite(LogBase.LogLevel.Info, msg);
        public void Warn(string msg) => LogWrite(LogBase.LogLevel.Warn, msg);

        /// <summary>
        /// log4net appender generation process. Create plain text (no line number) format object.
        /// </summary>
        /// <returns>Generated objects</returns>
        protected override AppenderSkeleton CreateMasterAppender()
        {
            FileAppender appender = new FileAppender()
            {
                File = LogName.TempPath
            };

            // Only the message text and a newline are written, with no level or time, so callers
            // must include any such details in msg.
            appender.Layout = new PatternLayout(@"%message%newline");

            return appender;
        }

        /// <summary>
        /// Create a log buffer and store it in the buffer.
        /// </summary>
        private void LogWrite(LogBase.LogLevel level, string msg)
        {
            // Create log buffer
            LogBuffer logBuff = new LogBuffer
            {
                Level = level,
                Time = DateTime.UtcNow,
                Message = msg
            };

            // Store in the log output buffer
            LogWriteBuffer(logBuff);
        }

        /// <summary>
        /// Holds log level, time and log contents.
        /// </summary>
        public class LogBuffer : LogBase.ILogTimeBuffer
        {
            public DateTime Time { get; set; }
            public string Message { get; set; }
            public LogBase.LogLevel Level { get; set; }
        }

    }
}
