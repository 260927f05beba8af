/*
 * Talks to a fan tester over the serial port named in the JigFactoryIni serial settings. Write
 * sends a command followed by a carriage return. Read sends nothing itself; it polls the port
 * until the collected text contains the tester's "\r>" ending and matches the caller's OK pattern
 * or NG pattern. Read runs its loop in a background task registered with JigTaskMonitor, enforcing
 * a silence limit and an overall limit. Any failure inside Read reaches the caller as a
 * JigCustomException tagged "FanTester Command Read Error.".
 */
namespace LanteVo
{
    using System;
    using System.Diagnostics;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// FanTesterCommand <br/>
    /// FanTester命令送受信プロトコル <br/>
    /// </summary>
    internal class FanTesterCommand : SerialBase
    {
        protected override string KeyName => "FanTester";

        protected override string PortName => Common.JigFactoryIni.SerialSettings.FanTester.PortName;

        private string WriteEndStr { get; } = "\r";

        /// <summary>
        /// The reply ending is a CR followed by '&gt;', tested as one two-character string. A CR
        /// without the '&gt;' after it does not end the wait.
        /// </summary>
        private string ReadEndStr { get; } = "\r>";

        public override async Task Connect()
        {
            try
            {
            Common.JigFactoryIni.SerialData serialData = Common.JigFactoryIni.SerialSettings.FanTester;
            var portName = serialData.PortName;
            // int.Parse throws FormatException on a non-numeric baud rate, which the catch below
            // wraps as "FanTester Open Error.".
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
                Common.JigCustomException exception = new Common.JigCustomException(ex);
                exception.AddMessage("FanTester Open Error.");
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
                exception.AddMessage("FanTester Close Error.");
                throw exception;
            }

        }

        /// <summary>
        /// Serialが開いているか <br/>
        /// </summary>
        public void ThrowIfSerialNotOpened()
        {
            // Makes the base open check callable from outside the class; it does nothing else.
            base.ThrowIfSerialNotOpened();
        }

        /// <summary>
        /// FanTester command write
        /// </summary>
        /// <param name="cmd">書き込みコマンド</param>
        public void Write(string cmd)
        {
            // Write checks that the port is open, but it neither logs nor drops buffered input nor
            // wraps exceptions. A failure from SerialPort.Write reaches the caller unwrapped, and
            // input left from earlier replies becomes part of the next Read.
            base.ThrowIfSerialNotOpened();
            // Example: "X" goes out as "X\r".
            this.SerialPort.Write(cmd + this.WriteEndStr);
        }


        /// <summary>
        ///  送られてきた情報チェック
        /// </summary>
        public async Task<string> Read(string okJudge, string ngJudge = null, int nonResTimeoutMs = 1000, int sysTimeoutMs = 3000)
        {
            try
            {
                Common.JigLogManager.Instance.SetDebugAsync("FanTester Command Read.");
                CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
                Task<string> task = Task.Run(
                    async () =>
                    {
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

                        // The text collects every chunk of this call and is never cleared. A reply
                        // that ends in "\r>" but matches neither pattern stays at the front while
                        // more text is awaited.
                        string res = string.Empty; // 読み取った文字列
                        while (true)
                        {
                            // システム
                            cancelTokenSource.Token.ThrowIfCancellationRequested();

                            // There is no zero guard here. With sysTimeoutMs set to 0 the
                            // stopwatch was never started, ElapsedMilliseconds stays 0, and 0 > 0
                            // is false, so the limit is off. With the default 3000, the check
                            // fails once more than 3000 ms have passed.
                            if (systemTimer.ElapsedMilliseconds > sysTimeoutMs)
                            {
                                // システムタイムアウトは、プロトコル文法がおかしくなった場合などの
                                // 不具合があると予期しない箇所で無限待ちをしてしまう可能性を防ぐためのタイムアウト処理です
                                // 通常はここで指定している時間がくる前に、以下の処理内のタイムアウトで返ってきます
                                string timeoutErrmsg = "Command system timeout.";
                                Common.JigLogManager.Instance.SetErrorAsync(timeoutErrmsg);
                                throw new TimeoutException(timeoutErrmsg);
                            }

                            // 徐々に読み取っていく // =================

                            string readstr = this.SerialPort.ReadExisting(); // 読み取った文字列

                            // 文字列を読めなかったので何もせずに継続し、非応答タイムアウトしていないかを判定
                            if (readstr.Length > 0)
                            {
                                // 文字列が取れたので応答做していることがわかり、非応答タイマーをリスタート
                                nonResTimer.Restart();

                                res += readstr;

                                // 終端文字が取れるまで continue 文でループを繰り返します
                                if (res.Contains(this.ReadEndStr))
                                {
                                    // The text is judged only once "\r>" appears anywhere in it;
                                    // until then chunks are only collected. On an OK match, every
                                    // "\r>" is removed from the returned text, so "1200\r>"
                                    // returns "1200" while other CR or LF characters stay.
                                    if (Regex.IsMatch(res, okJudge))
                                    {
                                        // okjudgeにマッチしたので、正しく値が取れたとみなしループから抜けます
                                        return res.Replace(this.ReadEndStr, string.Empty);
                                    }
                                    else if (string.IsNullOrEmpty(ngJudge) == false && Regex.IsMatch(res, ngJudge))
                                    {
                                        // ngjudgeにマッチしたので例外化してタスク終了
                                        string errorMsg = "NG Judge match : " + res + " / judge string : " + okJudge;
                                        Common.JigLogManager.Instance.SetErrorAsync(errorMsg);
                                        // This exception is thrown inside the task and is wrapped
                                        // by the outer catch when the task is awaited.
                                        throw new FormatException(errorMsg);
                                    }
                                }
                            }
                            else
                            {
                                // 非応答タイムアウトのチェック
                                if (nonResTimeoutMs != 0 && nonResTimer.ElapsedMilliseconds > nonResTimeoutMs)
                                {
                                    // The timer restarts on every chunk. With 1000, a tester that
                                    // sends something at least once a second never trips this
                                    // check, and only the overall limit can end the wait.
                                    string timeoutErrmsg = "Command non response timeout.";
                                    Common.JigLogManager.Instance.SetErrorAsync(timeoutErrmsg);
                                    throw new TimeoutException(timeoutErrmsg);
                                }

                                // 1 ms 後に実行します
                                await Task.Delay(1);
                                // Skips the delay at the bottom of the loop, so an empty poll
                                // waits only once.
                                continue;
                            }

                            // 判定値に一致しない場合は、1 ms 後に実行します
                            await Task.Delay(1);
                        }
                    }, cancelTokenSource.Token);

                // The final argument is true exactly when sysTimeoutMs is 0, which is the case
                // where no overall limit is running.
                await Common.JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, this.GetType().FullName, "Read", sysTimeoutMs == 0);

                // Awaiting the task rethrows its TimeoutException, FormatException or cancellation
                // into the catches below.
                return await task;
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Common.JigCustomException exception = new Common.JigCustomException(ex);
                exception.AddMessage("FanTester Command Read Error.");
                throw exception;
            }
        }
    }
}
