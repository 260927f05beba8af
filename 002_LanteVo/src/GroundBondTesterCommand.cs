/*
 * Talks to a ground bond tester over the serial port named in the JigFactoryIni serial settings.
 * Write sends a command ended by LF. Read delegates to SerialRead, which polls the port on a
 * background task until a newly received chunk holds a line ending and the collected text matches
 * the OK or NG pattern. Read then checks the returned text against both patterns again. Timeouts
 * default to 45 s of silence and 60 s overall, and a zero for either turns that limit off;
 * failures from every method reach the caller as JigCustomException.
 */
namespace LanteVo
{
    using System;
    using System.Diagnostics;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// GroundBondTesterCommand <br/>
    /// GroundBondTester命令送受信プロトコル <br/>
    /// </summary>
    public class GroundBondTesterCommand : SerialBase
    {
        protected override string KeyName => "GroundBondTester";

        protected override string PortName => Common.JigFactoryIni.SerialSettings.GroundBondTester.PortName;

        /// <summary>
        /// Commands end with LF only, while replies may end in LF or CRLF.
        /// </summary>
        private string WriteEndStr { get; } = "\n";

        private string ReadEndStrCrLf { get; } = "\r\n";

        /// <summary>
        /// Both endings are tested, but any chunk containing CRLF also contains LF, so the LF test
        /// alone decides the outcome.
        /// </summary>
        private string ReadEndStrLf { get; } = "\n";

        /// <summary>
        /// 接続確立
        /// </summary>
        public override async Task Connect()
        {
            try
            {
                Common.JigFactoryIni.SerialData serialData = Common.JigFactoryIni.SerialSettings.GroundBondTester;
                var portName = serialData.PortName;
                // int.Parse throws FormatException on a non-numeric baud rate, which the catch
                // below wraps as "GroundBondTester Open Error.".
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
                exception.AddMessage("GroundBondTester Open Error.");
                throw exception;
            }
        }

        /// <summary>
        /// 接続終了
        /// </summary>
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
                exception.AddMessage("GroundBondTester Close Error.");
                throw exception;
            }
        }

        /// <summary>
        /// Command Write
        /// </summary>
        /// <param name="cmd">送信する文字列(書き込みコマンド)</param>
        public async Task Write(string cmd)
        {
            try
            {
                Common.JigLogManager.Instance.SetDebugAsync("GroundBondTester Command Write.");
                Common.JigLogManager.Instance.SetInfoAsync("CMD : " + cmd);

                // The command is logged before the open check, so it appears in the log even when
                // the port is closed and the write fails. Input left in the port buffer is not
                // discarded here, so it becomes the start of the next read's text.
                this.ThrowIfSerialNotOpened();

                // 書き込みコマンド終端文字列をつけて送る
                this.SerialPort.Write(cmd + this.WriteEndStr);
                await Task.Delay(0);
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Common.JigCustomException exception = new Common.JigCustomException(ex);
                exception.AddMessage("GroundBondTester Command Write Error.");
                throw exception;
            }
        }

        /// <summary>
        /// Command Read
        /// </summary>
        /// <param name="okJudge">は受信成功の判定に使う正規表現</param>
        /// <param name="ngJudge">受信失敗の判定に使う正規表現</param>
        /// <param name="nonResTimeoutMs">非応答タイムアウト(ms) 読み取りが途切れた際のタイムアウト時間(ms)</param>
        /// <param name="sysTimeoutMs">システムタイムアウト時間(ms) 読み取り開始から終了まで絶対にこの時間以内に終わらないとタイムアウトする</param>
        public async Task<string> Read(string okJudge, string ngJudge = null, int nonResTimeoutMs = 45000, int sysTimeoutMs = 60000)
        {
            try
            {
                string readData = string.Empty;

                // SerialRead returns only after an OK match on this same text and pattern. The OK
                // test below therefore always succeeds and only logs the match a second time.
                readData = await this.SerialRead(okJudge, ngJudge, nonResTimeoutMs, sysTimeoutMs);

                if (Regex.IsMatch(readData, okJudge))
                {
                    Common.JigLogManager.Instance.SetInfoAsync("OK Judge match : " + readData + " / judge string : " + okJudge);
                }

                // SerialRead returns on an OK match without testing NG, so text matching both
                // patterns is caught here instead. Example: with OK "PASS" and NG "FAIL", the text
                // "PASS FAIL\n" comes back from SerialRead and is turned into a FormatException.
                if (string.IsNullOrEmpty(ngJudge) == false && Regex.IsMatch(readData, ngJudge))
                {
                    string errorMsg = "NG Judge match : " + readData + " / judge string : " + okJudge;
                    Common.JigLogManager.Instance.SetErrorAsync(errorMsg);
                    throw new FormatException(errorMsg);
                }

                return readData;
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Wrapped without an added message. A JigCustomException from SerialRead already
                // carries "GroundBondTester Command Read Error." and passes through the catch
                // above.
                throw new Common.JigCustomException(ex);
            }
        }

        /// <summary>
        ///  送られてきた情報チェック
        /// </summary>
        private async Task<string> SerialRead(string okJudge, string ngJudge, int nonResTimeoutMs, int sysTimeoutMs)
        {
            try
            {
                Common.JigLogManager.Instance.SetDebugAsync("GroundBondTester Command Read.");

                CancellationTokenSource cancelTokenSource = new CancellationTokenSource();

                // Declared outside the task but used only inside it. It holds every chunk of this
                // call, line endings included, and is returned exactly as collected.
                string res = string.Empty; // 読み取った文字列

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

                    while (true)
                    {
                        // システム
                        cancelTokenSource.Token.ThrowIfCancellationRequested();

                        // With sysTimeoutMs set to 0 the stopwatch was never started and
                        // ElapsedMilliseconds stays 0, so this check never fires. With the default
                        // 60000, it fires after more than 60 s.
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

						// MEMO RS2362は、LF、CR+LFのどちらかを送信する機種となっている。（USBだとLFで来た）

                        string readstr = this.SerialPort.ReadExisting(); // 読み取った文字列

                        // 文字列を読めなかったので何もせずに継続し、非応答タイムアウトしていないかを判定
                        if (readstr.Length > 0)
                        {
                            // 文字列が取れたので応答做していることがわかり、非応答タイマーをリスタート
                            nonResTimer.Restart();

                            // Every chunk is appended and restarts the silence timer, so with the
                            // default 45000 only 45 s without any input trips the silence check.
                            res += readstr;

                            // 終端文字が取れるまで continue 文でループを繰り返します
                            if (readstr.Contains(this.ReadEndStrCrLf) || readstr.Contains(this.ReadEndStrLf))
                            {
                                // The line ending is looked for only in the newest chunk, not in
                                // the collected text. "PASS\n" in one chunk is judged at once,
                                // while "PASS" followed by "\n" is judged when the second chunk
                                // arrives.
                                if (Regex.IsMatch(res, okJudge))
                                {
                                    // The returned text keeps its line ending, for example
                                    // "PASS\r\n", so patterns and callers must allow for it.
                                    Common.JigLogManager.Instance.SetInfoAsync("OK Judge match : " + res + " / judge string : " + okJudge);

                                    // okjudgeにマッチしたので、正しく値が取れたとみなしループから抜けます
                                    return res;
                                }
                                else if (string.IsNullOrEmpty(ngJudge) == false && Regex.IsMatch(res, ngJudge))
                                {
                                        // ngjudgeにマッチしたので例外化してタスク終了
                                        string errorMsg = "NG Judge match : " + res + " / judge string : " + okJudge;
                                    Common.JigLogManager.Instance.SetErrorAsync(errorMsg);
                                    // This exception is thrown inside the task and is wrapped by
                                    // the outer catch when the task is awaited.
                                    throw new FormatException(errorMsg);
                                }
                            }
                        }
                        else
                        {
                            // 非応答タイムアウトのチェック
                            if (nonResTimeoutMs != 0 && nonResTimer.ElapsedMilliseconds > nonResTimeoutMs)
                            {
                                // Checked only on polls that return nothing.
                                string timeoutErrmsg = "Command non response timeout.";
                                Common.JigLogManager.Instance.SetErrorAsync(timeoutErrmsg);
                                throw new TimeoutException(timeoutErrmsg);
                            }

                            // 1 ms 後に実行します
                            await Task.Delay(1);
                            // Skips the delay at the bottom of the loop, so an empty poll waits
                            // only once.
                            continue;
                        }

                        // 判定値に一致しない場合は、1 ms 後に実行します
                        await Task.Delay(1);
                    }
                }, 
                cancelTokenSource.Token);

                // The final argument is true exactly when sysTimeoutMs is 0, which is the case
                // where no overall limit is running.
                await Common.JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, this.GetType().FullName, "SerialRead", sysTimeoutMs == 0);

                // Awaiting the task rethrows a timeout, NG match or cancellation into the catches
                // below.
                return await task;
            }
            catch (Common.JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Common.JigCustomException exception = new Common.JigCustomException(ex);
                exception.AddMessage("GroundBondTester Command Read Error.");
                throw exception;
            }
        }
    }
}
