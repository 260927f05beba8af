/*
 * Keeps an internal text log written through a buffered log4net FileAppender. Each level method
 * wraps its message in a LogBuffer with a UTC timestamp and passes it to the base LogWriteBuffer,
 * and a base output task writes the buffer out. The constructor opens the first file and starts
 * that task. DetachFile() waits for the buffer to empty, stops the task, switches to a new file
 * and restarts the task. Delete removes SavedFilePath and reports any failure to the main log
 * instead of throwing.
 */
using LanteVo.Common.Log.Base;
using log4net;
using log4net.Appender;
using log4net.Layout;
using System;
using System.IO;
using System.Threading.Tasks;

namespace LanteVo.Common.Log
{
    /// <summary>内部処理用のログ</summary>
    internal sealed class DevLog
        : LogFile
    {
        #region Members

        /// <summary>
        /// シングルトンのインスタンスを作成
        /// </summary>
        static DevLog()
        {
            // Created once in the static constructor, so the first access to Instance also starts
            // the output task that the constructor launches.
            Instance = new DevLog();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The 0x800 argument is the base cache size, which the comment gives as 2 kB; the other
        /// log classes here pass 0.
        /// </summary>
        public DevLog()
            : base(0x800) // 2kBキャッシュ
        {
            // Runs before OutputBufferStart, the same order DetachFile() uses after stopping the
            // task.
            DetachFile(false); // ログファイルの移行処理はしない
            OutputBufferStart(); // バッファ出力タスクを開始
        }

        #endregion

        #region Properties

        /// <summary>
        /// シングルトンクラスのインスタンス
        /// </summary>
        public static DevLog Instance { get; private set; }

        /// <summary>
        /// ログファイル名クラス
        /// </summary>
        protected override LogFileNameBase LogName { get; } = new LogFileName();

        #endregion

        #region Methods

        /// <summary>
        /// 現在の内部状態を退避し、新しいログファイルの記録を開始する。
        /// 今後のログは新しいファイルに書かれるようになるので、
        /// このメソッドを呼んだ後の状態でこのログを操作。
        /// </summary>
        public async Task DetachFile()
        {
            // Both awaits finish before the file switch, so the output task is stopped while the
            // file changes.
            await OutputBufferIsEmptyAsync(); // 出力のワーキングレベルが無くなるまで待つ
            await OutputBufferEndAsync(); // 現在のバッファを出力させて出力タスクを停止させる
            DetachFile(false); // ログファイルの移行処理はしない
            OutputBufferStart(); // バッファ出力タスクを開始
        }

        /// <summary>
        /// デバッグレベルのログを記録する。
        /// </summary>
        /// <param name="msg">メッセージ</param>
        public void Debug(string msg)
        {
            // The six level methods differ only in the LogLevel they pass to LogWrite.
            LogWrite(LogLevel.Debug, msg);
        }

        /// <summary>
        /// エラーレベルのログを記録する。
        /// </summary>
        /// <param name="msg">メッセージ</param>
        public void Error(string msg)
        {
            LogWrite(LogLevel.Error, msg);
        }

        /// <summary>
        /// 致命的エラーレベルのログを記録する。
        /// </summary>
        /// <param name="msg">メッセージ</param>
        public void Fatal(string msg)
        {
            LogWrite(LogLevel.Fatal, msg);
        }

        /// <summary>
        /// 情報レベルのログを記録する。
        /// </summary>
        /// <param name="msg">メッセージ</param>
        public void Info(string msg)
        {
            LogWrite(LogLevel.Info, msg);
        }

        /// <summary>
        /// トレースレベルのログを記録する。
        /// </summary>
        /// <param name="msg">メッセージ</param>
        public void Trace(string msg)
        {
            LogWrite(LogLevel.Trace, msg);
        }

        /// <summary>
        /// 警告レベルのログを記録する。
        /// </summary>
        /// <param name="msg">メッセージ</param>
        public void Warn(string msg)
        {
            LogWrite(LogLevel.Warn, msg);
        }

        /// <summary>
        /// ログファイルを削除
        /// </summary>
        public void Delete()
        {
            try
            {
                // File.Delete does not throw for a missing file, but it does throw for a missing
                // directory, a locked file or a null path.
                System.IO.File.Delete(SavedFilePath);
            }
            catch (Exception ex)
            {
                // The failure is only reported and not rethrown, so callers of Delete never see an
                // exception.
                JigLogManager.Instance.SetErrorAsync(ex.Message);
            }
        }

        /// <summary>
        /// ログ出力用のappenderを生成する。
        /// </summary>
        /// <returns>生成されたappender</returns>
        protected override AppenderSkeleton CreateMasterAppender()
        {
            // 通常ログと違って、ファイルに記録するappenderはこれ一つだけ。
            // そして管理は全て本クラスとFileDiscerningLogが行うので、
            // ここではファイル名だけを適切に設定したappenderの生成のみに集中。
            var fa = new FileAppender()
            {
                File = LogName.TempPath,
                Layout = new PatternLayout("%-5level\t%message%newline")
            };
            // 全レベル記録する事にした。
            var flrf = new log4net.Filter.LevelRangeFilter()
            {
                LevelMin = log4net.Core.Level.Trace,
                LevelMax = log4net.Core.Level.Fatal,
            };
            // Only File and Layout are set on the returned appender. Each line is the level
            // left-aligned and padded to five characters, then a tab, then the message, e.g. "INFO
            // \thello".
            return fa;
        }

        /// <summary>
        /// ログをバッファ化処理。
        /// </summary>
        /// <param name="level">レベル。</param>
        /// <param name="msg">メッセージ。</param>
        private void LogWrite(LogLevel level, string msg)
        {
            // キャッシングする内部ログバッファーオブジェクトを作成。
            var logBuf = new LogBuffer()
            {
                Level = level,
                Time = DateTime.UtcNow, // ログ記録用時刻は常に世界標準時間。
                Message = msg
            };
            // ログ記録用の一般機能に任せる。
            // 一般機能はバッファを見てファイルに記録したり、
            // ファイカ出力の時はappenderを使ったり、サーバに送信する。
            LogWriteBuffer(logBuf);
        }

        #endregion

        #region Contracts

        /// <summary>ログの内部バッファ</summary>
        public class LogBuffer
            : ILogTimeBuffer, ILogLevelBuffer
        {
            /// <summary>記録日付を取得・設定</summary>
            public DateTime Time { get; set; }
            /// <summary>メッセージを取得・設定</summary>
            public string Message { get; set; }
            /// <summary>レベルを取得・設定</summary>
            public LogLevel Level { get; set; }
        }

        #endregion

        #region Internals

        /// <summary>DEVログを保存するファイルの基本情報の定義</summary>
        private class LogFileName
            : LogFileNameBase
        {
            /// <summary>
            /// ログ出力上のディレクトリ
            /// </summary>
            public override string LogOpenDirectory
            {
                get
                {
                    // A relative path, resolved against the process's current directory.
                    // LogOpenDirectory and Directory return the same folder.
                    return @"tmp/DevLog";
                }
            }

            /// <summary>
            /// 一時保存場所
            /// </summary>
            public override string Directory
            {
                get
                {
                    return @"tmp/DevLog";
                }
            }

            /// <summary>
            /// ログファイル名
            /// </summary>
            public override string Name
            {
                get
                {
                    // Rebuilt on every read with a local-time stamp (yyyyMMdd_HHmmss), and no
                    // separators are inserted here. The log entries themselves carry UTC times.
                    var refNum = ReferenceNumberFileName;
                    var serIdN = SerialIdFileName;
                    var inspN = InspectionFileName;
                    var lineN = LineCodeFileName;
                    var jigN = JigNumberFileName;
                    var dateTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    return $"DevLog_{refNum}{serIdN}{inspN}{lineN}{jigN}{dateTime}";
                }
            }

            /// <summary>
            /// 一時保存時の名前.この値が変更されるまではnullを許容する。
            /// </summary>
            public override string TempName { get { return "DevLog"; } }

            /// <summary>
            /// 一検査中に日付を跨いだかを判定するのに使用する値。この値が変更されるまではnullを許容する。
            /// </summary>
            public string Date { get; set; }
        }

        #endregion
    }
}
