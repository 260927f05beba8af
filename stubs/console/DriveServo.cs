// Stands in for the console drive's servo and calibration commands as the jig's servo jobs send
// them (DvdServoAdjust, BdTlServoAdjust, DvdDiscJudgeAdjust, FbSaTiltCal, FbsaCalResult,
// InitialOffset, DppBalanceAdjustResult, AfeGainCheck, BcaReadStatusCheck) and other jobs reuse:
// DISC DET STUDY (FC 2E), SERVO ADJUST (FC 30), ADJUST FBSA (FC 31), ADJUST TILT (FC 32),
// GET SPECIFIC VARIABLE (FC 33), GET AD (FC 34), GET DPP BALANCE (FC 35), GET AFE GAIN (FC 36),
// GET BCA READ STATUS (FC 37), HEROIC SETTING (FC 38), ZALVIRIO SET READ SPEED (FC 39) and
// GET ACCESS TIME (FC 3A). Vendor replies: bytes 0-1 the result ("OK", "NG"), then the fields.
using System;
using System.Collections.Generic;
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

        /// <summary>A PSN's layer: 0x1000000 PSNs a layer, L2 the last.</summary>
        private static int LayerOf(int psn) => Math.Min(2, psn >> 24);

        /// <summary>GET SPECIFIC VARIABLE FbsaCalResult: FB (1 byte) and SA (2 bytes) a layer, fine then rough.</summary>
        private byte[] FbsaMemory() => Enumerable.Range(0, 6).SelectMany(i => Be(fbsaMemory[i, 0], 1).Concat(Be(fbsaMemory[i, 1], 2))).ToArray();

        /// <summary>
        /// What SERVO ADJUST finds, by its reply fields in order (name, width in bytes): the drive's
        /// values, settable. ThermoTmp is the drive temperature (DiscDetTemp); HomePosOffset grows by
        /// one a 16 steps of the sled position asked for.
        /// </summary>
        public static readonly (string name, int width)[] ServoLayout =
        {
            ("VgaosM", 1), ("VgaosS1", 1), ("VgaosS2", 1), ("AOffset", 2), ("BOffset", 2), ("COffset", 2), ("DOffset", 2),
            ("EOffset", 2), ("FOffset", 2), ("GOffset", 2), ("HOffset", 2), ("KbMfe", 1), ("KsMfe", 1), ("KbSfe", 1), ("KsSfe", 1),
            ("KsfeNorm", 1), ("KfeShift", 1), ("KfeNorm", 1), ("KteShift", 1), ("KteNorm", 1), ("TeBias", 1), ("KbMpp", 1),
            ("KsMpp", 1), ("KbSpp", 1), ("KsSpp", 1), ("TiltMargin", 2), ("XPosMain", 1), ("YPosMain", 1), ("KsppNorm", 1),
            ("KceShift", 1), ("KceNorm", 1), ("CeBias", 1), ("SbadShift", 1), ("SbadNorm", 1), ("RfAtt", 1), ("RfFgagup", 1),
            ("RfAgcGain", 1), ("RfGcdac", 1), ("FcsLoopGain", 2), ("TrkLoopGain", 2), ("Tilt", 1), ("Fb", 1), ("Sa", 2),
            ("HomePosOffset", 2), ("ThermoTmp", 1), ("FeLevel", 1), ("PiLevel", 1), ("SurfPiLevel", 1), ("PiLevelLowGain", 1),
            ("RfvgaFixval", 1), ("RfvgaRealgain", 1), ("RfvgaRealgainIni", 1),
        };

        public Dictionary<string, int> Servo { get; } = new Dictionary<string, int>
        {
            ["VgaosM"] = 5, ["VgaosS1"] = 6, ["VgaosS2"] = 6, ["AOffset"] = 10, ["BOffset"] = -12, ["COffset"] = 8, ["DOffset"] = -6,
            ["EOffset"] = 4, ["FOffset"] = -4, ["GOffset"] = 2, ["HOffset"] = -2, ["KbMfe"] = 3, ["KsMfe"] = 40, ["KbSfe"] = -2,
            ["KsSfe"] = 38, ["KsfeNorm"] = 50, ["KfeShift"] = 3, ["KfeNorm"] = 20, ["KteShift"] = 2, ["KteNorm"] = 30, ["TeBias"] = 1,
            ["KbMpp"] = 2, ["KsMpp"] = 30, ["KbSpp"] = 1, ["KsSpp"] = 28, ["TiltMargin"] = 400, ["XPosMain"] = 1, ["YPosMain"] = -1,
            ["KsppNorm"] = 45, ["KceShift"] = 1, ["KceNorm"] = 25, ["CeBias"] = 0, ["SbadShift"] = 4, ["SbadNorm"] = 10, ["RfAtt"] = 2,
            ["RfFgagup"] = 1, ["RfAgcGain"] = 0x13, ["RfGcdac"] = 100, ["FcsLoopGain"] = 1000, ["TrkLoopGain"] = 1200, ["Tilt"] = 1,
            ["Fb"] = 2, ["Sa"] = 300, ["HomePosOffset"] = 20, ["FeLevel"] = 120, ["PiLevel"] = 150, ["SurfPiLevel"] = 30,
            ["PiLevelLowGain"] = 75, ["RfvgaFixval"] = 64, ["RfvgaRealgain"] = 70, ["RfvgaRealgainIni"] = 50,
        };

        /// <summary>The next SERVO ADJUSTs fail ("NG") with these adjustment numbers and error codes.</summary>
        public Queue<(int adjustNo, int errorCode)> ServoErrors { get; } = new Queue<(int, int)>();

        /// <summary>GET AD: V14 trim (4 bits), ADC gain error (5 bits), ADC offset error (4 bits).</summary>
        public int[] Adc { get; } = { 8, 3, 2 };

        /// <summary>DPP balance the adjustment found for layers L0 to L3.</summary>
        public int[] DppBalance { get; } = { 510, 505, 500, 0 };

        /// <summary>BCA: read status (0: read), the retries it took.</summary>
        public int BcaReadStatus { get; set; }
        public int BcaReadRetries { get; set; }

        private static byte[] Ng => new[] { (byte)'N', (byte)'G' };

        private static bool IsDvd(Atapi a) => a.Drive.Media.StartsWith("DVD");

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

        /// <summary>
        /// SERVO ADJUST: the disc of the media byte (0x01 DVD-ROM, 0x02 BD-ROM TL) must be the one
        /// in, else the SA adjustment (No. 5) fails with 0x1100.
        /// </summary>
        [Cdb(0xFC, 0x30)]
        private static byte[] ServoAdjust(Atapi a)
        {
            var d = a.Drive;
            if (!d.DiscPresent) return a.Fail(NoDisc.Item1, NoDisc.Item2);
            var error = (a.Cdb[8] & 0x7F) == (IsDvd(a) ? 0x01 : 0x02) ? (d.ServoErrors.Count > 0 ? d.ServoErrors.Dequeue() : (0, 0)) : (5, 0x1100);
            var reply = (error.Item2 == 0 ? ResultOk : Ng).Concat(Be(error.Item1, 1)).Concat(Be(error.Item2, 2));
            foreach (var (name, width) in ServoLayout)
            {
                int value = name == "ThermoTmp" ? d.DiscDetTemp : d.Servo[name] + (name == "HomePosOffset" ? a.Int(2, 2) / 16 : 0);
                reply = reply.Concat(Be(value, width));
            }
            d.servoLayer = LayerOf(a.Int(4, 4));
            return reply.ToArray();
        }

        /// <summary>
        /// ADJUST FBSA: fine finds the layer's best FB and SA, rough the same to the nearest 4 and
        /// 16 below, each plus the offsets asked for; the drive keeps them for GET SPECIFIC VARIABLE.
        /// </summary>
        [Cdb(0xFC, 0x31)]
        private static byte[] AdjustFbSa(Atapi a)
        {
            var d = a.Drive;
            if (!d.DiscPresent || a.Cdb[2] < 1 || a.Cdb[2] > 2) return Ng;
            int psn = a.Int(5, 4), layer = psn == 0 ? d.servoLayer : LayerOf(psn);
            bool rough = a.Cdb[2] == 1;
            int fb = (rough ? d.FbOptimum[layer] & ~3 : d.FbOptimum[layer]) + (sbyte)a.Cdb[3];
            int sa = (rough ? d.SaOptimum[layer] & ~15 : d.SaOptimum[layer]) + a.Cdb[4];
            d.servoLayer = layer;
            d.fbsaMemory[layer + (rough ? 3 : 0), 0] = fb;
            d.fbsaMemory[layer + (rough ? 3 : 0), 1] = sa;
            return ResultOk.Concat(Be(fb, 1)).Concat(Be(sa, 2)).ToArray();
        }

        [Cdb(0xFC, 0x32)]
        private static byte[] AdjustTilt(Atapi a)
        {
            if (!a.Drive.DiscPresent || a.Cdb[2] != 1) return Ng;
            a.Drive.servoLayer = LayerOf(a.Int(3, 4));
            return ResultOk.Concat(Be(a.Drive.TiltOptimum[a.Drive.servoLayer], 4)).ToArray();
        }

        /// <summary>GET SPECIFIC VARIABLE: 18 bytes of the variable type's data (FBSA results, or the SIF flag and zeros).</summary>
        [Cdb(0xFC, 0x33)]
        private static byte[] GetSpecificVariable(Atapi a)
        {
            switch (a.Cdb[2])
            {
                case 0x01: return ResultOk.Concat(a.Drive.FbsaMemory()).ToArray();
                case 0x02: return ResultOk.Concat(Be(a.Drive.DriverSifCheckFlag, 2)).Concat(new byte[16]).ToArray();
                default: return a.Fail(0x05, 0x24); // INVALID FIELD IN CDB
            }
        }

        [Cdb(0xFC, 0x34)]
        private static byte[] GetAd(Atapi a) => ResultOk.Concat(a.Drive.Adc.Select(v => (byte)v)).ToArray();

        [Cdb(0xFC, 0x35)]
        private static byte[] GetDppBalance(Atapi a) => ResultOk.Concat(a.Drive.DppBalance.SelectMany(v => Be(v, 2))).ToArray();

        /// <summary>GET AFE GAIN: 16 gain bytes of the media and the layer the pickup is on.</summary>
        [Cdb(0xFC, 0x36)]
        private static byte[] GetAfeGain(Atapi a)
        {
            if (!a.Drive.DiscPresent) return Ng;
            int gain = (IsDvd(a) ? 0x40 : 0x20) + 4 * a.Drive.servoLayer;
            return ResultOk.Concat(new byte[2]).Concat(Enumerable.Range(gain, 16).Select(v => (byte)v)).ToArray();
        }

        /// <summary>GET BCA READ STATUS: the status (1 with no disc), retries and the AFE setting number.</summary>
        [Cdb(0xFC, 0x37)]
        private static byte[] GetBcaReadStatus(Atapi a)
            => ResultOk.Concat(new[] { (byte)(a.Drive.DiscPresent ? a.Drive.BcaReadStatus : 1), (byte)a.Drive.BcaReadRetries, (byte)a.Drive.HeroicSettings }).ToArray();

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
