/*
 * Each test starts the program afresh in its own domain through Isolated.Run and drives it from
 * the test thread through a JigSession. The first two swap factoryIni.json's inspection to LINE
 * with a DataFile, put a StarChartServer on port 50300, and check which commands and results that
 * server received. The third runs single Arbitrary steps on a task while the test thread answers
 * the dialogs they open. The using blocks dispose in reverse order, so the session ends before the
 * server and the data files.
 */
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
            // Started here, in the test's own domain, before the isolated start that uses it.
            Dispatch.StartSshd();
            Isolated.Run(() =>
            {
                // Read inside the body, since the body crosses the domain boundary and must not
                // capture outer locals.
                var factoryIni = File.ReadAllText(Path.Combine(JigSession.Folder, "data/config/factoryIni.json"));
                // Removed first, so the check at the end shows that this cycle wrote the beep
                // file.
                File.Delete("/tmp/sound/Beep.wav");
                using (new DataFile("data/config/factoryIni.json", factoryIni.Replace("\"inspection\": \"PI\"", "\"inspection\": \"LINE\"")))
                using (var server = new StarChartServer(50300))
                using (var jig = new JigSession())
                {
                    jig.WaitDialog("Do next inspection");
                    // Read from the controller rather than the label, which may not have refreshed
                    // yet when the dialog shows.
                    Assert.Equal(1, jig.Whole.PassCount);
                    Assert.Equal(new[] { "StartUp", "GetDivision", "NotifyResult" }, server.Commands);
                    // PassFinalize runs before the cycle's result is set, so the line hears it as open.
                    Assert.Equal("UNKNOWN", server.Results.Single());
                    Assert.True(File.Exists("/tmp/sound/Beep.wav"));
                }
            });
        }

        [Fact]
        public void RebootAskedByStep_EndsCycleHidesStartAndAsksLineToReboot()
        {
            Isolated.Run(() =>
            {
                var factoryIni = File.ReadAllText(Path.Combine(JigSession.Folder, "data/config/factoryIni.json"));
                using (new DataFile("data/config/factoryIni.json", factoryIni.Replace("\"inspection\": \"PI\"", "\"inspection\": \"LINE\"")))
                using (new DataFile("data/sequence/LINE/Inspection.json", "{\"Sub\": [\"StarChart.StartUp\", \"StarChart.ForceReboot\"]}"))
                using (new DataFile("data/sequence/LINE/Sequence.json", "{\"Setup\": [], \"Main\": [\"Sub\"], \"PassFinalize\": [], \"FailFinalize\": [], \"RetryFinalize\": [], \"NextPreparate\": []}"))
                using (var server = new StarChartServer(50300))
                using (var jig = new JigSession())
                {
                    // The cycle ends first (the operator is asked as after any failure), then the line is told.
                    jig.Answer(jig.WaitDialog("Do next inspection"), "Yes");
                    // Reboot reaches the line only after the dialog is answered, so it is waited
                    // for with a time limit.
                    JigSession.Until(() => server.Commands.Contains("Reboot"), "Reboot to the line");
                    Assert.Equal(new[] { "StartUp", "Reboot" }, server.Commands);
                    // Start and Stop stay hidden until the PC restarts.
                    Assert.False(jig.Ui(() => jig.Control<System.Windows.Forms.Button>("StartButton").Visible || jig.Control<System.Windows.Forms.Button>("StopButton").Visible));
                }
            });
        }

        [Fact]
        public void MessageAndTimeWait_WaitForOperatorOkAndCountDown()
        {
            Isolated.Run(() =>
            {
                using (var jig = new JigSession())
                {
                    jig.Answer(jig.WaitDialog("Do next inspection"), "No");
                    var arb = Dispatch.Load("Arbitrary");
                    // Run on a task, because the step blocks on a modal dialog that only the test
                    // thread can answer.
                    var step = Task.Run(() => Dispatch.Run(arb, "Message"));
                    var dialog = jig.WaitDialog("Set the unit and press OK.");
                    // Still waiting: the step may not end until OK is pressed.
                    Assert.False(step.IsCompleted);
                    jig.Answer(dialog, "OK");
                    Assert.True(step.Wait(5000));

                    // The count-down shows while it waits and closes at the end.
                    step = Task.Run(() => Dispatch.Run(arb, "TimeWait3s"));
                    // Matches only the start of the count-down text; the 6000 ms wait leaves room
                    // over the 3 s count.
                    jig.WaitDialog("Wait ");
                    Assert.True(step.Wait(6000));
                    Assert.False(jig.IsOpen<JigDialogMessage>());
                }
            });
        }
    }
}
