// Stands in for the console drive's servo and calibration commands as the jig's servo jobs send
// them (DvdServoAdjust, BdTlServoAdjust, DvdDiscJudgeAdjust, FbSaTiltCal, FbsaCalResult,
// InitialOffset, DppBalanceAdjustResult, AfeGainCheck, BcaReadStatusCheck) and other jobs reuse:
// DISC DET STUDY (FC 2E), SERVO ADJUST (FC 30), ADJUST FBSA (FC 31), ADJUST TILT (FC 32),
// GET SPECIFIC VARIABLE (FC 33), GET AD (FC 34), GET DPP BALANCE (FC 35), GET AFE GAIN (FC 36),
// GET BCA READ STATUS (FC 37), HEROIC SETTING (FC 38), ZALVIRIO SET READ SPEED (FC 39) and
// GET ACCESS TIME (FC 3A). Vendor replies: bytes 0-1 the result ("OK", "NG"), then the fields.
using System;
using System.Linq;

namespace ConsoleStub
{
    public sealed partial class DriveModel
    {
        /// <summary>DISC DET STUDY: focus-error time, PI time and PI level of the disc's surface, drive temperature.</summary>
        public int DiscDetFeTime { get; set; } = 1500;
        public int DiscDetPiTime { get; set; } = 300;
        public int DiscDetPiLevel { get; set; } = 0x8000;
        public int DiscDetTemp { get; set; } = 40;

        /// <summary>How many HEROIC SETTINGs ran (the BCA status reports it as the AFE setting number).</summary>
        public int HeroicSettings { get; private set; }

        /// <summary>Speed type and speed of the last ZALVIRIO SET READ SPEED.</summary>
        public (int type, int speed) ZalvirioSpeed { get; private set; }

        /// <summary>How many next accesses still decelerate (GET ACCESS TIME answers 1 and counts down).</summary>
        public int Decelerations { get; set; }

        /// <summary>Write/read check flags of the TI2060 driver's registers (0: all read back as written).</summary>
        public int DriverSifCheckFlag { get; set; }

        /// <summary>The disc's best focus balance (signed), spherical aberration and tilt for layers L0 to L2.</summary>
        public int[] FbOptimum { get; } = { 3, -2, 1 };
        public int[] SaOptimum { get; } = { 300, 320, 340 };
        public int[] TiltOptimum { get; } = { 5, -4, 2 };

        /// <summary>Layer the pickup is on: the one of the last PSN an adjustment named.</summary>
        private int servoLayer;

        /// <summary>FB and SA the ADJUST FBSAs found, fine for L0 to L2 then rough for L0 to L2.</summary>
        private readonly int[,] fbsaMemory = new int[6, 2];

        /// <summary>A PSN's layer: 0x2000000 PSNs a layer, L2 the last.</summary>
        private static int LayerOf(int psn) => Math.Min(2, psn >> 25);

        /// <summary>GET SPECIFIC VARIABLE FbsaCalResult: FB (1 byte) and SA (2 bytes) a layer, fine then rough.</summary>
        private byte[] FbsaMemory() => Enumerable.Range(0, 6).SelectMany(i => Be(fbsaMemory[i, 0], 1).Concat(Be(fbsaMemory[i, 1], 2))).ToArray();

        private static byte[] Ng => new[] { (byte)'N', (byte)'G' };

        private static bool IsDvd(Atapi a) => a.Drive.Media.StartsWith("DVD");

        private static byte[] Be(int value, int width) => Enumerable.Range(0, width).Select(i => (byte)(value >> (8 * (width - 1 - i)))).ToArray();

        /// <summary>DISC DET STUDY: the counts asked for, the times and level of the disc and the temperature.</summary>
        [Cdb(0xFC, 0x2E)]
        private static byte[] DiscDetStudy(Atapi a)
        {
            if (!a.Drive.DiscPresent) return a.Fail(NoDisc.Item1, NoDisc.Item2);
            var reply = new byte[32];
            (a.Cdb[2] == 1 == IsDvd(a) ? ResultOk : Ng).CopyTo(reply, 0);
            reply[4] = a.Cdb[4];
            reply[5] = a.Cdb[5];
            // The sled further out meets the surface later: 1 count a 16 steps of sled offset.
            Be(a.Drive.DiscDetFeTime + a.Int(7, 2) / 16, 2).CopyTo(reply, 10);
            Be(a.Drive.DiscDetPiLevel, 2).CopyTo(reply, 14);
            Be(a.Drive.DiscDetPiTime, 2).CopyTo(reply, 22);
            Be(a.Drive.DiscDetTemp, 2).CopyTo(reply, 30);
            return reply;
        }

        [Cdb(0xFC, 0x33)]
        private static byte[] GetSpecificVariable(Atapi a)
        {
            switch (a.Cdb[2])
            {
                case 0x01: return ResultOk.Concat(a.Drive.FbsaMemory()).ToArray();
                case 0x02: return ResultOk.Concat(Be(a.Drive.DriverSifCheckFlag, 2)).ToArray();
                default: return a.Fail(0x05, 0x24); // INVALID FIELD IN CDB
            }
        }

        [Cdb(0xFC, 0x38)]
        private static byte[] HeroicSetting(Atapi a)
        {
            if (!a.Drive.DiscPresent) return Ng;
            a.Drive.HeroicSettings++;
            return ResultOk;
        }

        [Cdb(0xFC, 0x39)]
        private static byte[] ZalvirioSetReadSpeed(Atapi a)
        {
            a.Drive.ZalvirioSpeed = (a.Cdb[2], a.Int(3, 2));
            return ResultOk;
        }

        [Cdb(0xFC, 0x3A)]
        private static byte[] GetAccessTime(Atapi a)
        {
            if (!a.Drive.DiscPresent) return a.Fail(NoDisc.Item1, NoDisc.Item2);
            bool decelerated = a.Drive.Decelerations > 0;
            if (decelerated) a.Drive.Decelerations--;
            return ResultOk.Concat(new[] { (byte)(decelerated ? 1 : 0) }).ToArray();
        }
    }
}
