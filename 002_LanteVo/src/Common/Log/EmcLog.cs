/*
 * Collects text messages through the buffered LogFile base and writes them to a temp file through
 * a log4net FileAppender. Write and WriteWithTime queue buffer objects, and the base writes them
 * out through the appender returned by CreateMasterAppender. The async DetachFile drains the
 * buffer and ends output, then calls the base DetachFile(false) and starts output again. The
 * constructor starts with those last two calls. MakeUploadLogFile hands the saved file to
 * LogDataJson under the EMC category, but only after a file has been saved.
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
    /// EMCログクラス
    /// </summary>
    /// <remarks>
    /// シングルトンクラス
    /// </remarks>
    internal sealed class EmcLog : LogFile
    {
        /// <summary>
        /// シングルトンクラスのインスタンス
        /// </summary>
        public static EmcLog Instance { get; private set; }

        static EmcLog()
        {
            Instance = new EmcLog();
        }

        protected override LogFile.LogFileNameBase LogName { get; } = new LogFileName();

        /// <summary>
        /// ログファイル名管理クラスを継承したクラス
        /// </summary>
        /// <inheritdoc cref="LogFile.LogFileNameBase"/>
        private class LogFileName : LogFile.LogFileNameBase
        {
            /// <inheritdoc cref="LogFile.LogFileNameBase"/>
            public override string Directory => JigStoreCmdResponse.Common.TmpLogFolder.Data;

            /// <inheritdoc cref="LogFile.LogFileNameBase"/>
            public override string LogOpenDirectory => JigStoreCmdResponse.Common.LogFileOpenPath.Data;

            /// <inheritdoc cref="LogFile.LogFileNameBase"/>
            public override string TempName => "EmcLog";

            /// <inheritdoc cref="LogFile.LogFileNameBase"/>
            public override string Name =>
                "EmcLog-" +
                ReferenceNumberFileName +
                KibanIdFileName +
                InspectionFileName +
                LineCodeFileName +
                JigNumberFileName +
                $"{DateTime.Now:yyyyMMdd_HHmmss}";
            /// <summary>
            /// Supplies the serial for the JSON store, which keeps only the part before the first
            /// underscore.
            /// </summary>
            public string Serial => KibanIdFileName;
        }

        /// <summary>
        /// ログデータ
        /// </summary>
        public class LogBuffer : LogBase.ILogBuffer
        {
            public string Message { get; set; }
        }

        /// <summary>
        /// ログデータ
        /// </summary>
        public class LogTimeBuffer : LogBase.ILogTimeBuffer
        {
            public DateTime Time { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public EmcLog() : base(2048)
        {
            // Starts with the same two calls the async DetachFile ends with, so output is running
            // as soon as the singleton exists.
            DetachFile(false);
            OutputBufferStart();
        }

        /// <summary>
        /// 完了ファイルへの移動
        /// </summary>
        /// <remarks>
        /// 基板ID読取成功後に、取得したPWBIDをファイル名に追加し、完了ファイルへ移動する。
        /// その後、再度Tempファイルに書き込み出力を行う。
        /// </remarks>
        public async Task DetachFile()
        {
            // The order matters: the buffer is first drained and output stopped, and only then is
            // DetachFile(false) called and output restarted.
            await OutputBufferIsEmptyAsync();
            await OutputBufferEndAsync();

            DetachFile(false);
            OutputBufferStart();
        }

        /// <summary>
        /// Jsonログ作成
        /// </summary>
        /// <inheritdoc />
        public override void MakeUploadLogFile()
        {
            try
            {
                if (!JigConfigSetting.IsJsonLogOutput) return;
                // Nothing is uploaded until the log reports IsSaved.
                if (!IsSaved) return;
                // Split('_')[0] keeps the board ID part before the first underscore, e.g. "K001_"
                // gives "K001".
                LogDataJson.Instance.Store(LogJsonBase.JsonLogCategory.EmcLog, ((LogFileName)LogName).Serial.Split('_')[0], FixedSavedFilePath);
            } catch (JigCustomException) {throw;}
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }
        /// <summary>
        /// ログ出力
        /// </summary>
        /// <param name="msg">メッセージ</param>
        public void Write(string msg)
        {
            var buf = new LogBuffer() { Message = msg };
            LogWriteBuffer(buf);
        }

        /// <summary>
        /// ログ出力
        /// </summary>
        /// <param name="msg">メッセージ</param>
        public void WriteWithTime(string msg)
        {
            // Only this method attaches a time, taken in UTC when the message is queued.
            var buf = new LogTimeBuffer() { Time = DateTime.UtcNow, Message = msg };
            LogWriteBuffer(buf);
        }

        /// <summary>
        /// マスタファイル用Appender作成
        /// </summary>
        /// <remarks>
        /// Tempファイルに出力する
        /// </remarks>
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
