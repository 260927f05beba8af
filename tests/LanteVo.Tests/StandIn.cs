using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LanteVo.Tests
{
    /// <summary>
    /// One stand-in of stubs/instruments on a socat pseudo-terminal pair: the jig opens
    /// /tmp/tty&lt;Device&gt; (as factoryIni.json names it), the stand-in holds /tmp/tty&lt;Device&gt;Dev.
    /// Without a device only the pair is made: nobody answers. Mono's SerialPort needs the test
    /// process to run with LD_PRELOAD=stubs/ptymodem/libptymodem.so (see README).
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly Process socat;

        public StandIn(string device, bool answering = true, params string[] labels)
        {
            Assert.True((Environment.GetEnvironmentVariable("LD_PRELOAD") ?? "").Contains("libptymodem.so"), "Run the tests with LD_PRELOAD=<repo>/stubs/ptymodem/libptymodem.so (see README).");
            var link = "/tmp/tty" + device;
            File.Delete(link);
            File.Delete(link + "Dev");
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={link} pty,raw,echo=0,link={link}Dev") { UseShellExecute = false });
            JigSession.Until(() => new FileInfo(link).Exists && new FileInfo(link + "Dev").Exists, "pseudo-terminal pair " + link, 5000);
            Device = answering ? Instruments.Program.Start(device, link + "Dev", labels) : null;
        }

        public IDisposable Device { get; }

        public void Dispose()
        {
            Device?.Dispose();
            socat.Kill();
            socat.WaitForExit();
        }
    }
}
