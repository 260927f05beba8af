// Stands in for the StarChart line server: answers the jig's HTTP POST JSON
// {header{lineNo, jigNo, inspection, mappsVer, inspectionVer}, body{command, parameter}} with
// {header, body{command, parameter, result{status, message}}}, computed from the command and the
// server's own state (tray/board bindings, UV times, versions it holds, results and reboots it got).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace StarChartStub
{
    public sealed class StarChartServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> boardOfTray = new Dictionary<string, string>();
        private readonly Dictionary<string, (uint time, string lastTime)> uvTimes = new Dictionary<string, (uint, string)>();

        /// <summary>Versions the line holds; null accepts whatever the jig sends.</summary>
        public string MappsVer { get; set; }
        public string InspectionVer { get; set; }
        /// <summary>Image package IDs the line knows; null knows every ID.</summary>
        public ISet<string> ImagePackageIds { get; set; }
        public string Division { get; set; } = "D";
        public List<string> Commands { get; } = new List<string>();
        public List<string> Results { get; } = new List<string>();

        public StarChartServer(int port)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 50300;
            using (new StarChartServer(port) { MappsVer = args.ElementAtOrDefault(1), InspectionVer = args.ElementAtOrDefault(2) })
            {
                Console.WriteLine($"StarChart stand-in on 127.0.0.1:{port}. Enter ends it.");
                Console.ReadLine();
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                string reply;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    reply = Answer(JObject.Parse(reader.ReadToEnd())).ToString();
                }
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JObject Answer(JObject request)
        {
            var header = (JObject)request["header"];
            var command = (string)request["body"]["command"];
            var p = ((JObject)request["body"]["parameter"]).Properties().ToDictionary(x => x.Name, x => (string)x.Value);
            var outParams = new JObject();
            string status = "finished", message = null;
            lock (Commands)
            {
                Commands.Add(command);
                string Need(string key) => p.TryGetValue(key, out var v) ? v : throw new ArgumentException(key + " is missing.");
                try
                {
                    switch (command)
                    {
                        case "StartUp":
                        case "Reboot":
                            break;
                        case "BindId":
                            boardOfTray[Need("trayId")] = Need("boardId");
                            break;
                        case "UnBindId":
                            if (!boardOfTray.Remove(Need("trayId"))) { status = "notFound"; message = "tray is not bound."; }
                            break;
                        case "GetBoardId":
                            if (boardOfTray.TryGetValue(Need("trayId"), out var board)) outParams["boardId"] = board;
                            else { status = "notFound"; message = "tray is not bound."; }
                            break;
                        case "GetTrayIdStr":
                            // The tray label is the tray's binary ID read as ASCII hex.
                            var bin = Need("trayId");
                            outParams["trayIdStr"] = bin.Length % 2 == 0 && bin.All(Uri.IsHexDigit)
                                ? Encoding.ASCII.GetString(Enumerable.Range(0, bin.Length / 2).Select(i => Convert.ToByte(bin.Substring(i * 2, 2), 16)).ToArray())
                                : bin;
                            break;
                        case "GetDivision":
                            outParams["division"] = Division;
                            break;
                        case "VersionCheck":
                            outParams["result"] = ImagePackageIds != null && !ImagePackageIds.Contains(Need("imagePackageId")) ? "UnknownImageId"
                                : MappsVer != null && MappsVer != (string)header["mappsVer"] ? "mappsUpdate"
                                : InspectionVer != null && InspectionVer != (string)header["inspectionVer"] ? "inspectionUpdate"
                                : "ok";
                            break;
                        case "GetUvTime":
                            uvTimes.TryGetValue(Need("id"), out var uv);
                            outParams["time"] = uv.time.ToString();
                            outParams["lastTime"] = uv.lastTime ?? "-";
                            break;
                        case "SetUvTime":
                            // Only a jig that read the current lastTime may write (no lost update).
                            var id = Need("id");
                            uvTimes.TryGetValue(id, out var held);
                            if ((held.lastTime ?? "-") != Need("lastTime")) { status = "error"; message = "UV time was updated by another jig."; break; }
                            uvTimes[id] = (uint.Parse(Need("time")), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                            break;
                        case "NotifyResult":
                            Results.Add(Need("result"));
                            break;
                        default:
                            status = "error"; message = "unknown command " + command;
                            break;
                    }
                }
                catch (Exception e)
                {
                    status = "error"; message = e.Message;
                }
            }
            return new JObject
            {
                ["header"] = header,
                ["body"] = new JObject { ["command"] = command, ["parameter"] = outParams, ["result"] = new JObject { ["status"] = status, ["message"] = message } },
            };
        }

        public void Dispose() => listener.Close();
    }
}
