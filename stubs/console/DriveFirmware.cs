// Stands in for the console's drive as the jig's connect/firmware jobs reach it (DriveConnect, ReleaseFwCheck,
// FwProductVerWrite, GetTraceability, EraseDriveHistory, EmBootFirmwareWrite, Reset): INQUIRY, TEST UNIT READY,
// MODE SELECT(10), LOG SENSE, WRITE BUFFER mode 5 (hot reset), vendor FC 01-06, and the Diag service's
// MountDrive, UnmountDrive, GetDriveInformation and UpdateDriveFirmware.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ConsoleStub
{
    public sealed partial class DriveModel
    {
        public string Vendor { get; set; } = "JIGDRIVE";
        public string Product { get; set; } = "BD-5000 OPTICAL";
        /// <summary>Product revision (INQUIRY bytes 32-35).</summary>
        public string Revision { get; set; } = "1062";
        /// <summary>Vendor-specific firmware version (INQUIRY bytes 36-55), ending in the firmware mode (RC/RT).</summary>
        public string FwVersion { get; set; } = "0001A_20260101_BD1RC";
        /// <summary>Release firmware: it knows no vendor (VU) command.</summary>
        public bool ReleaseFw { get; set; }
        /// <summary>False: no firmware yet (GetDriveInformation answers no version until UpdateDriveFirmware).</summary>
        public bool FwWritten { get; set; } = true;
        /// <summary>The product version written by SetProductVersion (null: none yet).</summary>
        public byte[] ProductVersion { get; set; }
        public byte[] Generation { get; set; } = { 0x01, 0x0A };
        public string DriveSerial { get; set; } = "0123456789ABCDEF0123";
        public string OpSerial { get; set; } = "A1B2C3D4E5F60708";
        public string OpId { get; set; } = "00001234";
        public string BuLot { get; set; } = "20260101";
        public byte[] SoftVersion { get; set; } = { 1, 0, 0, 3 };
        /// <summary>Process, board, motor driver and loading type IDs.</summary>
        public byte[] Ids { get; set; } = { 0x03, 0x21, 0x02, 0x01 };
        public byte[] DiscTimeStamp { get; set; } = { 0x20, 0x26, 0x01, 0x01, 0x00, 0x01 };
        public byte Bgs { get; private set; }
        /// <summary>The drive's history (LOG SENSE page 0x30; errors also on 0x31): opcode, sense key, asc, ascq.</summary>
        public List<byte[]> History { get; } = new List<byte[]>();
        /// <summary>Reported once by the next TEST UNIT READY or LOG SENSE (e.g. 06/29/00 after a reset).</summary>
        public (uint, uint, uint)? UnitAttention { get; set; }
        /// <summary>TEST UNIT READY answers 02/04/01 (becoming ready) until then.</summary>
        public DateTime ReadyAt { get; set; }
        private int vuStep;
        private byte? resetBuffer;

        private static byte[] Ascii(string s, int n) => Encoding.ASCII.GetBytes(s.PadRight(n).Substring(0, n));
        private static byte[] Hex(string s) => Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray();

        private static byte[] Refuse(Atapi a, uint key, uint asc, uint ascq = 0)
        {
            a.Drive.History.Add(new[] { a.Cdb[0], (byte)key, (byte)asc, (byte)ascq });
            return a.Fail(key, asc, ascq);
        }

        private static bool Attention(Atapi a)
        {
            if (!(a.Drive.UnitAttention is var (k, asc, ascq))) return false;
            a.Drive.UnitAttention = null;
            a.Fail(k, asc, ascq);
            return true;
        }

        [Cdb(0x12)]
        private static byte[] Inquiry(Atapi a)
        {
            var d = a.Drive;
            return new byte[] { 0x05, 0x80, 0x00, 0x32, 51, 0, 0, 0 }
                .Concat(Ascii(d.Vendor, 8)).Concat(Ascii(d.Product, 16)).Concat(Ascii(d.Revision, 4)).Concat(Ascii(d.FwVersion, 20)).ToArray();
        }

        [Cdb(0x00)]
        private static byte[] TestUnitReady(Atapi a)
        {
            if (Attention(a)) return null;
            if (!a.Drive.DiscPresent) return a.Fail(NoDisc.Item1, NoDisc.Item2, NoDisc.Item3);
            return DateTime.Now < a.Drive.ReadyAt ? a.Fail(0x02, 0x04, 0x01) : new byte[0];
        }

        /// <summary>Mode parameter header (10) then pages; page 0x2D's first byte names the buffer a hot reset may use.</summary>
        [Cdb(0x55)]
        private static byte[] ModeSelect(Atapi a)
        {
            var data = a.Data ?? new byte[0];
            if (data.Length != a.Int(7, 2) || data.Length < 8) return Refuse(a, 0x05, 0x1A); // PARAMETER LIST LENGTH ERROR
            for (int i = 8 + (data[6] << 8 | data[7]); i + 1 < data.Length; i += 2 + data[i + 1])
            {
                if ((data[i] & 0x3F) != 0x2D || i + 2 >= data.Length) return Refuse(a, 0x05, 0x26); // INVALID FIELD IN PARAMETER LIST
                a.Drive.resetBuffer = data[i + 2];
            }
            return new byte[0];
        }

        /// <summary>WRITE BUFFER mode 5 on the buffer MODE SELECT page 0x2D permitted: hot reset.</summary>
        [Cdb(0x3B, 0x05)]
        private static byte[] HotReset(Atapi a)
        {
            var d = a.Drive;
            if (d.resetBuffer != a.Cdb[2]) return Refuse(a, 0x05, 0x24); // INVALID FIELD IN CDB
            d.resetBuffer = null;
            d.vuStep = 0;
            d.UnitAttention = (0x06, 0x29, 0x00);
            d.History.Add(new byte[] { 0x3B, 0x06, 0x29, 0x00 });
            return new byte[0];
        }

        [Cdb(0x4D)]
        private static byte[] LogSense(Atapi a)
        {
            if (Attention(a)) return null;
            int page = a.Cdb[2] & 0x3F;
            if (page != 0x30 && page != 0x31) return a.Fail(0x05, 0x24);
            var entries = a.Drive.History.Where(e => page == 0x30 || e[1] != 0).ToList();
            var parameters = entries.SelectMany((e, i) => Be(i + 1, 2).Concat(new byte[] { 0x01, (byte)e.Length }).Concat(e)).ToArray();
            return new[] { (byte)page, (byte)0 }.Concat(Be(parameters.Length, 2)).Concat(parameters).ToArray();
        }

        /// <summary>VU permit: First then Second (or Permit); release firmware knows no VU command.</summary>
        [Cdb(0xFC, 0x01)]
        private static byte[] VuInit(Atapi a)
        {
            var d = a.Drive;
            if (d.ReleaseFw) return Refuse(a, 0x05, 0x20); // INVALID COMMAND OPERATION CODE
            if (a.Cdb[2] == 2 && d.vuStep != 1) { d.vuStep = 0; return Refuse(a, 0x05, 0x2C); } // COMMAND SEQUENCE ERROR
            d.vuStep = a.Cdb[2] == 1 ? 1 : 2;
            return new byte[0];
        }

        /// <summary>Writes the product version of the firmware (its revision as BCD) once; another one is refused (0x0002).</summary>
        [Cdb(0xFC, 0x02)]
        private static byte[] SetProductVersion(Atapi a)
        {
            var d = a.Drive;
            var version = Hex(d.Revision);
            var error = d.ProductVersion != null && !d.ProductVersion.SequenceEqual(version) ? 2 : 0;
            if (error == 0) d.ProductVersion = version;
            return ResultOk.Concat(Be(error, 2)).Concat(d.ProductVersion).ToArray();
        }

        [Cdb(0xFC, 0x03)]
        private static byte[] TraceabilityInfo(Atapi a)
        {
            var d = a.Drive;
            return ResultOk.Concat(d.Generation).Concat(Hex(d.DriveSerial)).Concat(Hex(d.OpSerial)).Concat(Hex(d.OpId)).Concat(Hex(d.BuLot))
                .Concat(d.SoftVersion).Concat(Ascii(d.FwVersion, 20)).Concat(d.Ids).ToArray();
        }

        [Cdb(0xFC, 0x04)]
        private static byte[] EraseDriveHistory(Atapi a)
        {
            a.Drive.History.Clear();
            return ResultOk.Concat(Be(0, 2)).ToArray();
        }

        /// <summary>Mode 1 (BGS on/off): 0 = off, 0x10 | delay (0 = auto) = on; else result "NG".</summary>
        [Cdb(0xFC, 0x05)]
        private static byte[] BgsSetting(Atapi a)
        {
            if (a.Cdb[2] != 1 || (a.Cdb[3] != 0 && (a.Cdb[3] & 0xF0) != 0x10)) return Encoding.ASCII.GetBytes("NG");
            a.Drive.Bgs = a.Cdb[3];
            return ResultOk;
        }

        [Cdb(0xFC, 0x06)]
        private static byte[] GetDiscInfo(Atapi a)
        {
            var d = a.Drive;
            if (!d.DiscPresent) return a.Fail(NoDisc.Item1, NoDisc.Item2, NoDisc.Item3);
            if (!d.Media.StartsWith("BD")) return a.Fail(0x05, 0x30, 0x02); // CANNOT READ MEDIUM - INCOMPATIBLE FORMAT
            return ResultOk.Concat(d.DiscTimeStamp).ToArray();
        }

        [Handles("Diag", "MountDrive")]
        [Handles("Diag", "UnmountDrive")]
        private static Reply Mount(Request r) => Reply.Done();

        [Handles("Diag", "GetDriveInformation")]
        private static Reply GetDriveInformation(Request r)
        {
            var d = Of(r.Server);
            return Reply.Done(new Dictionary<string, object>
            {
                ["fwVersion"] = d.FwWritten ? d.Revision : "", ["generation"] = $"{d.Generation[0]:X2}.{d.Generation[1]:X2}",
                ["driveSerial"] = d.DriveSerial, ["opid"] = d.OpId, ["opSerial"] = d.OpSerial,
            });
        }

        /// <summary>An EM boot (or main) image written makes the drive's firmware present; an empty one is refused.</summary>
        [Handles("Diag", "UpdateDriveFirmware")]
        private static Reply UpdateDriveFirmware(Request r)
        {
            var d = Of(r.Server);
            var image = r.Bytes("emBootFirmware") ?? r.Bytes("mainFirmware");
            lock (d)
            {
                if (image == null || image.Length == 0)
                {
                    return Reply.Error(0x00000002, new Dictionary<string, object> { ["senseKey"] = 5u, ["asc"] = 0x26u, ["ascq"] = 0u, ["status"] = "error" });
                }
                d.FwWritten = true;
                d.History.Add(new byte[] { 0x3B, 0, 0, 0 });
            }
            return Reply.Done(new Dictionary<string, object> { ["senseKey"] = 0u, ["asc"] = 0u, ["ascq"] = 0u, ["status"] = "finished" }).Run(1);
        }
    }
}
