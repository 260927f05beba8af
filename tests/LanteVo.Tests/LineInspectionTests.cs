using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using StarChartStub;
using Xunit;

namespace LanteVo.Tests
{
    /// <summary>
    /// The LINE inspection (data/sequence/LINE) from the program's start against the StarChart,
    /// sshd and sound-card stand-ins; and the operator's message dialog.
    /// </summary>
    [Collection("LanteVo")]
    public class LineInspectionTests
    {
        [Fact]
        public void LineInspection_FromStart_RunsToPassAndNotifiesLine()
        {
            Dispatch.StartSshd();
            Isolated.Run(() =>
            {
                Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", Path.GetFullPath(Path.Combine(JigSession.Folder, "../../../../../stubs/alsa/asound.conf")));
                var factoryIni = File.ReadAllText(Path.Combine(JigSession.Folder, "data/config/factoryIni.json"));
                File.Delete("/tmp/sound/Beep.wav");
                using (new DataFile("data/config/factoryIni.json", factoryIni.Replace("\"inspection\": \"PI\"", "\"inspection\": \"LINE\"")))
                using (var server = new StarChartServer(50300))
                using (var jig = new JigSession())
                {
                    jig.WaitDialog("Do next inspection");
                    Assert.Equal(1, jig.Whole.PassCount);
                    Assert.Equal(new[] { "StartUp", "GetDivision", "NotifyResult" }, server.Commands);
                    // PassFinalize runs before the cycle's result is set, so the line hears it as open.
                    Assert.Equal("UNKNOWN", server.Results.Single());
                    Assert.True(File.Exists("/tmp/sound/Beep.wav"));
                }
            });
        }

        [Fact]
        public void Message_WaitsForOperatorOk()
        {
            Isolated.Run(() =>
            {
                using (var jig = new JigSession())
                {
                    jig.Answer(jig.WaitDialog("Do next inspection"), "No");
                    var arb = Dispatch.Load("Arbitrary");
                    var step = Task.Run(() => Dispatch.Run(arb, "Message"));
                    var dialog = jig.WaitDialog("Set the unit and press OK.");
                    Assert.False(step.IsCompleted);
                    jig.Answer(dialog, "OK");
                    Assert.True(step.Wait(5000));
                }
            });
        }
    }
}
