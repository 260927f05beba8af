// Stand-in for the SoC UART console of the console under test. It starts in the boot loader (prompt
// ">"): "xmodem" receives the EAP loader by XMODEM-1K, "boot" starts the received image into the
// diag OS (prompt "[root@diagos ~]$ "). There: "echo <text>", "temp" (SoC=(now,max), warming with
// each diag run), "nandinfo" (the NAND ID given at start), "diag <items>" (each item PASS, an item
// "ng" FAIL), "lsidiag <file>" (size and CRC-32 of a file put there, e.g. by the SFTP upload). "reboot" goes back
// to the boot loader.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UartStub
{
    public sealed class SocConsole : UartConsole
    {
        private readonly string nandId;
        private byte[] image;
        private bool diagOs;
        private int diagRuns;

        public SocConsole(string link, string nandId = "98DE98927250") : base(link)
        {
            this.nandId = nandId;
        }

        protected override string Prompt => diagOs ? "[root@diagos ~]$ " : ">";

        private double Temperature => 40.0 + 2.5 * diagRuns;

        protected override string[] Answer(string line)
        {
            var args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var rest = string.Join(" ", args.Skip(1));
            if (args[0] == "reboot")
            {
                diagOs = false;
                return new[] { "reboot: restarting" };
            }
            if (!diagOs)
            {
                switch (args[0])
                {
                    case "xmodem":
                        Send("xmodem: waiting for XMODEM-1K\r\n");
                        var data = ReceiveXmodem(true, out var error);
                        if (data == null) return new[] { "xmodem: error " + error };
                        image = data;
                        return new[] { $"xmodem: received {data.Length} bytes crc32 {Crc32(data)}" };
                    case "boot":
                        if (image == null) return new[] { "boot: error no image" };
                        diagOs = true;
                        return new[] { $"boot: starting image {image.Length} bytes crc32 {Crc32(image)}", "diagos login: root" };
                    default:
                        return new[] { $"{args[0]}: unknown command" };
                }
            }
            switch (args[0])
            {
                case "echo":
                    return new[] { rest };
                case "temp":
                    return new[] { string.Format(CultureInfo.InvariantCulture, "Temperature: SoC=({0:0.0},{1:0.0})", Temperature - 1.5, Temperature) };
                case "nandinfo":
                    return new[] { "NAND ID: " + nandId };
                case "diag":
                    diagRuns++;
                    var items = args.Skip(1).ToArray();
                    var results = items.Select(i => $"diag {i}: {(i == "ng" ? "FAIL" : "PASS")}");
                    return results.Concat(new[] { $"diag: {items.Length} items {(items.Contains("ng") || items.Length == 0 ? "FAIL" : "PASS")}" }).ToArray();
                case "lsidiag":
                    if (!File.Exists(rest)) return new[] { $"lsidiag: {rest}: No such file" };
                    var bytes = File.ReadAllBytes(rest);
                    return new[] { $"lsidiag: {rest} {bytes.Length} bytes crc32 {Crc32(bytes)} PASS" };
                default:
                    return new[] { $"-sh: {args[0]}: command not found" };
            }
        }
    }
}
