/*
 * Drives a test jig's external links: two serial consoles (EAP/SOC and EMC), a packet format for a
 * socket server, a socket client, and an SSH connection. For each serial class, Connect opens the
 * port through SerialBase and starts a background reader task. The reader splits incoming text
 * into lines and puts them in a locked queue. Write empties that queue and sends one command plus
 * a line terminator, and Read then polls the queue on a worker task until a line matches the
 * okJudge or ngJudge regex or a timer runs out. XmodemTransfer stops the reader, drains the queue,
 * lets the base class send the file and then restarts the reader. DiagAuthCommand's packet classes
 * build and parse a header of eight hex words followed by command bytes, while the other classes
 * only supply settings to their base classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LanteVo.Common;
using LanteVo.Common.XMODEM_FullDotNET;
using Log = LanteVo.Common.Log;

namespace LanteVo
{
    #region EAP/SOC Command

    /// <summary>
    /// Serial console shared by the EAP and SOC targets. Received lines go to the EAP or SOC log
    /// depending on the mode set by ModeEap/ModeSoc. A line counts as complete either at a line
    /// break or as soon as the partial text matches one of the prompt patterns.
    /// </summary>
    internal class EapSocCommand : SerialBase
    {
        #region Property

        protected override string KeyName => "EapSoc";

        /// <summary>
        /// Expression-bodied, so the port name is read again from the factory ini settings on every
        /// access.
        /// </summary>
        protected override string PortName => JigFactoryIni.SerialSettings.EapSoc.PortName;

        // Receive Write End Character
        private string WriteEndStr { get; } = "\n";

        // Serial Read EndStr Setting KeyString
        // \r\n (0x0d0a/CRLF), \n (0x0a/LF), \r (0x0d/CR)
        private string[] ReadEndStr { get; } = { "\r\n", "\n", "\r" };

        // Serial Read End Regex Pattern
        // ^>             : Line Start ">" -> Read End (EAP)
        // \[root@diagos ~\]\$ : "[root@diagos ~]$"     -> Read End (SOC)
        private string[] ReadEndPattern { get; } = { @"^>", @"\[root@diagos ~\]\$" };

        // Receive Buffer
        private ReadBufferQueue<string> ReadBuffer { get; set; } = new ReadBufferQueue<string>();

        // SerialPort Read Switch
        private bool IsSerialRead { get; set; }

        // SerialRead Task
        // Open時にSerial読み込みスレッド
        private Task readTask;
        /// <summary>
        /// While this stays None, WriteEapSocLog writes nothing, so received lines are queued for
        /// Read but not logged.
        /// </summary>
        private Mode EapSocMode { get; set; } = Mode.None;

        #endregion

        #region Method

        // シリアルポート生成、設定、オープン後にSerial読込み開始
        public override async Task Connect()
        {
            // The order is open, then start the reader, then clear the queue. Any failure that is
            // not already a JigCustomException is wrapped with "EAP/SOC Open Error."
            try
            {
                // EAPのシリアル設定情報
                var eapsoc = JigFactoryIni.SerialSettings.EapSoc;

                var port      = eapsoc.PortName;
                // A non-numeric BaudRate in the ini makes int.Parse throw FormatException, which
                // the second catch wraps.
                var baudRate  = int.Parse(eapsoc.BaudRate);
                // Passed as the last argument to Open. Disconnect passes the same 3000 to Close.
                var writeTime = 3000;

                // Parity     : default None
                // StopBits   : default One
                // Handshake  : default None
                await Open(port, baudRate, null, null, null, null, writeTime); // OpenしてからRead開始
                // SerialReadStart throws InvalidOperationException when the port is not open, so
                // it can only follow Open.
                await SerialReadStart();
                // Drops lines left from an earlier session, because SerialReadEnd does not empty
                // the queue. It also drops anything the new reader queued in the short time since
                // it started.
                ReadBuffer.Clear();

                await Task.Delay(0); // for Async
            }
            catch (JigCustomException)
            {
                // 基底のSerialBaseで捕捉しているものはそのままthrow
                throw;
            }
            catch (Exception ex)
            {
                var jex = new JigCustomException(ex);
                jex.AddMessage("EAP/SOC Open Error.");
                throw jex;
            }
        }

        /// <summary>
        /// Stops the reader first and closes the port in finally, so Close runs even when stopping
        /// the reader throws.
        /// </summary>
        public override async Task Disconnect()
        {
            try
            {
                // The reader loop only leaves when IsSerialRead turns false. Waiting for it here
                // keeps ReadExisting from running while the port is being closed.
                await SerialReadEnd(); // Closeする前にRead終了
            }
            catch (JigCustomException)
            {
                // 基底のSerialBaseで捕捉しているものはそのままthrow
                throw;
            }
            catch (Exception ex)
            {
                var jex = new JigCustomException(ex);
                jex.AddMessage("EAP/SOC Disconnect Error.");
                throw jex;
            }
            finally
            {
                var writeTime = 3000;

                await Close(writeTime);
            }
        }
        /// <summary>
        /// Changes only where received lines are logged; parsing and queueing stay the same.
        /// </summary>
        public void ModeEap()
        {
            EapSocMode = Mode.Eap;
        }

        /// <summary>
        /// Same as ModeEap but routes received lines to the SOC log.
        /// </summary>
        public void ModeSoc()
        {
            EapSocMode = Mode.Soc;
        }

        // Serial Port BaudRate
        public async Task BaudrateChange(int baudrate)
        {
            try
            {
                // Exceptions from the base call that are not JigCustomException are wrapped with
                // "EAP/SOC BaudRate Change Error."
                await base.BaudrateChange(baudrate); // 基底クラスのメソッド
            }
            catch (JigCustomException)
            {
                // 基底のSerialBaseで捕捉しているものはそのままthrow
                throw;
            }
            catch (Exception ex)
            {
                var jex = new JigCustomException(ex);
                jex.AddMessage("EAP/SOC BaudRate Change Error.");
                throw jex;
            }
        }

        #region Write/Read
        // 送信
        public async Task Write(string cmd) // 基底
        {
            // Uses the fixed "\n" terminator, so Write("ver") sends "ver\n".
            await Write(cmd, WriteEndStr);
        }

        public async Task Write(string cmd, string endstr) // 基底
        {
            // 毎回コマンド送信をバッファのクリアを実行
            // →コマンドレスポンスを拾いやすく
            // 連続コマンド送信の場合は、Readメソッドで拾っておく

            try
            {
                JigLogManager.Instance.SetDebugAsync("EAP/SOC Write.");

                // The queue is cleared before ThrowIfSerialNotOpened, so unread lines are gone
                // even when the port check then throws.
                ReadBuffer.Clear(); // Buffer Clear

                ThrowIfSerialNotOpened();

                JigLogManager.Instance.SetInfoAsync("CMD : " + cmd);
                // The terminator is appended as given. Pass another endstr through the
                // two-argument overload when a target expects CR or CRLF.
                SerialPort.Write(cmd + endstr);

                await Task.Delay(0); // for Async
            }
            catch (JigCustomException)
            {
                // 基底のSerialBaseで捕捉しているものはそのままthrow
                throw;
            }
            catch (Exception ex)
            {
                var jex = new JigCustomException(ex);
                jex.AddMessage("EAP/SOC Write Error.");
                throw jex;
            }
        }

        // 受信
        // okJudge : Receiveコマンド内に[]形式でスキップする文字列設定. []は1文字まで可能
        public async Task<string> Read(string okJudge, string ngJudge = null, int nonResTimeoutMs = 45000 /* non response timeout ms */,
                                 int sysTimeoutMs = 260000 /* system timeout ms */ )
        {
            // Returns the first queued line that matches okJudge. A line matching ngJudge first
            // ends in a FormatException. No line for nonResTimeoutMs, or more than sysTimeoutMs
            // overall, ends in a TimeoutException. All three are wrapped as JigCustomException
            // with "EAP/SOC Read Error." Passing 0 disables the matching timer. Both judges are
            // regular expressions, so literal text containing characters such as "[" or "$" is
            // read as pattern syntax.
            try
            {
                JigLogManager.Instance.SetDebugAsync("EAP/SOC Read.");

                CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
                cancelTokenSource.Token.ThrowIfCancellationRequested();

                var task = Task.Run(async () =>
                                    {
                                        var nonResTimer = new System.Diagnostics.Stopwatch();
                                        var systemTimer = new System.Diagnostics.Stopwatch();
                                        // With 0 the stopwatch is never started; the timeout
                                        // checks below also test for 0, so no timeout fires.
                                        if (nonResTimeoutMs != 0)
                                        {
                                            nonResTimer.Start();
                                        }
                                        else
                                        {
                                            JigLogManager.Instance.SetDebugAsync("Non Response Timeout Infinity.");
                                        }

                                        if (sysTimeoutMs != 0)
                                        {
                                            systemTimer.Start();
                                        }
                                        else
                                        {
                                            JigLogManager.Instance.SetDebugAsync("System Timeout Infinity.");
                                        }

                                        string res;
                                        while (true)
                                        {
                                            // The token source is handed to JigTaskMonitor below,
                                            // so whatever holds it can stop this loop. The
                                            // resulting OperationCanceledException reaches the
                                            // outer catch and is wrapped.
                                            cancelTokenSource.Token.ThrowIfCancellationRequested();

                                            // Set timeout.
                                            if (sysTimeoutMs != 0 && systemTimer.ElapsedMilliseconds > sysTimeoutMs)
                                            {
                                                // Checked on every pass, even while lines keep
                                                // arriving. A steady stream of lines that match
                                                // neither judge still ends here after sysTimeoutMs
                                                // (260000 by default).
                                                var msg = "EAP/SOC command system timeout.";
                                                JigLogManager.Instance.SetErrorAsync(msg);
                                                throw new TimeoutException(msg);
                                            }

                                            // The non-response timer measures time since the last
                                            // dequeued line, because each dequeue restarts it.
                                            // With the default 45000, a line at 40 s resets the
                                            // count, and a gap of more than 45 s after it throws.
                                            if (ReadBuffer.Count() == 0)
                                            {
                                                if (nonResTimeoutMs != 0 &&
                                                    nonResTimer.ElapsedMilliseconds > nonResTimeoutMs)
                                                {
                                                    // Response none time out, error.
                                                    var msg = "EAP/SOC non response timeout.";
                                                    JigLogManager.Instance.SetErrorAsync(msg);
                                                    throw new TimeoutException(msg);
                                                }
                                                else
                                                {
                                                    // Wait 1ms.
                                                    // att) byte/s = baudrate / 10bit(startbit/stopbit含む) / 1000ms(1s→1000ms)
                                                    await Task.Delay(1);
                                                    // Polls about once per millisecond while the queue
                                                    // is empty.
                                                    continue;
                                                }
                                            }
                                            else
                                            {
                                                // Response Success.
                                                // Reset NonResponse timer.
                                                nonResTimer.Restart();

                                                // Lines come out in arrival order. Each one is
                                                // consumed whether or not it matches, so a line
                                                // checked by one Read is not seen again.
                                                res = ReadBuffer.Dequeue();
                                                // IsMatch is unanchored, so okJudge "OK" matches the
                                                // line "status OK done". Add ^ or $ to the pattern
                                                // to pin it to the line's start or end.
                                                if (Regex.IsMatch(res, okJudge))
                                                {
                                                    JigLogManager.Instance.SetInfoAsync($"OK Judge match : {res} / judge string : {okJudge}");
                                                    // Returns the whole line, not only the matched part.
                                                    return res;
                                                }
                                                else if (!(string.IsNullOrEmpty(ngJudge)) && Regex.IsMatch(res, ngJudge))
                                                {
                                                    // ngJudge is tested only after okJudge fails, so a
                                                    // line matching both counts as OK. A null or empty
                                                    // ngJudge means no line can fail early.
                                                    break; // Aggregate Judge NG, jump to error
                                                }
                                                else
                                                {
                                                    // A line matching neither pattern is discarded, and
                                                    // the wait goes on.
                                                    continue; // Jugde NG continue.
                                                }
                                            }
                                        }

                                        // The message carries the line that hit ngJudge together
                                        // with the okJudge pattern.
                                        var msgng = $"NG Judge match : {res} / judge string : {okJudge}";
                                        JigLogManager.Instance.SetErrorAsync(msgng);
                                        throw new FormatException(msgng);
                                    }, cancelTokenSource.Token);

                // Registers the worker and its cancel source with JigTaskMonitor under this type
                // and method name. The last argument is true only when the system timeout is
                // disabled; what the monitor does with it is decided there.
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, GetType().FullName, nameof(Read), (sysTimeoutMs == 0) ? true : false);
                // Awaiting rethrows the worker's exception, which the catches below then wrap.
                return await task;
            }
            catch (JigCustomException)
            {
                // 基底のSerialBaseで捕捉しているものはそのままthrow
                throw;
            }
            catch (Exception ex)
            {
                var jex = new JigCustomException(ex);
                jex.AddMessage("EAP/SOC Read Error.");
                throw jex;
            }
        }

        #endregion
        #region Xmodem
        /// <summary>
        /// The reader must be stopped first so the base transfer has the port to itself. Lines
        /// already queued are drained to the log, and the reader is started again after the
        /// transfer returns.
        /// </summary>
        public async Task XmodemTransfer(string filePath, Variants mode) // 基底
        {
            try
            {
                await SerialReadEnd(); // Xmodem送信前に待受けを終了しSerialポートを独占する

                // Leftover lines are logged at Info as "Buffer Dust" and thrown away, so no stale
                // response reaches a later Read.
                while (ReadBuffer.Count() != 0)
                {
                    // ゴミ取りバッファクリア
                    string resbuf = ReadBuffer.Dequeue();
                    JigLogManager.Instance.SetInfoAsync("Buffer Dust : " + resbuf);
                }

                await base.XmodemTransfer(filePath, mode); // Xmodem送信は基底クラスのメソッドに任せる

                await SerialReadStart(); // Xmodem送信後に待受け再開
            }
            catch (JigCustomException)
            {
                // 基底のSerialBaseで捕捉しているものはそのままthrow
                throw;
            }
            catch (Exception ex)
            {
                // Unlike the other methods, this wrapper adds no extra message.
                throw new JigCustomException(ex);
            }
        }
        #endregion
        #region #Serial Port Read
        // シリアルポートの受信
        // Open後、読込み開始処理。Openしていなかったら例外。
        private async Task SerialReadStart()
        {
            // Does nothing but warn when either the flag is set or a task is held, so a second
            // call never starts a second reader on the same port.
            try
            {
                if (IsSerialRead || ((readTask != null)))
                {
                    JigLogManager.Instance.SetWarnAsync("Already serial read started.");
                    return;
                }

                if (SerialPort is null || SerialPort.IsOpen == false)
                {
                    var msg = "Serial port is not opened.";
                    JigLogManager.Instance.SetErrorAsync(msg);
                    throw new InvalidOperationException(msg);
                }

                // Set before the task starts so the loop's first while check sees true.
                // SerialReadEnd clears it to stop the loop.
                IsSerialRead = true;

                // Only JigTaskMonitor receives this source, so cancellation of the reader comes
                // through the monitor.
                var cancelTokenSource = new CancellationTokenSource();

                // resBuf holds the unfinished line between ReadExisting calls, since one read can
                // end mid-line or hold several lines.
                readTask = Task.Run(async () =>
                                    {
                                        JigLogManager.Instance.SetDebugAsync("Start serial port read.");

                                        // reusable string
                                        var resBuf = string.Empty; // response one command buffer
                                        while (IsSerialRead)
                                        {
                                            cancelTokenSource.Token.ThrowIfCancellationRequested();

                                            if (SerialPort is null || SerialPort.IsOpen == false)
                                            {
                                                await Task.Delay(1); // for Async
                                                continue;
                                            }

                                            string tb = SerialPort.ReadExisting();

                                            if (tb.Length > 0)
                                            {
                                                // Response Receive new line
                                                var readLines = tb.Split(ReadEndStr, StringSplitOptions.None);
                                                var lineCnt = readLines.Count();
                                                var resIdx = lineCnt - 1;

                                                // With no line break, lineCnt is 1 and the whole
                                                // chunk goes to the carry-over branch below.
                                                if (lineCnt > 1)
                                                {
                                                    // 受信文字列に改行が含まれている場合
                                                    // 1行目は今まで受け取っていた行の終端 + 今受信した最初の行
                                                    {
                                                        var str = readLines[0];
                                                        var res = resBuf + str;
                                                        WriteEapSocLog(res + "\r\n");
                                                        ReadBuffer.Enqueue(res); // Queue
                                                        resBuf = string.Empty;
                                                    }

                                                    // 2行目以降はQueueにそのまま入れる
                                                    for (int i = 1; i < lineCnt - 1; i++)
                                                    {
                                                        WriteEapSocLog(readLines[i] + "\r\n");

                                                        ReadBuffer.Enqueue(readLines[i]); // Queue
                                                    }
                                                }

                                                // When the chunk ends in CR or LF, no partial line
                                                // is carried over and resBuf starts empty for the
                                                // next read.
                                                if ("\r\n".Contains(tb.Last()))
                                                {
                                                    // 受信文字列が改行で終了している場合
                                                    // 最後の行はその行の終端
                                                    {
                                                        // The piece after a trailing separator is empty, and
                                                        // empty pieces are not queued.
                                                        if (string.IsNullOrEmpty(readLines[resIdx]) == false)
                                                        {
                                                            WriteEapSocLog(readLines[resIdx] + "\r\n");
                                                            ReadBuffer.Enqueue(readLines[resIdx]); // Queue
                                                        }
                                                        resBuf = string.Empty;
                                                    }
                                                }
                                                else
                                                {
                                                    // 受信文字列が改行で終了していない場合
                                                    resBuf += readLines[resIdx];

                                                    // Prompts arrive without a line break, so the
                                                    // partial line is queued as soon as it starts with
                                                    // ">" or contains "[root@diagos ~]$". Otherwise Read
                                                    // would never see the prompt. Example: resBuf
                                                    // "[root@diagos ~]$ " matches the second pattern and
                                                    // is queued.
                                                    if (ReadEndPattern.Where(pattern => Regex.IsMatch(resBuf, pattern)).Count() > 0)
                                                    {
                                                        WriteEapSocLog(resBuf + "\r\n");
                                                        ReadBuffer.Enqueue(resBuf); // Queue
                                                        resBuf = string.Empty;
                                                    }
                                                    else
                                                    {
                                                        // Goes straight back to ReadExisting; the 1 ms delay
                                                        // applies only when nothing was read.
                                                        continue; // read after
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                await Task.Delay(1); // for Async
                                                continue;
                                            }
                                        }

                                        // Any unfinished line still in resBuf is only logged here,
                                        // never queued.
                                        JigLogManager.Instance.SetInfoAsync("End serial port read. / Dust : " + resBuf);
                                        return;
                                    }, cancelTokenSource.Token);

                await JigTaskMonitor.AddTaskCancelToken(readTask, cancelTokenSource, GetType().FullName, nameof(SerialReadStart), false);
            }
            catch
            {
                // 基底のSerialBaseで捕捉しているものはそのままthrow
                throw;
            }
        }

        /// <summary>
        /// The text already ends in "\r\n" when passed in. With mode None neither branch runs.
        /// </summary>
        private void WriteEapSocLog(string log)
        {
            if (EapSocMode == Mode.Eap)
            {
                Log.EapLog.Instance.WriteWithTime(log);
            }

            if (EapSocMode == Mode.Soc)
            {
                Log.SocLog.Instance.WriteWithTime(log);
            }
        }

        /// <summary>
        /// Clears the flag and waits for the reader loop to notice it and finish. The finally block
        /// resets both the task and the flag, so SerialReadStart can run again even when the
        /// awaited task faulted.
        /// </summary>
        private async Task SerialReadEnd()
        {
            try
            {
                if (IsSerialRead == false || (readTask is null))
                {
                    JigLogManager.Instance.SetWarnAsync("Already serial read ended.");
                    return;
                }

                if (SerialPort is null || SerialPort.IsOpen == false)
                {
                    // Close中に呼ばれる時があるので、例外にはしない
                    var msg = "Serial port is not opened.";
                    JigLogManager.Instance.SetErrorAsync(msg);
                }

                IsSerialRead = false;

                // Rethrows any exception that ended the reader task, for example one from
                // ReadExisting.
                await readTask;
            }
            catch
            {
                // 基底のSerialBaseで捕捉しているものはそのままthrow
                throw;
            }
            finally
            {
                readTask = null;
                IsSerialRead = false;
            }
        }
        #endregion

        // Thread safe receive queue
        private class ReadBufferQueue<T> : IEnumerable<T>
        {
            /// <summary>
            /// Enqueue, Clear, Count and Dequeue each take this one lock. A Count followed by a
            /// Dequeue are still two separate locked steps.
            /// </summary>
            private readonly Queue<T> queue = new Queue<T>();
            private readonly object locker = new object();

            public void Enqueue(T value)
            {
                lock (locker)
                {
                    queue.Enqueue(value);
                }
            }

            public void Clear()
            {
                lock (locker)
                {
                    queue.Clear();
                }
            }

            public int Count()
            {
                lock (locker)
                {
                    return queue.Count;
                }
            }

            public T Dequeue()
            {
                lock (locker)
                {
                    // Queue<T>.Dequeue throws InvalidOperationException on an empty queue, so
                    // callers check Count first.
                    return queue.Dequeue();
                }
            }

            public IEnumerator<T> GetEnumerator()
            {
                return queue.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return queue.GetEnumerator();
            }
        }

        /// <summary>
        /// None is the default and turns off received-line logging; Eap and Soc pick the log file.
        /// </summary>
        private enum Mode
        {
            None, Eap, Soc,
        }
        #endregion
    }

    #endregion
    #region EMC Command

    /// <summary>
    /// Serial console for the EMC target, built the same way as EapSocCommand. It has a single
    /// prompt pattern and drops lines starting with "#" from the queue but still logs them. It also
    /// has an optional checksum on both Write and Read and a write terminator that can be changed.
    /// Every received line goes to the EMC log.
    /// </summary>
    internal class EmcCommand : SerialBase
	{
		#region Property

		protected override string KeyName => "Emc";

		/// <summary>
		/// Read again from the Emc ini section on every access.
		/// </summary>
		protected override string PortName => JigFactoryIni.SerialSettings.Emc.PortName;

		// Receive  Write End Character
		private string WriteEndStr { get; set; } = "\n";

		// Serial Read EndStr Setting KeyString
		// \r\n (0x0d0a/CRLF), \n (0x0a/LF), \r (0x0d/CR)
		private string[] ReadEndStr { get; } = { "\r\n", "\n", "\r" };

		// Serial Read End Regex
		// ^>             : Line Start ">"
		private string ReadEndPattern { get; } = @"^>";

		// Serial Read Ignore Regex 
		// 無視する文字列の設定
		// ^#             : Line Start "#"
		private string ReadIgnorePattern { get; } = @"^#";

		// Receive Buffer
		private ReadBufferQueue<string> ReadBuffer { get; set; } = new ReadBufferQueue<string>();

        #region # Serial Port
        // SerialPort Read Switch
        private bool IsSerialRead { get; set; }

		// SerialRead Task
		private Task readTask;

        #endregion

		// Checksum有無
		private bool IsCheckSum { get; set; }
		#endregion

		#region Method

        #region # Serial Port
        /// <summary>
        /// The three setters change only the terminator used by Write(cmd). The two-argument Write
        /// still uses whatever it is given.
        /// </summary>
        public void SetWriteEndStrCrLf()
        {
            WriteEndStr = "\r\n";
        }

        public void SetWriteEndStrLf()
        {
            WriteEndStr = "\n";
        }

        public void SetWriteEndStrCr()
        {
            WriteEndStr = "\r";
        }

        // シリアルポート生成、設定、オープン後にSerial読込み開始
        public override async Task Connect()
		{
			try
			{
				// EMCのシリアル設定情報
				var emc = JigFactoryIni.SerialSettings.Emc;

				var port = emc.PortName;
				// Same parse rule as the EAP/SOC port; a bad BaudRate is wrapped as "EMC Open
				// Error."
				var baudRate = int.Parse(emc.BaudRate);
				var writeTime = 3000;

				// Parity     : default None
				// StopBits   : default One
				// Handshake  : default None
				await Open(port, baudRate, null, null, null, null, writeTime); // OpenしてからRead開始
				await SerialReadStart();
				// Clears lines from any earlier session after the reader is running, as in
				// EapSocCommand.
				ReadBuffer.Clear();
			}
			catch (JigCustomException)
			{
				// 基底のSerialBaseで捕捉しているものはそのままthrow
				throw;
			}
			catch (Exception ex)
			{
				var jex = new JigCustomException(ex);
				jex.AddMessage("EMC Open Error.");
				throw jex;
			}
		}

		public override async Task Disconnect()
		{
			try
			{
				// Stops the reader before the port closes; Close in finally runs even if this
				// throws.
				await SerialReadEnd(); // Closeする前にRead終了
			}
			catch (JigCustomException)
			{
				// 基底のSerialBaseで捕捉しているものはそのままthrow
				throw;
			}
			catch (Exception ex)
			{
				var jex = new JigCustomException(ex);
				jex.AddMessage("EMC Disconnect Error.");
				throw jex;
			}
			finally
			{
				var writeTime = 3000;

				await Close(writeTime);
			}
		}
        #endregion
        /// <summary>
        /// Set this before a Write/Read pair. Switching it between the two makes Read judge a
        /// response differently from how the command was sent.
        /// </summary>
        public void CheckSumMode(bool isMode)
		{
			JigLogManager.Instance.SetInfoAsync($"CheckSum Mode : {isMode}");

			IsCheckSum = isMode;
		}

        // Serial Port BaudRate
		public async Task BaudrateChange(int baudrate)
		{
			try
			{
				await base.BaudrateChange(baudrate); // 基底クラスのメソッド
			}
			catch (JigCustomException)
			{
				// 基底のSerialBaseで捕捉しているものはそのままthrow
				throw;
			}
			catch (Exception ex)
			{
				var jex = new JigCustomException(ex);
				jex.AddMessage("EMC BaudRate Change Error.");
				throw jex;
			}
		}

		#region Write/Read
		// 送信
		public async Task Write(string cmd) // 基底
		{
			await Write(cmd, WriteEndStr);
		}

		public async Task Write(string cmd, string endstr) // 基底
		{
			// 毎回コマンド送信をバッファのクリアを実行
			// →コマンドレスポンスを拾いやすく
			// 連続コマンド送信の場合は、Readメソッドで拾っておく

			try
			{
				JigLogManager.Instance.SetDebugAsync("EMC Write.");

				ReadBuffer.Clear(); // Buffer Clear

				ThrowIfSerialNotOpened();

				// AppendCheckSum decides what is added; the terminator is appended after the
				// checksum, so the target sees command, checksum, terminator.
				if (IsCheckSum)
				{
					string sendCmd = cmd.AppendCheckSum();
					JigLogManager.Instance.SetInfoAsync("CMD CheckSum : " + sendCmd);
					SerialPort.Write(sendCmd + endstr);
				}
				else
				{
					JigLogManager.Instance.SetInfoAsync("CMD : " + cmd);
					SerialPort.Write(cmd + endstr);
				}

				await Task.Delay(0); // for Async
			}
			catch (JigCustomException)
			{
				// 基底のSerialBaseで捕捉しているものはそのままthrow
				throw;
			}
			catch (Exception ex)
			{
				var jex = new JigCustomException(ex);
				jex.AddMessage("EMC Write Error.");
				throw jex;
			}
		}

		// 受信
		// okJudge : Receiveコマンド内に[]形式でスキップする文字列設定. []は1文字まで可能
		public async Task<string> Read(string okJudge, string ngJudge = null, int nonResTimeoutMs = 45000 /* non response timeout ms */,
									 int sysTimeoutMs = 260000 /* system timeout ms */ )
		{
			try
			{
                // Same polling, timers and judge order as the EAP/SOC Read. When checksum mode is
                // on, each line is first passed through JudgeCheckSum.
                JigLogManager.Instance.SetDebugAsync("EMC Read.");

				var cancelTokenSource = new CancellationTokenSource();

				// A line that fails the checksum is raised as an error only when it also matches
				// okJudge. A bad line matching neither judge is silently skipped like any other.
				var task = Task.Run(async () =>
									{
										var nonResTimer = new System.Diagnostics.Stopwatch();
										var systemTimer = new System.Diagnostics.Stopwatch();
										if (nonResTimeoutMs != 0)
										{
											nonResTimer.Start();
										}
										else
										{
											JigLogManager.Instance.SetDebugAsync("Non Response Timeout Infinity.");
										}

										if (sysTimeoutMs != 0)
										{
											systemTimer.Start();
										}
										else
										{
											JigLogManager.Instance.SetDebugAsync("System Timeout Infinity.");
										}

										string res;
										while (true)
										{
											cancelTokenSource.Token.ThrowIfCancellationRequested();

											// Set timeout.
											if (sysTimeoutMs != 0 && systemTimer.ElapsedMilliseconds > sysTimeoutMs)
											{
												var msg = "EMC command system timeout.";
												JigLogManager.Instance.SetErrorAsync(msg);
												throw new TimeoutException(msg);
											}

											// An empty queue only ends the wait once the
											// non-response timer passes nonResTimeoutMs; otherwise
											// it sleeps 1 ms and polls again.
											if (ReadBuffer.Count() == 0)
											{
												if (nonResTimeoutMs != 0 &&
													nonResTimer.ElapsedMilliseconds > nonResTimeoutMs)
												{
													var msg = "EMC non response timeout.";
													JigLogManager.Instance.SetErrorAsync(msg);
													// Response none time out, error.
													throw new TimeoutException(msg);
												}
												else
												{
													// Wait 1ms.
													// att) byte/s = baudrate / 10bit(startbit/stopbit含む) / 1000ms(1s→1000ms)
													await Task.Delay(1);
													continue;
												}
											}
											else
											{
												// Response Success.
												// Reset NonResponse timer.
												nonResTimer.Restart();

												// Each dequeued line restarts the non-response timer
												// above, so only silence on the port, not unmatched
												// lines, leads to that timeout.
												res = ReadBuffer.Dequeue();

												var isCheckSumOk = true;
												if (IsCheckSum)
												{
													// JudgeCheckSum returns whether the checksum held
													// and the text to judge. The judges then run on that
													// returned text, not on the raw line.
													var (isOk, rddBuf) = res.JudgeCheckSum();
													isCheckSumOk = isOk;
													res = rddBuf;
												}

												if (Regex.IsMatch(res, okJudge))
												{
													if (isCheckSumOk == false)
													{
														// Checksum Error
														var msgChkErr = $"OK Judge match. But CheckSum error : {res} / judge string : {okJudge}";
														JigLogManager.Instance.SetErrorAsync(msgChkErr);
														// Thrown inside the worker and wrapped by the outer
														// catch as "EMC Read Error."
														throw new FormatException(msgChkErr);
													}

													JigLogManager.Instance.SetInfoAsync($"OK Judge match : {res} / judge string : {okJudge}");
													return res;
												}
												else if (!(string.IsNullOrEmpty(ngJudge)) && Regex.IsMatch(res, ngJudge))
												{
													// As in the EAP/SOC Read, a line matching both
													// judges counts as OK because okJudge is tested
													// first.
													break; // Aggregate Judge NG, jump to error
												}
												else
												{
													continue; // Jugde NG continue.
												}
											}
										}

										var msgng = $"NG Judge match : {res} / judge string : {okJudge}";
										JigLogManager.Instance.SetErrorAsync(msgng);
										throw new FormatException(msgng);
									}, cancelTokenSource.Token);

                // Registered like the EAP/SOC Read; the last argument is true only when
                // sysTimeoutMs is 0.
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, GetType().FullName, nameof(Read), (sysTimeoutMs == 0) ? true : false);
                return await task;
			}
			catch (JigCustomException)
			{
				// 基底のSerialBaseで捕捉しているものはそのままthrow
				throw;
			}
			catch (Exception ex)
			{
				var jex = new JigCustomException(ex);
				jex.AddMessage("EMC Read Error.");
				throw jex;
			}
		}
		#endregion
		#region Xmodem
		public async Task XmodemTransfer(string filePath, Variants mode) // 基底
		{
			try
			{
				// Stops the reader so the base XMODEM transfer has sole use of the port.
				await SerialReadEnd(); // Xmodem送信前に待受けを終了しSerialポートを独占する

				// Leftovers are logged at Debug here, where EapSocCommand logs them at Info.
				while (ReadBuffer.Count() != 0)
				{
					// ゴミ取りバッファクリア
					string resbuf = ReadBuffer.Dequeue();
					JigLogManager.Instance.SetDebugAsync("Buffer Dust : " + resbuf);
				}

				await base.XmodemTransfer(filePath, mode); // Xmodem送信は基底クラスのメソッドに任せる

				// Reader is restarted only after the transfer returns normally.
				await SerialReadStart(); // Xmodem送信後に待受け再開
			}
			catch (JigCustomException)
			{
				// 基底のSerialBaseで捕捉しているものはそのままthrow
				throw;
			}
			catch (Exception ex)
			{
				throw new JigCustomException(ex);
			}
		}
		#endregion

		#region SerialPort Read
		// シリアルポートの受信
		// Open後、読込み開始処理。Openしていなかったら例外。
		private async Task SerialReadStart()
		{
			try
			{
				// A second start only warns, so one reader at most serves the port.
				if (IsSerialRead || ((readTask != null)))
				{
					JigLogManager.Instance.SetWarnAsync("Already serial read started.");
					return;
				}

				if (SerialPort is null || SerialPort.IsOpen == false)
				{
					var msg = "Serial port is not opened.";
					JigLogManager.Instance.SetErrorAsync(msg);
					throw new InvalidOperationException(msg);
				}

				IsSerialRead = true;

				var cancelTokenSource = new CancellationTokenSource();

				readTask = Task.Run(async () =>
									{
										JigLogManager.Instance.SetDebugAsync("Start serial port read.");

										// reusable string
										var resBuf = string.Empty; // one line buffer

										// This loop has no token check; it ends only when
										// SerialReadEnd clears IsSerialRead.
										while (IsSerialRead)
										{
											if (SerialPort is null || SerialPort.IsOpen == false)
											{
												await Task.Delay(1); // for Async
												continue;
											}

											string tb = SerialPort.ReadExisting();

											if (tb.Length > 0)
											{
												// Response Receive new line
												var readLines = tb.Split(ReadEndStr, StringSplitOptions.None);
												var lineCnt = readLines.Count();
												var resIdx = lineCnt - 1;

												if (lineCnt > 1)
												{
													// 受信文字列に改行が含まれている場合
													// 1行目は今まで受け取っていた行の終端 + 今受信した最初の行
													{
														var str = readLines[0];
														var res = resBuf + str;
														Log.EmcLog.Instance.WriteWithTime(res + "\r\n");

														// Ignored lines are still written to the EMC log one
														// line above but never queued.
														if (!Regex.IsMatch(res, ReadIgnorePattern))
														{
															ReadBuffer.Enqueue(res); // Queue
														}
														resBuf = string.Empty;
													}

													// 2行目以降はQueueにそのまま入れる
													for (int i = 1; i < lineCnt - 1; i++)
													{
														Log.EmcLog.Instance.WriteWithTime(readLines[i] + "\r\n");
														if (!Regex.IsMatch(readLines[i], ReadIgnorePattern))
														{
															ReadBuffer.Enqueue(readLines[i]); // Queue
														}
													}
												}

												char lastchar = tb.Last();
												// A chunk also counts as complete when its last
												// piece starts with ">". Example: "ok\r\n> " splits
												// to ["ok","> "]; "ok" is queued above and "> " is
												// queued here because it matches ^>, even with no
												// trailing line break.
												if ("\r\n".Contains(lastchar) || Regex.IsMatch(readLines[resIdx], ReadEndPattern))
												{
													// 受信文字列が改行で終了している場合
													// 最後の行はその行の終端
													{
														if (string.IsNullOrEmpty(readLines[resIdx]) == false)
														{
															Log.EmcLog.Instance.WriteWithTime(readLines[resIdx] + "\r\n");
															if (!Regex.IsMatch(readLines[resIdx], ReadIgnorePattern))
															{
																ReadBuffer.Enqueue(readLines[resIdx]); // Queue
															}
														}
														resBuf = string.Empty;
													}
												}
												else
												{
													// 受信文字列が改行で終了していない場合
													resBuf += readLines[resIdx];
												}
											}
											else
											{
												await Task.Delay(1); // for Async
												continue;
											}
										}

										// Logged at Debug, where the EAP/SOC reader uses Info.
										JigLogManager.Instance.SetDebugAsync("End serial port read. / Dust : " + resBuf);
										return;
									}, cancelTokenSource.Token);

                await JigTaskMonitor.AddTaskCancelToken(readTask, cancelTokenSource, GetType().FullName, nameof(SerialReadStart), false);
            }
            catch
            {
				// 基底のSerialBaseで捕捉しているものはそのままthrow
				throw;
            }
        }

        private async Task SerialReadEnd()
        {
            try
            {
                // Returns with a warning when nothing is running, so Disconnect after a failed
                // start does not throw here.
                if (IsSerialRead == false || (readTask is null))
                {
                    JigLogManager.Instance.SetWarnAsync("Already serial read ended.");
                    return;
                }

                if (SerialPort is null || SerialPort.IsOpen == false)
                {
                    // Close中に呼ばれる時があるので、例外にはしない
                    var msg = "Serial port is not opened.";
                    JigLogManager.Instance.SetErrorAsync(msg);
                }

                IsSerialRead = false;

                // Waits for the loop to see the cleared flag; any exception from the reader is
                // rethrown, and the finally block still resets state.
                await readTask;
            }
            catch
            {
				// 基底のSerialBaseで捕捉しているものはそのままthrow
				throw;
            }
            finally
            {
                readTask = null;
                IsSerialRead = false;
            }
        }
		#endregion

        #endregion

        // Thread safe receive queue
        private class ReadBufferQueue<T> : IEnumerable<T>
        {
            /// <summary>
            /// Same locked queue as in EapSocCommand, private to this class.
            /// </summary>
            private readonly Queue<T> queue = new Queue<T>();
            private readonly object locker = new object();

            public void Enqueue(T value)
            {
                lock (locker)
                {
                    queue.Enqueue(value);
                }
            }

            public void Clear()
            {
                lock (locker)
                {
                    queue.Clear();
                }
            }

            public int Count()
            {
                lock (locker)
                {
                    return queue.Count;
                }
            }

            public T Dequeue()
            {
                lock (locker)
                {
                    return queue.Dequeue();
                }
            }

            public IEnumerator<T> GetEnumerator()
            {
                return queue.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return queue.GetEnumerator();
            }
        }
    }

    #endregion

    #region DIAG AUTH COMMAND
    /// <summary>
    /// Socket server whose settings come from the overrides below. RequestPacket turns request data
    /// into bytes to send, and ResponsePacket splits a received hex string into header words and
    /// command text.
    /// </summary>
    internal class DiagAuthCommand : SocketServerBase
    {
        /// <summary>
        /// Header holds eight 8-hex-digit words; converted to bytes they make the 32-byte header.
        /// </summary>
        public class Packet
        {
            protected const string Signature = "87654321";
            protected const string Reserved = "00000000";
            protected const string EmptyData = "00000000";
            protected const string ResultOk = "00000000";

            /// <summary>
            /// 32 bytes is 8 words of 4 bytes, and this value drives the word loop in
            /// RequestPacket.
            /// </summary>
            protected const int HeaderSize = 32;
            protected const int SplitSize = 4;

            public Packet()
            {
                Header = new string[8];
            }

            public string[] Header { get; protected set; }
            public string Command { get; protected set; }
            public byte[] Data { get; protected set; }
        }

        public class RequestPacket : Packet
        {
            public RequestPacket(JigJsonDiagAuth.RequestData request)
            {
                Create(request);
            }

            /// <summary>
            /// Header layout: [0] signature, [1] operation code, [2] command version, [3] total
            /// command byte count, [4]..[7] empty words. Example: Data ["0102","AABBCC"] gives
            /// total 2 + 3 = 5, Header[3] "00000005", Command "0102AABBCC".
            /// </summary>
            private void Create(JigJsonDiagAuth.RequestData request)
            {
                // Create Header Data
                Header[0] = Signature;
                Header[1] = request.OperationCode;
                Header[2] = request.CommandVersion;

                uint total = 0;
                this.Command = string.Empty;
                // With null or empty Data, Command stays empty and Header[3] becomes "00000000".
                if ((request.Data != null) && (request.Data.Count > 0))
                {
                    // Create Command Data
                    foreach (var d in request.Data)
                    {
                        // Each data string is hex, two characters per byte; integer division drops
                        // a trailing odd character from the count.
                        total += (uint)d.Length / 2;
                        this.Command += d;
                    }
                }
                // Eight upper-case hex digits, zero-padded; 300 becomes "0000012C".
                Header[3] = total.ToString("X8");

                // Empty Header
                Header[4] = EmptyData;
                Header[5] = EmptyData;
                Header[6] = EmptyData;
                Header[7] = EmptyData;

                // Create send data
                var str = new List<byte>();
                // HeaderSize / 4 gives 8 iterations, one per header word, each converted by
                // HexChange2Byte.
                for (uint i = 0; i < HeaderSize / 4; i++)
                {
                    // One word convert to Signature, Operation Code, Version, Total Packet Size, OK/NG response, 
                    // Data(SBL), before ACK flag, writted sector.
                    str.AddRange(Header[i].HexChange2Byte());
                }

                // Command (SBL) Data
                str.AddRange(this.Command.HexChange2Byte());

                // Complete send data
                this.Data = str.ToArray();
            }
        }

        public class ResponsePacket : Packet
        {
            /// <summary>
            /// Expects a hex string holding at least the 64-character header; a shorter string
            /// makes Substring throw ArgumentOutOfRangeException.
            /// </summary>
            public ResponsePacket(string receivePacket)
            {
                Split(receivePacket);
            }

            /// <summary>
            /// Either throws ArgumentException or returns true; it never returns false. Header[4]
            /// must equal ResultOk before the length is checked.
            /// </summary>
            public bool IsPacket()
            {
                if (this.Header[4] != ResultOk)
                {
                    throw new ArgumentException("ErrorCode : " + Header[4] + " / Error Result.");
                }
                JigLogManager.Instance.SetInfoAsync("Result: " + this.Header[4] + " OK.");

                // Command Block Length Check.
                uint tlength = uint.Parse(this.Header[3], System.Globalization.NumberStyles.AllowHexSpecifier);
                // Header[3] is parsed as hex without a "0x" prefix. The length check runs only for
                // values above 1. Example: "00000004" with Command "AABBCCDD" (8 characters, 4
                // bytes) passes. The res figure in the error message is the character count, twice
                // the byte count.
                if (tlength > 1)
                {
                    var tp = this.Command;
                    if (tlength != (tp.Length/2))
                    {
                        throw new ArgumentException($"Command length error. exp : {tlength} / res : {tp.Length}");
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync($"Command Block Length: {tlength} OK.");
                    }
                }

                return true;
            }

            private void Split(string packet)
            {
                // The first 64 hex characters are cut into eight 8-character words by
                // SubstringAtCount(8); everything after them is the command.
                this.Header = packet.Substring(0, 64).SubstringAtCount(8);
                this.Command = packet.Substring(64);
                // Data is converted from the whole string, header included.
                this.Data = packet.HexChange2Byte();
            }
        }

        public DiagAuthCommand()
        {
        }

        #region Property
        /// <summary>
        /// ConnectMax, timeouts, terminators, buffer size and header positions are values read by
        /// SocketServerBase; their effect is defined there.
        /// </summary>
        protected override int ConnectMax => 1; // fix 1
        protected override int WriteTimeout => 10000; // Write timeout default. ms
        protected override int ReadTimeout => 10000; // Read timeout default. ms
        protected override char WriteEndChar => '\n';
        protected override string ReadEndStr => "\n";
        protected override int ReadBufferSize => 512;
        /// <summary>
        /// A new delegate around BinaryDataWrite is created on each access.
        /// </summary>
        protected override DataWriteDelegate DataWrite => new DataWriteDelegate(BinaryDataWrite);
        protected override int HeaderSize => 32; // 8word
        protected override int CommandBlockLengthEndPos => 32; // 8word
        #endregion 

    }

    #endregion

    #region MSMNET command
    /// <summary>
    /// Socket client configured only through the overrides below; connection and transfer logic
    /// live in SocketClientBase.
    /// </summary>
    internal class NetworkLoaderCommand : SocketClientBase
    {
        public NetworkLoaderCommand()
        {
        }

        #region Property
        /// <summary>
        /// SslProtocols.None, which .NET treats as letting the operating system choose the protocol
        /// version where SslStream is used.
        /// </summary>
        protected override System.Security.Authentication.SslProtocols SslProtocols => System.Security.Authentication.SslProtocols.None;
        protected override int WriteTimeout => 10000; // Write timeout default. ms
        protected override int ReadTimeout => 10000; // Read timeout default. ms
        protected override char WriteEndChar => '\n';
        protected override string ReadEndStr => "\n";
        protected override int ReadBufferSize => 512;
        /// <summary>
        /// Left empty here; per its comment, the value only matters for SSL.
        /// </summary>
        protected override string CertificateDataPath => string.Empty; // for only ssl
        protected override DataWriteDelegate DataWrite => new DataWriteDelegate(BinaryDataWrite);
        /// <summary>
        /// 30 * 1000 = 30000.
        /// </summary>
        protected override int ReceiveTimeout => 30 * 1000; // for only udp
        #endregion
    }
    #endregion

    #region RaspberryPi Command
    /// <summary>
    /// SSH link whose address and port come from the NetworkSettings.RaspberryPi section of the
    /// factory ini.
    /// </summary>
    internal class RaspberryPiCommand : SshBase
    {
        /// <summary>
        /// Parameterless overload that fills in the address, port and fixed credentials, then calls
        /// SshBase's four-argument Connect.
        /// </summary>
        public async Task Connect()
        {
            try
            {
                var local = JigFactoryIni.NetworkSettings.RaspberryPi;

                var ip = local.Ip;
                var port = local.Port;
                var w_usr = "pi";
                var w_pwd = "<password>";
                await Connect(ip, port, w_usr, w_pwd);
            }
            catch (JigCustomException)
            {
                // 基底のSshBaseで捕捉しているものはそのままthrow
                throw;
            }
            catch (Exception ex)
            {
                // Failures that are not already JigCustomException, such as errors reading the
                // settings, are wrapped without an extra message.
                throw new JigCustomException(ex);
            }
        }
    }
    #endregion
}
