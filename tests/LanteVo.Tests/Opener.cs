using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LanteVo.Tests
{
    /// <summary>
    /// Puts a recording xdg-open first on PATH for one test: the desktop opener that the program
    /// hands a file to on Linux. Each file it is asked to open is written down as a line.
    /// </summary>
    internal sealed class Opener : IDisposable
    {
        private readonly string dir = Path.Combine(JigSession.Folder, "opener");
        private readonly string record;
        private readonly string oldPath = Environment.GetEnvironmentVariable("PATH");

        public Opener()
        {
            Directory.CreateDirectory(dir);
            record = Path.Combine(dir, "opened.txt");
            var script = Path.Combine(dir, "xdg-open");
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> \"" + record + "\"\n");
            using (var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + script + "\"") { UseShellExecute = false }))
            {
                chmod.WaitForExit();
            }
            Environment.SetEnvironmentVariable("PATH", dir + ":" + oldPath);
        }

        /// <summary>
        /// Waits for the next file handed to the opener and returns its full path.
        /// </summary>
        public string Next(int count)
        {
            string[] lines = new string[0];
            JigSession.Until(() => File.Exists(record) && (lines = File.ReadAllLines(record)).Length >= count, "the opener");
            return Path.GetFullPath(lines[count - 1]);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", oldPath);
            Directory.Delete(dir, true);
        }
    }
}
