// Stands in for the line PLC (a MELSEC-type CPU reached over Ethernet) that LanteVo's Plc and Robo*
// commands drive: MC protocol, 3E frames, binary code, on 127.0.0.1. Commands: bulk read 0401
// (word and bit units), bulk write 1401 (word units), random write 1402 (bit units). Devices: B, M
// (bit) and D, W, SW (word). It keeps one memory per device; every answer is worked out from the
// request and that memory. The memory is set from script lines (see Apply), from a file at the start,
// from standard input while running, or in-process with Set/Get.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace PlcStub
{
    public sealed class McServer : IDisposable
    {
        // name -> (device code, bit device, address written in hex)
        private static readonly Dictionary<string, (byte code, bool bit, bool hex)> Devices = new Dictionary<string, (byte, bool, bool)>
        {
            { "B", (0xA0, true, true) }, { "M", (0x90, true, false) },
            { "D", (0xA8, false, false) }, { "W", (0xB4, false, true) }, { "SW", (0xB5, false, true) },
        };

        private readonly Dictionary<(byte code, int no), ushort> memory = new Dictionary<(byte, int), ushort>();
        private readonly List<(Cell when, ushort value, List<(Cell cell, ushort[] values)> then, bool held)> rules = new List<(Cell, ushort, List<(Cell, ushort[])>, bool)>();
        private readonly TcpListener listener;

        /// <summary>
        /// Every request frame received, header and body, in order.
        /// </summary>
        public List<byte[]> Frames { get; } = new List<byte[]>();

        public McServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public static int Main(string[] args)
        {
            // PlcStub.exe <factoryIni.json> [script]
            using (var server = ForSettings(args[0]))
            {
                if (args.Length > 1)
                {
                    server.Apply(File.ReadAllText(args[1]));
                }
                Console.WriteLine("PLC stand-in on " + server.listener.LocalEndpoint);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    server.Apply(line);
                }
                // With no more input (e.g. started with < /dev/null) it serves until stopped.
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        /// <summary>
        /// A stand-in on the port networkSettings.plc.port of the program's factoryIni.json.
        /// </summary>
        public static McServer ForSettings(string factoryIni) => new McServer(int.Parse(
            Regex.Match(File.ReadAllText(factoryIni), "\"plc\"\\s*:\\s*\\{[^}]*\"port\"\\s*:\\s*(\\d+)").Groups[1].Value));

        /// <summary>
        /// Script lines, '#' starts a comment. "SW300.0=1 D7000=0x12" sets cells now;
        /// "when SW100.1=1: SW300.0=1 SW300.1=0" sets cells each time a write (of the jig or a
        /// script line) makes the condition true (again). A cell is a device, an address (hex for B, W, SW, else decimal;
        /// "0x" forces hex) and, for a word, ".bit" (0-15) for one of its bits. A value may be a list
        /// for consecutive words ("D100=1,0x12") or "text" (see Values).
        /// </summary>
        public void Apply(string script)
        {
            lock (memory)
            {
                foreach (var raw in script.Split('\n'))
                {
                    var line = raw.Split('#')[0].Trim();
                    var m = Regex.Match(line, @"^when\s+(\S+?)\s*=\s*(\S+)\s*:(.*)$");
                    if (m.Success)
                    {
                        var when = Cell.Parse(m.Groups[1].Value);
                        var value = Number(m.Groups[2].Value);
                        rules.Add((when, value, Pairs(m.Groups[3].Value), Read(when) == value));
                    }
                    else
                    {
                        Pairs(line).ForEach(p => Write(p.cell, p.values));
                    }
                }
                RunRules();
            }
        }

        public void Set(string cell, int value) => Apply(cell + "=" + value);

        public int Get(string cell)
        {
            lock (memory)
            {
                return Read(Cell.Parse(cell));
            }
        }

        public void Dispose() => listener.Stop();

        private static List<(Cell cell, ushort[] values)> Pairs(string text) =>
            Regex.Matches(text, "(\\S+?)\\s*=\\s*(\"[^\"]*\"|\\S+)").Cast<Match>().Select(m => (Cell.Parse(m.Groups[1].Value), Values(m.Groups[2].Value))).ToList();

        /// <summary>
        /// "1,0x12" gives words for consecutive addresses; "text" gives its ASCII, two characters a
        /// word, the first in the low byte, ending in a 0 byte when the length is odd.
        /// </summary>
        private static ushort[] Values(string text) => text.StartsWith("\"")
            ? Enumerable.Range(0, (text.Length - 1) / 2).Select(i => (ushort)(text[2 * i + 1] | (2 * i + 2 < text.Length - 1 ? text[2 * i + 2] << 8 : 0))).ToArray()
            : text.Split(',').Select(Number).ToArray();

        private static ushort Number(string text) =>
            (ushort)(text.StartsWith("0x") ? Convert.ToInt32(text.Substring(2), 16) : int.Parse(text));

        private ushort Word(byte code, int no) => memory.TryGetValue((code, no), out var v) ? v : (ushort)0;

        private ushort Read(Cell c) => c.Bit < 0 ? Word(c.Code, c.No) : (ushort)((Word(c.Code, c.No) >> c.Bit) & 1);

        private void Write(Cell c, ushort[] values)
        {
            for (var i = 0; i < values.Length; i++)
            {
                memory[(c.Code, c.No + i)] = c.Bit < 0 ? values[i] : (ushort)(Word(c.Code, c.No) & ~(1 << c.Bit) | (values[i] != 0 ? 1 << c.Bit : 0));
            }
        }

        /// <summary>
        /// Fires the rules whose condition has turned true since they last fired, until none does.
        /// </summary>
        private void RunRules()
        {
            for (var pass = 0; pass < 100; pass++)
            {
                var fired = false;
                for (var i = 0; i < rules.Count; i++)
                {
                    var r = rules[i];
                    var now = Read(r.when) == r.value;
                    if (now && !r.held)
                    {
                        r.then.ForEach(p => Write(p.cell, p.values));
                        fired = true;
                    }
                    rules[i] = (r.when, r.value, r.then, now);
                }
                if (!fired)
                {
                    return;
                }
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        var header = ReadExactly(stream, 9);
                        var body = ReadExactly(stream, header[7] | header[8] << 8);
                        lock (Frames)
                        {
                            Frames.Add(header.Concat(body).ToArray());
                        }
                        var reply = Answer(header, body);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (Exception)
                {
                    // The jig closed the connection.
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var done = 0; done < count;)
            {
                var n = stream.Read(buffer, done, count - done);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                done += n;
            }
            return buffer;
        }

        /// <summary>
        /// One 3E binary exchange. header: subheader 50 00, network, PC, unit I/O (2), station,
        /// length (2, LE); body: timer (2), command (2), subcommand (2), data. The reply has
        /// subheader D0 00, the same route, its length, the end code and the data; an error reply
        /// carries the route, command and subcommand of the request after the end code.
        /// </summary>
        public byte[] Answer(byte[] header, byte[] body)
        {
            ushort end;
            var data = new List<byte>();
            lock (memory)
            {
                end = header[0] != 0x50 || header[1] != 0x00 || body.Length < 6 ? (ushort)0xC059 : Execute(body, data);
                if (end == 0)
                {
                    RunRules();
                }
            }
            if (end != 0)
            {
                data.Clear();
                data.AddRange(header.Skip(2).Take(5));
                data.AddRange(body.Skip(2).Take(4));
            }
            var reply = new List<byte> { 0xD0, 0x00 };
            reply.AddRange(header.Skip(2).Take(5));
            reply.AddRange(BitConverter.GetBytes((ushort)(data.Count + 2)));
            reply.AddRange(BitConverter.GetBytes(end));
            reply.AddRange(data);
            return reply.ToArray();
        }

        private ushort Execute(byte[] b, List<byte> data)
        {
            var command = b[2] | b[3] << 8;
            var bitUnits = (b[4] | b[5] << 8) == 1;
            if (command == 0x1402 && bitUnits)
            {
                // count, then count x (device number 3, code 1, ON/OFF 1)
                for (var i = 0; i < b[6]; i++)
                {
                    var o = 7 + i * 5;
                    var dev = Device(b[o + 3]);
                    if (dev == null || !dev.Value.bit)
                    {
                        return 0xC05B;
                    }
                    memory[(b[o + 3], No(b, o))] = (ushort)(b[o + 4] != 0 ? 1 : 0);
                }
                return b.Length == 7 + b[6] * 5 ? (ushort)0 : (ushort)0xC061;
            }
            if ((command != 0x0401 && command != 0x1401) || b.Length < 12 || (command == 0x1401 && bitUnits))
            {
                return 0xC059;
            }
            var no = No(b, 6);
            var code = b[9];
            var points = b[10] | b[11] << 8;
            var device = Device(code);
            if (device == null)
            {
                return 0xC05B;
            }
            var isBit = device.Value.bit;
            if (bitUnits && !isBit)
            {
                return 0xC05C;
            }
            // A word unit of a bit device is 16 bits from the device number, lowest bit first.
            Func<int, ushort> readWord = i => isBit ? (ushort)Enumerable.Range(0, 16).Sum(k => (Word(code, no + i * 16 + k) & 1) << k) : Word(code, no + i);
            if (command == 0x0401 && bitUnits)
            {
                // two points a byte, the first in the high nibble
                for (var i = 0; i < points; i += 2)
                {
                    data.Add((byte)((Word(code, no + i) & 1) << 4 | (i + 1 < points ? Word(code, no + i + 1) & 1 : 0)));
                }
                return 0;
            }
            if (command == 0x0401)
            {
                for (var i = 0; i < points; i++)
                {
                    data.AddRange(BitConverter.GetBytes(readWord(i)));
                }
                return 0;
            }
            if (b.Length != 12 + points * 2)
            {
                return 0xC061;
            }
            for (var i = 0; i < points; i++)
            {
                var value = (ushort)(b[12 + i * 2] | b[13 + i * 2] << 8);
                if (isBit)
                {
                    for (var k = 0; k < 16; k++)
                    {
                        memory[(code, no + i * 16 + k)] = (ushort)((value >> k) & 1);
                    }
                }
                else
                {
                    memory[(code, no + i)] = value;
                }
            }
            return 0;
        }

        private static int No(byte[] b, int o) => b[o] | b[o + 1] << 8 | b[o + 2] << 16;

        private static (byte code, bool bit, bool hex)? Device(byte code) =>
            Devices.Values.Where(d => d.code == code).Cast<(byte, bool, bool)?>().FirstOrDefault();

        private struct Cell
        {
            public byte Code;
            public int No;
            public int Bit;

            public static Cell Parse(string text)
            {
                var m = Regex.Match(text, @"^([A-Z]+)(0x)?([0-9A-Fa-f]+)(?:\.(\d+))?$");
                if (!m.Success || !Devices.TryGetValue(m.Groups[1].Value, out var dev))
                {
                    throw new FormatException("Not a PLC cell: " + text);
                }
                var hex = dev.hex || m.Groups[2].Success;
                return new Cell
                {
                    Code = dev.code,
                    No = hex ? Convert.ToInt32(m.Groups[3].Value, 16) : int.Parse(m.Groups[3].Value),
                    Bit = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : -1,
                };
            }
        }
    }
}
