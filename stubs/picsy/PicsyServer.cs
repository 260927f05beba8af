// Stand-in for the Picsy production information server that LanteVo's PicsyCommand talks to:
// TLS 1.2 on 127.0.0.1 (port from data/config/factoryIni.json), a client certificate required,
// one XML request per line, one XML answer ending in </id-info>. Answers are computed from the
// request and from the records this server keeps (MAC allocation, commits, resets); a command
// listed in Errors is answered with that error code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace PicsyStub
{
    public sealed class PicsyServer : IDisposable
    {
        /// <summary>Command (without CS/Kit) -> error code to answer with.</summary>
        public Dictionary<string, string> Errors { get; } = new Dictionary<string, string>();
        public string UserId { get; }
        public string Ticket { get; }
        public int Port { get; }
        /// <summary>Requests received, as sent.</summary>
        public List<string> Requests { get; } = new List<string>();

        private readonly TcpListener listener;
        private readonly X509Certificate2 serverCert;
        private readonly string clientHash;
        // Records kept from commits: command family -> key -> data element.
        private readonly Dictionary<string, XElement> actual = new Dictionary<string, XElement>(), kiban = new Dictionary<string, XElement>(), cpBox = new Dictionary<string, XElement>();
        private long nextMac = 0x0200_0000_0000;

        /// <summary>
        /// Makes (once) with openssl a CA that Mono's user store trusts, a server certificate for
        /// localhost and the client certificate at the ini's certificatePath (PKCS#12, as the client
        /// loads it with its key), writes the ticket ../Cert/picsy_ticket.zip and listens.
        /// </summary>
        public PicsyServer(string jigFolder, int port = 0)
        {
            var ini = JObject.Parse(File.ReadAllText(Path.Combine(jigFolder, "data/config/factoryIni.json")));
            Port = port != 0 ? port : (int)ini["networkSettings"]["picsy"]["port"];
            var clientPath = Path.Combine(jigFolder, (string)ini["networkSettings"]["picsy"]["certificatePath"]);
            var dir = Path.Combine(jigFolder, "../Cert/picsy-stand-in");
            // One CA for the user; Mono's store trusts it as <subject hash>.0.
            var config = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var ca = Path.Combine(config, "picsy-stand-in");
            if (!File.Exists(Path.Combine(ca, "ca.crt")))
            {
                Directory.CreateDirectory(ca);
                Run(ca, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj /CN=Picsy-stand-in-CA -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign");
            }
            var trust = Path.Combine(config, ".mono/new-certs/Trust");
            Directory.CreateDirectory(trust);
            File.Copy(Path.Combine(ca, "ca.crt"), Path.Combine(trust, Run(ca, "openssl", "x509 -hash -noout -in ca.crt").Trim() + ".0"), true);
            if (!File.Exists(clientPath) || !File.Exists(Path.Combine(dir, "server.pfx")) || File.GetLastWriteTimeUtc(Path.Combine(dir, "server.pfx")) < File.GetLastWriteTimeUtc(Path.Combine(ca, "ca.crt")))
            {
                Directory.CreateDirectory(dir);
                Directory.CreateDirectory(Path.GetDirectoryName(clientPath));
                File.WriteAllText(Path.Combine(dir, "server.ext"), "subjectAltName=DNS:localhost,IP:127.0.0.1,DNS:127.0.0.1\nextendedKeyUsage=serverAuth\n");
                var signed = $" -CA \"{ca}/ca.crt\" -CAkey \"{ca}/ca.key\" -set_serial {DateTime.Now.Ticks} -days 3650";
                const string pbe = " -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1";
                foreach (var cmd in new[] {
                    "req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj /CN=localhost",
                    "x509 -req -in server.csr -out server.crt -extfile server.ext" + signed,
                    "pkcs12 -export -in server.crt -inkey server.key -out server.pfx" + pbe,
                    "req -newkey rsa:2048 -nodes -keyout client.key -out client.csr -subj /CN=jig",
                    "x509 -req -in client.csr -out client.crt" + signed,
                    "pkcs12 -export -in client.crt -inkey client.key -out client.pfx" + pbe })
                {
                    Run(dir, "openssl", cmd);
                }
                File.Copy(Path.Combine(dir, "client.pfx"), clientPath, true);
            }
            serverCert = new X509Certificate2(Path.Combine(dir, "server.pfx"), "");
            clientHash = new X509Certificate2(clientPath, "").GetCertHashString();

            UserId = "JIG" + (string)ini["lineSettings"]["jigNumber"];
            Ticket = Hex(Guid.NewGuid().ToByteArray());
            var zip = Path.Combine(jigFolder, "../Cert/picsy_ticket.zip");
            File.Delete(zip);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var w = new StreamWriter(archive.CreateEntry("ticket_" + UserId).Open()))
            {
                w.WriteLine(Ticket);
            }
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Task.Run(Accept);
        }

        private static string Run(string dir, string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException(file + " " + args + ": " + err.Result);
            return output;
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream(), false, (s, cert, chain, e) => cert != null && cert.GetCertHashString() == clientHash))
            {
                try
                {
                    ssl.AuthenticateAsServer(serverCert, true, SslProtocols.Tls12, false);
                    var line = new List<byte>();
                    int b;
                    while ((b = ssl.ReadByte()) >= 0)
                    {
                        if (b != '\n') { line.Add((byte)b); continue; }
                        var answer = Answer(Encoding.ASCII.GetString(line.ToArray()));
                        line.Clear();
                        ssl.Write(Encoding.ASCII.GetBytes(answer + "</id-info>"));
                        ssl.Flush();
                    }
                }
                catch (Exception e) when (e is IOException || e is AuthenticationException || e is ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>The answer to one request, without its closing &lt;/id-info&gt;.</summary>
        public string Answer(string requestXml)
        {
            lock (Requests) Requests.Add(requestXml);
            var req = XDocument.Parse(requestXml).Root;
            var head = req.Element("head");
            var cmd = (string)head.Element("command");
            var name = cmd.EndsWith("CS") ? cmd.Substring(0, cmd.Length - 2) : cmd.EndsWith("Kit") ? cmd.Substring(0, cmd.Length - 3) : cmd;
            var d = req.Element("data") ?? new XElement("data");
            string code = "0", message = "Success";
            XElement data;
            lock (Errors)
            {
                if ((string)head.Element("user-id") != UserId || (string)head.Element("ticket") != Ticket) { code = "E101"; message = "Error: ticket is not valid"; }
                else if (Errors.TryGetValue(name, out var c)) { code = c; message = "Error: " + name + " failed"; }
            }
            try
            {
                data = code == "0" ? Compute(name, d) : new XElement("data");
            }
            catch (KeyNotFoundException e)
            {
                code = "E404"; message = "Error: " + e.Message; data = new XElement("data");
            }
            var resHead = new XElement(head);
            resHead.SetElementValue("direction", "response");
            resHead.SetElementValue("err-code", code);
            resHead.SetElementValue("err-message", message);
            var xml = "<?xml version=\"1.0\" encoding=\"EUC-JP\"?>" + new XElement("id-info", resHead, data).ToString(SaveOptions.DisableFormatting);
            return xml.Substring(0, xml.Length - "</id-info>".Length);
        }

        private static string V(XElement d, string name) => (string)d.Element(name) ?? "";

        private XElement Compute(string name, XElement d)
        {
            var r = new XElement("data");
            string challenge = V(d, "request-data");
            switch (name)
            {
                case "RequestTime":
                    r.Add(new XElement("server-time", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")));
                    break;
                case "RequestProductCode":
                    // Product code: the serial's first 6 characters; branch 00.
                    var serial = V(d, "product-serial");
                    r.Add(new XElement("product-code", serial.Substring(0, Math.Min(6, serial.Length))), new XElement("product-code-branch", "00"));
                    break;
                case "RequestModelName":
                    r.Add(new XElement("model-name", Hex(Encoding.UTF8.GetBytes("CUH-" + V(d, "product-code") + V(d, "product-code-branch")))));
                    break;
                case "RequestImagePackageID":
                    r.Add(new XElement("image-package-id", "IPK" + Hex(Bytes("ipk" + V(d, "kiban-id").ToUpper(), 4))));
                    break;
                case "RequestSetData":
                    var items = new[] { ("ProductCode", V(d, "product-code")), ("KibanId", V(d, "kiban-id")), ("Branch", V(d, "product-code-branch")) }.Where(i => i.Item2 != "").ToArray();
                    r.Add(new XElement("item-list", new XAttribute("num", items.Length),
                        items.Select((i, n) => new XElement("item", new XElement("item-no", n + 1), new XElement("item-name", i.Item1), new XElement("item-value", i.Item2)))));
                    break;
                case "RequestMAC":
                    // MAC allocation: consecutive addresses from the server's counter.
                    int num = int.Parse(V(d, "num"));
                    var group = new XElement("mac-address-group", new XAttribute("num", V(d, "num")));
                    for (int i = 0; i < num; i++)
                    {
                        group.Add(new XElement("mac-address", Hex(BitConverter.GetBytes(Interlocked.Increment(ref nextMac)).Take(6).Reverse().ToArray())));
                    }
                    r.Add(group);
                    break;
                case "RequestSMCUData":
                    var smcu = Bytes("smcu" + V(d, "vendor-id") + V(d, "device-id") + V(d, "revision") + V(d, "image-package-id"), 64);
                    Sized(r, "smcu-data", smcu);
                    r.Add(new XElement("mac", Hex(BitConverter.GetBytes(Interlocked.Increment(ref nextMac)).Take(6).Reverse().ToArray())));
                    break;
                case "RequestCheckSMCUID":
                    // 0 free, 1 already committed with a board.
                    lock (kiban) r.Add(new XElement("check-result", kiban.Values.Any(k => V(k, "smcu-id") == V(d, "smcu-id")) ? "1" : "0"));
                    break;
                case "RequestIDpsCert":
                case "RequestIDpsCertEval":
                case "RequestInitialIDpsCert":
                    Sized(r, "idpscert", Bytes(name + V(d, "chip-uniqueid") + V(d, "kiban-id"), 128), "-size", "-data");
                    break;
                case "RequestDriveAuthDriveKey":
                    Sized(r, "drive-key", Bytes(name + V(d, "drive-id") + challenge, 64));
                    break;
                case "RequestDriveAuthHostKey":
                    Sized(r, "host-key", Bytes(name + V(d, "kiban-id") + challenge, 64));
                    break;
                case "RequestDriveAuthAvKey":
                case "RequestDriveAuthAvHostKey":
                    Sized(r, "individual-data", Bytes(name + V(d, "drive-id") + V(d, "chip-uniqueid") + challenge, 64));
                    break;
                case "RequestDriveAuthPairing":
                    Sized(r, "pairing-data", Bytes(name + challenge, 64));
                    break;
                case "RequestDriveAuthHRL":
                    Sized(r, "hrl-out-data", Bytes(name + V(d, "hrl-flag") + challenge, 64));
                    break;
                case "RequestEMCUARTAuth":
                case "RequestMModeAuth":
                case "RequestMModeAuthD":
                case "RequestSochoDiagAuth":
                case "RequestKichoDiagAuth":
                case "RequestEAPLoaderFWAuth":
                case "RequestEMCWriterFWAuth":
                    // Challenge-response: SHA-256 over the command, version and challenge.
                    r.Add(new XElement("auth-data", Hex(Bytes(name + V(d, "version") + challenge, 32))));
                    break;
                case "RequestIndividualImage":
                case "RequestIndividualImageA":
                case "RequestIndividualImageEval":
                    Sized(r, "individual-image", Bytes(name + V(d, "chip-uniqueid") + V(d, "kiban-id") + V(d, "smcu-id"), 256));
                    break;
                case "RequestImageData":
                    var image = Bytes(V(d, "image-package-id") + "/" + V(d, "data-index"), 4096);
                    if (V(d, "request-flag") == "1")
                        r.Add(new XElement("checksum", Hex(SHA256.Create().ComputeHash(image))));
                    else
                        r.Add(new XElement("image-data-size", image.Length), new XElement("image-data", Hex(image)));
                    break;
                case "ReportCommit":
                    Keep(actual, d, "product-serial", "kiban-id");
                    break;
                case "ReportKibanCommit":
                    Keep(kiban, d, "kiban-id");
                    break;
                case "ReportCPBoxCommit":
                    Keep(cpBox, d, "serial");
                    break;
                case "RequestActual":
                    // RequestActual and RequestActualCS both send RequestActualCS: by serial or by board.
                    r = new XElement(Find(actual, V(d, "product-serial") + V(d, "kiban-id")));
                    break;
                case "RequestKibanActual":
                    var k = Find(kiban, V(d, "kiban-id").ToUpper());
                    r.Add(k.Element("chip-uniqueid"), k.Element("smcu-id"), k.Element("sub-kiban-id"));
                    break;
                case "RequestSubKibanIDActual":
                    lock (kiban) r.Add(new XElement("kiban-id", V(kiban.Values.FirstOrDefault(x => V(x, "sub-kiban-id") == V(d, "sub-kiban-id")) ?? throw new KeyNotFoundException("sub-kiban-id " + V(d, "sub-kiban-id")), "kiban-id")));
                    break;
                case "RequestCPBoxActual":
                    var c = Find(cpBox, V(d, "serial"));
                    r.Add(c.Element("kiban-id"), c.Element("mac-address"), c.Element("model-name"));
                    break;
                case "RequestReset":
                    Drop(actual, V(d, "product-serial"), V(d, "kiban-id").ToUpper());
                    break;
                case "RequestKibanReset":
                    Drop(kiban, V(d, "kiban-id").ToUpper());
                    break;
                case "RequestCPBoxReset":
                    lock (cpBox) foreach (var key in cpBox.Where(p => V(p.Value, "kiban-id") == V(d, "kiban-id")).Select(p => p.Key).ToList()) cpBox.Remove(key);
                    break;
                default:
                    throw new KeyNotFoundException("unknown command " + name);
            }
            return r;
        }

        private static void Sized(XElement r, string name, byte[] value, string size = "-size", string data = "")
        {
            r.Add(new XElement(name + size, value.Length), new XElement(name + data, Hex(value)));
        }

        private static void Keep(Dictionary<string, XElement> records, XElement d, params string[] keys)
        {
            lock (records) foreach (var key in keys) if (V(d, key) != "") records[V(d, key).ToUpper()] = new XElement(d);
        }

        private static XElement Find(Dictionary<string, XElement> records, string key)
        {
            lock (records) return records.TryGetValue(key.ToUpper(), out var x) ? x : throw new KeyNotFoundException("no record for " + key);
        }

        private static void Drop(Dictionary<string, XElement> records, params string[] keys)
        {
            lock (records)
            {
                if (!keys.Any(k => records.ContainsKey(k.ToUpper()))) throw new KeyNotFoundException("no record for " + string.Join("/", keys));
                foreach (var x in keys.Where(k => records.ContainsKey(k.ToUpper())).Select(k => records[k.ToUpper()]).ToList())
                    foreach (var key in records.Where(p => p.Value == x).Select(p => p.Key).ToList()) records.Remove(key);
            }
        }

        /// <summary>Opaque data: SHA-256 blocks over the seed, to the length asked.</summary>
        private static byte[] Bytes(string seed, int length)
        {
            var result = new List<byte>();
            using (var sha = SHA256.Create())
                for (int i = 0; result.Count < length; i++) result.AddRange(sha.ComputeHash(Encoding.UTF8.GetBytes(seed + "#" + i)));
            return result.Take(length).ToArray();
        }

        private static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "");

        public void Dispose() => listener.Stop();

        /// <summary>
        /// mono PicsyStub.exe &lt;LanteVo exe folder&gt; [Command=ErrCode ...]
        /// </summary>
        public static void Main(string[] args)
        {
            using (var server = new PicsyServer(args.Length > 0 ? args[0] : "."))
            {
                foreach (var e in args.Skip(1).Select(a => a.Split('='))) server.Errors[e[0]] = e[1];
                Console.WriteLine($"Picsy stand-in on 127.0.0.1:{server.Port}, user {server.UserId}. Ctrl+C ends.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
