// Stands in for the drive's V-EEPROM and LDD memory as the jig reaches them: READ BUFFER (0x3C)
// and WRITE BUFFER (0x3B) on buffer 0x80 (mode 2) read and write the V-EEPROM; vendor FC 10
// (V-EEPROM initialize), FC 11 (OP data internal expansion), FC 12 (read LDD memory).
using System;
using System.Linq;

namespace ConsoleStub
{
    public sealed partial class DriveModel
    {
        /// <summary>The drive's V-EEPROM: 8 KB, last two bytes the one's complement of the 16-bit sum of the rest.</summary>
        public byte[] Eeprom { get; } = Seal(Enumerable.Repeat((byte)0xFF, 0x2000).ToArray());

        /// <summary>Error code V-EEPROM initialize answers (0: done).</summary>
        public ushort EepromInitError { get; set; }

        /// <summary>LDD memory: write count and the 64-byte OP data block (serial u64, OPID, ..., checksum in the last two bytes).</summary>
        public byte LddWriteCount { get; set; } = 1;

        public byte[] OpData { get; set; } = Seal(BitConverter.GetBytes(123456789012345UL).Reverse().Concat(new byte[] { 0x3A }).Concat(new byte[55]).ToArray());

        /// <summary>Writes the checksum of the block into its last two bytes.</summary>
        public static byte[] Seal(byte[] block)
        {
            var sum = (ushort)~block.Take(block.Length - 2).Sum(b => b);
            block[block.Length - 2] = (byte)(sum >> 8);
            block[block.Length - 1] = (byte)sum;
            return block;
        }

        private static bool Sealed(byte[] block) => ((ushort)~block.Take(block.Length - 2).Sum(b => b)) == (block[block.Length - 2] << 8 | block[block.Length - 1]);

        [Cdb(0x3C)]
        private static byte[] ReadBuffer(Atapi a)
        {
            int offset = a.Int(3, 3), length = a.Int(6, 3);
            if ((a.Cdb[1] & 0x1F) != 2 || a.Cdb[2] != 0x80 || offset + length > a.Drive.Eeprom.Length) return a.Fail(0x05, 0x24);
            return a.Drive.Eeprom.Skip(offset).Take(length).ToArray();
        }

        [Cdb(0x3B)]
        private static byte[] WriteBuffer(Atapi a)
        {
            int offset = a.Int(3, 3), length = a.Int(6, 3);
            var eeprom = a.Drive.Eeprom;
            if ((a.Cdb[1] & 0x1F) != 2 || a.Cdb[2] != 0x80 || offset + length > eeprom.Length) return a.Fail(0x05, 0x24);
            if (a.Data == null || a.Data.Length != length) return a.Fail(0x05, 0x1A); // PARAMETER LIST LENGTH ERROR
            Buffer.BlockCopy(a.Data, 0, eeprom, offset, length);
            // The drive keeps the sum of a partly written V-EEPROM; a write of the checksum bytes stores them as given.
            if (offset + length <= eeprom.Length - 2) Seal(eeprom);
            return null;
        }

        [Cdb(0xFC, 0x10)]
        private static byte[] EepromInitialize(Atapi a)
        {
            var error = a.Drive.EepromInitError;
            if (error == 0)
            {
                for (int i = 0; i < a.Drive.Eeprom.Length; i++) a.Drive.Eeprom[i] = 0xFF;
                Seal(a.Drive.Eeprom);
            }
            return ResultOk.Concat(new[] { (byte)(error >> 8), (byte)error }).ToArray();
        }

        /// <summary>OP data internal expansion: the drive takes its parameters from the V-EEPROM and seals it.</summary>
        [Cdb(0xFC, 0x11)]
        private static byte[] AdjustmentFlashParameter(Atapi a)
        {
            Seal(a.Drive.Eeprom);
            return ResultOk;
        }

        /// <summary>Result, error code (3: OP data checksum NG), write count, OP data.</summary>
        [Cdb(0xFC, 0x12)]
        private static byte[] ReadLddMemory(Atapi a)
        {
            bool ok = Sealed(a.Drive.OpData);
            return (ok ? ResultOk : new byte[] { 0x4E, 0x47 }).Concat(new byte[] { (byte)(ok ? 0 : 3), a.Drive.LddWriteCount }).Concat(a.Drive.OpData).ToArray();
        }
    }
}
