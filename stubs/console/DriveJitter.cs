// Stands in for the drive's read-quality commands (vendor FC 40-45) as the jig's Jitter, defocus
// margin, BD jitter/SER, DVD jitter/BER and address error rate jobs send them: VU SEEK, jitter
// measure, get/set focus balance, PI/PO (BD: LDC/BIS) error measure and ADIP error measure. The
// jitter grows with the focus balance's distance from the best balance; the error counts are the
// settable rates times the sampling count.
using System;
using System.Linq;

using static ConsoleStub.DriveModel;

namespace ConsoleStub
{
    public sealed partial class DriveModel
    {
        /// <summary>The last PSN a disc holds; a seek or measurement beyond it fails.</summary>
        public int LastPsn { get; set; } = 0x00CA4FFF;

        /// <summary>Where the last VU SEEK went.</summary>
        public int SeekPsn { get; internal set; }

        /// <summary>Focus balance (signed 16-bit) now set, and the one where the jitter is least.</summary>
        public short FocusBalance { get; set; } = 0x0100;
        public short BestFocusBalance { get; set; } = 0x0100;

        /// <summary>Jitter [%] at the best focus balance, and its growth [%] per 0x1000 of offset.</summary>
        public double JitterPercent { get; set; } = 6.0;
        public double DefocusSlope { get; set; } = 4.0;

        /// <summary>BD: LDC and BIS symbol error rates, LDC and BIS correction failures per sample.</summary>
        public double LdcRate { get; set; } = 1e-4;
        public double BisRate { get; set; } = 1e-3;
        public int LdcFails { get; set; }
        public int BisFails { get; set; }

        /// <summary>DVD: PI and PO errors and uncorrectable ones per sample.</summary>
        public int PiErrors { get; set; } = 20;
        public int PiUncorrectable { get; set; }
        public int PoErrors { get; set; } = 2;
        public int PoUncorrectable { get; set; }

        /// <summary>ADIP (STW) address errors: corrected and uncorrectable per sample.</summary>
        public double AdipCorrected { get; set; } = 0.5;
        public double AdipUncorrectable { get; set; } = 0.01;

        /// <summary>The jitter now, as the balance's offset from the best sets it.</summary>
        public double JitterNow => JitterPercent + DefocusSlope * Math.Abs(FocusBalance - BestFocusBalance) / 4096.0;
    }

    /// <summary>The drive's answers to the read-quality commands.</summary>
    internal static class DriveJitter
    {
        /// <summary>True (the command failed with sense) when no disc is in or the CDB's PSN at offset is beyond it.</summary>
        private static bool Off(Atapi a, int offset)
        {
            if (!a.Drive.DiscPresent) a.Fail(DriveModel.NoDisc.Item1, DriveModel.NoDisc.Item2, DriveModel.NoDisc.Item3);
            else if (a.Int(offset, 4) > a.Drive.LastPsn) a.Fail(0x05, 0x21); // LOGICAL BLOCK ADDRESS OUT OF RANGE
            else return false;
            return true;
        }

        [Cdb(0xFC, 0x40)]
        private static byte[] VuSeek(Atapi a)
        {
            if (Off(a, 4)) return null;
            a.Drive.SeekPsn = a.Int(4, 4);
            return DriveModel.ResultOk;
        }

        /// <summary>Raw jitter as the jig converts it back: DC sqrt(raw * 0.038146973), P-Jitter
        /// sqrt(raw / T^2 / 64) * 100 (T = 45 BD, 28 DVD), i-MLSE raw / 100.</summary>
        [Cdb(0xFC, 0x41)]
        private static byte[] JitterMeasure(Atapi a)
        {
            if (Off(a, 3)) return null;
            double j = a.Drive.JitterNow, t = a.Drive.Media.StartsWith("DVD") ? 28 : 45;
            double raw = a.Cdb[2] == 0x00 ? j * j / 0.038146973 : a.Cdb[2] == 0x01 ? j * j / 10000 * t * t * 64 : j * 100;
            return Ok(Be((long)Math.Round(Math.Min(raw, ushort.MaxValue)), 2));
        }

        [Cdb(0xFC, 0x42)]
        private static byte[] GetFb(Atapi a) => Ok(Be(a.Drive.FocusBalance, 2));

        [Cdb(0xFC, 0x43)]
        private static byte[] SetFb(Atapi a)
        {
            a.Drive.FocusBalance = (short)a.Int(2, 2);
            return DriveModel.ResultOk;
        }

        [Cdb(0xFC, 0x44)]
        private static byte[] PioErrorMeasure(Atapi a)
        {
            if (Off(a, 3)) return null;
            var d = a.Drive;
            int n = a.Cdb[7], select = a.Cdb[8];
            if (a.Cdb[2] == 0x00)
            {
                return Ok(Be((long)Math.Round(d.LdcRate * 75392 * n), 4), Be(d.LdcFails * n, 4),
                    Be(select == 0x00 ? (long)Math.Round(d.BisRate * 1488 * n) : d.BisFails * n, 2));
            }
            return select == 0x00 ? Ok(Be(d.PiErrors * n, 2), Be(d.PiUncorrectable * n, 2)) : Ok(Be(d.PoErrors * n, 2), Be(d.PoUncorrectable * n, 2));
        }

        [Cdb(0xFC, 0x45)]
        private static byte[] MeasureAdip(Atapi a)
        {
            if (Off(a, 3)) return null;
            int n = a.Int(7, 4);
            return Ok(Be((long)Math.Round(a.Drive.AdipCorrected * n), 4), Be((long)Math.Round(a.Drive.AdipUncorrectable * n), 4));
        }
    }
}
