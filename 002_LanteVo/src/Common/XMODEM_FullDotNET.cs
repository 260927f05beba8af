using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading.Tasks;

namespace LanteVo.Common.XMODEM_FullDotNET
{
    /// <summary>
    /// XMODEMの種類
    /// </summary>
    public enum Variants
    {
        /// <summary>
        /// 128バイトブロック(SOH) + 1バイトのチェックサム。受信側のNAKで開始
        /// </summary>
        XModemChecksum,

        /// <summary>
        /// 1024バイトブロック(STX) + CRC-16。受信側の'C'で開始
        /// </summary>
        XModem1K,
    }

    /// <summary>
    /// XMODEM送信 <br/>
    /// Sends data to an XMODEM receiver through an open serial port. The port must be used by
    /// nothing else during the transfer, since the receiver's replies are read straight from it.
    /// Timeouts, a cancel from the receiver and too many NAKs end the transfer with an exception.
    /// </summary>
    internal class XModemSender
    {
        #region Constants

        private const byte SOH = 0x01; // 128バイトブロックの先頭
        private const byte STX = 0x02; // 1024バイトブロックの先頭
        private const byte EOT = 0x04; // 送信終了
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const byte CAN = 0x18; // 中止
        private const byte CRC = 0x43; // 'C' : CRC-16での開始要求
        private const byte PAD = 0x1A; // 最終ブロックの埋め草

        // Receivers repeat the start request every few seconds until a sender answers.
        private const int StartTimeoutMs = 60000; // 開始要求待ち(ms)
        private const int ResponseTimeoutMs = 10000; // ACK/NAK待ち(ms)
        private const int MaxRetry = 10; // 1ブロックあたりの再送回数

        #endregion

        private readonly SerialPort serialPort;

        public XModemSender(SerialPort serialPort)
        {
            this.serialPort = serialPort;
        }

        /// <summary>
        /// データを送信する <br/>
        /// The last block is padded with 0x1A; empty data sends only EOT.
        /// </summary>
        /// <param name="data">送信データ</param>
        /// <param name="variant">XMODEMの種類</param>
        public async Task Send(byte[] data, Variants variant)
        {
            var is1K = variant == Variants.XModem1K;
            var blockSize = is1K ? 1024 : 128;

            // 受信側の開始要求を待つ
            await WaitStart(is1K ? CRC : NAK);

            // Start requests repeated while waiting would otherwise be taken as the reply to
            // the first block.
            serialPort.DiscardInBuffer();

            byte blockNumber = 1;
            for (var offset = 0; offset < data.Length; offset += blockSize)
            {
                var packet = MakePacket(data, offset, blockSize, blockNumber, is1K);
                await SendWithRetry(packet, $"Block {blockNumber}");
                blockNumber++; // 255の次は0
            }

            // 送信終了
            await SendWithRetry(new byte[] { EOT }, "EOT");
        }

        /// <summary>
        /// 受信側の開始要求を待つ <br/>
        /// Other bytes are ignored: a receiver that asks for CRC first and then falls back to NAK
        /// starts a checksum transfer at its NAK.
        /// </summary>
        private async Task WaitStart(byte start)
        {
            var res = await ReadUntil(StartTimeoutMs, start, CAN);
            if (res == null)
            {
                var msg = $"XMODEM start request timeout. / Wait : 0x{start:X2}";
                JigLogManager.Instance.SetErrorAsync(msg);
                throw new TimeoutException(msg);
            }

            if (res == CAN)
            {
                ThrowCanceled("start");
            }

            JigLogManager.Instance.SetDebugAsync($"XMODEM start request received. / 0x{start:X2}");
        }

        /// <summary>
        /// 送信してACKを待つ。NAKなら再送
        /// </summary>
        private async Task SendWithRetry(byte[] packet, string name)
        {
            for (var retry = 0; retry <= MaxRetry; retry++)
            {
                serialPort.Write(packet, 0, packet.Length);

                var res = await ReadUntil(ResponseTimeoutMs, ACK, NAK, CAN);
                if (res == ACK)
                {
                    return;
                }

                if (res == CAN)
                {
                    ThrowCanceled(name);
                }

                if (res == null)
                {
                    Abort();
                    var msg = $"XMODEM response timeout. / {name}";
                    JigLogManager.Instance.SetErrorAsync(msg);
                    throw new TimeoutException(msg);
                }

                // NAK
                JigLogManager.Instance.SetWarnAsync($"XMODEM NAK received, resend. / {name} / Retry : {retry + 1}");
            }

            Abort();
            var msgRetry = $"XMODEM retry over. / {name} / Retry : {MaxRetry}";
            JigLogManager.Instance.SetErrorAsync(msgRetry);
            throw new InvalidOperationException(msgRetry);
        }

        /// <summary>
        /// 指定のバイトのどれかを待つ(それ以外は読み捨て)。タイムアウトならnull
        /// </summary>
        private async Task<byte?> ReadUntil(int timeoutMs, params byte[] wanted)
        {
            var timer = Stopwatch.StartNew();
            while (true)
            {
                var remain = timeoutMs - (int)timer.ElapsedMilliseconds;
                var res = await ReadByte(remain);
                if (res == null || Array.IndexOf(wanted, res.Value) >= 0)
                {
                    return res;
                }
            }
        }

        /// <summary>
        /// 1バイト受信。timeoutMs以内に受信がなければnull
        /// </summary>
        private async Task<byte?> ReadByte(int timeoutMs)
        {
            var timer = Stopwatch.StartNew();
            while (timer.ElapsedMilliseconds < timeoutMs)
            {
                if (serialPort.BytesToRead > 0)
                {
                    return (byte)serialPort.ReadByte();
                }
                await Task.Delay(1); // for Async
            }
            return null;
        }

        /// <summary>
        /// 受信側に中止を伝える
        /// </summary>
        private void Abort()
        {
            serialPort.Write(new byte[] { CAN, CAN }, 0, 2);
        }

        private static void ThrowCanceled(string name)
        {
            var msg = $"XMODEM canceled by receiver. / {name}";
            JigLogManager.Instance.SetErrorAsync(msg);
            throw new OperationCanceledException(msg);
        }

        /// <summary>
        /// ブロック作成 <br/>
        /// SOH/STX, block number, its complement, the data padded with 0x1A, then the checksum
        /// (1 byte) or the CRC-16 (2 bytes, high byte first).
        /// </summary>
        private static byte[] MakePacket(byte[] data, int offset, int blockSize, byte blockNumber, bool isCrc)
        {
            var packet = new byte[3 + blockSize + (isCrc ? 2 : 1)];
            packet[0] = (blockSize == 1024) ? STX : SOH;
            packet[1] = blockNumber;
            packet[2] = (byte)~blockNumber;

            var count = Math.Min(blockSize, data.Length - offset);
            Array.Copy(data, offset, packet, 3, count);
            for (var i = 3 + count; i < 3 + blockSize; i++)
            {
                packet[i] = PAD;
            }

            if (isCrc)
            {
                var crc = Crc16(packet, 3, blockSize);
                packet[3 + blockSize] = (byte)(crc >> 8);
                packet[4 + blockSize] = (byte)crc;
            }
            else
            {
                byte sum = 0;
                for (var i = 3; i < 3 + blockSize; i++)
                {
                    sum += packet[i];
                }
                packet[3 + blockSize] = sum;
            }

            return packet;
        }

        /// <summary>
        /// CRC-16 (多項式 0x1021, 初期値 0)
        /// </summary>
        private static ushort Crc16(byte[] buf, int offset, int count)
        {
            ushort crc = 0;
            for (var i = offset; i < offset + count; i++)
            {
                crc ^= (ushort)(buf[i] << 8);
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
