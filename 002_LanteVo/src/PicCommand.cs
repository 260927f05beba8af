/*
 * Drives a serial link whose settings come from the Pic section of JigFactoryIni: it opens and
 * closes the port, writes raw temperature command bytes, and reads fixed-length or
 * whatever-is-buffered replies. Writes and reads log their bytes as space-separated two-digit hex.
 * Each public async method rethrows JigCustomException unchanged and wraps any other exception in
 * one, so callers only ever catch that type. The port must be opened with Connect before
 * TemperatureWrite or TemperatureRead use SerialPort.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteVo.Common;

namespace LanteVo
{
    public class PicCommand : SerialBase
    {
        protected override string KeyName => @"Pic";

        protected override string PortName => JigFactoryIni.SerialSettings.Pic.PortName;

        public override async Task Connect()
        {
            try
            {
                var cfg = JigFactoryIni.SerialSettings.Pic;

                string portName = cfg.PortName;
                // int.Parse throws on a non-numeric setting, which the catch below turns into a
                // JigCustomException before Open is reached.
                int baudRate = int.Parse(cfg.BaudRate);

                await Open(portName, baudRate);

                await Task.Delay(0);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception exc)
            {
                throw new JigCustomException(exc);
            }
        }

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
            catch (Exception exc)
            {
                throw new JigCustomException(exc);
            }
        }

        /// <summary>
        /// Public wrapper so callers outside the class can check the port state before sending
        /// commands.
        /// </summary>
        public void ThrowIfPicSerialNotOpened()
        {
            ThrowIfSerialNotOpened();
        }

        public async Task TemperatureWrite(byte[] cmd)
        {
            try
            {
                JigLogManager.Instance.SetDebugAsync(@"Temperature Command Write.");
                // The whole array is sent in one call, from offset 0 through cmd.Length.
                SerialPort.Write(cmd, 0, cmd.Length);
                JigLogManager.Instance.SetInfoAsync($@"CMD : {string.Join(@" ", cmd.Select(b => b.ToString(@"X2")))}");

                // The method returns only after a fixed 28 ms pause, so a TemperatureRead issued
                // right after a write starts at least that long after the bytes went out.
                await Task.Delay(28);
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception exc)
            {
                throw new JigCustomException(exc);
            }
        }

        public async Task<byte[]> TemperatureRead(int length = 2, int timeoutMs = 5000)
        {
            try
            {
                JigLogManager.Instance.SetDebugAsync(@"Temperature Command Read.");

                // A nonzero length waits for that many bytes; zero takes whatever is already
                // buffered without waiting.
                if (length != 0)
                {
                    var cts = new CancellationTokenSource();

                    byte[] res = new byte[length];

                    Task task = Task.Run(async () =>
                    {
                        var timer = new System.Diagnostics.Stopwatch();

                        // With timeoutMs of 0 the stopwatch never starts, so ElapsedMilliseconds
                        // stays 0 and the check below never fires, giving an unbounded wait. With
                        // the default 5000, the loop throws once more than 5000 ms have passed.
                        if (timeoutMs != 0)
                        {
                            timer.Start();
                        }
                        else
                        {
                            JigLogManager.Instance.SetDebugAsync($@"Timeout Infinity.");
                        }

                        while (true)
                        {
                            // The loop checks the token on every pass, so cancelling cts, which is
                            // handed to JigTaskMonitor below, ends the wait at the next poll.
                            cts.Token.ThrowIfCancellationRequested();

                            if (timer.ElapsedMilliseconds > timeoutMs)
                            {
                                var err = $@"Temperature command timeout.";
                                JigLogManager.Instance.SetErrorAsync(err);
                                throw new TimeoutException(err);
                            }

                            // Exactly length bytes are read; any extra bytes stay in the port
                            // buffer for a later read.
                            if (SerialPort.BytesToRead >= length)
                            {
                                SerialPort.Read(res, 0, length);
                                break;
                            }

                            await Task.Delay(1);
                        }
                    }, cts.Token);

                    await JigTaskMonitor.AddTaskCancelToken(task, cts, GetType().FullName, nameof(TemperatureRead), true);

                    await task;

                    JigLogManager.Instance.SetInfoAsync($@"RES : {string.Join(@" ", res.Select(b => b.ToString(@"X2")))}");

                    return res;
                }
                else
                {
                    // May be an empty array when nothing has arrived yet.
                    byte[] res = new byte[SerialPort.BytesToRead];

                    SerialPort.Read(res, 0, res.Length);
                    JigLogManager.Instance.SetInfoAsync($@"RES : {string.Join(@" ", res.Select(b => b.ToString(@"X2")))}");

                    return res;
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception exc)
            {
                throw new JigCustomException(exc);
            }
        }
    }
}
