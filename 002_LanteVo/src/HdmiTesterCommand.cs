/*
 * Exchanges raw byte frames with an HDMI tester over a serial port configured in JigFactoryIni.
 * Write first discards anything waiting in the receive buffer and then sends the bytes, so the
 * next Read sees only what arrives afterwards. Read polls on a background task until the requested
 * number of bytes is buffered and returns them as an array, and ReadHex turns that array into a
 * hex string. CheckSum computes a two-digit additive checksum over concatenated hex text. Failures
 * reach callers as a JigCustomException.
 */
using LanteVo.Common;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanteVo
{
    /// <summary>
    /// Hdmi tester Command Class
    /// </summary>
    public class HdmiTesterCommand : SerialBase
    {
        #region Protected property

        /// <summary>
        /// Jig config value key
        /// </summary>
        protected override string KeyName { get { return "HdmiTester"; } }

        /// <summary>
        /// Jig config value port name
        /// </summary>
        protected override string PortName { get { return JigFactoryIni.SerialSettings.HdmiTester.PortName; } }

        #endregion Protected property

        #region Public method

        /// <summary>
        /// Serial connect
        /// </summary>
        /// <returns>A Task returned when the async method is executed</returns>
        public override async Task Connect()
        {
            try
            {
                var serialSet = JigFactoryIni.SerialSettings.HdmiTester;

                string port = serialSet.PortName;
                int baudRate = int.Parse(serialSet.BaudRate);

                // Open and Close are inherited; failures other than JigCustomException are wrapped
                // with an open or close message.
                await Open(port, baudRate);

                await Task.Delay(0);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var e = new JigCustomException(ex);
                e.AddMessage("HdmiTester Open Error.");
                throw e;
            }
        }

        /// <summary>
        /// Serial Disconnect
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
                e.AddMessage("HdmiTester Close Error.");
                throw e;
            }
        }

        /// <summary>
        /// Write Command
        /// </summary>
        /// <param name="cmd">command byte</param>
        /// <returns></returns>
        public async Task Write(byte[] cmd)
        {
            try
            {
                // Draining first keeps leftovers from an earlier exchange out of the next Read;
                // the discarded text is only logged.
                string dust = SerialPort.ReadExisting();
                JigLogManager.Instance.SetDebugAsync("Dust:" + dust);

                JigLogManager.Instance.SetInfoAsync("CMD:" + cmd.ToByteString());

                ThrowIfSerialNotOpened();
                // The bytes are sent exactly as given, with no terminator or checksum added here.
                SerialPort.Write(cmd, 0, cmd.Length);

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
        /// Read data
        /// </summary>
        /// <param name="dataSize">data size</param>
        /// <param name="timeoutMs">Read timeout(millisec) default 45000</param>
        /// <returns></returns>
        public async Task<byte[]> Read(int dataSize, int timeoutMs = 45000)
        {
            try
            {
                // sw times a single loop pass, and elapsedTime sums only the passes that had to
                // wait, so time spent reading does not count toward the timeout.
                var sw = new System.Diagnostics.Stopwatch();
                double elapsedTime = 0;

                int resCount = 0;
                byte[] buffer = new byte[dataSize];
                CancellationTokenSource cancelTokenSource = new CancellationTokenSource();

                cancelTokenSource.Token.ThrowIfCancellationRequested();

                Task task = Task.Run(async () =>
                {
                    while (true)
                    {
                        sw.Restart();

                        cancelTokenSource.Token.ThrowIfCancellationRequested();

                        // Reading starts only when the full dataSize is buffered, not when some
                        // smaller amount has arrived.
                        if (SerialPort.BytesToRead >= dataSize)
                        {
                            // Reads into buffer at the current offset; if fewer bytes come back,
                            // the loop repeats to fill the remainder.
                            int readLen = SerialPort.Read(buffer, resCount, dataSize - resCount);

                            if (readLen > 0)
                            {
                                resCount += readLen;

                                // Returning ends the task normally, so only a completely filled
                                // buffer reaches the caller.
                                if (dataSize != resCount) continue;
                                else return;
                            }
                            else
                            {
                                await Task.Delay(1);

                                // With timeoutMs 0 the time accounting is skipped and the wait is
                                // unbounded.
                                if (timeoutMs == 0) continue;

                                elapsedTime += sw.Elapsed.TotalMilliseconds;
                                if (elapsedTime > timeoutMs)
                                {
                                    var msg = "HDMI Tester system timeout.";
                                    JigLogManager.Instance.SetErrorAsync(msg);
                                    throw new TimeoutException(msg);
                                }
                            }
                        }
                        else
                        {
                            await Task.Delay(1);

                            if (timeoutMs == 0) continue;

                            // Each idle pass adds its own duration; once the sum exceeds
                            // timeoutMs, the loop breaks out to the TimeoutException below.
                            elapsedTime += sw.Elapsed.TotalMilliseconds;
                            if (elapsedTime > timeoutMs) break;
                        }
                    }

                    var errMsg = "HDMI Tester system timeout.";
                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new TimeoutException(errMsg);
                }, cancelTokenSource.Token);

                // The final flag is true only for timeoutMs 0, the unbounded case.
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, GetType().FullName, "Read", timeoutMs == 0 ? true : false);
                await task;

                JigLogManager.Instance.SetInfoAsync("RES:" + buffer.ToByteString());
                return buffer;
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
        /// Read data, read format hex
        /// </summary>
        /// <param name="dataSize">data size</param>
        /// <returns>response string</returns>
        public async Task<string> ReadHex(int dataSize)
        {
            try
            {
                // Uses Read's default timeout of 45000 ms.
                byte[] res = await Read(dataSize);

                byte[] readRes = new byte[res.Length];
                Buffer.BlockCopy(res, 0, readRes, 0, dataSize);

                // BitConverter produces dash-separated pairs such as 1A-02-FF, and removing the
                // dashes leaves 1A02FF.
                return BitConverter.ToString(readRes).Replace("-", string.Empty);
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
        /// checksum cmd
        /// </summary>
        /// <param name="cmd1">Value</param>
        /// <param name="cmd2">Value</param>
        /// <returns>string</returns>
        public string CheckSum(string cmd1, string cmd2, string parameter, string endText)
        {
            try
            {
                // The four parts are treated as one string of two-character hex pairs, so the
                // combined text must have an even length and hold only hex digits; otherwise
                // Substring or Convert throws and the error is wrapped below.
                string res = cmd1 + cmd2 + parameter + endText;
                string bcc = string.Empty;
                uint sum = 0x00000000;


                // To add hex and hex as unit 8-bit, lower 2 digits are extracted
                for (int i = 0; i < res.Length; i += 2)
                {
                    // Add hax and haxs with length 2 in order from the string start value.
                    sum += Convert.ToUInt32(res.Substring(i, 2), 16);
                }

                // Only the low byte of the sum is kept: for 01+02+FF+03 the sum is 0x105, its hex
                // text is 105, and the result is 05. PadLeft covers sums below 0x10, turning 0x5
                // into 05, and an empty input gives 00.
                string str = Convert.ToString((long)sum, 16).PadLeft(2, '0');
                bcc = str.Substring(str.Length - 2, 2);

                // Convert.ToString with base 16 writes lower-case digits, so 0xab becomes AB here.
                return bcc.ToUpper();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        #endregion Public method
    }
}
