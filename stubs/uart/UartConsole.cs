// Stand-in for a UART console of the console under test (base of the SoC and EMC consoles): a
// pseudo-terminal pair made by socat, the program's end at the link path, this end at
// "<link>.dev". Commands are lines ending in CR or LF, each answered by reply lines (CR LF) and the
// prompt; an XMODEM receiver takes files in checksum (start NAK, 128-byte SOH blocks) or 1K (start
// 'C', 1024-byte STX blocks, CRC-16) mode and checks each block's number, complement and sum.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace UartStub
{
    public abstract class UartConsole : IDisposable
    {
        private const byte SOH = 0x01, STX = 0x02, EOT = 0x04, ACK = 0x06, NAK = 0x15, CAN = 0x18;

        private readonly string link;
        private readonly Process socat;
        private readonly FileStream dev;
        // Held open so the program's end never counts as closed: socat would end at its close.
        private readonly FileStream keep;
        private readonly BlockingCollection<byte> input = new BlockingCollection<byte>();
        private volatile bool running = true;

        protected UartConsole(string link)
        {
            this.link = link;
            // Links left by an earlier socat that was killed would be taken for the new ones.
            RemoveLinks();
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={link} pty,raw,echo=0,link={link}.dev") { UseShellExecute = false });
            var sw = Stopwatch.StartNew();
            while (!(File.Exists(link) && File.Exists(link + ".dev")) && sw.ElapsedMilliseconds < 5000) Thread.Sleep(20);
            try
            {
                keep = new FileStream(link, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                dev = new FileStream(link + ".dev", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
            new Thread(ReadLoop) { IsBackground = true }.Start();
            new Thread(CommandLoop) { IsBackground = true }.Start();
        }

        protected abstract string Prompt { get; }

        /// <summary>The reply lines to one command line.</summary>
        protected abstract string[] Answer(string line);

        /// <summary>Each file received by XMODEM, padding removed.</summary>
        public ConcurrentQueue<byte[]> Received { get; } = new ConcurrentQueue<byte[]>();

        private void ReadLoop()
        {
            var buf = new byte[4096];
            while (running)
            {
                int n;
                try { n = dev.Read(buf, 0, buf.Length); }
                catch (Exception) { if (running) { Thread.Sleep(10); continue; } return; }
                for (var i = 0; i < n; i++) input.Add(buf[i]);
                if (n == 0) Thread.Sleep(10);
            }
        }

        private void CommandLoop()
        {
            var line = new StringBuilder();
            while (running)
            {
                if (!input.TryTake(out var b, 100)) continue;
                if (b != '\r' && b != '\n') { line.Append((char)b); continue; }
                if (line.Length == 0) continue;
                var text = line.ToString();
                line.Clear();
                // One write: the prompt has no line end, so it must not reach the program glued to
                // the next reply.
                Send(string.Concat(Answer(text).Select(reply => reply + "\r\n")) + Prompt);
            }
        }

        protected void Send(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            Send(bytes);
        }

        private void Send(params byte[] bytes)
        {
            lock (dev) { dev.Write(bytes, 0, bytes.Length); dev.Flush(); }
        }

        private int Take(int timeoutMs) => input.TryTake(out var b, timeoutMs) ? b : -1;

        /// <summary>
        /// Receives one file by XMODEM: the start request every second (at most 30), then blocks until
        /// EOT. Returns the data, or null with the reason.
        /// </summary>
        protected byte[] ReceiveXmodem(bool oneK, out string error)
        {
            var data = new MemoryStream();
            byte expected = 1;
            int first = -1;
            for (var i = 0; i < 30 && first < 0; i++)
            {
                Send(oneK ? (byte)'C' : NAK);
                first = Take(1000);
            }
            for (var head = first; ; head = Take(10000))
            {
                if (head == EOT) { Send(ACK); break; }
                if (head < 0 || head == CAN) { error = head < 0 ? "timeout" : "canceled"; return null; }
                var size = head == STX ? 1024 : head == SOH ? 128 : 0;
                if (size == 0) continue;
                var block = new byte[2 + size + (oneK ? 2 : 1)];
                var got = 0;
                for (int c; got < block.Length && (c = Take(1000)) >= 0; got++) block[got] = (byte)c;
                var sumOk = oneK ? Crc16(block, 2, size) == (block[2 + size] << 8 | block[3 + size])
                    : block.Skip(2).Take(size).Aggregate(0, (s, x) => (s + x) & 0xFF) == block[2 + size];
                if (got < block.Length || (block[0] ^ block[1]) != 0xFF || !sumOk || (block[0] != expected && block[0] != (byte)(expected - 1)))
                {
                    Send(NAK);
                    continue;
                }
                if (block[0] == expected)
                {
                    data.Write(block, 2, size);
                    expected++;
                }
                Send(ACK);
            }
            var bytes = data.ToArray();
            var length = bytes.Length;
            while (length > 0 && bytes[length - 1] == 0x1A) length--;
            bytes = bytes.Take(length).ToArray();
            Received.Enqueue(bytes);
            error = null;
            return bytes;
        }

        private static int Crc16(byte[] buf, int offset, int count)
        {
            var crc = 0;
            for (var i = offset; i < offset + count; i++)
            {
                crc ^= buf[i] << 8;
                for (var bit = 0; bit < 8; bit++) crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return crc;
        }

        /// <summary>CRC-32 (IEEE) as eight hex digits, for the replies that name a received image.</summary>
        protected static string Crc32(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= b;
                for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (~crc).ToString("X8");
        }

        public void Dispose()
        {
            running = false;
            try { socat.Kill(); socat.WaitForExit(5000); } catch (Exception) { }
            dev?.Dispose();
            keep?.Dispose();
            RemoveLinks();
        }

        private void RemoveLinks()
        {
            File.Delete(link);
            File.Delete(link + ".dev");
        }
    }
}
