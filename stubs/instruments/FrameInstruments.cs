// Stands in for the binary instruments of the jig: the RFID reader/writer (STX/ETX/BCC frames over
// a MIFARE tag memory), the HDMI tester (STX/ETX/BCC frames, ACK/NAK, data blocks and numbered
// packets) and the PIC board (temperature sensor bytes and the PUM GPIO word).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Instruments
{
    /// <summary>
    /// RFID reader with one tag: frame STX 00 cmd... ETX BCC CR (BCC: low byte of the sum from STX
    /// to ETX). Answer STX 00 status(30 OK / 31 NG) len data ETX BCC CR. 81: polling, answers the
    /// UID. 83 len 23 60 block key: authenticates the block's sector with key A; 83 len 21 block
    /// data: writes 16 bytes; 83 len 20 01 block: reads them (answer data: 83 20, then the block).
    /// Writing or reading a sector not authenticated, a wrong key or a wrong BCC answers NG.
    /// </summary>
    public sealed class Rfid : SerialInstrument
    {
        private readonly List<byte> frame = new List<byte>();
        private readonly byte[] memory = new byte[64 * 16];
        private int authSector = -1;

        public Rfid(string portName) : base(portName) { }

        public byte[] Uid { get; } = { 0x12, 0x34, 0x56, 0x78 };

        /// <summary>Key A of every sector.</summary>
        public byte[] Key { get; set; } = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        public byte[] Block(int address) => memory.Skip(address * 16).Take(16).ToArray();

        protected override void Receive(byte b)
        {
            if (frame.Count == 0 && b != 0x02) return;
            frame.Add(b);
            if (b != 0x0D || frame.Count < 6 || frame[frame.Count - 3] != 0x03) return;
            var f = frame.ToArray();
            frame.Clear();
            int bcc = f.Take(f.Length - 2).Sum(x => x) & 0xFF;
            byte[] reply = bcc == f[f.Length - 2] ? Command(f.Skip(2).Take(f.Length - 5).ToArray()) : null;
            var body = new List<byte> { 0x02, 0x00, (byte)(reply == null ? 0x31 : 0x30), (byte)(reply?.Length ?? 0) };
            body.AddRange(reply ?? new byte[0]);
            body.Add(0x03);
            body.Add((byte)body.Sum(x => x));
            body.Add(0x0D);
            Send(body.ToArray());
        }

        private byte[] Command(byte[] c)
        {
            if (c[0] == 0x81) return new byte[] { 0x81, 0x01 }.Concat(Uid).ToArray();
            if (c[0] != 0x83 || c.Length < 4) return null;
            int block = c[3];
            switch (c[2])
            {
                case 0x23:
                    block = c[4];
                    authSector = c.Skip(5).Take(6).SequenceEqual(Key) ? block / 4 : -1;
                    return authSector < 0 ? null : new byte[] { 0x83, 0x23 };
                case 0x21:
                    if (block / 4 != authSector) return null;
                    Array.Copy(c, 4, memory, block * 16, 16);
                    return new byte[] { 0x83, 0x21 };
                case 0x20:
                    block = c[4];
                    return block / 4 != authSector ? null : new byte[] { 0x83, 0x20 }.Concat(Block(block)).ToArray();
            }
            return null;
        }
    }

    /// <summary>
    /// HDMI tester: command frame STX cmd1 cmd2 parameter ETX BCC (BCC: low byte of the sum from
    /// cmd1 to ETX; the parameter holds no 03), answered ACK (06) or NAK 15, status, error code, ETX, BCC (01: wrong BCC, 02:
    /// unknown command). cmd1 2x sets the parameter of (x, cmd2) and 3x reads it back as one block
    /// STX 10 data ETX BCC (00 when unset; 24 E0, the reset, leaves 34 E0 reading 00); 5x takes
    /// the data sent after it in packets STX 10 len(2) packet-no data ETB|ETX BCC, and 4x sends
    /// that data back in packets of 4 bytes, each awaiting the jig's ACK.
    /// </summary>
    public sealed class HdmiTester : SerialInstrument
    {
        private readonly List<byte> frame = new List<byte>();
        private readonly Dictionary<int, byte[]> values = new Dictionary<int, byte[]>();
        private readonly Queue<byte[]> packets = new Queue<byte[]>();
        private readonly List<byte> upload = new List<byte>();
        private int uploadKey = -1;

        public HdmiTester(string portName) : base(portName) { }

        protected override void Receive(byte b)
        {
            if (frame.Count == 0)
            {
                if (b == 0x06 && packets.Count > 0) Send(packets.Dequeue());
                if (b != 0x02) return;
            }
            frame.Add(b);
            var f = frame.ToArray();
            bool data = f.Length > 1 && f[1] == 0x10;
            if (data ? f.Length < 4 || f.Length < 4 + (f[2] << 8 | f[3]) : f.Length < 4 || f[f.Length - 2] != 0x03)
                return;
            frame.Clear();
            if (f[f.Length - 1] != Sum(f, 1, f.Length - 1)) { Nak(0x01); return; }
            if (data)
            {
                upload.AddRange(f.Skip(5).Take(f.Length - 7));
                if (f[f.Length - 2] == 0x03 && uploadKey >= 0) { values[uploadKey] = upload.ToArray(); uploadKey = -1; }
                Send(0x06);
                return;
            }
            int key = (f[1] & 0x0F) << 8 | f[2];
            byte[] param = f.Skip(3).Take(f.Length - 5).ToArray();
            switch (f[1] >> 4)
            {
                case 2: values[key] = key == 0x4E0 ? new byte[] { 0x00 } : param; Send(0x06); break;
                case 3: Send(0x06); Send(Block(new byte[] { 0x10 }, values.TryGetValue(key, out var v) && v.Length > 0 ? v : new byte[] { 0x00 }, 0x03)); break;
                case 4:
                    Send(0x06);
                    values.TryGetValue(key, out var all);
                    all = all ?? new byte[0];
                    for (int i = 0, n = 0; i == 0 || i < all.Length; i += 4, n++)
                    {
                        var part = all.Skip(i).Take(4).ToArray();
                        packets.Enqueue(Block(new byte[] { 0x10, 0x00, (byte)(part.Length + 3), (byte)n }, part, (byte)(i + 4 >= all.Length ? 0x03 : 0x17)));
                    }
                    Send(packets.Dequeue());
                    break;
                case 5: uploadKey = key; upload.Clear(); Send(0x06); break;
                default: Nak(0x02); break;
            }
        }

        private static byte Sum(byte[] f, int from, int to) => (byte)f.Skip(from).Take(to - from).Sum(x => x);

        private static byte[] Block(byte[] head, byte[] data, byte end)
        {
            var body = head.Concat(data).Concat(new[] { end }).ToArray();
            return new byte[] { 0x02 }.Concat(body).Concat(new[] { Sum(body, 0, body.Length) }).ToArray();
        }

        private void Nak(byte code) => Send(0x15, 0x00, code, 0x03, (byte)(code + 3));
    }

    /// <summary>
    /// PIC board. Temperature sensor commands 55 cmd: 8C (sleep), 90 (assignment) and 01 (request)
    /// are echoed; a request is then answered by the temperature, little-endian in 1/16 degrees
    /// shifted left 4; B4 (reset) is not answered. The temperature rises by 1/16 degree a request.
    /// GPIO: 'G' answers the 16-bit word, 'S' mask value (little-endian) sets the masked pins and
    /// answers the new word.
    /// </summary>
    public sealed class Pic : SerialInstrument
    {
        private readonly List<byte> command = new List<byte>();

        public Pic(string portName) : base(portName) { }

        public double Temperature { get; set; } = 25.0;

        public ushort Gpio { get; private set; } = 0x0001;

        /// <summary>Every GPIO word written, in order.</summary>
        public List<ushort> Writes { get; } = new List<ushort>();

        protected override void Receive(byte b)
        {
            command.Add(b);
            var c = command.ToArray();
            if (c[0] == 0x55 && c.Length == 2)
            {
                if (c[1] != 0xB4) Send(c);
                if (c[1] == 0x01)
                {
                    int raw = (int)Math.Round(Temperature * 16) << 4;
                    Send((byte)raw, (byte)(raw >> 8));
                    Temperature += 0.0625;
                }
            }
            else if (c[0] == 'G') Send((byte)Gpio, (byte)(Gpio >> 8));
            else if (c[0] == 'S' && c.Length == 5)
            {
                int mask = c[1] | c[2] << 8, value = c[3] | c[4] << 8;
                Gpio = (ushort)(Gpio & ~mask | value & mask);
                Writes.Add(Gpio);
                Send((byte)Gpio, (byte)(Gpio >> 8));
            }
            else if (c[0] == 0x55 || c[0] == 'S') return;
            command.Clear();
        }
    }
}
