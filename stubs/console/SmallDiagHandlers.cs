// Stands in for the console's SmallDiag service (identity, hardware settings, process flags, CS repair
// data in NVS, EMC error log, crash reports, kernel and diag logs, thermal logs, big-diag and preinstall
// image installs). The console's files live in ConsoleServer.Folder and are made on first use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ConsoleStub
{
    internal static class SmallDiagHandlers
    {
        public const int BadParameter = 0x00010001, NotFound = 0x00010002, TooHot = 0x00010003;

        /// <summary>The console's identity, as GetInformationInAdvance of every service tells it (State may change a value).</summary>
        public static Dictionary<string, object> Identity(ConsoleServer s)
        {
            var id = new Dictionary<string, object>
            {
                ["diagVersion"] = "1.20.0", ["boardId"] = "kb1a2b3c4d", ["imageId"] = "IMG-0042", ["socCuid"] = new byte[] { 0x01, 0xAB, 0x7F, 0x10 },
                ["sdkVersion"] = "8.00.0", ["emcVersion"] = "2.31", ["sysconVersion"] = "1.07", ["kicho"] = "K100", ["modelType"] = "CEX",
                ["hwType"] = "PS5", ["chassis"] = "C1", ["osBootMode"] = 5u, ["etherLink"] = "1000M", ["productSerial"] = "SN0000001",
            };
            foreach (var k in id.Keys.ToArray())
                if (s.State.TryGetValue("id." + k, out var v)) id[k] = v;
            return id;
        }

        [Handles("SmallDiag", "GetInformationInAdvance")]
        private static Reply Info(Request r) => Reply.Done(Identity(r.Server));

        [Handles("SmallDiag", "ShutdownSystem")]
        private static Reply Shutdown(Request r)
        {
            r.Server.State.AddOrUpdate("shutdowns", 1, (k, v) => (int)v + 1);
            return Reply.Done();
        }

        /// <summary>Fan "Manual" needs a duty below 1024; the settings are kept.</summary>
        [Handles("SmallDiag", "ChangeHardwareSettings")]
        private static Reply Hardware(Request r)
        {
            long? duty = r.Num("fanDuty");
            if (r.Str("fanControlMode") == "Manual" && (duty == null || duty > 1023))
                return Reply.Error(BadParameter).With("detailErrorCode", new Dictionary<string, object> { ["fan"] = BadParameter });
            foreach (var p in r.Parameter ?? new Dictionary<object, object>())
                r.Server.State["hw." + p.Key] = p.Value;
            return Reply.Done();
        }

        /// <summary>16 flag bytes; flag bytes given are written from offset, the whole area is answered.</summary>
        public static Reply Flags(Request r, string name)
        {
            var area = (byte[])r.Server.State.GetOrAdd(name, _ => new byte[16]);
            byte[] flag = r.Bytes("flag");
            int offset = (int)(r.Num("offset") ?? 0);
            if (flag != null)
            {
                if (offset < 0 || offset + flag.Length > area.Length) return Reply.Error(BadParameter);
                lock (area) Buffer.BlockCopy(flag, 0, area, offset, flag.Length);
            }
            return Reply.Done(new Dictionary<string, object> { ["flag"] = (byte[])area.Clone() });
        }

        [Handles("SmallDiag", "ControlManufacturingProcessFlag")]
        private static Reply MfgFlag(Request r) => Flags(r, "manufacturingFlag");

        [Handles("SmallDiag", "ControlCsProcessFlag")]
        private static Reply CsFlag(Request r) => Flags(r, "csFlag");

        /// <summary>NVS CS repair area: reference number, time (s since 2012, big-endian), symptom, commit flag and counter, MCB copy.</summary>
        [Handles("SmallDiag", "GetCsRepairInformation")]
        private static Reply CsRepair(Request r)
        {
            var nvs = File(r.Server, "nvs_cs_repair.bin", () =>
            {
                var b = new byte[80];
                Encoding.ASCII.GetBytes("RN2026121300000017").CopyTo(b, 0);
                BitConverter.GetBytes(472_000_000).Reverse().ToArray().CopyTo(b, 20);
                b[24] = 0x03; b[25] = 0x01; b[26] = 0x02;
                for (int i = 32; i < 56; i++) b[i] = 0xFF;
                return b;
            });
            int offset = (int)(r.Num("offset") ?? 0), size = (int)(r.Num("size") ?? nvs.Length);
            if (offset < 0 || offset + size > nvs.Length) return Reply.Error(BadParameter);
            return Reply.Done(new Dictionary<string, object> { ["data"] = nvs.Skip(offset).Take(size).ToArray() });
        }

        /// <summary>63 records of 32 bytes: number, code, RTC, power state, up cause, sequence, device PM, temperatures (LE words).</summary>
        public static byte[] EmcLog(ConsoleServer s) => File(s, "emc_error.log", () =>
        {
            var log = new byte[63 * 32];
            for (int i = 0; i < 63; i++)
            {
                var rec = new List<byte>();
                rec.AddRange(BitConverter.GetBytes(0x80000000u | (uint)(i * 0x11)));
                rec.AddRange(BitConverter.GetBytes(1_700_000_000u + (uint)i * 60));
                rec.AddRange(BitConverter.GetBytes((uint)(i % 4)));
                rec.AddRange(BitConverter.GetBytes((uint)(i % 3)));
                rec.AddRange(BitConverter.GetBytes((ushort)i));
                rec.AddRange(BitConverter.GetBytes((ushort)0x0101));
                rec.AddRange(BitConverter.GetBytes((ushort)(450 + i)));
                rec.AddRange(BitConverter.GetBytes((ushort)(380 + i)));
                rec.CopyTo(log, i * 32);
            }
            return log;
        });

        [Handles("SmallDiag", "GetEmcErrorLog")]
        private static Reply Emc(Request r) => Reply.Done(new Dictionary<string, object> { ["emcErrorLog"] = EmcLog(r.Server) });

        [Handles("SmallDiag", "ClearEmcErrorLog")]
        private static Reply ClearEmc(Request r)
        {
            System.IO.File.WriteAllBytes(Path.Combine(r.Server.Folder, "emc_error.log"), new byte[63 * 32]);
            return Reply.Done();
        }

        private static string[] Crashes(ConsoleServer s)
        {
            var dir = Path.Combine(s.Folder, "crash");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(Path.Combine(dir, "crash_0001.txt"), "GameOS crash: pid 77 signal 11 at 0x0000dead\n");
            }
            return Directory.GetFiles(dir).OrderBy(f => f).ToArray();
        }

        /// <summary>The crash report files, joined in name order (empty when there are none).</summary>
        [Handles("SmallDiag", "GetCrashReport")]
        private static Reply CrashReport(Request r) =>
            Reply.Done(new Dictionary<string, object> { ["reportData"] = Crashes(r.Server).SelectMany(System.IO.File.ReadAllBytes).ToArray() });

        [Handles("SmallDiag", "GetGameOsCrashCount")]
        private static Reply CrashCount(Request r) => Reply.Done(new Dictionary<string, object> { ["crashCount"] = Crashes(r.Server).Length });

        /// <summary>Kernel messages since the last read on the service: one line per request so far and its time.</summary>
        public static byte[] KernelMessages(ConsoleServer s, string service)
        {
            int n = (int)s.State.AddOrUpdate(service + ".kmsg", 1, (k, v) => (int)v + 1);
            return Encoding.ASCII.GetBytes($"[{n,5}.000000] {service}: kernel message {n} at {DateTime.Now:HH:mm:ss.fff}\n");
        }

        [Handles("SmallDiag", "GetKernelMessage")]
        private static Reply Kernel(Request r) => Reply.Done(new Dictionary<string, object> { ["encryptedData"] = KernelMessages(r.Server, r.Service) });

        /// <summary>The diag log lines written since the last read.</summary>
        [Handles("SmallDiag", "GetDiagLogMessage")]
        private static Reply DiagLog(Request r)
        {
            string log = "";
            r.Server.State.AddOrUpdate("diagLog", "", (k, v) => { log = (string)v; return ""; });
            return Reply.Done(new Dictionary<string, object> { ["log"] = log });
        }

        private static void DiagLogAppend(ConsoleServer s, string line) => s.State.AddOrUpdate("diagLog", line + "\r\n", (k, v) => (string)v + line + "\r\n");

        /// <summary>CSV header then one row a second: time, SoC and exhaust temperatures, fan duty.</summary>
        public static string Thermal(ConsoleServer s) => Encoding.ASCII.GetString(File(s, "lsi_thermal_diag.csv", () =>
            Encoding.ASCII.GetBytes("time,T(SoC),T(Exhaust),FanDuty\r\n" + string.Concat(Enumerable.Range(0, 10).Select(t => $"{t},{55 + t * 1.5:0.0},{40 + t:0.0},{300 + t * 20}\r\n")))));

        [Handles("SmallDiag", "GetLsiThermalDiagLog")]
        private static Reply ThermalLog(Request r) =>
            Reply.Done(new Dictionary<string, object> { ["lsiThermalDiagLogFilename"] = "lsi_thermal_diag.csv", ["lsiThermalDiagLog"] = Thermal(r.Server) });

        [Handles("SmallDiag", "GetLsiBigDiagThermalLog")]
        private static Reply BigDiagThermalLog(Request r) =>
            Reply.Done(new Dictionary<string, object> { ["logFilename"] = "lsi_big_diag_thermal.csv", ["log"] = Thermal(r.Server) });

        /// <summary>An install takes the package folder URL the jig serves ("http://host:port/.../"), answered through one GetResult.</summary>
        private static bool Url(Request r, out string url)
        {
            url = r.Str("url");
            return url != null && Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "http" && url.EndsWith("/");
        }

        [Handles("SmallDiag", "StartPreinstallImageInstallation")]
        private static Reply Preinstall(Request r)
        {
            if (!Url(r, out var url)) return Reply.Error(BadParameter);
            r.Server.State.AddOrUpdate("installs", url, (k, v) => v + "\n" + url);
            DiagLogAppend(r.Server, "preinstall image from " + url);
            return Reply.Done(new Dictionary<string, object> { ["installProgress"] = 100u }).Run(1);
        }

        /// <summary>Installs big diag and inspects; with a temperature limit (mode 1), a SoC temperature of the
        /// thermal log at or over it for temperatureContinuousCount rows ends with TooHot.</summary>
        [Handles("SmallDiag", "StartBigDiagInstallationAndInspection")]
        private static Reply BigDiag(Request r)
        {
            if (!Url(r, out var url)) return Reply.Error(BadParameter);
            r.Server.State.AddOrUpdate("installs", url, (k, v) => v + "\n" + url);
            DiagLogAppend(r.Server, "big diag from " + url);
            var result = new Dictionary<string, object> { ["runningState"] = "finished", ["installProgress"] = 100u, ["changedBg"] = "ON", ["crashCount"] = Crashes(r.Server).Length };
            long? limit = r.Num("temperature"), need = r.Num("temperatureContinuousCount") ?? 1;
            if (r.Num("mode") == 1 && limit != null)
            {
                int run = 0, worst = 0;
                foreach (var row in Thermal(r.Server).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1))
                    worst = Math.Max(worst, run = double.Parse(row.Split(',')[1], System.Globalization.CultureInfo.InvariantCulture) >= limit ? run + 1 : 0);
                if (worst >= need)
                {
                    DiagLogAppend(r.Server, $"SoC temperature over {limit} for {worst} rows");
                    return Reply.Error(TooHot, result).With("detailErrorCode", new Dictionary<string, object> { ["temperature"] = TooHot }).Run(1);
                }
            }
            DiagLogAppend(r.Server, "big diag inspection PASS");
            return Reply.Done(result).Run(1);
        }

        /// <summary>A console file, made by the maker when it is not there yet.</summary>
        public static byte[] File(ConsoleServer s, string name, Func<byte[]> make)
        {
            var path = Path.Combine(s.Folder, name);
            if (!System.IO.File.Exists(path)) System.IO.File.WriteAllBytes(path, make());
            return System.IO.File.ReadAllBytes(path);
        }
    }
}
