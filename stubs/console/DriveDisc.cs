// Stands in for the disc side of the console's optical drive (part of the drive model of Drive.cs):
// the slot loader and spindle (START STOP UNIT 0x1B: stop, start, eject, load), the times the drive
// measured for them (vendor FC 20 loading data, FC 21 stop time, FC 22 startup time), reduced loader
// voltage (FC 23), FT spindle mode (FC 24), sled home (FC 25), and the disc named by Media as GET EVENT
// STATUS NOTIFICATION (0x4A), GET CONFIGURATION (0x46), READ DISC INFORMATION (0x51) and READ DISC
// STRUCTURE (0xAD, format 0) report it.
using System;
using System.Linq;
using System.Threading;

using static ConsoleStub.DriveModel;

namespace ConsoleStub
{
    public sealed partial class DriveModel
    {
        /// <summary>Times the loader and spindle take at full voltage (ms); a reduced voltage stretches them.</summary>
        public int LoadMs { get; set; } = 1500;
        public int EjectMs { get; set; } = 800;
        public int StopMs { get; set; } = 600;
        public int StartupMs { get; set; } = 2500;

        /// <summary>Loader flag bits 3-0 the drive keeps: Chkmiss, DiscOut mask, DiscIn mask, chk mask.</summary>
        public byte LoaderFlags { get; set; }

        /// <summary>A disc sits in the slot: ejected and not yet taken by the operator.</summary>
        public bool DiscInSlot { get; set; }

        /// <summary>The operator takes an ejected disc from the slot after this many ms (negative: never).</summary>
        public int TakeMs { get; set; } = 500;

        /// <summary>The sled motor does not move: sled home answers "NG".</summary>
        public bool SledJammed { get; set; }

        public bool DiscSpinning { get; internal set; } = true;
        public int VoltageRate { get; set; } = 100;
        public bool SpindleFtMode { get; internal set; }

        // The last measured times (ms) and whether the media changed since the last event poll.
        internal int loadTime, ejectTime, stopTime, startupTime;
        internal bool mediaChanged;
        internal Timer take;

        /// <summary>The operator pushes a disc into the slot; the loader pulls it in.</summary>
        public void Insert()
        {
            lock (this) LoadDisc();
        }

        internal int Scaled(int ms) => ms * 100 / VoltageRate;

        internal void LoadDisc()
        {
            DiscInSlot = false;
            if (!DiscPresent)
            {
                DiscPresent = mediaChanged = true;
                loadTime = Scaled(LoadMs);
                startupTime = Scaled(StartupMs);
                // Not ready (02/04/01) until started up; then the media change is reported once.
                ReadyAt = DateTime.Now.AddMilliseconds(startupTime);
                UnitAttention = (0x06, 0x28, 0x00);
            }
            DiscSpinning = true;
        }

        internal void StopDisc()
        {
            if (DiscSpinning) stopTime = Scaled(StopMs);
            DiscSpinning = false;
        }
    }

    /// <summary>The disc commands of the drive model.</summary>
    internal static class DriveDisc
    {
        /// <summary>The disc as Media names it ("BD-ROM_SL", "BD-R_DL", "DVD+R_DL_A", "DVD-RW_SL"; "BD" or "DVD" alone: ROM, one layer).</summary>
        private static (bool bd, string kind, int layers) Disc(DriveModel d)
        {
            var parts = d.Media.Split('_');
            var bd = parts[0].StartsWith("BD");
            var kind = parts[0].Substring(bd ? 2 : 3);
            return (bd, kind == "" ? "-ROM" : kind, Math.Max(1, Array.IndexOf(new[] { "SL", "DL", "TL", "QL" }, parts.ElementAtOrDefault(1)) + 1));
        }

        private static bool Rewritable(DriveModel d) => new[] { "-RE", "-RW", "+RW", "-RAM" }.Contains(Disc(d).kind);

        private static int Profile((bool bd, string kind, int layers) disc) => disc.bd ? disc.kind == "-R" ? 0x41 : disc.kind == "-RE" ? 0x43 : 0x40
            : disc.kind switch { "-R" => disc.layers > 1 ? 0x15 : 0x11, "-RAM" => 0x12, "-RW" => 0x13, "+RW" => 0x1A, "+R" => disc.layers > 1 ? 0x2B : 0x1B, _ => 0x10 };

        /// <summary>Layer type bits: 1 read-only, 2 recordable, 4 rewritable.</summary>
        private static byte LayerType(DriveModel d) => (byte)(Rewritable(d) ? 4 : Disc(d).kind.EndsWith("R") ? 2 : 1);

        private static byte[] NoDiscFail(Atapi a) => a.Fail(DriveModel.NoDisc.Item1, DriveModel.NoDisc.Item2, DriveModel.NoDisc.Item3);

        [Cdb(0x1B)]
        private static byte[] StartStopUnit(Atapi a)
        {
            var d = a.Drive;
            switch (a.Cdb[4] & 0x03)
            {
                case 0:
                    d.StopDisc();
                    break;
                case 1:
                    if (!d.DiscPresent) return NoDiscFail(a);
                    d.DiscSpinning = true;
                    break;
                case 2:
                    if (!d.DiscPresent) break;
                    d.StopDisc();
                    d.DiscPresent = false;
                    d.DiscInSlot = d.mediaChanged = true;
                    d.ejectTime = d.Scaled(d.EjectMs);
                    if (d.TakeMs >= 0) d.take = new Timer(_ => { lock (d) d.DiscInSlot = false; }, null, d.TakeMs, Timeout.Infinite);
                    break;
                default:
                    // The disc in the slot, or the one the operator was asked for, is pulled in.
                    d.LoadDisc();
                    break;
            }
            return null;
        }

        [Cdb(0xFC, 0x20)]
        private static byte[] LoadingData(Atapi a)
        {
            var d = a.Drive;
            if (a.Cdb[2] != 0) return a.Fail(0x05, 0x24); // no other eject time type
            var flags = (d.DiscInSlot ? 0x80 : 0) | (d.DiscPresent ? 0x60 : 0) | (d.LoaderFlags & 0x0F);
            return DriveModel.ResultOk.Concat(Be(d.loadTime / 10, 2)).Concat(Be(d.ejectTime / 10, 2)).Concat(new[] { (byte)flags, (byte)0 }).ToArray();
        }

        [Cdb(0xFC, 0x21)]
        private static byte[] StopTime(Atapi a) => DriveModel.ResultOk.Concat(Be(a.Drive.stopTime, 4)).ToArray();

        [Cdb(0xFC, 0x22)]
        private static byte[] StartupTime(Atapi a) => DriveModel.ResultOk.Concat(new byte[4]).Concat(Be(a.Drive.startupTime, 4)).ToArray();

        [Cdb(0xFC, 0x23)]
        private static byte[] ReducedVoltage(Atapi a)
        {
            if (a.Cdb[2] == 0 || a.Cdb[2] > 100) return a.Fail(0x05, 0x24);
            a.Drive.VoltageRate = a.Cdb[2];
            return null;
        }

        [Cdb(0xFC, 0x24)]
        private static byte[] SpindleCtrl(Atapi a)
        {
            if (a.Cdb[2] > 1) return a.Fail(0x05, 0x24);
            a.Drive.SpindleFtMode = a.Cdb[2] == 1;
            return null;
        }

        [Cdb(0xFC, 0x25)]
        private static byte[] SledHome(Atapi a) => a.Drive.SledJammed ? new byte[] { 0x4E, 0x47 } : DriveModel.ResultOk;

        [Cdb(0x4A)]
        private static byte[] EventStatus(Atapi a)
        {
            var d = a.Drive;
            if ((a.Cdb[1] & 1) == 0) return a.Fail(0x05, 0x24); // only polled
            if ((a.Cdb[4] & 0x10) == 0) return new byte[] { 0, 2, 0x80, 0x10 }; // no event of the classes asked
            var code = d.mediaChanged ? d.DiscPresent ? 2 : 3 : 0; // new media, media removal
            d.mediaChanged = false;
            return new byte[] { 0, 6, 0x04, 0x10, (byte)code, (byte)(d.DiscPresent ? 0x02 : 0x00), 0, 0 };
        }

        [Cdb(0x46)]
        private static byte[] Configuration(Atapi a)
        {
            var d = a.Drive;
            var current = d.DiscPresent ? Profile(Disc(d)) : 0;
            // The feature header, then the Profile List feature with the drive's profiles.
            var profiles = new[] { 0x43, 0x41, 0x40, 0x2B, 0x1B, 0x1A, 0x15, 0x14, 0x13, 0x12, 0x11, 0x10 }
                .SelectMany(p => new byte[] { 0, (byte)p, (byte)(p == current ? 1 : 0), 0 }).ToArray();
            var features = new byte[] { 0, 0, 0x03, (byte)profiles.Length }.Concat(profiles).ToArray();
            return Be(4 + features.Length, 4).Concat(new byte[] { 0, 0 }).Concat(Be(current, 2)).Concat(features).ToArray();
        }

        [Cdb(0x51)]
        private static byte[] DiscInformation(Atapi a)
        {
            var d = a.Drive;
            if (!d.DiscPresent) return NoDiscFail(a);
            var info = new byte[34];
            info[1] = 32;
            info[2] = (byte)((Rewritable(d) ? 0x10 : 0) | 0x0E); // erasable, last session complete, disc complete
            info[3] = info[4] = info[5] = info[6] = 1;
            return info;
        }

        [Cdb(0xAD)]
        private static byte[] DiscStructure(Atapi a)
        {
            var d = a.Drive;
            if (!d.DiscPresent) return NoDiscFail(a);
            var disc = Disc(d);
            if ((a.Cdb[1] & 0x0F) != (disc.bd ? 1 : 0)) return a.Fail(0x05, 0x30, 0x02); // CANNOT READ MEDIUM - INCOMPATIBLE FORMAT
            if (a.Cdb[7] != 0 || a.Cdb[6] >= disc.layers) return a.Fail(0x05, 0x24);
            var s = new byte[4 + (disc.bd ? 112 : 2048)];
            Be(s.Length - 2, 2).CopyTo(s, 0);
            if (disc.bd)
            {
                // Disc information unit: "DI", format, disc type identifier, size/class/version, layers.
                s[4] = (byte)'D';
                s[5] = (byte)'I';
                s[6] = 1;
                new[] { (byte)'B', (byte)'D', (byte)(disc.kind == "-R" ? 'R' : disc.kind == "-RE" ? 'W' : 'O') }.CopyTo(s, 12);
                s[15] = 1;
                s[16] = (byte)(disc.layers << 4 | LayerType(d));
                s[17] = (byte)(disc.layers > 2 ? 3 : 1); // channel bit length: 25 GB or 33.4 GB a layer
            }
            else
            {
                // Physical format information: book type, size and rate, layers, track path, layer type; start sector.
                var book = disc.kind switch { "-RAM" => 1, "-R" => 2, "-RW" => 3, "+RW" => 9, "+R" => disc.layers > 1 ? 0xE : 0xA, _ => 0 };
                s[4] = (byte)(book << 4 | 1);
                s[5] = 0x02;
                s[6] = (byte)((disc.layers - 1) << 5 | (disc.layers > 1 ? 0x10 : 0) | LayerType(d));
                Be(0x30000, 4).CopyTo(s, 8);
            }
            return s;
        }
    }
}
