using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using LanteVo.Common;
using Xunit;

namespace LanteVo.Tests
{
    /// <summary>
    /// The inspection data/sequence/EAP from the program's start against the stand-ins (stubs/eap,
    /// stubs/uart, stubs/picsy), and the SoC console rules the EapSoc commands rest on.
    /// </summary>
    [Collection("LanteVo")]
    public class EapSocTests
    {
        /// <summary>
        /// EAP challenge answered by Picsy, kernel written and checked by SHA-1, diag started; the
        /// SoC session (loader by XMODEM-1K, boot, baud changes, commands, temperature, NAND info, diag run, LSI diag image by SFTP and its run) and the EMC session (checksummed command, firmware by
        /// XMODEM, NVS write and read-back, error-log dump handed to the opener) end in PASS.
        /// </summary>
        [Fact]
        public void Cycle_EapInspection_EndsPass()
        {
            var ini = File.ReadAllText(Path.Combine(JigSession.Folder, "data/config/factoryIni.json")).Replace("\"inspection\": \"PI\"", "\"inspection\": \"EAP\"");
            using (new DataFile("data/config/factoryIni.json", ini))
            {
                Isolated.Run(() =>
                {
                    Dispatch.StartSshd();
                    File.Delete("/tmp/lsi_diag.bin");
                    using (new PicsyStub.PicsyServer(JigSession.Folder))
                    using (var loader = new EapStub.EapLoader(50010))
                    using (var soc = new UartStub.SocConsole("/tmp/ttyEapSoc"))
                    using (var emc = new UartStub.EmcConsole("/tmp/ttyEmc"))
                    using (var opener = new Opener())
                    using (var jig = new JigSession())
                    {
                        jig.WaitDialog("Do next inspection");
                        JigSession.Until(() => jig.Text("PassCountLabel") == "1", "PASS count 1");
                        Assert.Equal(new[] { "14 0", "16 0", "12 0", "18 0", "1A 0" }, loader.Log);
                        var firm = Path.Combine(JigSession.Folder, "data/sequence/EAP/firm/");
                        Assert.True(soc.Received.Single().SequenceEqual(File.ReadAllBytes(firm + "eap_loader.bin")));
                        Assert.True(emc.Received.Single().SequenceEqual(File.ReadAllBytes(firm + "emc_main.bin")));
                        var dump = File.ReadAllLines(opener.Next(1));
                        Assert.Equal(64, dump.Count(l => l.StartsWith("# ") && !l.StartsWith("# No")));
                        Assert.Equal("01", JigStoreCmdResponse.Emc.SsdDiagDoneState.Data);
                    }
                });
            }
        }

        /// <summary>
        /// The LSI diag SFTP jobs: an image from the firmware folder uploaded and run, the FW1
        /// image and the token chosen by the NAND ID in NANDINFO.txt of the EFC_FW1_DATA archive.
        /// </summary>
        [Fact]
        public void LsiDiag_UploadsByNandIdAndRuns()
        {
            Isolated.Run(() =>
            {
                Dispatch.StartSshd();
                var firm = Path.Combine(JigSession.Folder, "Firm");
                Directory.CreateDirectory(firm);
                File.WriteAllText(Path.Combine(firm, "lsi_diag.bin"), "image");
                File.Delete(Path.Combine(firm, "EFC_FW1_DATA"));
                using (var zip = ZipFile.Open(Path.Combine(firm, "EFC_FW1_DATA"), ZipArchiveMode.Create))
                {
                    AddEntry(zip, "NANDINFO.txt", "other\t111111111111\tl.bin\tg.bin\tt.bin\nnand_odp\t98DE98927250XX\tlinux.bin\tgameos.bin\ttoken.bin\n");
                    AddEntry(zip, "gameos.bin", "fw1");
                    AddEntry(zip, "token.bin", "token");
                }
                using (new UartStub.SocConsole("/tmp/ttyEapSoc"))
                {
                    var eapSoc = Dispatch.Load("EapSoc");
                    foreach (var step in new[] { "Connect", "EapMode", "EapXmodemRequest", "XmodemTransfer", "EapXmodemResult", "EapBoot", "SocMode", "GetNandInfoJudge" }) Dispatch.Run(eapSoc, step);
                    Assert.True(JigStoreCmdResponse.Soc.IsODP.Data);
                    foreach (var step in new[] { "LsiDiagImageWriterAndRun", "LsiDiagFw1WriterAndRun", "LsiDiagTokenWriter", "Disconnect" }) Dispatch.Run(eapSoc, step);
                    Assert.Equal("fw1", File.ReadAllText("/tmp/gameos.bin"));
                    Assert.Equal("token", File.ReadAllText("/tmp/token.bin"));
                }
            });
        }

        private static void AddEntry(ZipArchive zip, string name, string text)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(text);
            }
        }

        /// <summary>
        /// A reply matching ngJudge ends the step FAIL, as does a temperature over the limit, and a
        /// reply that never comes ends it by the no-response timeout.
        /// </summary>
        [Fact]
        public void SocSession_NgJudgeTemperatureAndTimeout_Fail()
        {
            Isolated.Run(() =>
            {
                using (new UartStub.SocConsole("/tmp/ttyEapSoc"))
                {
                    var eapSoc = Dispatch.Load("EapSoc");
                    foreach (var step in new[] { "Connect", "EapMode", "EapXmodemRequest", "XmodemTransfer", "EapXmodemResult", "EapBoot", "SocMode" }) Dispatch.Run(eapSoc, step);

                    var diag = (JigJsonEapSoc.RequestData)eapSoc.CmdList["DiagAllRun"].Item2;
                    diag.Command = "diag cpu ng";
                    var error = Dispatch.Fails(eapSoc, "DiagAllRun");
                    Assert.StartsWith("NG Judge match : diag ng: FAIL", error.DepartureException.Message);

                    ((JigJsonEapSoc.SocTempResponseData)eapSoc.CmdList["JudgeSocTemp"].Item3).Max = 41.0f;
                    Dispatch.Run(eapSoc, "SocTempRequest");
                    error = Dispatch.Fails(eapSoc, "JudgeSocTemp");
                    Assert.Equal("The maximum temperature of SoC has been exceeded. Spec: 41 Max Temp: 42.5", error.DepartureException.Message);

                    error = Dispatch.Fails(eapSoc, "JudgeSocTemp");
                    Assert.IsType<TimeoutException>(error.DepartureException);
                    Dispatch.Run(eapSoc, "Disconnect");
                }
            });
        }
    }
}
