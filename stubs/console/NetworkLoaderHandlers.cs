// Stands in for the console's NetworkLoader service: identity, shutdown, the EMC error log, and
// program files the jig deploys in chunks (written at their offset under Folder/programs, checked
// by size and CRC-32 with the last chunk) and then executes.
using System.Collections.Generic;
using System.IO;

namespace ConsoleStub
{
    internal static class NetworkLoaderHandlers
    {
        public const int CrcMismatch = 0x00020001, NotDeployed = 0x00020002;

        [Handles("NetworkLoader", "GetInformationInAdvance")]
        private static Reply Info(Request r) => Reply.Done(SmallDiagHandlers.Identity(r.Server));

        [Handles("NetworkLoader", "ShutdownSystem")]
        private static Reply Shutdown(Request r)
        {
            r.Server.State["shutdown"] = $"depth {r.Num("depth")} mode {r.Num("mode")}";
            return Reply.Done();
        }

        [Handles("NetworkLoader", "GetEmcErrorLog")]
        private static Reply Emc(Request r) => Reply.Done(new Dictionary<string, object> { ["emcErrorLog"] = SmallDiagHandlers.EmcLog(r.Server) });

        [Handles("NetworkLoader", "DeployProgramFile")]
        private static Reply Deploy(Request r)
        {
            string name = Path.GetFileName(r.Str("filename") ?? ""), path = Path.Combine(r.Server.Folder, "programs", name);
            byte[] data = r.Bytes("fileData");
            long offset = r.Num("offset") ?? 0, size = r.Num("fileSize") ?? -1;
            if (name == "" || data == null || offset + data.Length > size) return Reply.Error(SmallDiagHandlers.BadParameter);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            r.Server.State.TryRemove("deployed." + name, out _);
            using (var fs = new FileStream(path, offset == 0 ? FileMode.Create : FileMode.OpenOrCreate))
            {
                fs.Position = offset;
                fs.Write(data, 0, data.Length);
            }
            if (r.Num("crc") is long crc)
            {
                var file = File.ReadAllBytes(path);
                if (file.Length != size || Crc32(file) != (uint)crc) return Reply.Error(CrcMismatch);
                r.Server.State["deployed." + name] = r.Num("fileType") ?? 0;
            }
            return Reply.Done();
        }

        /// <summary>Runs a deployed program: the run is counted and answered through one GetResult.</summary>
        [Handles("NetworkLoader", "ExecuteProgram")]
        private static Reply Execute(Request r)
        {
            string name = Path.GetFileName(r.Str("filename") ?? "");
            if (!r.Server.State.ContainsKey("deployed." + name)) return Reply.Error(NotDeployed);
            r.Server.State.AddOrUpdate("executed." + name, 1, (k, v) => (int)v + 1);
            return Reply.Done().Run(1);
        }

        public static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            return ~crc;
        }
    }
}
