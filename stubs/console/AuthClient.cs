// Stands in for the console's side of the diag auth exchange: it connects to the jig's auth server
// (LanteVo's DiagAuthCommand, listening on factoryIni networkSettings.jig ip/portAuth) and answers each
// request packet. A packet is 8 big-endian words (signature 87654321, opeCode, version, data length,
// result, 3 empty) and then the data. The answer echoes opeCode and version; with data it is result OK
// and the SHA-256 of the data, without data the result is 00000001 (nothing to authenticate).
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ConsoleStub
{
    public sealed class AuthClient : IDisposable
    {
        /// <summary>networkSettings.jig.portAuth of LanteVo's data/config/factoryIni.json.</summary>
        public const int Port = 50020;
        private volatile bool stopping;

        public int Answered { get; private set; }

        /// <summary>The next answer goes out twice in one write, as a peer that repeats itself.</summary>
        public bool RepeatNext { get; set; }

        public AuthClient Start()
        {
            Task.Run(() =>
            {
                while (!stopping)
                {
                    try
                    {
                        using (var client = new TcpClient())
                        {
                            client.Connect("127.0.0.1", Port);
                            Serve(client.GetStream());
                        }
                    }
                    catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                    {
                    }
                    Thread.Sleep(200);
                }
            });
            return this;
        }

        public void Dispose() => stopping = true;

        /// <summary>Answers requests until the jig goes quiet for 2 s after an answer or closes.</summary>
        private void Serve(NetworkStream stream)
        {
            while (!stopping)
            {
                var header = Read(stream, 32);
                var data = Read(stream, (int)Word(header, 3));
                var body = data.Length > 0 ? SHA256.Create().ComputeHash(data) : new byte[0];
                var words = new uint[] { 0x87654321, Word(header, 1), Word(header, 2), (uint)body.Length, data.Length > 0 ? 0u : 1u, 0, 0, 0 };
                var answer = words.SelectMany(w => BitConverter.GetBytes(w).Reverse()).Concat(body).ToArray();
                if (RepeatNext) { answer = answer.Concat(answer).ToArray(); RepeatNext = false; }
                stream.Write(answer, 0, answer.Length);
                Answered++;
                stream.ReadTimeout = 2000;
            }
        }

        private static uint Word(byte[] header, int i) => (uint)(header[i * 4] << 24 | header[i * 4 + 1] << 16 | header[i * 4 + 2] << 8 | header[i * 4 + 3]);

        private static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int got = 0, n; got < count; got += n)
            {
                n = stream.Read(buffer, got, count - got);
                if (n == 0) throw new IOException("closed");
            }
            return buffer;
        }
    }
}
