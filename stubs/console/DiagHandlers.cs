// Stands in for the console's Diag service (LanteVo.Command.Diag): each answer is computed from the
// request and the console's state (its identity, settings and flag areas the jig writes, its error log,
// the files in its folder). Long jobs answer "running" first and bring their result through GetResult.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ConsoleStub
{
    internal static class DiagHandlers
    {
        private static T Get<T>(Request r, string key, T initial) => (T)r.Server.State.GetOrAdd(key, initial);

        private static void Set(Request r, string key, object value) => r.Server.State[key] = value;

        private static Dictionary<string, object> P(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        /// <summary>The unit's identity, kept in State so a test can give the console another one.</summary>
        [Handles("Diag", "GetInformationInAdvance")]
        private static Reply GetInformationInAdvance(Request r)
        {
            var board = Get(r, "boardId", "kiban00000000001a");
            return Reply.Done(P(
                "diagVersion", "1.00", "boardId", board, "imageId", "IMG-" + board.Substring(board.Length - 4),
                "socCuid", SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(board)).Take(8).ToArray(),
                "sdkVersion", "10.00", "emcVersion", "2.01", "sysconVersion", "3.02", "kicho", Get(r, "kicho", "K01"),
                "modelType", Get(r, "modelType", "CEX"), "hwType", Get(r, "hwType", "PS5DE"), "chassis", "A",
                "osBootMode", 1u, "etherLink", "1000Mbps", "productSerial", Get(r, "productSerial", "SN0000000001")));
        }

        [Handles("Diag", "ShutdownSystem")]
        private static Reply ShutdownSystem(Request r)
        {
            Set(r, "shutdown", (r.Num("depth") ?? 0, r.Num("mode") ?? 0));
            return Reply.Done();
        }

        /// <summary>Drops the pending result of the named job (it then no longer answers GetResult).</summary>
        [Handles("Diag", "Abort")]
        private static Reply Abort(Request r)
        {
            r.Server.Abort(r.Service, r.Str("commandType") ?? "");
            return Reply.Done().Run(1);
        }

        [Handles("Diag", "ChangeHardwareSettings")]
        private static Reply ChangeHardwareSettings(Request r)
        {
            foreach (var key in new[] { "fanControlMode", "fanDuty", "ledBlue", "ledWhite", "ledAmber", "fpdPattern", "buzzer" })
            {
                if (r.Get(key) != null) Set(r, key, r.Get(key));
            }
            return Reply.Done().Run(1);
        }

        /// <summary>Temperatures fall as the fan duty (0-100 %) rises.</summary>
        [Handles("Diag", "GetHardwareCondition")]
        private static Reply GetHardwareCondition(Request r)
        {
            var duty = Convert.ToUInt32(Get<object>(r, "fanDuty", 30u));
            string T(double at0) => ((int)(at0 - duty * 0.25)).ToString();
            return Reply.Done(P("mainSocTemperature", T(70), "localSensor1Temperature", T(55), "localSensor2Temperature", T(50),
                "localSensor3Temperature", T(45), "fanControlMode", Get<object>(r, "fanControlMode", "auto").ToString(), "currentFanDuty", duty)).Run(1);
        }

        [Handles("Diag", "StartPwbInspection")]
        [Handles("Diag", "StartPwbInspectionForCs")]
        private static Reply StartPwbInspection(Request r)
        {
            // The board passes while its temperature limit is above what it reaches at the set fan duty.
            var limit = r.Num("temperature");
            var reached = 70 - Convert.ToUInt32(Get<object>(r, "fanDuty", 30u)) * 0.25;
            return (limit == null || limit > reached ? Reply.Done() : Reply.Error(0x0EA10001).With("detailErrorCode", P("temperature", 0x0EA10001))).Run(2);
        }

        [Handles("Diag", "SetUsbTypeCJigBoard")]
        private static Reply SetUsbTypeCJigBoard(Request r)
        {
            Set(r, "cc", r.Str("cc") ?? "cc1");
            Set(r, "flava", r.Num("flava") ?? 0);
            return Reply.Done().Run(1);
        }

        /// <summary>The plug orientation follows the CC line the jig board selected.</summary>
        [Handles("Diag", "StartUsbTypeCInspection")]
        private static Reply StartUsbTypeCInspection(Request r)
        {
            var cc = Get(r, "cc", "cc1").ToLowerInvariant();
            return Reply.Done(P("plugOrientation", cc == "cc2" ? "flipped" : "normal", "devicePowerProfile", Get<object>(r, "flava", 0L).ToString() == "0" ? "5V3A" : "20V5A",
                "muxConnectMode", "USB3+DP", "dpHpdState", "high", "externalHub6Speed", "SuperSpeed", "externalHub6UsbMassSpeed", "SuperSpeed",
                "externalHub6LinkErrorCount", 0u, "externalHub6UsbMassLinkErrorCount", 0u)).Run(1);
        }

        [Handles("Diag", "CheckUsbLinkSpeed")]
        private static Reply CheckUsbLinkSpeed(Request r)
        {
            var speed = (r.Num("topologyType") ?? 0) == 0 ? "HighSpeed" : "SuperSpeed";
            return Reply.Done(P("externalHub1Speed", speed, "externalHub1UsbMassSpeed", speed)).Run(1);
        }

        [Handles("Diag", "ChangeHdmiVideoOutput")]
        private static Reply ChangeHdmiVideoOutput(Request r)
        {
            Set(r, "hdmiFormat", r.Str("format"));
            return (r.Str("format") == null ? Reply.Error(0x0EA20001) : Reply.Done()).Run(1);
        }

        /// <summary>A 16-byte flag area: offset and flag write into it; the answer is the whole area.</summary>
        private static Reply Flags(Request r, string area)
        {
            var flags = Get(r, area, new byte[16]);
            var write = r.Bytes("flag");
            if (write != null)
            {
                var offset = (int)(r.Num("offset") ?? 0);
                if (offset + write.Length > flags.Length) return Reply.Error(0x0EA30001);
                lock (flags) Array.Copy(write, 0, flags, offset, write.Length);
            }
            return Reply.Done(P("flag", flags.ToArray()));
        }

        [Handles("Diag", "ControlManufacturingProcessFlag")]
        private static Reply ControlManufacturingProcessFlag(Request r) => Flags(r, "processFlag");

        [Handles("Diag", "ControlCsProcessFlag")]
        private static Reply ControlCsProcessFlag(Request r) => Flags(r, "csProcessFlag");

        /// <summary>The 0x50-byte CS repair information area.</summary>
        [Handles("Diag", "GetCsRepairInformation")]
        private static Reply GetCsRepairInformation(Request r)
        {
            var info = Get(r, "csRepair", new byte[0x50]);
            int offset = (int)(r.Num("offset") ?? 0), size = (int)(r.Num("size") ?? info.Length);
            return offset + size > info.Length ? Reply.Error(0x0EA30002) : Reply.Done(P("data", info.Skip(offset).Take(size).ToArray()));
        }

        [Handles("Diag", "SetCsRepairInformation")]
        private static Reply SetCsRepairInformation(Request r)
        {
            var info = Get(r, "csRepair", new byte[0x50]);
            var data = r.Bytes("data") ?? new byte[0];
            var offset = (int)(r.Num("offset") ?? 0);
            if (offset + data.Length > info.Length) return Reply.Error(0x0EA30002);
            lock (info) Array.Copy(data, 0, info, offset, data.Length);
            return Reply.Done();
        }

        /// <summary>The manufacturing mode ends the given number of seconds after it is set.</summary>
        [Handles("Diag", "SetExpirationTimeOfManufacturingMode")]
        private static Reply SetExpirationTimeOfManufacturingMode(Request r)
        {
            Set(r, "expiration", DateTime.Now.AddSeconds(r.Num("time") ?? 0));
            return Reply.Done();
        }

        [Handles("Diag", "GetExpirationTimeOfManufacturingMode")]
        private static Reply GetExpirationTimeOfManufacturingMode(Request r) =>
            Reply.Done(P("expirationTime", Get(r, "expiration", DateTime.MinValue).ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)));

        /// <summary>Each content ID must be installed (a file preinstall/&lt;id&gt; in the console's folder); the missing ones come back.</summary>
        [Handles("Diag", "CheckPreinstallImage")]
        private static Reply CheckPreinstallImage(Request r)
        {
            var missing = (r.Str("contentIdList") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(id => !File.Exists(Path.Combine(r.Server.Folder, "preinstall", id))).ToArray();
            return missing.Length == 0 ? Reply.Done(P("titleIdList", "")) : Reply.Error(0x0EA40001, P("titleIdList", string.Join(",", missing)));
        }

        /// <summary>The user directory (user/ in the console's folder) must be empty.</summary>
        [Handles("Diag", "CheckUserDirectory")]
        private static Reply CheckUserDirectory(Request r)
        {
            var user = Path.Combine(r.Server.Folder, "user");
            return Directory.Exists(user) && Directory.EnumerateFileSystemEntries(user).Any() ? Reply.Error(0x0EA40002) : Reply.Done();
        }

        [Handles("Diag", "StartManuUpdater")]
        private static Reply StartManuUpdater(Request r)
        {
            Set(r, "updateType", r.Num("updateType") ?? 0);
            return Reply.Done().Run(2);
        }

        /// <summary>63 records of 32 bytes: error code, RTC (seconds since 2012), then zeros (little-endian); one record per error answered.</summary>
        [Handles("Diag", "GetEmcErrorLog")]
        [Handles("Diag", "GetEmcErrorLogCS")]
        private static Reply GetEmcErrorLog(Request r)
        {
            var log = new byte[63 * 32];
            var cleared = Get(r, "emcLogCleared", DateTime.MinValue);
            int i = 0;
            foreach (var e in r.Server.Errors.Where(e => e.time > cleared).Take(63))
            {
                BitConverter.GetBytes(e.code).CopyTo(log, i * 32);
                BitConverter.GetBytes((uint)(e.time - new DateTime(2012, 1, 1)).TotalSeconds).CopyTo(log, i * 32 + 4);
                i++;
            }
            return Reply.Done(P("emcErrorLog", log));
        }

        [Handles("Diag", "ClearEmcErrorLog")]
        private static Reply ClearEmcErrorLog(Request r)
        {
            Set(r, "emcLogCleared", DateTime.Now);
            return Reply.Done();
        }

        /// <summary>The crash report the console keeps (crash_report in its folder), empty when there is none.</summary>
        [Handles("Diag", "GetCrashReport")]
        private static Reply GetCrashReport(Request r)
        {
            var file = Path.Combine(r.Server.Folder, "crash_report");
            return Reply.Done(P("reportData", File.Exists(file) ? File.ReadAllBytes(file) : new byte[0]));
        }

        /// <summary>The console's diag log: one line per request it handled.</summary>
        [Handles("Diag", "GetLog")]
        private static Reply GetLog(Request r)
        {
            var text = string.Join("\n", r.Server.Received.Select(q => $"{q.Service} {q.Command} v{q.Version}"));
            return Reply.Done(P("lsiDiagLogFilename", $"lsidiag_{DateTime.Now:yyyyMMdd_HHmmss}.log", "lsiDiagLog", Encoding.ASCII.GetBytes(text)));
        }

        [Handles("Diag", "SetWlanBtDeviceMode")]
        private static Reply SetWlanBtDeviceMode(Request r)
        {
            Set(r, "wlanBtMode", (uint)(r.Num("mode") ?? 0));
            return Reply.Done().Run(1);
        }

        [Handles("Diag", "GetWlanBtDeviceMode")]
        private static Reply GetWlanBtDeviceMode(Request r) => Reply.Done(P("mode", Get(r, "wlanBtMode", 0u)));
    }
}
