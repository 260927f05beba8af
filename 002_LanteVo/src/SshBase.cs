/*
 * Runs an interactive shell over SSH with password login and drives it by writing command lines
 * and reading output until a pattern matches. Connect opens the SshClient and one ShellStream,
 * which WriteCommandExecute and ReadCommandExecute share; Disconnect closes the stream and then
 * the client. ReadCommandExecute polls the shell on a background task and returns the first output
 * that matches the OK regex. It fails on a match of the NG regex, on silence longer than the
 * non-response limit, or when the overall system limit runs out. Exceptions that are not already
 * JigCustomException are wrapped in one before reaching callers.
 */
using System;
using System.Threading.Tasks;
using Renci.SshNet;
using System.Text.RegularExpressions;
using System.Threading;
using LanteVo.Common;

namespace LanteVo
{
    /// <summary>
    /// Ssh処理クライアントクラス
    /// </summary>
    internal abstract class SshBase
    {
        /// <summary>
        /// sshクライアントインスタンス。
        /// </summary>
        private SshClient sshClient;
        /// <summary>
        /// Shellストリームインスタンス。
        /// </summary>
        private ShellStream shellStream;
        /// <summary>
        /// 接続ユーザ名
        /// </summary>
        private string userName;
        /// <summary>
        /// Wait given to each ReadLine call, 100 ms, which sets how often the read loop checks its
        /// timeouts while the shell is silent.
        /// </summary>
        private TimeSpan readLineTs = new TimeSpan(0, 0, 0, 0, 100);

        /// <summary>
        /// SSH接続する。
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="name"></param>
        /// <param name="pw"></param>
        public async Task Connect(string host, int port, string name, string pw)
        {
            // The password is passed in but logged masked.
            Message.Info.SshConnecting(host, port, name, pw);

            try
            {
                var connectionInfo = new ConnectionInfo(host, port, name,
                    new PasswordAuthenticationMethod(name, pw));
                sshClient = new SshClient(connectionInfo);
                // An ArgumentException from the IsConnected check below is caught by the general
                // catch and wrapped.
                sshClient.Connect();
                // 接続判定
                if (!sshClient.IsConnected)
                {
                    string errMsg = "SSH connect error.";
                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new ArgumentException(errMsg);
                }
                // Creates one shell stream with terminal name test, 80 columns by 24 rows, 800 by
                // 600 pixels and a 1024-byte buffer. All later writes and reads go through it, so
                // Connect must succeed before they are called.
                shellStream = sshClient.CreateShellStream("test", 80, 24, 800, 600, 1024);
                userName = name;
            }
            catch (JigCustomException)
            {
                // Cleared so a later Disconnect skips the client disconnect.
                sshClient = null;
                Message.Warning.Internal();
                throw;
            }
            catch (Exception ex)
            {
                sshClient = null;
                Message.Warning.Internal();
                throw new JigCustomException(ex);
            }

            Message.Info.SshConnected();

            // Task.Delay(0) is already complete, so the whole method runs synchronously.
            await Task.Delay(0);
        }

        /// <summary>
        /// SSH切断する。
        /// </summary>
        public async Task Disconnect()
        {
            Message.Debug.SshDisconnecting();

            try
            {
                // shellstream閉じる。
                if (shellStream != null)
                {
                    // The shell stream is closed before the client is disconnected, and it is set
                    // to null so a second Disconnect skips it.
                    shellStream.Close();
                    shellStream = null;
                }

                // 接続判定
                if (sshClient != null && sshClient.IsConnected)
                {
                    sshClient.Disconnect();
                }

                await Task.Delay(0);
            }
            catch (JigCustomException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                // インスタンスを破棄する。
                sshClient = null;
            }

            Message.Debug.SshDisconnected();
        }

        /// <summary>
        /// Write処理を実行する。
        /// </summary>
        /// <param name="command"></param>
        public async Task WriteCommandExecute(string command)
        {
            await Task.Delay(0);
            Message.Debug.SshWriteCommandExecuting();

            try
            {
                // WriteLine sends the command with a line terminator into the shell. No output is
                // read here, so ReadCommandExecute is called next to wait for the result.
                shellStream.WriteLine(command);
                JigLogManager.Instance.SetInfoAsync($"Send : {command}");

                Message.Info.SshWriteCommandExecuted();
            }
            catch (JigCustomException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// okJudge and ngJudge are regular expressions tested with Regex.IsMatch, so they match
        /// anywhere in the text and special characters such as $ or . need escaping. A value of 0
        /// for either timeout means no limit.
        /// </summary>
        public async Task<string> ReadCommandExecute(string okJudge, string ngJudge = null,
            int nonResTimeoutMs = 60000, int sysTimeoutMs = 260000)
        {
            await Task.Delay(0);
            Message.Debug.SshReadCommandExecuting();

            try
            {
                // The token source is registered with JigTaskMonitor together with the task, and
                // the loop checks the token on each pass.
                var cancelTokenSource = new CancellationTokenSource();

                var task = Task.Run(async () =>
                {
                    var nonResTimer = new System.Diagnostics.Stopwatch();
                    var systemTimer = new System.Diagnostics.Stopwatch();

                    JigLogManager.Instance.SetInfoAsync($"Non Response Timeout : {nonResTimeoutMs}");
                    // nonResTimer is started only when a limit is set; it is restarted whenever
                    // output arrives, so it measures time since the last output.
                    if (nonResTimeoutMs != 0)
                    {
                        nonResTimer.Start();
                    }
                    else
                    {
                        JigLogManager.Instance.SetDebugAsync($"Non Response Timeout Infinity.");
                    }

                    if (sysTimeoutMs != 0)
                    {
                        systemTimer.Start();
                    }
                    else
                    {
                        JigLogManager.Instance.SetDebugAsync($"System Timeout Infinity.");
                    }

                    while (true)
                    {
                        cancelTokenSource.Token.ThrowIfCancellationRequested();

                        // The system limit counts from the start of the call and is not restarted.
                        // With the defaults, a shell that prints something every 30 s still fails
                        // after 260000 ms, that is 260 s.
                        if (sysTimeoutMs != 0 && systemTimer.ElapsedMilliseconds > sysTimeoutMs)
                        {
                            var sysTimeoutMsg = "SSH command system timeout.";

                            JigLogManager.Instance.SetErrorAsync(sysTimeoutMsg);
                            throw new TimeoutException(sysTimeoutMsg);
                        }

                        // Waits up to readLineTs for a full line. If none comes, Read takes
                        // whatever partial text is buffered, such as a prompt without a trailing
                        // newline.
                        var res = shellStream.ReadLine(readLineTs);
                        //改行がレスポンスに返らない場合もあるのでリトライ
                        if (string.IsNullOrEmpty(res))
                        {
                            res = shellStream.Read();

                            if (string.IsNullOrEmpty(res))
                            {
                                // With no non-response limit, silence just loops again. Each pass
                                // still waits in ReadLine, so the loop does not spin without a
                                // pause.
                                if (nonResTimeoutMs == 0)
                                {
                                    continue;
                                }

                                // Silence case: no output for longer than nonResTimeoutMs since
                                // the start or since the last output. With the 60000 ms default,
                                // the error is raised within about one ReadLine wait after 60 s.
                                if (nonResTimer.ElapsedMilliseconds > nonResTimeoutMs)
                                {
                                    var errMsg = $"OK Judge no match. : {okJudge}";

                                    JigLogManager.Instance.SetErrorAsync(errMsg);
                                    throw new FormatException(errMsg);
                                }

                                continue;
                            }
                        }

                        JigLogManager.Instance.SetInfoAsync($"Recv : {res}");

                        if (nonResTimeoutMs != 0)
                        {
                            nonResTimer.Restart();
                        }

                        // The OK pattern is tested first, so text that matches both patterns
                        // counts as success. Each line or chunk is tested on its own; output split
                        // across two reads is not joined before matching.
                        if (Regex.IsMatch(res, okJudge))
                        {
                            JigLogManager.Instance.SetInfoAsync($"OK Judge match : {res} / judge string : {okJudge}");

                            Message.Info.SshReadCommandExecuted();
                            return res;
                        }
                        else if (!string.IsNullOrEmpty(ngJudge) && Regex.IsMatch(res, ngJudge))
                        {
                            var errMsg = $"NG Judge match : {res} / judge string : {okJudge}";

                            JigLogManager.Instance.SetErrorAsync(errMsg);
                            throw new FormatException(errMsg);
                        }

                        await Task.Delay(0);
                    }
                }, cancelTokenSource.Token);

                // The last argument is true only when no system timeout is set.
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource,
                    GetType().FullName, "ReadCommandExecute",
                    (sysTimeoutMs == 0));

                // The TimeoutException and FormatException thrown in the loop, and an
                // OperationCanceledException from the token, surface here and are wrapped by the
                // general catch.
                return await task;
            }
            catch (JigCustomException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// SSH使用時の警告メッセージ。
        /// </summary>
        private class Message
        {
            public class Warning
            {
                public static void Internal()
                {
                    JigLogManager.Instance.SetWarnAsync("SSH client can not access.");
                }
            }

            public class Info
            {
                /// <summary>
                /// Only the password is masked; the host, port and user name are written as given.
                /// </summary>
                public static void SshConnecting(string host, int port, string name, string pw)
                {
                    JigLogManager.Instance.SetInfoAsync("SSH client connection server / Host : " + host +
                        " / Port : " + port +
                        " / Name : " + name +
                        " / PassWord : ********");
                }

                public static void SshConnected()
                {
                    JigLogManager.Instance.SetInfoAsync("SSH client connected server.");
                }

                public static void SshWriteCommandExecuted()
                {
                    JigLogManager.Instance.SetInfoAsync("SSH Write command executed.");
                }

                public static void SshReadCommandExecuted()
                {
                    JigLogManager.Instance.SetInfoAsync("SSH Read command executed.");
                }

                public static void SshCommandExecuteExit(string exitStatus)
                {
                    JigLogManager.Instance.SetInfoAsync("SSH command execute exit code : " + exitStatus);
                }

                public static void SshCommandExecuteResult(string result)
                {
                    JigLogManager.Instance.SetInfoAsync("SSH command execute result : " + result);
                }
            }

            public class Debug
            {
                public static void SshDisconnecting()
                {
                    JigLogManager.Instance.SetDebugAsync("SSH client disconnecting server.");
                }

                public static void SshDisconnected()
                {
                    JigLogManager.Instance.SetDebugAsync("SSH client disconnected server.");
                }

                public static void SshWriteReadCommandExecuting()
                {
                    JigLogManager.Instance.SetDebugAsync("SSH Write/Read command executing.");
                }

                public static void SshWriteReadCommandExecuted()
                {
                    JigLogManager.Instance.SetDebugAsync("SSH Write/Read command executed.");
                }

                public static void SshWriteCommandExecuting()
                {
                    JigLogManager.Instance.SetDebugAsync("SSH Write command executing.");
                }

                public static void SshReadCommandExecuting()
                {
                    JigLogManager.Instance.SetDebugAsync("SSH Read command executing.");
                }
            }
        }
    }
}
