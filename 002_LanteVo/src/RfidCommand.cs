/*
 * Exchanges framed commands with an RFID reader over a serial port configured in JigFactoryIni.
 * WriteReadHex wraps a hex command in a frame made of STX, address, ETX, an additive checksum and
 * CR, sends it with Write, and then calls Read. Read takes a four-byte header, uses its last byte
 * to size the rest of the frame, fetches that through ByteRead, and rejects the reply when the
 * header marks it as NACK. ByteRead polls on a background task until the requested number of bytes
 * is buffered. The public properties return fixed codes as hex text, the same form WriteReadHex
 * takes for its command.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using LanteVo.Common;

namespace LanteVo
{
    /// <summary>
    /// Rfid Command Class
    /// </summary>
    public class RfidCommand : SerialBase
    {
        #region Command Condition

        public string MultiTagertRwCmd { get { return "81"; } }

        public string MultiTagertPolling { get { return "01"; } }

        public string OptionUid { get { return "01"; } }

        /// <summary>
        /// Four hex digits, so this code makes up two bytes once converted.
        /// </summary>
        public string FeliCaSystemCode { get { return "FFFF"; } }

        public string AfiCode { get { return "0000"; } }

        public string TypeACmd { get { return "83"; } }

        public string TypeARead { get { return "20"; } }

        public string TypeAWrite { get { return "21"; } }

        public string TypeAAuth { get { return "23"; } }

        public string TypeAIc { get { return "02"; } }

        public string KeyA { get { return "60"; } }

        #endregion Command Condition

        #region Protected property

        /// <summary>
        /// Jig config value key
        /// </summary>
        protected override string KeyName { get { return "Rfid"; } }

        /// <summary>
        /// Jig config value port name
        /// </summary>
        protected override string PortName { get { return JigFactoryIni.SerialSettings.Rfid.PortName; } }

        #endregion Protected property

        #region Private const field

        /// <summary>
        /// RFID stx data
        /// </summary>
        private readonly string stx = "02";

        /// <summary>
        /// RFID iicincompati data
        /// </summary>
        private readonly string iicincompatiAddress = "00";

        /// <summary>
        /// RFID etx data
        /// </summary>
        private readonly string etx = "03";

        /// <summary>
        /// RFID cr data
        /// </summary>
        private readonly string cr = "0D";

        /// <summary>
        /// RFID header size
        /// </summary>
        private readonly int headerSize = 4;

        /// <summary>
        /// RFID footer size
        /// </summary>
        private readonly int footerSize = 3;

        /// <summary>
        /// Rfid nack data
        /// </summary>
        private readonly byte nack = 0x31;

        #endregion Private const field

        #region Public method

        /// <summary>
        /// Serial connect
        /// </summary>
        /// <returns>A Task returned when the async method is executed</returns>
        public async override Task Connect()
        {
            try
            {
                var serialSet = JigFactoryIni.SerialSettings.Rfid;

                string port = serialSet.PortName;
                // A bad BaudRate makes int.Parse throw, and the catch below reports it as an Rfid
                // open error.
                int baudRate = int.Parse(serialSet.BaudRate);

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
                e.AddMessage("Rfid Open Error.");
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
                e.AddMessage("Rfid Close Error.");
                throw e;
            }
        }

        /// <summary>
        /// Write
        /// </summary>
        /// <param name="cmd">command byte</param>
        /// <returns></returns>
        public async Task Write(byte[] cmd)
        {
            try
            {
                // Discards and logs bytes left over from earlier traffic, so Read starts at the
                // header of this command's reply.
                string dust = SerialPort.ReadExisting();
                JigLogManager.Instance.SetDebugAsync("Dust:" + dust);

                // Logged as space-separated hex, for example 02 00 81 03 86 0D.
                JigLogManager.Instance.SetInfoAsync("CMD:" + BitConverter.ToString(cmd).Replace("-", " "));

                ThrowIfSerialNotOpened();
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
        /// Read
        /// </summary>
        /// <param name="timeoutMs">Read timeout(millisec) default 45000</param>
        /// <returns>response byte</returns>
        public async Task<byte[]> Read(int timeoutMs = 45000)
        {
            try
            {
                byte[] iniBuf = new byte[headerSize];
                // ByteRead is called without a timeout here, so each part of the reply waits up to
                // its 5000 ms default.
                iniBuf = await ByteRead(headerSize);


                // Response data size
                int dataSize = iniBuf[headerSize - 1] + footerSize;

                // Example: a header ending in 0x05 gives dataSize 5 + 3 = 8, so the whole frame is
                // 4 + 8 = 12 bytes.
                byte[] resBuf = new byte[headerSize + dataSize];

                // The header goes first, and the body is then placed after it at offset
                // headerSize.
                Buffer.BlockCopy(iniBuf, 0, resBuf, 0, iniBuf.Length);

                byte[] endBuf = new byte[dataSize];
                endBuf = await ByteRead(dataSize);

                Buffer.BlockCopy(endBuf, 0, resBuf, headerSize, endBuf.Length);

                // The third header byte is compared with 0x31 only after the full frame is read,
                // so the rest of the reply is consumed and the whole frame can appear in the error
                // message.
                if (iniBuf[2] == nack)
                {
                    var msg = "Command Response is NG. Detail: " + BitConverter.ToString(resBuf).Replace("-", " ");
                    JigLogManager.Instance.SetErrorAsync(msg);
                    // Caught below and wrapped in a JigCustomException.
                    throw new FormatException(msg);
                }

                JigLogManager.Instance.SetInfoAsync("Response:" + BitConverter.ToString(resBuf).Replace("-", " "));

                return resBuf;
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
        /// Write and Read Hex
        /// </summary>
        /// <param name="cmd">command hex string</param>
        /// <returns></returns>
        public async Task<byte[]> WriteReadHex(string cmd)
        {
            try
            {
                // Example: cmd 81 gives the text 020081.
                string hex = stx + iicincompatiAddress + cmd;
                // The checksum covers STX, address, command and ETX: for 020081 it adds 02, 00, 81
                // and 03 to get 0x86.
                string bcc = CheckSum(hex);
                // Frame order is payload, ETX, checksum, CR; for the example that gives
                // 02008103860D.
                string writeCode = hex + etx + bcc + cr;

                await Write(writeCode.HexChange2Byte());

                // The reply is read straight after the write, with no pause in between.
                return await Read(45000);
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
        /// Serial Byte read
        /// </summary>
        /// <param name="size">reading byte size</param>
        /// <param name="timeoutMs">Read timeout(millisec) default 5000</param>
        /// <returns></returns>
        private async Task<byte[]> ByteRead(int size, int timeoutMs = 5000)
        {
            try
            {
                // Response data
                byte[] res = new byte[size];
                // The source is registered with JigTaskMonitor together with the task, and the
                // loop checks its token on every pass.
                var cts = new CancellationTokenSource();

                Task task = Task.Run(async () =>
                {
                    var timer = new Stopwatch();

                    // With timeoutMs 0 the stopwatch never starts, so ElapsedMilliseconds stays 0
                    // and the check below never fires.
                    if (timeoutMs != 0) timer.Start();
                    else JigLogManager.Instance.SetDebugAsync("Timeout Infinity.");

                    while (true)
                    {
                        cts.Token.ThrowIfCancellationRequested();

                        // Timeout error.
                        if (timer.ElapsedMilliseconds > timeoutMs)
                        {
                            var msg = "RFID command timeout.";
                            JigLogManager.Instance.SetErrorAsync(msg);
                            throw new TimeoutException(msg);
                        }

                        // Waits until all size bytes are buffered before a single Read, so a short
                        // delivery just keeps the loop polling until the timeout.
                        if (SerialPort.BytesToRead >= size)
                        {
                            SerialPort.Read(res, 0, size);

                            break;
                        }

                        // A 1 ms pause between polls keeps the loop from spinning.
                        await Task.Delay(1);
                    }
                }, cts.Token);

                // Always registered with true, whatever timeoutMs is.
                await JigTaskMonitor.AddTaskCancelToken(task, cts, GetType().FullName, "ByteRead", true);
                await task;

                return res;
            }
            catch (Exception ex)
            {
                // Timeout, cancellation and port errors are all wrapped here, so Read receives a
                // JigCustomException and passes it on unchanged.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Command CheckSum
        /// </summary>
        /// <param name="cmd">command hex string</param>
        /// <returns></returns>
        private string CheckSum(string cmd)
        {
            try
            {
                // ETX is appended before summing, so callers pass the frame text without it.
                string res = cmd + etx;
                string bcc = string.Empty;
                uint sum = 0;

                for (int i = 0; i < res.Length; i += 2)
                {
                    // Each pair of hex characters is one byte value; an odd length or a non-hex
                    // character throws, and the error is wrapped below.
                    sum += Convert.ToUInt32(res.Substring(i, 2), 16);
                }

                // Only the low two hex digits of the sum remain, so 0x186 gives 86; PadLeft turns
                // a sum below 0x10, such as 0xA, into 0A.
                string str = Convert.ToString((long)sum, 16).PadLeft(2, '0');
                bcc = str.Substring(str.Length - 2, 2);

                // Convert.ToString with base 16 writes lower-case digits, so the checksum is
                // upper-cased, for example ab becomes AB.
                return bcc.ToUpper();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        #endregion Private method
    }
}
