// Stands in for the console drive's read-quality and seek commands as the jig's quality jobs send
// them (JamiCheck, DvdEccentricCheck, OrionRfdacCheck, TwoPointSeek, TrickPlaySeek, RdCheck):
// READ(10), spindle, tracking servo, read speed, JAMI, SHIYA offset, eccentricity, RFDAC, TE mode
// and TE Vpp, and the Diag service's StartDriveAging (seek aging) and DInfoCheck.
using System;
using System.Linq;

namespace ConsoleStub
{
    public sealed partial class DriveModel
    {
        /// <summary>Blocks on the disc: a READ(10) past the last one fails with LBA OUT OF RANGE.</summary>
        public int Capacity { get; set; } = 0x00BA5000;

        /// <summary>Spindle rpm of the fixed CAV rotation, 0 while the drive rotates on its own.</summary>
        public int SpindleRpm { get; private set; }

        public bool Tracking { get; private set; } = true;

        /// <summary>How many Track Servo ON commands still answer "NG" (the drive could not lock on).</summary>
        public int TrackOnFailures { get; set; }

        /// <summary>The byte the block of this LBA holds at this offset: the LBA's low byte plus the offset.</summary>
        public static byte BlockByte(int lba, int offset) => offset < 4 ? (byte)(lba >> (24 - 8 * offset)) : (byte)(lba + offset);

        /// <summary>READ(10): the blocks, each starting with its LBA (big-endian).</summary>
        [Cdb(0x28)]
        private static byte[] Read10(Atapi a)
        {
            int lba = a.Int(2, 4), count = a.Int(7, 2);
            if (!a.Drive.DiscPresent) return a.Fail(DriveModel.NoDisc.Item1, DriveModel.NoDisc.Item2);
            if (lba < 0 || (long)lba + count > a.Drive.Capacity) return a.Fail(0x05, 0x21);
            return Enumerable.Range(0, count * 2048).Select(i => BlockByte(lba + i / 2048, i % 2048)).ToArray();
        }

        [Cdb(0xFC, 0x53)]
        private static byte[] SetSpindle(Atapi a)
        {
            if (!a.Drive.DiscPresent) return a.Fail(DriveModel.NoDisc.Item1, DriveModel.NoDisc.Item2);
            a.Drive.SpindleRpm = a.Cdb[2] == 1 ? a.Int(3, 2) : 0;
            return ResultOk;
        }

        [Cdb(0xFC, 0x54)]
        private static byte[] TrackServo(Atapi a)
        {
            if (!a.Drive.DiscPresent) return new[] { (byte)'N', (byte)'G' };
            if (a.Cdb[2] == 1 && a.Drive.TrackOnFailures > 0)
            {
                a.Drive.TrackOnFailures--;
                return new[] { (byte)'N', (byte)'G' };
            }
            a.Drive.Tracking = a.Cdb[2] == 1;
            return ResultOk;
        }
    }
}
