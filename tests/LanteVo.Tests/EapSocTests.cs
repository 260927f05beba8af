using System;
using System.IO;
using System.Linq;
using LanteVo.Common;
using Xunit;

namespace LanteVo.Tests
{
    /// <summary>
    /// The inspection data/sequence/EAP from the program's start against the stand-ins (stubs/eap,
    /// stubs/uart), and the SoC console rules the EapSoc commands rest on.
    /// </summary>
    [Collection("LanteVo")]
    public class EapSocTests
    {
        /// <summary>
        /// EAP challenge, the SoC session (loader by XMODEM-1K, boot, baud changes, commands,
        /// temperature, NAND info, diag run) and the EMC session (checksummed command, firmware by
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
                    using (new EapStub.EapLoader(50010))
                    using (var soc = new UartStub.SocConsole("/tmp/ttyEapSoc"))
                    using (var emc = new UartStub.EmcConsole("/tmp/ttyEmc"))
                    using (var opener = new Opener())
                    using (var jig = new JigSession())
                    {
                        jig.WaitDialog("Do next inspection");
                        JigSession.Until(() => jig.Text("PassCountLabel") == "1", "PASS count 1");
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
                    var eapSoc = CommandSteps.Load<JigJsonEapSoc>();
                    CommandSteps.Run(eapSoc, "Connect", "EapMode", "EapXmodemRequest", "XmodemTransfer", "EapXmodemResult", "EapBoot", "SocMode");

                    var diag = (JigJsonEapSoc.RequestData)eapSoc.CmdList["DiagAllRun"].Item2;
                    diag.Command = "diag cpu ng";
                    var error = Assert.Throws<JigCustomException>(() => CommandSteps.Run(eapSoc, "DiagAllRun"));
                    Assert.StartsWith("NG Judge match : diag ng: FAIL", error.DepartureException.Message);

                    ((JigJsonEapSoc.SocTempResponseData)eapSoc.CmdList["JudgeSocTemp"].Item3).Max = 41.0f;
                    error = Assert.Throws<JigCustomException>(() => CommandSteps.Run(eapSoc, "SocTempRequest", "JudgeSocTemp"));
                    Assert.Equal("The maximum temperature of SoC has been exceeded. Spec: 41 Max Temp: 42.5", error.DepartureException.Message);

                    error = Assert.Throws<JigCustomException>(() => CommandSteps.Run(eapSoc, "JudgeSocTemp"));
                    Assert.IsType<TimeoutException>(error.DepartureException);
                    CommandSteps.Run(eapSoc, "Disconnect");
                }
            });
        }
    }
}
