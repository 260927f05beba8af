using System;
using System.IO;
using ConsoleStub;

namespace LanteVo.Tests
{
    /// <summary>
    /// Class fixture of the Drive tests: the console stand-in on the Diag port, whose drive model
    /// answers the jig's TransportDriveAtapiCommand.
    /// </summary>
    public sealed class DriveConsole : IDisposable
    {
        public readonly ConsoleServer Stub = new ConsoleServer(Path.Combine(JigSession.Folder, "console")).Start(new[] { "Diag" });

        public DriveModel Drive => DriveModel.Of(Stub);

        // The jobs log in this domain: the jig's log needs the run's temporary folder, which only the
        // program's start names (else its first use fails for the whole domain once tmp/JigLog.log is not empty).
        public DriveConsole() => LanteVo.Common.JigStoreCmdResponse.Common.TmpLogFolder.Data = LanteVo.Common.JigStoreCmdResponse.Common.TmpLogFolder.Data ?? "Log/Tmp/Drive";

        public void Dispose() => Stub.Dispose();
    }
}
