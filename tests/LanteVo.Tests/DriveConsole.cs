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

        public void Dispose() => Stub.Dispose();
    }
}
