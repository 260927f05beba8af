// Stands in for the console under test: its diag services (Diag, SmallDiag, KernelDiag, NetworkLoader)
// as LanteVo's DiagBase and sibling clients reach them over TCP. A frame is "PacketLength", the body
// length as 4 big-endian bytes, then a MessagePack map {header, commandBlock{command, commandVersion,
// parameter}}. A reply has the same shape with status (and errorCode); a handler may answer "running"
// first, and GetResult{getCommandType} then brings the result.
// Handlers: a static method `static Reply M(Request r)` marked [Handles("<service>", "<command>")] in
// any file of this assembly (one file per family). The drive model plugs in as [Handles("Drive", "Atapi")].
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MessagePack;
using MessagePack.Resolvers;

namespace ConsoleStub
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class HandlesAttribute : Attribute
    {
        public HandlesAttribute(string service, string command) { Service = service; Command = command; }
        public string Service { get; }
        public string Command { get; }
    }

    /// <summary>One request as the console got it.</summary>
    public sealed class Request
    {
        public ConsoleServer Server { get; internal set; }
        public string Service { get; internal set; }
        public string Command { get; internal set; }
        public uint Version { get; internal set; }
        public IDictionary<object, object> Parameter { get; internal set; }

        public object Get(string key) => Parameter != null && Parameter.TryGetValue(key, out var v) ? v : null;
        public string Str(string key) => Get(key) as string;
        public long? Num(string key) => Get(key) is object v && !(v is string) && !(v is byte[]) ? Convert.ToInt64(v) : (long?)null;
        public byte[] Bytes(string key) => Get(key) as byte[];
        public IDictionary<object, object> Map(string key) => Get(key) as IDictionary<object, object>;
        public object[] List(string key) => Get(key) as object[];
    }

    /// <summary>The console's answer: status, error code, parameter and any other commandBlock keys.</summary>
    public sealed class Reply
    {
        public string Status { get; set; } = "finished";
        public int? ErrorCode { get; set; }
        public Dictionary<string, object> Parameter { get; set; }
        public Dictionary<string, object> Block { get; } = new Dictionary<string, object>();
        /// <summary>How many answers say "running" before the result (the first reply counts).</summary>
        public int Running { get; set; }

        public static Reply Done(Dictionary<string, object> parameter = null) => new Reply { Parameter = parameter };
        public static Reply Error(int code, Dictionary<string, object> parameter = null) => new Reply { Status = "error", ErrorCode = code, Parameter = parameter };
        public Reply Run(int times) { Running = times; return this; }
        public Reply With(string key, object value) { Block[key] = value; return this; }
    }

    public sealed class ConsoleServer : IDisposable
    {
        /// <summary>The ports of LanteVo's settings (App.config PortDiag, PortSmallDiag, PortKernelDiag, PortNetLoadDiag).</summary>
        public static readonly Dictionary<string, int> Ports = new Dictionary<string, int>
        {
            ["Diag"] = 50000, ["SmallDiag"] = 50001, ["KernelDiag"] = 50002, ["NetworkLoader"] = 50003,
        };

        /// <summary>Error code of a command no handler knows (and of the drive path with no drive model).</summary>
        public const int Unsupported = 0x0000FFFF;

        private static readonly byte[] Marker = System.Text.Encoding.ASCII.GetBytes("PacketLength");
        private static readonly Dictionary<string, Func<Request, Reply>> Handlers = Discover();
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private readonly ConcurrentDictionary<string, (Reply reply, int left)> pending = new ConcurrentDictionary<string, (Reply, int)>();
        private readonly ConcurrentDictionary<string, (int code, bool detail)> failures = new ConcurrentDictionary<string, (int, bool)>();
        private volatile bool stopping;
        private AuthClient auth;

        /// <param name="folder">The console's own files (logs it hands out, files it receives).</param>
        public ConsoleServer(string folder)
        {
            Folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; }

        /// <summary>The console's side of the diag auth exchange.</summary>
        public AuthClient Auth => auth;

        /// <summary>State the handlers keep between requests (flags, settings written by the jig).</summary>
        public ConcurrentDictionary<string, object> State { get; } = new ConcurrentDictionary<string, object>();

        /// <summary>Every request in the order it came.</summary>
        public ConcurrentQueue<Request> Received { get; } = new ConcurrentQueue<Request>();

        /// <summary>Every error the console answered: when, command, code (its error log).</summary>
        public ConcurrentQueue<(DateTime time, string command, int code)> Errors { get; } = new ConcurrentQueue<(DateTime, string, int)>();

        /// <summary>The next request of the command on the service ends with status "error" and the code;
        /// with detail, detailErrorCode carries the code for each parameter key of the normal answer.</summary>
        public void FailNext(string service, string command, int errorCode, bool detail = false) => failures[service + "." + command] = (errorCode, detail);

        /// <summary>Ends a job that answers "running": its result is dropped.</summary>
        public void Abort(string service, string command) => pending.TryRemove(service + "." + command, out _);

        public ConsoleServer Start(IEnumerable<string> services = null)
        {
            stopping = false;
            foreach (var service in services ?? Ports.Keys)
            {
                var listener = new TcpListener(IPAddress.Loopback, Ports[service]);
                listener.Start();
                listeners.Add(listener);
                Task.Run(() => Accept(listener, service));
            }
            auth = new AuthClient().Start();
            return this;
        }

        public void Dispose()
        {
            stopping = true;
            listeners.ForEach(l => l.Stop());
            listeners.Clear();
            auth?.Dispose();
        }

        private static Dictionary<string, Func<Request, Reply>> Discover()
        {
            var found = new Dictionary<string, Func<Request, Reply>>();
            foreach (var m in typeof(ConsoleServer).Assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
            {
                foreach (var h in m.GetCustomAttributes<HandlesAttribute>())
                {
                    found.Add(h.Service + "." + h.Command, (Func<Request, Reply>)m.CreateDelegate(typeof(Func<Request, Reply>)));
                }
            }
            return found;
        }

        /// <summary>The drive's answer to an ATAPI command, or a plain error while no drive model is here.</summary>
        public Reply Drive(Request r) => Handlers.TryGetValue("Drive.Atapi", out var h) ? h(r) : Reply.Error(Unsupported);

        [Handles("Diag", "TransportDriveAtapiCommand")]
        private static Reply TransportDriveAtapiCommand(Request r) => r.Server.Drive(r);

        private async Task Accept(TcpListener listener, string service)
        {
            while (!stopping)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch { return; }
                _ = Task.Run(() => Serve(client, service));
            }
        }

        private void Serve(TcpClient client, string service)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (!stopping)
                    {
                        var head = ReadExact(stream, Marker.Length + 4);
                        if (head == null) return;
                        if (!head.Take(Marker.Length).SequenceEqual(Marker)) throw new InvalidDataException("no PacketLength marker");
                        var body = ReadExact(stream, (head[12] << 24) | (head[13] << 16) | (head[14] << 8) | head[15]);
                        var answer = Frame(Answer(service, body));
                        stream.Write(answer, 0, answer.Length);
                    }
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException || e is ObjectDisposedException)
                {
                    System.Console.Error.WriteLine($"{service}: {e.Message}");
                }
            }
        }

        private static byte[] ReadExact(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int got = 0, n; got < count; got += n)
            {
                n = stream.Read(buffer, got, count - got);
                if (n == 0) return got == 0 ? null : throw new IOException("connection closed inside a frame");
            }
            return buffer;
        }

        public static byte[] Frame(byte[] body)
        {
            var length = BitConverter.GetBytes(body.Length).Reverse();
            return Marker.Concat(length).Concat(body).ToArray();
        }

        private byte[] Answer(string service, byte[] body)
        {
            var map = (IDictionary<object, object>)MessagePackSerializer.Deserialize<object>(body, ContractlessStandardResolver.Instance);
            var block = (IDictionary<object, object>)map["commandBlock"];
            var r = new Request
            {
                Server = this,
                Service = service,
                Command = (string)block["command"],
                Version = Convert.ToUInt32(block.TryGetValue("commandVersion", out var v) ? v : 0),
                Parameter = block.TryGetValue("parameter", out var p) ? p as IDictionary<object, object> : null,
            };
            Received.Enqueue(r);
            string command = r.Command;
            Reply reply;
            if (r.Command == "GetResult")
            {
                command = r.Str("getCommandType") ?? "";
                if (pending.TryGetValue(service + "." + command, out var job))
                {
                    reply = job.left > 0 ? new Reply { Status = "running" } : job.reply;
                    if (job.left > 0) pending[service + "." + command] = (job.reply, job.left - 1);
                    else pending.TryRemove(service + "." + command, out _);
                }
                else
                {
                    reply = Reply.Error(Unsupported);
                }
            }
            else
            {
                if (!Handlers.TryGetValue(service + "." + command, out var handler)) System.Console.Error.WriteLine($"{service}: no handler for {command}");
                reply = handler != null ? handler(r) : Reply.Error(Unsupported);
                if (failures.TryRemove(service + "." + command, out var fail))
                {
                    reply.Status = "error";
                    reply.ErrorCode = fail.code;
                    if (fail.detail && reply.Parameter != null)
                    {
                        reply.Block["detailErrorCode"] = reply.Parameter.Keys.ToDictionary(k => k, k => (object)fail.code);
                    }
                }
                if (reply.Running > 0)
                {
                    pending[service + "." + command] = (reply, reply.Running - 1);
                    reply = new Reply { Status = "running" };
                }
            }
            var commandBlock = new Dictionary<string, object>(reply.Block)
            {
                ["command"] = command,
                ["commandVersion"] = r.Version,
                ["status"] = reply.Status,
            };
            if (reply.ErrorCode.HasValue) commandBlock["errorCode"] = reply.ErrorCode.Value;
            if (reply.Status == "error") Errors.Enqueue((DateTime.Now, command, reply.ErrorCode ?? 0));
            if (reply.Parameter != null) commandBlock["parameter"] = reply.Parameter;
            var header = (IDictionary<object, object>)map["header"];
            return MessagePackSerializer.Serialize(new Dictionary<string, object>
            {
                ["header"] = new Dictionary<string, object> { ["clientId"] = Convert.ToUInt32(header["clientId"]), ["timestamp"] = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") },
                ["commandBlock"] = commandBlock,
            }, ContractlessStandardResolver.Instance);
        }

        /// <summary>mono ConsoleStub.exe [folder] [--fail Service.Command=code[:detail]]... [--state key=value]... : serves until killed.</summary>
        public static void Main(string[] args)
        {
            var server = new ConsoleServer(args.FirstOrDefault(a => !a.StartsWith("--") && !a.Contains("=")) ?? "console");
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--state") server.State[args[i + 1].Split('=')[0]] = args[i + 1].Split('=')[1];
                if (args[i] != "--fail") continue;
                var part = args[i + 1].Split('=', ':');
                var name = part[0].Split('.');
                server.FailNext(name[0], name[1], Convert.ToInt32(part[1], 16), part.Length > 2);
            }
            server.Start();
            System.Console.WriteLine("console stand-in on 127.0.0.1: " + string.Join(", ", Ports.Select(p => p.Key + " " + p.Value)));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
