// Stands in for the console drive's read-quality and seek commands as the jig's quality jobs send
// them (JamiCheck, DvdEccentricCheck, OrionRfdacCheck, TwoPointSeek, TrickPlaySeek, RdCheck):
// READ(10), read speed, spindle, tracking servo, JAMI and its SHIYA offset, eccentricity, RFDAC,
// TE mode and TE Vpp (vendor FC 50-58), and the Diag service's StartDriveAging (the seek aging whose
// access times grow with the seek distance) and DInfoCheck (the disc information areas read).
using System;
using System.Collections.Generic;
using System.Linq;

using static ConsoleStub.DriveModel;

namespace ConsoleStub
{
    public sealed partial class DriveModel
    {
        /// <summary>Blocks on the disc: a READ(10) or a seek past the last one fails with LBA OUT OF RANGE.</summary>
        public int Capacity { get; set; } = 0x00BA5000;

        public (int type, int speed) ReadSpeed { get; internal set; }

        /// <summary>Spindle rpm of the fixed CAV rotation, 0 while the drive rotates on its own.</summary>
        public int SpindleRpm { get; internal set; }

        public bool Tracking { get; internal set; } = true;

        /// <summary>How many Track Servo ON commands still answer "NG" (the drive could not lock on).</summary>
        public int TrackOnFailures { get; set; }

        /// <summary>JAMI [%] at SHIYA offset 0, and its growth [%] per 1000 of offset either way.</summary>
        public double JamiPercent { get; set; } = 8.0;
        public double JamiShiyaSlope { get; set; } = 1.0;
        public short Shiya { get; internal set; }

        /// <summary>Eccentricity [um].</summary>
        public int Eccentricity { get; set; } = 35;

        public byte BlankHysLow { get; set; } = 0x1A;
        public byte BlankHysHigh { get; set; } = 0x30;

        /// <summary>TE mode (0 DPP, 1 MPP); TE Vpp of DPP and of MPP at the disc's centre; the share of
        /// the MPP Vpp lost per 0x1000000 of PSN outwards (so the TE ratio of inner and outer areas).</summary>
        public int TeMode { get; internal set; }
        public int TeVppDpp { get; set; } = 1000;
        public int TeVppMpp { get; set; } = 800;
        public double TeMppFall { get; set; }

        /// <summary>Seek aging: access time [ms] of a seek = SeekBaseMs + SeekSpanMs * sqrt(distance / Capacity)
        /// (+0..2 ms from trial to trial); the slow-downs a run reports.</summary>
        public int SeekBaseMs { get; set; } = 40;
        public int SeekSpanMs { get; set; } = 80;
        public int SlowDowns { get; set; }
    }

    internal static class DriveQuality
    {
        private static readonly byte[] Ng = { 0x4E, 0x47 };

        private static bool NoDisc(Atapi a)
        {
            if (a.Drive.DiscPresent) return false;
            a.Fail(DriveModel.NoDisc.Item1, DriveModel.NoDisc.Item2, DriveModel.NoDisc.Item3);
            return true;
        }

        /// <summary>READ(10): the blocks, each holding its LBA (big-endian) then bytes counting up from the LBA's low byte.</summary>
        [Cdb(0x28)]
        private static byte[] Read10(Atapi a)
        {
            int lba = a.Int(2, 4), count = a.Int(7, 2);
            if (NoDisc(a)) return null;
            if (lba < 0 || (long)lba + count > a.Drive.Capacity) return a.Fail(0x05, 0x21); // LOGICAL BLOCK ADDRESS OUT OF RANGE
            return Enumerable.Range(0, count * 2048).Select(i => i % 2048 < 4 ? (byte)((lba + i / 2048) >> (24 - 8 * (i % 2048))) : (byte)(lba + i / 2048 + i % 2048)).ToArray();
        }

        [Cdb(0xFC, 0x50)]
        private static byte[] SieSetReadSpeed(Atapi a)
        {
            if (NoDisc(a)) return null;
            a.Drive.ReadSpeed = (a.Cdb[2], a.Int(3, 2));
            return DriveModel.ResultOk;
        }

        [Cdb(0xFC, 0x51)]
        private static byte[] GetJamiValue(Atapi a)
        {
            if (NoDisc(a)) return null;
            var d = a.Drive;
            return Ok(Be((long)Math.Round((d.JamiPercent + d.JamiShiyaSlope * Math.Abs((int)d.Shiya) / 1000) * 10), 2));
        }

        [Cdb(0xFC, 0x52)]
        private static byte[] SetShiya(Atapi a)
        {
            a.Drive.Shiya = (short)a.Int(2, 2);
            return DriveModel.ResultOk;
        }

        [Cdb(0xFC, 0x53)]
        private static byte[] SetSpindle(Atapi a)
        {
            if (NoDisc(a)) return null;
            a.Drive.SpindleRpm = a.Cdb[2] == 1 ? a.Int(3, 2) : 0;
            return DriveModel.ResultOk;
        }

        /// <summary>Track servo ON needs a disc and answers "NG" while TrackOnFailures lasts; OFF always succeeds.</summary>
        [Cdb(0xFC, 0x54)]
        private static byte[] TrackServo(Atapi a)
        {
            var d = a.Drive;
            if (a.Cdb[2] == 1 && (!d.DiscPresent || d.TrackOnFailures-- > 0)) return Ng;
            d.TrackOnFailures = Math.Max(0, d.TrackOnFailures);
            d.Tracking = a.Cdb[2] == 1;
            return DriveModel.ResultOk;
        }

        [Cdb(0xFC, 0x55)]
        private static byte[] MeasureEccentricity(Atapi a) => NoDisc(a) ? null : Ok(Be(a.Drive.Eccentricity, 2));

        [Cdb(0xFC, 0x56)]
        private static byte[] GetRfdac(Atapi a) => Ok(new[] { a.Drive.BlankHysLow, a.Drive.BlankHysHigh });

        /// <summary>The data length, then CDB byte 2 readings of the TE Vpp of the mode set, at the last seek's PSN.</summary>
        [Cdb(0xFC, 0x57)]
        private static byte[] MeasureTeVpp(Atapi a)
        {
            if (NoDisc(a)) return null;
            var d = a.Drive;
            double vpp = d.TeMode == 0 ? d.TeVppDpp : d.TeVppMpp * (1 - d.TeMppFall * d.SeekPsn / (double)0x1000000);
            return Ok(Be(a.Cdb[2] * 2, 2), Enumerable.Range(0, a.Cdb[2]).SelectMany(i => Be((long)Math.Round(vpp) + i % 3 - 1, 2)).ToArray());
        }

        /// <summary>Action 1 sets the TE mode (0 DPP, 1 MPP); any other action or mode answers "NG".</summary>
        [Cdb(0xFC, 0x58)]
        private static byte[] SetTeMode(Atapi a)
        {
            if (a.Cdb[2] != 1 || a.Cdb[3] > 1) return Ng;
            a.Drive.TeMode = a.Cdb[3];
            return DriveModel.ResultOk;
        }

        /// <summary>
        /// Seek aging: agingType 0 seeks between lbaA and lbaB (the A times are those of the seeks to A),
        /// 1 from startLba onwards by lbaSpace (trick play); numberOfTrials seeks, each reading accessLength
        /// blocks. A time over maxAccessTimeSpec or an average over averageAccessTimeSpec ends the run in
        /// error DriveAccessTimeOverError; a seek past the disc in DriveAgingReadError with its sense.
        /// </summary>
        [Handles("Diag", "StartDriveAging")]
        private static Reply StartDriveAging(Request r)
        {
            var d = DriveModel.Of(r.Server);
            bool twoPoint = (r.Num("agingType") ?? 0) == 0;
            long a = r.Num("lbaA") ?? 0, b = r.Num("lbaB") ?? 0, start = r.Num("startLba") ?? 0, space = r.Num("lbaSpace") ?? 0;
            int trials = (int)(r.Num("numberOfTrials") ?? 0), length = (int)(r.Num("accessLength") ?? 0);
            var p = new Dictionary<string, object> { ["senseKey"] = 0u, ["asc"] = 0u, ["ascq"] = 0u, ["isRetried"] = 0, ["maxSlowDownCount"] = d.SlowDowns };
            int code = 0;
            var times = new List<(bool toA, uint ms)>();
            lock (d)
            {
                long at = twoPoint ? b : start;
                for (int i = 0; i < trials; i++)
                {
                    long to = twoPoint ? (i % 2 == 0 ? a : b) : start + (i + 1) * space;
                    if (!d.DiscPresent || to < 0 || to + length > d.Capacity)
                    {
                        var (k, asc, ascq) = d.DiscPresent ? (0x05u, 0x21u, 0u) : DriveModel.NoDisc;
                        (p["senseKey"], p["asc"], p["ascq"], code) = (k, asc, ascq, 0x0EA00751);
                        break;
                    }
                    times.Add((to == a, (uint)(d.SeekBaseMs + d.SeekSpanMs * Math.Sqrt(Math.Abs(to - at) / (double)d.Capacity) + i % 3)));
                    p["lastAccessLba"] = (uint)(at = to);
                }
            }
            void Times(string suffix, IEnumerable<uint> ms)
            {
                if (!ms.Any()) return;
                p["averageAccessTime" + suffix] = (uint)Math.Round(ms.Average(t => t));
                p["maxAccessTime" + suffix] = ms.Max();
                p["minAccessTime" + suffix] = ms.Min();
            }
            if (twoPoint)
            {
                Times("A", times.Where(t => t.toA).Select(t => t.ms));
                Times("B", times.Where(t => !t.toA).Select(t => t.ms));
            }
            else
            {
                Times("", times.Select(t => t.ms));
            }
            p["numberOfTrials"] = (uint)times.Count;
            p["seekTimeLog"] = times.SelectMany(t => Be(t.ms, 2)).ToArray();
            uint max = (uint)(r.Num("maxAccessTimeSpec") ?? uint.MaxValue), ave = (uint)(r.Num("averageAccessTimeSpec") ?? uint.MaxValue);
            if (code == 0 && times.Count > 0 && (times.Max(t => t.ms) > max || p.Where(e => e.Key.StartsWith("averageAccessTime")).Any(e => (uint)e.Value > ave)))
            {
                code = 0x0EA00752;
            }
            return (code == 0 ? Reply.Done(p) : Reply.Error(unchecked((int)0x90000000) | code, p)).Run(1);
        }

        /// <summary>
        /// Reads the disc information areas of type A, B and C/D, each range blocks from its address:
        /// dInfoResult holds per type the address (4 bytes), the speed (2) and 0 read / 1 past the disc;
        /// a read past the disc ends in error with dInfoErrorCode DriveAgingReadError.
        /// </summary>
        [Handles("Diag", "DInfoCheck")]
        private static Reply DInfoCheck(Request r)
        {
            var d = DriveModel.Of(r.Server);
            long range = r.Num("range") ?? 0;
            var areas = new[] { "typeA", "typeB", "typeCandD" }.Select(t => (at: r.Num(t + "Address") ?? 0, speed: r.Num(t + "Speed") ?? 0)).ToArray();
            var bad = areas.Select(t => !d.DiscPresent || t.at + range > d.Capacity).ToArray();
            var p = new Dictionary<string, object> { ["dInfoResult"] = areas.SelectMany((t, i) => Be(t.at, 4).Concat(Be(t.speed, 2)).Concat(new[] { (byte)(bad[i] ? 1 : 0) })).ToArray() };
            if (!bad.Any(b => b)) return Reply.Done(p).Run(1);
            p["dInfoErrorCode"] = 0x0EA00751u;
            return Reply.Error(unchecked((int)0x9EA00751), p).Run(1);
        }
    }
}
