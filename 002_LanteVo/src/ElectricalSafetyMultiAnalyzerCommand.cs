/*
 * Drives an electrical safety analyzer over a serial port whose port name and baud rate come from
 * JigFactoryIni. Connect opens the port, Write sends text commands ending in LF, Read waits for a
 * reply judged by regular expressions, and Disconnect closes the port. Read hands the waiting to
 * SerialRead, which polls the port on a background task. SerialRead accumulates text until a line
 * ending arrives and the whole buffer matches the OK pattern, and fails on an NG match or a
 * timeout. Failures in the public methods reach the caller as a JigCustomException, either passed
 * through or wrapping the original exception with a device-specific message.
 */
#region Using directives

using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using LanteVo.Common;
using log4net;
using System.Text.RegularExpressions;

#endregion Using directives

namespace LanteVo
{
    /// <summary>
    /// ElectricalSafetyMultiAnalyzerCommand
    /// </summary>
    public class ElectricalSafetyMultiAnalyzerCommand : SerialBase
    {
        #region Property

        /// <summary>
        /// Write command LF code
        /// </summary>
        private string WriteEndStr { get; } = "\n";

        /// <summary>
        /// Read response CRLF code
        /// </summary>
        private string ReadEndStrCrLf { get; } = "\r\n";

        /// <summary>
        /// Read response LF code
        /// </summary>
        private string ReadEndStrLf { get; } = "\n";

        /// <summary>
        /// Serial settings key name
        /// </summary>
        protected override string KeyName
        {
            get
            {
                return "ElectricalSafetyMultiAnalyzer";
            }
        }

        /// <summary>
        /// Port name
        /// </summary>
        protected override string PortName
        {
            get
            {
                // Read from JigFactoryIni on every access rather than cached in a field.
                return JigFactoryIni.SerialSettings.ElectricalSafetyMultiAnalyzer.PortName;
            }
        }

        #endregion Property

        #region Public method

        /// <summary>
        /// Open serial port
        /// </summary>
        /// <returns>A Task returned when the async method is executed</returns>
        public async override Task Connect()
        {
            try
            {
                var serialSet = JigFactoryIni.SerialSettings.ElectricalSafetyMultiAnalyzer;

                string port = serialSet.PortName;
                // int.Parse throws on an empty or non-numeric BaudRate, and the catch below wraps
                // that in a JigCustomException carrying the open-error message.
                int baudRate = int.Parse(serialSet.BaudRate);

                await Open(port, baudRate);

                await Task.Delay(0);
            }
            catch (JigCustomException)
            {
                // An exception that is already a JigCustomException is rethrown as is, so it is
                // not wrapped a second time.
                throw;
            }
            catch (Exception ex)
            {
                var e = new JigCustomException(ex);
                e.AddMessage("ElectricalSafetyMultiAnalyzer Open Error.");
                throw e;
            }
        }

        /// <summary>
        /// Close serial port
        /// </summary>
        /// <returns>A Task returned when the async method is executed</returns>
        public override async Task Disconnect()
        {
            try
            {
                await Close();

                await Task.Delay(0);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var e = new JigCustomException(ex);
                e.AddMessage("ElectricalSafetyMultiAnalyzer Close Error.");
                throw e;
            }
        }

        /// <summary>
        /// Write Command
        /// </summary>
        /// <param name="cmd">command string</param>
        /// <returns></returns>
        public async Task Write(string cmd)
        {
            try
            {
                // Both log calls run before the open check, so a command is logged even when the
                // port turns out not to be open.
                JigLogManager.Instance.SetDebugAsync("ElectricalSafetyMultiAnalyzer Command Write.");
                JigLogManager.Instance.SetInfoAsync("CMD : " + cmd);

                ThrowIfSerialNotOpened();
                // The LF terminator is appended here, so callers pass the bare command text.
                SerialPort.Write(cmd + WriteEndStr);

                await Task.Delay(0);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Read
        /// </summary>
        /// <param name="okJudge">OK judge pattern</param>
        /// <param name="ngJudge">NG judge pattern</param>
        /// <param name="nonResTimeoutMs">Non response timeout(millisec) default 45000</param>
        /// <param name="sysTimeoutMs">System timeout(millisec) default 60000</param>
        /// <returns></returns>
        public async Task<string> Read(string okJudge, string ngJudge = null, int nonResTimeoutMs = 45000, int sysTimeoutMs = 60000)
        {
            try
            {
                await Task.Delay(0);

                var res = string.Empty; 

                // SerialRead returns only once the accumulated text matches okJudge, so the OK log
                // below follows every successful return.
                res = await SerialRead(okJudge, ngJudge, nonResTimeoutMs, sysTimeoutMs);

                if (Regex.IsMatch(res, okJudge))
                {
                    JigLogManager.Instance.SetInfoAsync("OK Judge match : " + res + " / judge string : " + okJudge);
                }

                // The NG pattern is tested again because SerialRead tests okJudge first: a reply
                // matching both patterns comes back from SerialRead but is rejected here as NG.
                if (!string.IsNullOrEmpty(ngJudge) && Regex.IsMatch(res, ngJudge))
                {
                    var msg = "NG Judge match : " + res + " / judge string : " + ngJudge;
                    JigLogManager.Instance.SetErrorAsync(msg);
                    // This FormatException is caught just below and wrapped in a
                    // JigCustomException.
                    throw new FormatException(msg);
                }

                return res;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        #endregion Public method

        #region Private method

        /// <summary>
        /// read
        /// </summary>
        /// <param name="okJudge"></param>
        /// <param name="ngJudge"></param>
        /// <param name="nonResTimeoutMs"></param>
        /// <param name="sysTimeoutMs"></param>
        /// <returns>response string</returns>
        private async Task<string> SerialRead(string okJudge, string ngJudge, int nonResTimeoutMs, int sysTimeoutMs)
        {
            try
            {
                JigLogManager.Instance.SetDebugAsync("ElectricalSafetyMultiAnalyzer Command Read.");
                // The source is registered with JigTaskMonitor below together with the task, and
                // the loop checks its token on every pass.
                var cancelTokenSource = new CancellationTokenSource();
                string res = string.Empty;

                Task<string> task = Task.Run(async () =>
               {
                   var nonResTimer = new System.Diagnostics.Stopwatch();
                   var systemTimer = new System.Diagnostics.Stopwatch();

                   // A zero timeout leaves its stopwatch stopped; for the system timer that keeps
                   // ElapsedMilliseconds at 0, which is never greater than 0, so that limit never
                   // fires.
                   if (nonResTimeoutMs != 0) nonResTimer.Start();
                   else JigLogManager.Instance.SetDebugAsync("Non Response Timeout Infinity.");

                   if (sysTimeoutMs != 0) systemTimer.Start();
                   else JigLogManager.Instance.SetDebugAsync("System Timeout Infinity.");

                   while (true)
                   {
                       cancelTokenSource.Token.ThrowIfCancellationRequested();

                       // With the default 60000 ms the read fails once the whole exchange passes
                       // 60 s, however much data has arrived in the meantime.
                       if (systemTimer.ElapsedMilliseconds > sysTimeoutMs)
                       {
                           var msg = "Command system timeout.";
                           JigLogManager.Instance.SetErrorAsync(msg);
                           throw new TimeoutException(msg);
                       }

                       // ReadExisting returns whatever is buffered without waiting, which may be
                       // an empty string or only part of a line.
                       var tmp = SerialPort.ReadExisting();

                       if (tmp.Length > 0)
                       {
                           // Any new data restarts the silence timer, so nonResTimeoutMs bounds
                           // the gap between chunks rather than the total time.
                           nonResTimer.Restart();
                           res += tmp;

                           // Judging waits for a chunk that contains a line ending, and the
                           // patterns run against all accumulated text, so earlier lines that
                           // matched neither pattern stay in res and take part in later matches.
                           if (tmp.Contains((ReadEndStrCrLf)) || tmp.Contains(ReadEndStrLf))
                           {
                               if (Regex.IsMatch(res, okJudge))
                               {
                                   return res;
                               }

                               // A null or empty ngJudge disables the NG test; text that matches
                               // neither pattern keeps the loop reading.
                               if (!string.IsNullOrEmpty(ngJudge) && Regex.IsMatch(res, ngJudge))
                               {
                                   var msg = "NG Judge match : " + res + " / judge string : " + ngJudge;
                                   JigLogManager.Instance.SetErrorAsync(msg);
                                   throw new FormatException(msg);
                               }
                           }
                       }
                       else
                       {
                           // Checked only on empty polls: with nonResTimeoutMs 45000, 45 s without
                           // a single new character raises a TimeoutException.
                           if (nonResTimeoutMs != 0 && nonResTimer.ElapsedMilliseconds > nonResTimeoutMs)
                           {
                               var msg = "Command non response timeout.";
                               JigLogManager.Instance.SetErrorAsync(msg);
                               throw new TimeoutException(msg);
                           }

                           // The 1 ms pause keeps the loop from spinning between polls.
                           await Task.Delay(1);
                           continue;
                       }

                       await Task.Delay(1);
                   }
               }, cancelTokenSource.Token);

                // The last argument is true exactly when sysTimeoutMs is 0, the case where the
                // loop has no overall time limit.
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, GetType().FullName, "SerialRead", sysTimeoutMs == 0);

                // Timeout, NG and cancellation exceptions from the task surface here and are
                // wrapped with the read-error message below.
                return await task;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var e = new JigCustomException(ex);
                e.AddMessage("ElectricalSafetyMultiAnalyzer Command Read Error.");
                throw e;
            }
        }

        #endregion Private method
    }
}
