/*
 * Buffers log entries in a bounded, lock-guarded queue and writes them through a log4net logger
 * whose single appender each subclass supplies. The constructor asks the subclass for that
 * appender and, when one is returned, attaches it to a logger named after the concrete type. An
 * entry is either written at once with LogWriteDirect, or queued with LogWriteBuffer and drained
 * later. Draining happens in one synchronous pass by OutputBufferOnce, or in a polling loop
 * started with OutputBufferStart and stopped with OutputBufferEndAsync. Both drains share the
 * isLogOutput flag, so a second drain refuses to start while one is marked running, and LogWrite
 * shapes each line by the buffer interfaces the entry implements.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Ext.Trace;
using log4net.Repository.Hierarchy;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanteVo.Common.Log.Base
{
    /// <summary>
    /// ログ基本クラス
    /// </summary>
    public abstract class LogBase
    {
        /// <summary>
        /// 現在ログ出力しているかどうか。
        /// </summary>
        private bool isLogOutput;

        /// <summary>
        /// ログ出力バッファ用タスク
        /// </summary>
        private Task outputTask;


        /// <summary>
        /// ログ対象のLogLevel
        /// </summary>
        public enum LogLevel
        {
            /// <summary>
            /// Only LogWrite's switch reads these values: an entry's level picks the matching
            /// logger method, and a value outside the listed members falls to the default branch,
            /// which writes a warning instead of the message.
            /// </summary>
            Trace,
            Debug,
            Info,
            Warn,
            Fatal,
            Error,
        }

        /// <summary>
        /// バッファーの固定長リングキュー
        /// </summary>
        /// <typeparam name="T">キュー対象項目クラス</typeparam>
        public class FixedRingQueue<T> : IEnumerable<T>
        {
            /// <summary>
            /// コンストラクター
            /// </summary>
            /// <param name="maxCapacity"></param>
            public FixedRingQueue(int maxCapacity)
            {
                // maxCapacity is also the initial size given to Queue<T>, so a negative value
                // throws ArgumentOutOfRangeException here, while zero is accepted.
                this.MaxCapacity = maxCapacity;
                this.queue = new Queue<T>(maxCapacity);
                this.locker = new object();
            }

            /// <summary>
            /// キューのカウンタ
            /// </summary>
            public int Count { get { return this.queue.Count; } }

            /// <summary>
            /// キューのマックスキャパシティ
            /// </summary>
            public int MaxCapacity { get; private set; }

            /// <summary>
            /// キューのデータを全て削除する。
            /// </summary>
            public void Clear()
            {
                lock (this.locker)
                {
                    this.queue.Clear();
                }
            }

            /// <summary>
            /// キューにデータを追加する。
            /// </summary>
            /// <param name="item">キューに追加したいデータ</param>
            public void Enqueue(T item)
            {
                lock (this.locker)
                {
                    // The Dequeue call below takes the same lock again from inside this block;
                    // Monitor locks are re-entrant, so this does not block.
                    this.queue.Enqueue(item);
                    // The item is added first, and the oldest entry is dropped once Count reaches
                    // MaxCapacity, so at most MaxCapacity - 1 entries stay queued. With a capacity
                    // of 5, a fifth entry makes Count 5, which is greater than 4, so the oldest is
                    // removed and 4 remain. With a capacity of 0, every added item is removed
                    // again at once.
                    if (this.queue.Count > MaxCapacity - 1)
                    {
                        // 最大値を超えたので、古いデータから削除する。
                        this.Dequeue();
                    }
                }
            }

            /// <summary>
            /// キューから、古いデータから出力する。
            /// </summary>
            /// <returns>キューの古いデータ</returns>
            public T Dequeue()
            {
                lock (this.locker)
                {
                    // Queue<T>.Dequeue throws InvalidOperationException when the queue is empty,
                    // which is why BufferDequeue and both drain loops test Count before calling
                    // it.
                    return this.queue.Dequeue();
                }
            }

            /// <summary>
            /// キューの古いデータを取得する。
            /// </summary>
            /// <returns>キューの古いデータ</returns>
            public T Peek()
            {
                return this.queue.Peek();
            }

            /// <summary>
            /// 列挙子を取得します。
            /// </summary>
            /// <returns>列挙子</returns>
            public IEnumerator<T> GetEnumerator()
            {
                return queue.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return queue.GetEnumerator();
            }

            private readonly Queue<T> queue;
            private readonly object locker;
        }


        /// <summary>
        /// ログ出力Indexクラスのインターフェース
        /// </summary>
        protected interface ILogBuffer
        {
            /// <summary>
            /// ログ対象の文字列
            /// </summary>
            string Message { get; set; }
        }

        /// <summary>
        /// ログ出力用の時刻ログ出力クラスのインターフェース
        /// </summary>
        protected interface ILogTimeBuffer : ILogBuffer
        {
            /// <summary>
            /// ログ出力時刻
            /// </summary>
            DateTime Time { get; set; }
        }

        /// <summary>
        /// ログ出力用のカスタム設定時刻ログ出力クラスのインターフェース
        /// </summary>
        protected interface ILogCustomTimeBuffer : ILogTimeBuffer, ILogBuffer
        {
            /// <summary>
            /// ログ出力時刻のフォーマット
            /// </summary>
            string TimeFormat { get; set; }

            /// <summary>
            /// TimeとMessage間の差込文字列
            /// </summary>
            string InsertEnd { get; set; }
        }

        /// <summary>
        /// ログ出力用のログレベル設定ログ出力クラスのインターフェース
        /// </summary>
        protected interface ILogLevelBuffer : ILogBuffer
        {
            /// <summary>
            /// ログレベル
            /// </summary>
            LogLevel Level { get; set; }
        }

        /// <summary>
        /// ログ出力用のAppenderを作成する。
        /// </summary>
        /// <returns>Appender</returns>
        protected abstract AppenderSkeleton CreateMasterAppender();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public LogBase(int capacity)
        {
            // The buffer is built before the appender is requested. CreateMasterAppender is
            // abstract and is called from this constructor, so an override runs before the derived
            // constructor body and can rely only on the derived class's field initializers.
            this.Buffer = new FixedRingQueue<ILogBuffer>(capacity);
            this.Appender = CreateMasterAppender();

            // When the subclass returns null, no logger is created and Log stays null. Direct
            // writes, both drains and their warnings all go through Log, so they need a non-null
            // appender.
            if (Appender != null)
            {
                // Naming the logger after the concrete type gives each subclass its own logger.
                // ActivateOptions applies the appender's settings before it starts receiving
                // events. The level is set to Debug and the hierarchy is marked configured, so
                // output flows without any log4net configuration file.
                this.Log = TraceLogManager.GetLogger(this.GetType().Name);
                Appender.ActivateOptions();
                ((Logger)this.Log.Logger).Level = Level.Debug;
                ((Logger)this.Log.Logger).AddAppender(Appender);
                ((Hierarchy)((Logger)this.Log.Logger).Hierarchy).Configured = true;
            }
        }


        /// <summary>
        /// ログ出力用Callerクラスを取得する。
        /// </summary>
        protected AppenderSkeleton Appender { get; private set; }

        /// <summary>
        /// ログ出力用Callerクラスを取得する。
        /// </summary>
        private ITraceLog Log { get; }

        /// <summary>
        /// ログ用バッファクラスのリングバッファ
        /// </summary>
        private FixedRingQueue<ILogBuffer> Buffer { get; }

        /// <summary>
        /// ログをバッファに書き込む
        /// </summary>
        /// <typeparam name="T">ログデータ型</typeparam>
        /// <param name="log">ログデータ</param>
        protected void LogWriteBuffer<T>(T log) where T : ILogBuffer
        {
            // The entry is only queued and nothing is written until a drain runs; when the queue
            // is full, the oldest entry is dropped.
            Buffer.Enqueue(log);
        }

        /// <summary>
        /// ログ出力を開始する。
        /// </summary>
        /// <typeparam name="T">ログデータ型</typeparam>
        /// <param name="log">ログデータ</param>
        protected void LogWriteDirect<T>(T log) where T : ILogBuffer
        {
            // Skips the buffer entirely and formats and writes the entry on the calling thread.
            LogWrite(log);
        }

        /// <summary>
        /// バッファをクリアする。
        /// </summary>
        protected void BufferClear()
        {
            Buffer.Clear();
        }

        /// <summary>
        /// バッファを消費する。
        /// </summary>
        /// <returns>コンスーマ</returns>
        protected ILogBuffer BufferDequeue()
        {
            // Returns null, the default for the interface type, when the buffer is empty, instead
            // of letting Dequeue throw.
            if (Buffer.Count > 0)
            {
                return Buffer.Dequeue();
            }

            return default;
        }

        /// <summary>
        /// バッファの数を取得する。
        /// </summary>
        /// <returns>バッファ数</returns>
        protected int BufferCount()
        {
            return Buffer.Count;
        }

        /// <summary>
        /// ログ出力を開始する。
        /// </summary>
        protected void OutputBufferStart()
        {
            // OutputLogAsync runs synchronously up to its first await, so the first drain happens
            // on the caller's thread before this returns. The task is kept so OutputBufferEndAsync
            // can await the loop's exit.
            outputTask = OutputLogAsync();
        }

        /// <summary>
        /// １回だけログ出力を開始する。
        /// </summary>
        protected void OutputBufferOnce()
        {
            // Refuses to run while the background loop or another pass holds the flag, so two
            // drains do not interleave on the same queue.
            if (isLogOutput)
            {
                Log.Warn("Can not once output. output executing.");
                return;
            }

            isLogOutput = true;

            // Keeps dequeuing until the count reaches zero, so entries added during the pass are
            // written in the same pass.
            while (Buffer.Count > 0)
            {
                var log = Buffer.Dequeue();
                LogWrite(log);
            }

            isLogOutput = false;
        }

        /// <summary>
        /// ログ出力が全て完了するまで、UIスレッドに返さない。
        /// </summary>
        /// <returns>Taskスレッド</returns>
        protected async Task OutputBufferIsEmptyAsync()
        {
            // Polls the count every 50 ms and completes only when some drain has emptied the
            // buffer; this method does not drain anything itself.
            while (Buffer.Count > 0)
            {
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// ログ出力を終了する。
        /// </summary>
        /// <returns>Taskスレッド</returns>
        protected async Task OutputBufferEndAsync()
        {
            // Clearing the flag makes the loop in OutputLogAsync exit after its current pass and
            // delay, and awaiting the stored task waits for that exit. Entries queued after the
            // last pass stay in the buffer, so awaiting OutputBufferIsEmptyAsync first lets them
            // be written. When no drain is marked running, this does nothing.
            if (isLogOutput)
            {
                isLogOutput = false;
                await outputTask;
            }
        }

        /// <summary>
        /// ログ出力
        /// </summary>
        /// <typeparam name="T">ログ出力対象のクラス</typeparam>
        /// <param name="log">ログ出力対象のデータ</param>
        private void LogWrite<T>(T log) where T : ILogBuffer
        {
            var line = string.Empty;

            // ILogCustomTimeBuffer also implements ILogTimeBuffer, so it must be tested first or
            // its own format and separator would be ignored. The default branch renders a time
            // such as 13:05:09.042 as the date followed by 13:05:09,042 and a tab before the
            // message.
            if (log is ILogCustomTimeBuffer customTimeBuffer)
            {
                // カスタム時刻フォーマット
                line += string.Format(customTimeBuffer.Time.ToString(customTimeBuffer.TimeFormat)) + customTimeBuffer.InsertEnd;
            }
            else if (log is ILogTimeBuffer timeBuffer)
            {
                // デフォルト時刻フォーマット
                line += string.Format(timeBuffer.Time.ToString("yyyy-MM-dd HH:mm:ss,fff")) + "\t";
            }

            line +=log.Message;

            // Entries without a level are written at Info; entries with a level go to the matching
            // logger method.
            if (log is ILogLevelBuffer logLevelBuffer)
            {
                // ログレベル指定
                switch (logLevelBuffer.Level)
                {
                    case LogLevel.Trace:
                        Log.Trace(line);
                        break;
                    case LogLevel.Debug:
                        Log.Debug(line);
                        break;
                    case LogLevel.Info:
                        Log.Info(line);
                        break;
                    case LogLevel.Warn:
                        Log.Warn(line);
                        break;
                    case LogLevel.Error:
                        Log.Error(line);
                        break;
                    case LogLevel.Fatal:
                        Log.Fatal(line);
                        break;
                    default:
                        Log.Warn("Can not found LogLevel for WriteLog.");
                        break;
                }
            }
            else
            {
                // デフォルト
                Log.Info(line);
            }
        }

        /// <summary>
        /// 非同期ログ出力 
        /// </summary>
        /// <returns>Taskスレッド</returns>
        private async Task OutputLogAsync()
        {
            // Shares the flag with OutputBufferOnce, so the loop does not start while a one-shot
            // pass or another loop is marked running.
            if (isLogOutput)
            {
                Log.Warn("Output already started.");
                return;
            }

            isLogOutput = true;

            // 停止するまで繰り返す
            while (isLogOutput)
            {
                // A failure while writing logs one error and keeps the loop alive. The entry that
                // failed was already dequeued and is not retried.
                try
                {
                    while (this.Buffer.Count > 0)
                    {
                        var log = this.Buffer.Dequeue();
                        LogWrite(log);
                    }
                }
                catch
                {
                    Log.Error("OutputAsync Exception.");
                }

                // The 1 ms delay yields between passes so the loop does not spin, and later passes
                // run as continuations of this delay.
                await Task.Delay(1);
            }
        }
    }
}
