/*
 * Holds levelled, timestamped messages in the base buffer for a settings screen to read, with no
 * file output. Error, Fatal and Info queue a LogBuffer with the UTC time. The screen polls
 * GuiBufferCount and takes one formatted line per GuiBufferDequeue call.
 */
using System;
using LanteVo.Common.Log.Base;
using log4net.Appender;
using log4net.Layout;
// ReSharper disable UnusedMember.Global
// ReSharper disable UnusedMember.Local

namespace LanteVo.Common.Log
{
    /// <summary>
    /// ジグ制御GUI表示用ログクラス
    /// </summary>
    /// <remarks>
    /// シングルトンクラス
    /// <para>ジグ制御設定変更画面上のログ表示テキストボックスにデータを表示するためのログ</para>
    /// </remarks>
    internal sealed class JigGuiLog : LogBase
    {
        /// <summary>
        /// シングルトンクラスのインスタンス
        /// </summary>
        public static JigGuiLog Instance { get; private set; }

        static JigGuiLog()
        {
            Instance = new JigGuiLog();
        }

        /// <summary>
        /// ログデータ
        /// </summary>
        public class LogBuffer : LogBase.ILogTimeBuffer, LogBase.ILogLevelBuffer
        {
            public DateTime Time { get; set; }
            public string Message { get; set; }
            /// <inheritdoc />
            public LogLevel Level { get; set; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public JigGuiLog() : base(2048)
        {
        }

        /// <summary>
        /// ログバッファ数取得
        /// </summary>
        /// <returns>バッファ内のログ数</returns>
        public int GuiBufferCount()
        {
            // Count of queued entries not yet taken by GuiBufferDequeue.
            return BufferCount();
        }

        /// <summary>
        /// ログバッファ取得
        /// </summary>
        /// <returns>ログ出力データin表示用フォーマット</returns>
        public string GuiBufferDequeue()
        {
            if (BufferDequeue() is LogBuffer data)
            {
                // Formats as time, upper-case level and message plus a newline, e.g. Info("Ready")
                // yields "<time> [INFO] - Ready"; the time uses DateTime's default ToString.
                return string.Format("{0} [{1}] - {2}{3}", data.Time, data.Level.ToString().ToUpper(), data.Message, Environment.NewLine);
            }
            // An entry that is not a LogBuffer, including none at all, gives an empty string
            // rather than an error.
            return string.Empty;
        }

        /// <summary>
        /// Errorログ出力
        /// </summary>
        public void Error(string msg)
        {
            LogWrite(LogLevel.Error, msg);
        }

        /// <summary>
        /// Fatalログ出力
        /// </summary>
        public void Fatal(string msg)
        {
            LogWrite(LogLevel.Fatal, msg);
        }

        /// <summary>
        /// Infoログ出力
        /// </summary>
        public void Info(string msg)
        {
            LogWrite(LogLevel.Info, msg);
        }

        /// <summary>
        /// マスタファイル用Appender作成
        /// </summary>
        /// <remarks>
        /// 画面表示用のため、マスタファイルに出力しない
        /// </remarks>
        protected override AppenderSkeleton CreateMasterAppender() => null;

        private void LogWrite(LogLevel level, string msg)
        {
            // Time is taken in UTC when the message is queued, not when it is read.
            var buf = new LogBuffer() { Level = level, Time = DateTime.UtcNow, Message = msg };
            LogWriteBuffer(buf);
        }
    }
}
