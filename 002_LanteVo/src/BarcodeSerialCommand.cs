/*
 * Shared serial base for barcode readers. It opens the port named in the JigFactoryIni serial
 * settings, writes text commands followed by a terminator, and reads replies by polling
 * ReadExisting on a background task. Subclasses supply Scan and may override WriteEndStr, which
 * Write appends, and ReadEndStr, which ReadOneLine uses to find line ends. Both read methods run
 * their loop inside Task.Run, register the task and its CancellationTokenSource with
 * JigTaskMonitor, then await the task. Timeouts, judge failures and cancellation therefore come
 * back as exceptions, which are wrapped into a JigCustomException tagged "Barcode ... Error.".
 */
namespace LanteVo
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Barcodeのシリアルコマンド
    /// </summary>
    internal abstract class BarcodeSerialCommand : SerialBase, IBarcodeCommand
    {
        protected override string KeyName => "Barcode";

        protected override string PortName => Common.JigFactoryIni.SerialSettings.Barcode.PortName;

        /// <summary>
        /// This is the default write terminator, appended by Write(cmd). A subclass may override
        /// it; an empty string sends commands bare.
        /// </summary>
        protected virtual string WriteEndStr { get; } = "\r";

        /// <summary>
        /// Either string ends a line for ReadOneLine. The same array is passed to Split, so CR, LF
        /// and CRLF all separate lines.
        /// </summary>
        protected virtual string[] ReadEndStr { get; } = new string[] { "\r", "\n" };

        public override async Task Connect()
        {
            try
            {
                Common.JigFactoryIni.SerialData serialData = Common.JigFactoryIni.SerialSettings.Barcode;
                var portName = serialData.PortName;
                // int.Parse throws FormatException on a non-numeric baud rate. The catch below
                // turns that into a JigCustomException tagged "Barcode Open Error.".
                var baudrate = int.Parse(serialData.BaudRate);

                await this.Open(portName, baudrate, timeoutMs: 3000);
                await Task.Delay(0);
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Failures are wrapped and tagged so that the log can tell an open failure apart
                // from a close, write or read failure.
                Common.JigCustomException exception = new Common.JigCustomException(ex);
                exception.AddMessage("Barcode Open Error.");
                throw exception;
            }
        }

        public override async Task Disconnect()
        {
            try
            {
                await this.Close(3000);
                await Task.Delay(0);
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Common.JigCustomException exception = new Common.JigCustomException(ex);
                exception.AddMessage("Barcode Close Error.");
                throw exception;
            }
        }

        /// <summary>
        /// Opens a port chosen by the caller but still takes the baud rate from the Barcode
        /// settings entry, so only the port name differs from Connect().
        /// </summary>
        public async Task Connect(string port)
        {
            try
            {
                Common.JigFactoryIni.SerialData serialData = Common.JigFactoryIni.SerialSettings.Barcode;
                var baudrate = int.Parse(serialData.BaudRate);

                await this.Open(port, baudrate, timeoutMs: 3000);
                await Task.Delay(0);
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Common.JigCustomException exception = new Common.JigCustomException(ex);
                exception.AddMessage("Barcode Open Error.");
                throw exception;
            }
        }

        /// <summary>
        /// スキャンコマンド
        /// </summary>
        public abstract Task<string> Scan();

        public async Task Write(string cmd)
        {
            // Uses whatever terminator the subclass has set: the same call sends "X\r" here and
            // "X" in a subclass whose WriteEndStr is empty.
            await this.Write(cmd, this.WriteEndStr);
        }

        /// <summary>
        /// コマンド直接書き込み<br/>
        /// </summary>
        /// <param name="cmd">書き込みコマンド<br/></param>
        public async Task Write(string cmd, string endstr)
        {
            try
            {
                Common.JigLogManager.Instance.SetDebugAsync("Barcode Write.");
                // Reading and dropping whatever is already buffered keeps leftover bytes from an
                // earlier reply out of the next read.
                this.SerialPort.ReadExisting();

                this.ThrowIfSerialNotOpened();

                Common.JigLogManager.Instance.SetInfoAsync("CMD : " + cmd);

                // The command and the terminator go out as one string. For example, "X" with "\r"
                // is written as "X\r".
                this.SerialPort.Write(cmd + endstr);
                await Task.Delay(0);
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Common.JigCustomException exception = new Common.JigCustomException(ex);
                exception.AddMessage("Barcode Write Error.");
                throw exception;
            }
        }

        public async Task<string> ReadOneLine()
        {
            try
            {
                Common.JigLogManager.Instance.SetDebugAsync("Barcode Read One Line.");
                // The loop below has no timeout of its own, so this token source is the only way
                // to end it without a complete line. It is registered with JigTaskMonitor together
                // with the task.
                CancellationTokenSource tokenSource = new CancellationTokenSource();
                Task<string> task = Task.Run(
                    async () =>
                    {
                        string res = string.Empty;
                        while (true)
                        {
                            tokenSource.Token.ThrowIfCancellationRequested();
                            // ReadExisting returns at once with whatever is buffered. An empty
                            // result waits 1 ms so the loop does not spin at full speed.
                            var readstr = this.SerialPort.ReadExisting();

                            if (string.IsNullOrEmpty(readstr))
                            {
                                await Task.Delay(1);
                                continue;
                            }

                            res += readstr;
                            // The loop stops only when the last received character is a terminator
                            // and at least one non-empty segment exists. Example: "AB" keeps
                            // waiting, "AB\r\nCD" keeps waiting, and "AB\r\nCD\r" stops and
                            // returns "CD".
                            if (this.ReadEndStr.Contains(res.Last().ToString())
                                && res.Split(this.ReadEndStr, StringSplitOptions.RemoveEmptyEntries).Length > 0)
                            {
                                break;
                            }
                        }

                        // Example: "\r\nABC\r\n" gives "ABC". The loop keeps reading while only
                        // terminators have arrived, so the array is never empty here.
                        var resarry = res.Split(this.ReadEndStr, StringSplitOptions.RemoveEmptyEntries);

                        Common.JigLogManager.Instance.SetInfoAsync("RES : " + resarry.Last());
                        return resarry.Last();
                    }, tokenSource.Token);
                await Common.JigTaskMonitor.AddTaskCancelToken(task, tokenSource, this.GetType().FullName, "ReadOneLine");

                // Awaiting the task rethrows any exception from the loop into the catches below,
                // including OperationCanceledException after cancellation.
                return await task;
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Common.JigCustomException exception = new Common.JigCustomException(ex);
                exception.AddMessage("Barcode Read Error.");
                throw exception;
            }
        }

        public async Task<string> Read(string okJudge, string ngJudge = null, int nonResTimeoutMs = 1000, int sysTimeoutMs = 5000)
        {
            try
            {
                Common.JigLogManager.Instance.SetDebugAsync("Barcode Read.");
                CancellationTokenSource tokenSource = new CancellationTokenSource();
                Task<string> task = Task.Run(
                    async () =>
                    {
                        // A timeout of zero disables that limit. Its stopwatch is never started,
                        // and every check tests the value for zero before looking at the elapsed
                        // time.
                        Stopwatch nonResTimer = new Stopwatch();
                        Stopwatch systemTimer = new Stopwatch();

                        if (nonResTimeoutMs != 0)
                        {
                            nonResTimer.Start();
                        }
                        else
                        {
                            Common.JigLogManager.Instance.SetDebugAsync("Non Response Timeout Infinity.");
                        }

                        if (sysTimeoutMs != 0)
                        {
                            systemTimer.Start();
                        }
                        else
                        {
                            Common.JigLogManager.Instance.SetDebugAsync("System Timeout Infinity.");
                        }

                        string buffer = string.Empty;

                        while (true)
                        {
                            tokenSource.Token.ThrowIfCancellationRequested();

                            // The overall limit counts from the start of the call, whatever data
                            // arrives. Example: with limits of 1000 and 5000, a device sending a
                            // byte every 500 ms never trips the silence check but fails here after
                            // 5 s.
                            if (sysTimeoutMs != 0 && systemTimer.ElapsedMilliseconds > sysTimeoutMs)
                            {
                                string timeoutErrmsg = "Barcode command system timeout.";
                                Common.JigLogManager.Instance.SetErrorAsync(timeoutErrmsg);
                                throw new TimeoutException(timeoutErrmsg);
                            }

                            string readstr = this.SerialPort.ReadExisting();

                            if (readstr.Length == 0)
                            {
                                // The silence limit is checked only on polls that return nothing.
                                if (nonResTimeoutMs != 0 && nonResTimer.ElapsedMilliseconds > nonResTimeoutMs)
                                {
                                    string timeoutErrmsg = "Barcode non response timeout.";
                                    Common.JigLogManager.Instance.SetErrorAsync(timeoutErrmsg);
                                    throw new TimeoutException(timeoutErrmsg);
                                }

                                await Task.Delay(1);
                            }
                            else
                            {
                                // Every received chunk restarts the silence timer.
                                nonResTimer.Restart();
                                buffer += readstr;
                                // okJudge is tested against the whole collected buffer, so a match
                                // can span several chunks. Only the matched part is returned; for
                                // example, the buffer "xx\rABC\r" with the pattern "ABC" returns
                                // "ABC".
                                if (Regex.IsMatch(buffer, okJudge))
                                {
                                    Match match = Regex.Match(buffer, okJudge);
                                    Common.JigLogManager.Instance.SetInfoAsync("RES : " + match.Value + " / judge string : " + okJudge);
                                    return match.Value;
                                }
                                else if (string.IsNullOrEmpty(ngJudge) == false && Regex.IsMatch(buffer, ngJudge))
                                {
                                    // NG is tested only when OK does not match, so text matching
                                    // both patterns counts as OK. The break leads to the
                                    // FormatException below.
                                    break;
                                }
                            }
                        }

                        var errorMsg = "NG Judge match. Data : " + buffer + " / judge string : " + okJudge;
                        Common.JigLogManager.Instance.SetErrorAsync(errorMsg);
                        // This exception is thrown inside the task and reaches the outer catch
                        // when the task is awaited.
                        throw new FormatException(errorMsg);
                    }, tokenSource.Token);
                // Read passes true as the final argument, which ReadOneLine does not pass.
                await Common.JigTaskMonitor.AddTaskCancelToken(task, tokenSource, this.GetType().FullName, "Read", true);

                return await task;
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Common.JigCustomException exception = new Common.JigCustomException(ex);
                exception.AddMessage("Barcode Read Error.");
                throw exception;
            }
        }
    }
}
