// Stands in for the drive's hardware diagnostics as the jig's Drive hardware jobs reach them through
// TransportDriveAtapiCommand: the laser IOP/VOP per media (GetViop, FC 60), the motor driver's
// registers (ReadTiRegister, FC 61), the SDRAM test (SdramTest, FC 62) and the OP temperature
// (GetTemp, FC 63). The fan duty goes through the Diag service (DiagHandlers.cs), not the drive.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConsoleStub
{
    public sealed partial class DriveModel
    {
        /// <summary>Laser operating current (mA) at 25 deg. of BD EX2, DVD, BD SL.</summary>
        public int[] LaserIop { get; } = { 45, 38, 42 };

        /// <summary>Laser operating voltage (mV) at 25 deg. of BD EX2, DVD, BD SL.</summary>
        public int[] LaserVop { get; } = { 5200, 2300, 5100 };

        /// <summary>Temperature of the optical pickup (deg.).</summary>
        public short OpTemp { get; set; } = 40;

        /// <summary>The motor driver's register file.</summary>
        public byte[] TiRegisters { get; } = Enumerable.Range(0, 256).Select(i => (byte)(i == 0 ? 0x52 : 0)).ToArray();

        /// <summary>SDRAM size in bytes (32-bit words).</summary>
        public uint SdramSize { get; set; } = 0x2000000;

        /// <summary>Faulty SDRAM words: address -> (bits stuck at 1, bits stuck at 0).</summary>
        public Dictionary<uint, (uint high, uint low)> SdramFaults { get; } = new Dictionary<uint, (uint high, uint low)>();

        private static byte[] Words(params long[] words) => words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray();

        /// <summary>
        /// CDB: mode (1 IOP, 2 VOP), media bits (1 BD EX2, 2 DVD, 4 BD SL), the wait of each. The laser warms by
        /// wait/20 deg. while it waits; IOP rises 1 mA per 5 deg., VOP falls 2 mV per deg. Reply: "OK", OP
        /// temperature, the value of each media after its wait, then the change during the wait (0 if not asked).
        /// </summary>
        [Cdb(0xFC, 0x60)]
        private static byte[] GetViop(Atapi a)
        {
            int mode = a.Cdb[2], media = a.Cdb[3];
            if (mode != 1 && mode != 2 || media == 0 || media > 7) return a.Fail(0x05, 0x24); // INVALID FIELD IN CDB
            var d = a.Drive;
            double At(int m, double t) => mode == 1 ? d.LaserIop[m] + (t - 25) / 5 : d.LaserVop[m] - 2 * (t - 25);
            var values = new long[3];
            var deltas = new long[3];
            for (int m = 0; m < 3; m++)
            {
                if ((media & 1 << m) == 0) continue;
                double heated = d.OpTemp + a.Cdb[4 + m] / 20.0;
                values[m] = (long)Math.Round(At(m, heated));
                deltas[m] = values[m] - (long)Math.Round(At(m, d.OpTemp));
            }
            return ResultOk.Concat(Words(d.OpTemp)).Concat(Words(values)).Concat(Words(deltas)).ToArray();
        }

        [Cdb(0xFC, 0x61)]
        private static byte[] ReadTiRegister(Atapi a) => ResultOk.Concat(new[] { a.Drive.TiRegisters[a.Cdb[2]] }).ToArray();

        /// <summary>
        /// Writes 0, all ones, 55h and AAh patterns over the SDRAM and reads them back. Reply: 00h (no error) or
        /// 01h, the count of words read wrong, the address of the first and the data read there (u32 each).
        /// </summary>
        [Cdb(0xFC, 0x62)]
        private static byte[] SdramTest(Atapi a)
        {
            var errors = (from pattern in new[] { 0u, 0xFFFFFFFFu, 0x55555555u, 0xAAAAAAAAu }
                          from f in a.Drive.SdramFaults.Where(f => f.Key < a.Drive.SdramSize).OrderBy(f => f.Key)
                          let read = (pattern | f.Value.high) & ~f.Value.low
                          where read != pattern
                          select (address: f.Key, read)).ToList();
            var first = errors.FirstOrDefault();
            return new[] { (byte)(errors.Count == 0 ? 0 : 1) }.Concat(Words(errors.Count >> 16, errors.Count, first.address >> 16, first.address, first.read >> 16, first.read)).ToArray();
        }

        [Cdb(0xFC, 0x63)]
        private static byte[] GetTemp(Atapi a) => ResultOk.Concat(Words(a.Drive.OpTemp)).ToArray();
    }
}
