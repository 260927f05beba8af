using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LanteVo.Common;
using LanteVo.Common.Log;
using Xunit;
using static LanteVo.Common.JigStoreCmdResponse.Common;

namespace LanteVo.Tests
{
    /// <summary>
    /// NgPrinter.json: the FAIL label printed on the jig (CUPS print-to-file queue, stubs/printer)
    /// or sent by SFTP to the print box (stubs/sshd), which prints what it receives.
    /// </summary>
    [Collection("LanteVo")]
    public class NgPrinterTests
    {
        [Fact]
        public void NgLabel_PrintedHereOrSentAndPrintedOnBox()
        {
            Dispatch.StartSshd();
            StartPrinter();
            Isolated.Run(() =>
            {
                var (ng, Printed, before) = PrintHere("K77", "Pi answer NG");

                // SFTP printing: the label file goes to the print box's folder, not to the printer here.
                Properties.Settings.Default["NgSftpPrint"] = true;
                System.Threading.Thread.Sleep(1000);
                NgPrinterLog.Instance.StoreErrorMapps("0x0101", "Pi answer NG");
                Dispatch.Run(ng, "NgPrintTransfer");
                var sent = Directory.GetFiles("/home/jig/NgPrint", "NgPrinter_K77_*.json").OrderBy(File.GetLastWriteTimeUtc).Last();
                Assert.Contains("Pi answer NG", File.ReadAllText(sent));
                Assert.Equal(before + 1, Printed());

                // The print box prints what it received and moves it to old/.
                Directory.CreateDirectory("NgPrint");
                foreach (var other in Directory.GetFiles("NgPrint", "*.json")) File.Delete(other); // e.g. the PLC tests' facility NG files
                File.Copy(sent, Path.Combine("NgPrint", Path.GetFileName(sent)), true);
                Dispatch.Run(ng, "NgPrintReceived");
                JigSession.Until(() => Printed() == before + 2, "received label PDF");
                Assert.Empty(Directory.GetFiles("NgPrint", "*.json"));
                Assert.True(File.Exists(Path.Combine("NgPrint", "old", Path.GetFileName(sent))));
            });
        }

        /// <summary>
        /// An error stored without a message (so the record has no detail message and no detail
        /// error codes) still prints its label.
        /// </summary>
        [Fact]
        public void NgLabel_ErrorWithoutMessage_Printed()
        {
            StartPrinter();
            Isolated.Run(() => PrintHere("K78", ""));
        }

        /// <summary>Starts the CUPS print-to-file queue (stubs/printer).</summary>
        private static void StartPrinter()
        {
            var script = Path.GetFullPath(Path.Combine(JigSession.Folder, "../../../../../stubs/printer/start.sh"));
            Process.Start("bash", "\"" + script + "\"").WaitForExit();
        }

        /// <summary>
        /// Stores a Main/RaspberryPi error 0x0101 with the given appended message for the board and
        /// prints its label here; returns the NgPrinter commands, the PDF counter and its count
        /// before the label.
        /// </summary>
        private static (JigJsonBase ng, Func<int> printed, int before) PrintHere(string kibanId, string message)
        {
            var pdfs = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            Func<int> printed = () => Directory.Exists(pdfs) ? Directory.GetFiles(pdfs, "*.pdf").Length : 0;
            var before = printed();

            var ng = Dispatch.Load("NgPrinter");
            TmpLogFolder.Data = Path.Combine(JigSession.Folder, "tmp", "ng" + DateTime.Now.Ticks);
            Directory.CreateDirectory(TmpLogFolder.Data);
            KibanId.Data = kibanId;
            NgPrinterLog.Instance.StoreSequence("Main", "RaspberryPi");
            NgPrinterLog.Instance.StoreErrorMapps("0x0101", message);
            Dispatch.Run(ng, "NgPrintTransfer");
            JigSession.Until(() => printed() == before + 1, "label PDF");
            return (ng, printed, before);
        }
    }
}
