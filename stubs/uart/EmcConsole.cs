// Stand-in for the EMC UART console of the console under test (prompt ">"). A command may end in
// ":XX", XX the low byte of its ASCII sum in two hex digits: then it is checked (a wrong sum gets
// "NG checksum") and every reply line carries its own ":XX". Commands: "ver" (size and CRC-32 of the
// firmware received last), "fwload" (receives firmware by XMODEM, checksum mode), "nvswrite <addr>
// <hex>", "nvsread <addr> <size>" (unwritten bytes read FF), "errlog <NN>" (entry NN of the error
// log: every NG answer given is logged with its code, time, and count).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UartStub
{
    public sealed class EmcConsole : UartConsole
    {
        private readonly Dictionary<uint, byte> nvs = new Dictionary<uint, byte>();
        private readonly List<string> errors = new List<string>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private byte[] firmware = new byte[0];

        public EmcConsole(string link) : base(link)
        {
        }

        protected override string Prompt => ">";

        public static string Sum(string text) => (Encoding.ASCII.GetBytes(text).Sum(b => b) & 0xFF).ToString("X2");

        protected override string[] Answer(string line)
        {
            var sep = line.LastIndexOf(':');
            var summed = sep >= 0 && sep == line.Length - 3 && int.TryParse(line.Substring(sep + 1), NumberStyles.HexNumber, null, out _);
            string[] replies;
            if (summed && !string.Equals(Sum(line.Substring(0, sep)), line.Substring(sep + 1), StringComparison.OrdinalIgnoreCase))
            {
                replies = new[] { Ng(1, "NG checksum") };
            }
            else
            {
                replies = Run(summed ? line.Substring(0, sep) : line);
            }
            return summed ? replies.Select(r => r + ":" + Sum(r)).ToArray() : replies;
        }

        private string[] Run(string command)
        {
            var args = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (args[0])
                {
                    case "ver":
                        return new[] { $"OK ver fw {firmware.Length} {Crc32(firmware)}" };
                    case "fwload":
                        Send("OK fwload ready\r\n");
                        var data = ReceiveXmodem(false, out var error);
                        if (data == null) return new[] { Ng(2, "NG fwload " + error) };
                        firmware = data;
                        return new[] { $"OK fwload {data.Length} {Crc32(data)}" };
                    case "nvswrite":
                        var at = Convert.ToUInt32(args[1], 16);
                        var bytes = Enumerable.Range(0, args[2].Length / 2).Select(i => Convert.ToByte(args[2].Substring(i * 2, 2), 16)).ToArray();
                        for (var i = 0; i < bytes.Length; i++) nvs[at + (uint)i] = bytes[i];
                        return new[] { $"OK nvswrite {args[1]} {bytes.Length}" };
                    case "nvsread":
                        var from = Convert.ToUInt32(args[1], 16);
                        var read = Enumerable.Range(0, Convert.ToInt32(args[2], 16)).Select(i => nvs.TryGetValue(from + (uint)i, out var b) ? b : (byte)0xFF);
                        return new[] { $"OK nvsread {args[1]} {string.Concat(read.Select(b => b.ToString("X2")))}" };
                    case "errlog":
                        var no = Convert.ToInt32(args[1], 16);
                        var entry = no < errors.Count ? errors[no] : "FFFFFFFF FFFFFFFF FFFFFFFF FFFFFFFF FFF FFFF FFFF FFFF";
                        return new[] { $"OK errlog {args[1]} {entry}" };
                    default:
                        return new[] { Ng(3, $"NG {args[0]} unknown") };
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is OverflowException || ex is ArgumentException)
            {
                return new[] { Ng(4, $"NG {args[0]} bad arguments") };
            }
        }

        /// <summary>Logs an NG answer: code, seconds since start, power state, cause, count, then fixed fields.</summary>
        private string Ng(int code, string reply)
        {
            errors.Insert(0, $"{code:X8} {(int)clock.Elapsed.TotalSeconds:X8} 00000001 {code:X8} {errors.Count + 1:X3} 0000 0028 0019");
            return reply;
        }
    }
}
