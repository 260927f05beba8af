/*
 * Collects text messages through the buffered LogFile base and writes them to a temp file through
 * a log4net FileAppender. The constructor and the async DetachFile both call the base
 * DetachFile(false) and then start buffered output. Before doing so, DetachFile first waits for
 * the buffer to empty and for output to end. MakeUploadLogFile passes the saved file to
 * LogDataJson once a file has been saved.
 */
using System;
using System.IO;
using LanteVo.Common.Log;
using LanteVo.Common.Log.Base;
using log4net.Appender;
using log4net.Layout;
using System.Threading.Tasks;

namespace LanteVo.Common.Log
{
    /// <summary>
    /// EAPログクラス
    /// </summary>
    internal sealed class EapLog : LogFile
    {
        static EapLog()
        {
            Instance = new EapLog();
        }

        /// <summary>
        /// シングルトンクラスのインスタンス
        /// </summary>
        public static EapLog Instance { get; private set; }

        protected override LogFile.LogFileNameBase LogName { get; } = new LogFileName();

        private class LogFileName : LogFile.LogFileNameBase
        {
            /// <inheritdoc cref="LogFile.LogFileNameBase"/>
            public override string Directory => JigStoreCmdResponse.Common.TmpLogFolder.Data;

            /// <inheritdoc cref="LogFile.LogFileNameBase"/>
            public override string LogOpenDirectory => JigStoreCmdResponse.Common.LogFileOpenPath.Data;

            /// <inheritdoc cref="LogFile.LogFileNameBase"/>
            public override string TempName => "EapLog";


            public override string Name =>
                "EapLog-" +
                ReferenceNumberFileName +
                KibanIdFileName +
                InspectionFileName +
                LineCodeFileName +
                JigNumberFileName +
                $"{DateTime.Now:yyyyMMdd_HHmmss}";
            /// <summary>
            /// Supplies the serial for the JSON store, which uses the part before the first
            /// underscore.
            /// </summary>
            public string Serial => KibanIdFileName;
        }

        public class LogBuffer : LogBase.ILogBuffer
        {
            public string Message { get; set; }
        }

        public class LogTimeBuffer : LogBase.ILogTimeBuffer
        {
            public DateTime Time { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public EapLog() : base(2048)
        {
            DetachFile(false);
            OutputBufferStart();
        }

        public async Task DetachFile()
        {
            // The awaits run in this order so that the buffer is empty and output has ended before
            // DetachFile(false) is called and output restarts.
            await OutputBufferIsEmptyAsync();
            await OutputBufferEndAsync();

            DetachFile(false);
            OutputBufferStart();
        }

        /// <inheritdoc />
        public override void MakeUploadLogFile()
        {
            try
            {
                if (!JigConfigSetting.IsJsonLogOutput) return;
                // Either check failing skips the upload without error; nothing is uploaded until
                // the log reports IsSaved.
                if (!IsSaved) return;
                LogDataJson.Instance.Store(LogJsonBase.JsonLogCategory.EapLog, ((LogFileName)LogName).Serial.Split('_')[0], FixedSavedFilePath);
            } catch (JigCustomException) {throw;}
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        public void Write(string msg)
        {
            var buf = new LogBuffer() { Message = msg };
            LogWriteBuffer(buf);
        }

        public void WriteWithTime(string msg)
        {
            // Only WriteWithTime attaches a time, taken in UTC; Write queues the message alone.
            var buf = new LogTimeBuffer() { Time = DateTime.UtcNow, Message = msg };
            LogWriteBuffer(buf);
        }

        protected override AppenderSkeleton CreateMasterAppender()
        {
            var fileAppender = new FileAppender { File = LogName.TempPath };
            // With the "%message" pattern only the message text is written: log4net adds no time,
            // level or line break.
            fileAppender.Layout = new PatternLayout("%message");
            return fileAppender;
        }
    }
}
