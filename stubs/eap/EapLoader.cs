// Stand-in for the EAP loader on the console under test, as LanteVo's EapCommand talks to it: UDP on
// 127.0.0.1, each datagram a 4-byte little-endian offset and a piece of one frame; a frame is the
// 20-byte little-endian header (packet size 3, version 1, source 2, destination 2, protocol 4,
// sequence 4, option, group, type, code) and the payload (mode 4, then the request's fields).
// Requests: Auth1 0x14 (answers a fresh challenge), Auth2 0x16 (accepts a non-empty answer after a
// challenge; the signature is the auth server's and is not checked here), WrMem 0x12 (stores the
// bytes at the address), GetSha1 0x18 (SHA-1 of a range, which must be fully written), Diag 0x1A
// (starts when authenticated and something was written). The reply goes back to the sender in one
// datagram: type + 1, option 1, payload reserved 4, result 4 (0 = success), data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace EapStub
{
    public sealed class EapLoader : IDisposable
    {
        public const uint Ok = 0, UnknownType = 1, BadLength = 2, NotAuthenticated = 3, NotWritten = 4, NoChallenge = 5;

        private readonly UdpClient udp;
        private readonly Thread thread;
        private readonly List<Tuple<uint, byte[]>> writes = new List<Tuple<uint, byte[]>>();
        private readonly Dictionary<IPEndPoint, MemoryStream> frames = new Dictionary<IPEndPoint, MemoryStream>();
        private byte[] challenge;
        private volatile bool running = true;

        public EapLoader(int port)
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            thread = new Thread(Loop) { IsBackground = true };
            thread.Start();
        }

        public bool Authenticated { get; private set; }

        public bool DiagStarted { get; private set; }

        /// <summary>Each handled request as "type result", e.g. "12 0".</summary>
        public List<string> Log { get; } = new List<string>();

        public static void Main(string[] args)
        {
            using (new EapLoader(args.Length > 0 ? int.Parse(args[0]) : 50010))
            {
                Console.WriteLine("EAP loader stand-in on 127.0.0.1 UDP " + (args.Length > 0 ? args[0] : "50010") + ". Enter ends it.");
                Console.ReadLine();
            }
        }

        private void Loop()
        {
            while (running)
            {
                IPEndPoint from = null;
                byte[] dgram;
                try { dgram = udp.Receive(ref from); }
                catch (Exception) { return; }
                if (dgram.Length < 4) continue;
                var offset = BitConverter.ToInt32(dgram, 0);
                if (offset == 0) frames[from] = new MemoryStream();
                if (!frames.TryGetValue(from, out var frame)) continue;
                frame.Position = offset;
                frame.Write(dgram, 4, dgram.Length - 4);
                var data = frame.ToArray();
                if (data.Length >= 20 && data.Length >= (data[0] | data[1] << 8 | data[2] << 16))
                {
                    frames.Remove(from);
                    var reply = Handle(data);
                    udp.Send(reply, reply.Length, from);
                }
            }
        }

        private byte[] Handle(byte[] frame)
        {
            var type = frame[18];
            var p = frame.Skip(20).ToArray();
            byte[] data = new byte[0];
            uint result;
            switch (type)
            {
                case 0x14:
                    challenge = new byte[0x48];
                    new Random().NextBytes(challenge);
                    Authenticated = false;
                    data = new byte[4].Concat(challenge).ToArray();
                    result = Ok;
                    break;
                case 0x16:
                    result = challenge == null ? NoChallenge : Length(p, 4) != p.Length - 8 || p.Length == 8 ? BadLength : Ok;
                    Authenticated = result == Ok;
                    challenge = null;
                    break;
                case 0x12:
                    result = !Authenticated ? NotAuthenticated : Length(p, 8) != p.Length - 12 ? BadLength : Ok;
                    if (result == Ok) writes.Add(Tuple.Create(Length(p, 4), p.Skip(12).ToArray()));
                    break;
                case 0x18:
                    var range = Authenticated && p.Length == 12 ? Read(Length(p, 4), Length(p, 8)) : null;
                    result = !Authenticated ? NotAuthenticated : range == null ? NotWritten : Ok;
                    if (range != null) using (var sha = SHA1.Create()) data = sha.ComputeHash(range);
                    break;
                case 0x1A:
                    result = !Authenticated ? NotAuthenticated : writes.Count == 0 ? NotWritten : Ok;
                    DiagStarted = result == Ok;
                    break;
                default:
                    result = UnknownType;
                    break;
            }
            lock (Log) Log.Add($"{type:X2} {result}");
            var payload = new byte[4].Concat(BitConverter.GetBytes(result)).Concat(data).ToArray();
            var size = BitConverter.GetBytes(20 + payload.Length);
            var header = new byte[] { size[0], size[1], size[2], 0x40, 0x02, 0xA2, 0x00, 0x00, 0x01, 0x00, 0x00, 0xA0 }
                .Concat(frame.Skip(12).Take(4)).Concat(new byte[] { 0x01, 0x10, (byte)(type + 1), 0x00 });
            return new byte[4].Concat(header).Concat(payload).ToArray();
        }

        private static uint Length(byte[] p, int at) => p.Length >= at + 4 ? BitConverter.ToUInt32(p, at) : uint.MaxValue;

        /// <summary>The bytes of [address, address + length) as written last, or null when any is unwritten.</summary>
        private byte[] Read(uint address, uint length)
        {
            var buf = new byte[length];
            var set = new bool[length];
            foreach (var w in writes)
            {
                for (long i = 0; i < w.Item2.Length; i++)
                {
                    var at = w.Item1 + i - address;
                    if (at >= 0 && at < length) { buf[at] = w.Item2[i]; set[at] = true; }
                }
            }
            return set.All(b => b) ? buf : null;
        }

        public void Dispose()
        {
            running = false;
            udp.Close();
        }
    }
}
