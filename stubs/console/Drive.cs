// Stands in for the console's optical drive as the jig reaches it through the Diag service's
// TransportDriveAtapiCommand{atapiProtocol, atapiCommand, allocationLength, transferData}: the
// CDB is answered by its opcode (vendor opcodes by opcode and byte 1) from the drive's own state,
// with the reply data cut to allocationLength, or status "error" with senseKey/asc/ascq.
// Commands: a static method `static byte[] M(Atapi a)` marked [Cdb(opcode)] or [Cdb(opcode, sub)]
// in any file of this assembly (one file per command group, state in `partial class DriveModel`).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ConsoleStub
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CdbAttribute : Attribute
    {
        public CdbAttribute(byte opcode, int sub = -1) { Key = sub < 0 ? opcode : opcode << 8 | sub; }
        public int Key { get; }
    }

    /// <summary>One ATAPI command as the drive got it.</summary>
    public sealed class Atapi
    {
        public DriveModel Drive { get; internal set; }
        public byte[] Cdb { get; internal set; }
        /// <summary>Data the jig sent (DataOut), or null.</summary>
        public byte[] Data { get; internal set; }
        public uint AllocationLength { get; internal set; }
        internal (uint key, uint asc, uint ascq)? Sense { get; private set; }

        /// <summary>The command ends with CHECK CONDITION and this sense; the handler returns null.</summary>
        public byte[] Fail(uint key, uint asc, uint ascq = 0) { Sense = (key, asc, ascq); return null; }

        /// <summary>Big-endian integer of the CDB bytes [offset, offset + length).</summary>
        public int Int(int offset, int length) => Cdb.Skip(offset).Take(length).Aggregate(0, (v, b) => v << 8 | b);
    }

    /// <summary>The drive's state: what the tests set and what the jig's commands change.</summary>
    public sealed partial class DriveModel
    {
        /// <summary>Sense of a command that needs a disc when none is in: NOT READY, MEDIUM NOT PRESENT.</summary>
        public static readonly (uint, uint, uint) NoDisc = (0x02, 0x3A, 0x00);

        /// <summary>The result bytes a vendor command answers when it succeeded ("OK").</summary>
        public static readonly byte[] ResultOk = { 0x4F, 0x4B };

        public bool DiscPresent { get; set; } = true;

        /// <summary>The disc's media, as the jig's media names start ("BD", "DVD").</summary>
        public string Media { get; set; } = "BD";

        /// <summary>The next command with this opcode (and sub) fails with the sense given.</summary>
        public void FailNext(byte opcode, int sub = -1, (uint key, uint asc, uint ascq)? sense = null)
            => failures[new CdbAttribute(opcode, sub).Key] = sense ?? (0x04, 0x44, 0x00);

        /// <summary>The value as width bytes, big-endian (as the drive answers numbers).</summary>
        public static byte[] Be(long value, int width) => Enumerable.Range(0, width).Select(i => (byte)(value >> (8 * (width - 1 - i)))).ToArray();

        /// <summary>A reply of "OK" followed by the fields.</summary>
        public static byte[] Ok(params byte[][] fields) => ResultOk.Concat(fields.SelectMany(f => f)).ToArray();

        public static DriveModel Of(ConsoleServer server) => (DriveModel)server.State.GetOrAdd("drive", _ => new DriveModel());

        private readonly Dictionary<int, (uint, uint, uint)> failures = new Dictionary<int, (uint, uint, uint)>();

        private static readonly Dictionary<int, Func<Atapi, byte[]>> Commands = typeof(DriveModel).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .SelectMany(m => m.GetCustomAttributes<CdbAttribute>().Select(c => (c.Key, m)))
            .ToDictionary(x => x.Key, x => (Func<Atapi, byte[]>)x.m.CreateDelegate(typeof(Func<Atapi, byte[]>)));

        [Handles("Drive", "Atapi")]
        private static Reply Atapi(Request r)
        {
            var drive = Of(r.Server);
            var a = new Atapi { Drive = drive, Cdb = r.Bytes("atapiCommand") ?? new byte[1], Data = r.Bytes("transferData"), AllocationLength = (uint)(r.Num("allocationLength") ?? 0) };
            int key = a.Cdb.Length > 1 && Commands.ContainsKey(a.Cdb[0] << 8 | a.Cdb[1]) ? a.Cdb[0] << 8 | a.Cdb[1] : a.Cdb[0];
            byte[] data = null;
            lock (drive)
            {
                if (drive.failures.TryGetValue(key, out var sense)) { drive.failures.Remove(key); a.Fail(sense.Item1, sense.Item2, sense.Item3); }
                else if (Commands.TryGetValue(key, out var command)) data = command(a);
                else a.Fail(0x05, 0x20); // ILLEGAL REQUEST, INVALID COMMAND OPERATION CODE
            }
            if (a.Sense is var (k, asc, ascq))
            {
                return Reply.Error(0x00000002, new Dictionary<string, object> { ["allocationLength"] = 0u, ["senseKey"] = k, ["asc"] = asc, ["ascq"] = ascq });
            }
            data = (data ?? new byte[0]).Take((int)Math.Min(a.AllocationLength, int.MaxValue)).ToArray();
            return Reply.Done(new Dictionary<string, object> { ["allocationLength"] = (uint)data.Length, ["transferData"] = data, ["senseKey"] = 0u, ["asc"] = 0u, ["ascq"] = 0u });
        }
    }
}
