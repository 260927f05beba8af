/*
 * Tests drive the running main window as an operator would, through a JigSession that starts the
 * program, waits for dialogs and forms, clicks controls and reads their texts, and each test runs
 * inside Isolated.Run. Starting the program runs a cycle on its own, so most tests first answer
 * its "Do next inspection" dialog before doing anything else. Results are checked on the screen,
 * in the counters and in the log folders under JigSession.Folder. An Opener records each file the
 * window hands to the desktop opener. F12 and Descendants are helpers shared with other tests.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LanteVo.Tests
{
    /// <summary>
    /// The main window's jobs, each tried as an operator would, on the data shipped in the project
    /// (data/sequence/PI: one main "Main" with one sub, the 1 s wait of Command/Arbitrary.json).
    /// </summary>
    [Collection("LanteVo")]
    public class MainWindowTests
    {
        /// <summary>
        /// Eight digits, year then month then day, matching the dated folder under Log/Pass and
        /// Log/Fail; it is computed on each read rather than once.
        /// </summary>
        private static string Today => DateTime.Now.ToString("yyyyMMdd");

        /// <summary>
        /// The cycle that starts with the program passes, is counted once, and its log folder is
        /// moved from Log/Tmp to the dated Pass folder; Yes on the closing dialog runs and counts a
        /// second cycle.
        /// </summary>
        [Fact]
        public void Cycle_ShippedSequence_EndsPassCountedAndLogMovedToPass()
        {
            Isolated.Run(() =>
            {
                using (var jig = new JigSession())
                {
                    // The dialog comes at the end of the cycle, so everything after it checks a
                    // finished cycle.
                    jig.WaitDialog("Do next inspection");
                    // Counts and status are polled until they match, so the test holds whether the
                    // labels change before or after the dialog appears.
                    JigSession.Until(() => jig.Text("PassCountLabel") == "1", "PASS count 1");
                    JigSession.Until(() => jig.Text("StatusDisplay") == "PASS", "PASS shown");
                    Assert.Equal("0", jig.Text("FailCountLabel"));

                    // The cycle's folder leaves Log/Tmp for Log/Pass/<date>/ with the jig log in it.
                    var folder = Directory.GetDirectories(Path.Combine(JigSession.Folder, "Log", "Pass", Today), "PI_L01_1_*").Single();
                    // Single also asserts that the folder holds exactly one jig log.
                    var log = Directory.GetFiles(folder, "JigLog-PI_L01_1_*.log").Single();
                    Assert.Contains("[PASS] Successfully completed!!", File.ReadAllText(log));
                    // An empty Tmp shows that the cycle folder was moved out rather than copied.
                    Assert.Empty(Directory.GetDirectories(Path.Combine(JigSession.Folder, "Log", "Tmp")));
                    Assert.False(Directory.Exists(Path.Combine(JigSession.Folder, "Log", "Fail")));

                    // Yes runs the next cycle, and the window counts it.
                    jig.Answer(jig.WaitDialog("Do next inspection"), "Yes");
                    // Two matching folders under today's Pass folder mean the second cycle's log
                    // has been moved as well.
                    JigSession.Until(() => Directory.GetDirectories(Path.Combine(JigSession.Folder, "Log", "Pass", Today), "PI_L01_1_*").Length == 2, "second cycle's log");
                    jig.WaitDialog("Do next inspection");
                    JigSession.Until(() => jig.Text("PassCountLabel") == "2", "PASS count 2");
                }
            });
        }

        /// <summary>
        /// No leaves the jig waiting with Start shown; Start runs the next cycle.
        /// </summary>
        [Fact]
        public void Start_AfterNo_RunsNextCycle()
        {
            Isolated.Run(() =>
            {
                using (var jig = new JigSession())
                {
                    jig.Answer(jig.WaitDialog("Do next inspection"), "No");
                    JigSession.Until(() => jig.Ui(() => jig.Control<Button>("StartButton").Visible && !jig.Control<Button>("StopButton").Visible), "Start only");
                    jig.Click("StartButton");
                    jig.WaitDialog("Do next inspection");
                    // Two passes: the one that started with the program and the one that Start
                    // ran.
                    Assert.Equal(2, jig.Whole.PassCount);
                }
            });
        }

        /// <summary>Stop, pressed while the cycle's wait runs, ends the cycle as FAIL after that step and shows Start.</summary>
        [Fact]
        public void Stop_DuringCycle_AbortsAsFailAndShowsStart()
        {
            Isolated.Run(() =>
            {
                using (var jig = new JigSession())
                {
                    // Stop is pressed only once the status reads RUN and Stop is visible, so it
                    // lands inside the cycle's one-second wait.
                    JigSession.Until(() => jig.Text("StatusDisplay") == "RUN" && jig.Ui(() => jig.Control<Button>("StopButton").Visible), "Stop while the cycle runs");
                    jig.Click("StopButton");
                    JigSession.Until(() => jig.Text("FailCountLabel") == "1", "FAIL count 1");
                    JigSession.Until(() => jig.Ui(() => jig.Control<Button>("StartButton").Visible && !jig.Control<Button>("StopButton").Visible), "Start only");
                    var fail = Path.Combine(JigSession.Folder, "Log", "Fail", Today);
                    // The Fail folder is created only when a failed cycle is moved, so its
                    // existence is checked before its subfolders are listed.
                    JigSession.Until(() => Directory.Exists(fail) && Directory.GetDirectories(fail, "PI_L01_1_*").Length == 1, "the log moved to Log/Fail");
                    var log = File.ReadAllText(Directory.GetFiles(Directory.GetDirectories(fail).Single(), "JigLog-*.log").Single());
                    Assert.Contains("STOP button was pushed.", log);
                    Assert.Contains("Executing Abort!!!", log);
                    // The stopped cycle counts only as FAIL and adds nothing to PASS.
                    Assert.Equal("0", jig.Text("PassCountLabel"));
                }
            });
        }

        /// <summary>
        /// JIG hands the finished cycle's log to the opener; EMC reports that its log is missing;
        /// Other opens whatever file the operator picks in the file dialog.
        /// </summary>
        [Fact]
        public void FileOpenLog_HandsSavedJigLogToOpener_MissingLogsAreReported()
        {
            Isolated.Run(() =>
            {
                using (var opener = new Opener())
                using (var jig = new JigSession())
                {
                    jig.Answer(jig.WaitDialog("Do next inspection"), "No");

                    // JIG opens the finished cycle's log under Log/Pass.
                    jig.Click(jig.MenuItem("JigToolStripMenuItem"));
                    // The argument is the running count of recorded opens, so 1 waits for the
                    // first file handed over and returns it.
                    var jigLog = opener.Next(1);
                    Assert.StartsWith(Path.Combine(JigSession.Folder, "Log", "Pass", Today), jigLog);
                    Assert.True(File.Exists(jigLog));

                    // No EMC command ran, so there is no EMC log to open.
                    jig.Click(jig.MenuItem("EmcToolStripMenuItem"));
                    // Nothing reaches the opener here, which is why the Other check below waits
                    // for the second recorded line, not the third.
                    jig.Answer(jig.WaitDialog("Emc Log File not exist"), "OK");

                    // Other lets the operator pick any file under Log and opens it.
                    jig.Click(jig.MenuItem("OtherToolStripMenuItem"));
                    var fileDialog = jig.WaitForm<Form>(f => f.Text == "Please select the file to open.");
                    // Among the dialog's controls, the one editable combo box (DropDown style) is
                    // taken to be the file-name box.
                    var nameBox = jig.Ui(() => Descendants(fileDialog).OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown));
                    jig.Ui(() => nameBox.Text = jigLog);
                    // Ampersands are stripped because they mark a mnemonic in the button text. The
                    // click goes through Post, and its result is then awaited through the opener's
                    // second recorded line.
                    jig.Post(() => Descendants(fileDialog).OfType<Button>().Single(b => b.Text.Replace("&", "") == "Open").PerformClick());
                    Assert.Equal(jigLog, opener.Next(2));
                }
            });
        }

        /// <summary>
        /// Each definition menu item hands one fixed JSON path to the opener, in menu order, so the
        /// expected counts are 1, 2 and 3.
        /// </summary>
        [Fact]
        public void FileOpenInspectionAndCommand_HandsDefinitionFilesToOpener()
        {
            Isolated.Run(() =>
            {
                using (var opener = new Opener())
                using (var jig = new JigSession())
                {
                    jig.Answer(jig.WaitDialog("Do next inspection"), "No");
                    var sequence = Path.Combine(JigSession.Folder, "data", "sequence");

                    jig.Click(jig.MenuItem("sequenceToolStripMenuItem"));
                    // Sequence and Inspection come from the PI folder, Diag from the shared
                    // Command folder.
                    Assert.Equal(Path.Combine(sequence, "PI", "Sequence.json"), opener.Next(1));
                    jig.Click(jig.MenuItem("inspectionToolStripMenuItem1"));
                    Assert.Equal(Path.Combine(sequence, "PI", "Inspection.json"), opener.Next(2));
                    jig.Click(jig.MenuItem("diagToolStripMenuItem"));
                    Assert.Equal(Path.Combine(sequence, "Command", "Diag.json"), opener.Next(3));
                }
            });
        }

        /// <summary>
        /// The license form lists Newtonsoft.Json under the MIT License, and the version dialog
        /// shows both versions in a single label.
        /// </summary>
        [Fact]
        public void HelpLicenseAndVersion_ShowTextsAndClose()
        {
            Isolated.Run(() =>
            {
                using (var jig = new JigSession())
                {
                    jig.Answer(jig.WaitDialog("Do next inspection"), "No");

                    jig.Click(jig.MenuItem("licenseToolStripMenuItem"));
                    var license = jig.WaitForm<JigFormLicense>();
                    // The texts of all descendant controls are collected, and at least one of them
                    // must name both the library and its license.
                    Assert.Contains(jig.Ui(() => Descendants(license).Select(c => c.Text).ToArray()), t => t.Contains("Newtonsoft.Json") && t.Contains("MIT License"));
                    jig.Answer(license, "Close");

                    // The versions come from the sequence's version.txt files.
                    jig.Click(jig.MenuItem("softVersionToolStripMenuItem"));
                    var version = jig.WaitForm<JigDiaglogVersion>();
                    var text = jig.Ui(() => Descendants(version).OfType<Label>().Single().Text);
                    Assert.Contains("Inspection Version : 1.0.0.0", text);
                    Assert.Contains("DATA Version : 1.0.0", text);
                    jig.Answer(version, "OK");
                }
            });
        }

        /// <summary>
        /// The log box fills with the cycle's lines; checking LogOnOffCheckBox moves the splitter
        /// to its minimum, and unchecking it restores the earlier distance.
        /// </summary>
        [Fact]
        public void LogMonitor_ShowsCycleLogAndTogglesFullHeight()
        {
            Isolated.Run(() =>
            {
                using (var jig = new JigSession())
                {
                    jig.Answer(jig.WaitDialog("Do next inspection"), "No");
                    JigSession.Until(() => jig.Text("LogDisplayTextBox").Contains("[PASS] Successfully completed!!"), "the cycle's log lines");

                    var split = jig.Control<SplitContainer>("JigFormSplitContainer");
                    var check = jig.Control<CheckBox>("LogOnOffCheckBox");
                    // The distance is saved before toggling so that the restore can be compared
                    // exactly.
                    var normal = jig.Ui(() => split.SplitterDistance);
                    Assert.True(normal > jig.Ui(() => split.Panel1MinSize));
                    jig.Ui(() => check.Checked = true);
                    // The splitter goes to the top as far as the container lets it.
                    Assert.Equal(jig.Ui(() => split.Panel1MinSize), jig.Ui(() => split.SplitterDistance));
                    jig.Ui(() => check.Checked = false);
                    Assert.Equal(normal, jig.Ui(() => split.SplitterDistance));
                }
            });
        }

        /// <summary>
        /// There are exactly three tabs, in this order, with no traceability tab, because
        /// traceability is off in the shipped settings.
        /// </summary>
        [Fact]
        public void Tabs_MainTreeInfoAndTesterInfo_NoTraceabilityWhenOff()
        {
            Isolated.Run(() =>
            {
                using (var jig = new JigSession())
                {
                    jig.Answer(jig.WaitDialog("Do next inspection"), "No");
                    var tabs = jig.Control<TabControl>("TabControl");
                    Assert.Equal(new[] { "tabMain", "tabInfo", "TesterInfoTab" }, jig.Ui(() => tabs.TabPages.Cast<TabPage>().Select(p => p.Name).ToArray()));

                    // The job tree lists the main and its sub with the sub's time.
                    var tree = jig.Control<TreeView>("treeViewJob");
                    Assert.Equal("Main", jig.Ui(() => tree.Nodes[0].Text));
                    // The sub node's text is polled, because it only starts with "Sub : " once the
                    // sub's time has been written in.
                    JigSession.Until(() => jig.Ui(() => tree.Nodes[0].Nodes[0].Text).StartsWith("Sub : "), "the sub's time in the tree");

                    // Opening Info fills the values known after the cycle.
                    var info = jig.Control<ListView>("listViewDetailInfo");
                    // Info is selected first, because opening the tab is what fills the list.
                    jig.Ui(() => tabs.SelectedTab = tabs.TabPages["tabInfo"]);
                    Assert.Equal("Assy ID", jig.Ui(() => info.Items[0].Text));
                    // The seventh row (index 6) of the shipped data has no known value after the
                    // cycle.
                    Assert.Equal("Unknown", jig.Ui(() => info.Items[6].SubItems[1].Text));

                    var tester = jig.Control<ListView>("listViewTesterInfo");
                    jig.Ui(() => tabs.SelectedTab = tabs.TabPages["TesterInfoTab"]);
                    Assert.Equal(new[] { "VA Name", "Serial No", "MAIN FW Version", "HDMI FW Version", "FPGA Version", "Calibration", "Config Version" },
                        jig.Ui(() => tester.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray()));
                }
            });
        }

        /// <summary>
        /// DataFile holds Diag.json for the whole test, because the test later writes broken text
        /// into it.
        /// </summary>
        [Fact]
        public void DeveloperMode_F12AndPassword_ThenReloadRerunsAndBrokenDefinitionEndsApp()
        {
            using (var diag = new DataFile("data/sequence/Command/Diag.json", "{}"))
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        jig.Answer(jig.WaitDialog("Do next inspection"), "No");
                        var tools = jig.MenuItem("toolsToolStripMenuItem");
                        var reload = jig.MenuItem("ReloadToolStripMenuItem");

                        // A wrong pass phrase leaves developer mode off.
                        var key = F12(jig);
                        // A pass phrase other than the accepted one is typed into the modal input
                        // form that F12 opened.
                        jig.Type(jig.WaitForm<JigKeyboardInputForm>(f => f.Text == "[JIG 1] Input Pass Phrase"), "wrong");
                        // The event is set only after the key handler returns, and that happens
                        // once the input form has closed.
                        Assert.True(key.Wait(JigSession.TimeoutMs));
                        // Neither the Tools menu nor Reload may become usable.
                        Assert.False(jig.Ui(() => tools.Enabled || reload.Available));

                        key = F12(jig);
                        jig.Type(jig.WaitForm<JigKeyboardInputForm>(), "DEVELOPER_PASS_PLACEHOLDER");
                        Assert.True(key.Wait(JigSession.TimeoutMs));
                        Assert.True(jig.Ui(() => tools.Enabled && reload.Available));
                        // The dark red background is the visible sign of developer mode.
                        Assert.Equal(Color.DarkRed, jig.Ui(() => jig.Form.BackColor));

                        // Reload reads the definitions again and runs a new cycle.
                        jig.Click(reload);
                        jig.WaitDialog("Do next inspection");
                        // The first cycle and the cycle that Reload ran both passed.
                        Assert.Equal(2, jig.Whole.PassCount);
                        jig.Answer(jig.WaitDialog("Do next inspection"), "No");

                        // A definition file broken before Reload stops the application with its code.
                        File.WriteAllText(Path.Combine(JigSession.Folder, "data/sequence/Command/Diag.json"), "{ broken");
                        // Reload is clicked only once the window is idle again with Start shown.
                        JigSession.Until(() => jig.Ui(() => jig.Control<Button>("StartButton").Visible), "Start");
                        jig.Click(reload);
                        // The broken file makes the error dialog show its code, and answering OK
                        // ends the program.
                        var error = jig.WaitDialog("ErrorCode : 0x000000020001");
                        jig.Answer(error, "OK");
                        JigSession.Until(() => !jig.IsRunning, "the application to end");
                    }
                });
            }
        }

        /// <summary>
        /// Exit asks first; No keeps the window open, and jig.Exit closes it.
        /// </summary>
        [Fact]
        public void Exit_AsksFirst_NoKeepsRunning_YesCloses()
        {
            Isolated.Run(() =>
            {
                using (var jig = new JigSession())
                {
                    jig.Answer(jig.WaitDialog("Do next inspection"), "No");
                    jig.Click(jig.MenuItem("exitXToolStripMenuItem"));
                    jig.Answer(jig.WaitDialog("Exit the application."), "No");
                    // The half second gives a wrong close the time to happen before the test
                    // checks that the program is still running.
                    Thread.Sleep(500);
                    Assert.True(jig.IsRunning && jig.Ui(() => jig.Form.Visible));
                    jig.Exit();
                    Assert.False(jig.IsRunning);
                }
            });
        }

        /// <summary>
        /// Presses F12 on the main window; the event is set once the key has been handled.
        /// </summary>
        internal static ManualResetEventSlim F12(JigSession jig)
        {
            // ProcessCmdKey is a protected instance override, so it is found with NonPublic
            // binding and called directly instead of sending a key press.
            var processCmdKey = typeof(JigForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic);
            var handled = new ManualResetEventSlim();
            // The call is handed to Post so that the test thread stays free to answer any modal
            // form the key opens; callers therefore wait on the returned event with a timeout.
            jig.Post(() =>
            {
                // An empty Message is passed, because only the key data is given here.
                processCmdKey.Invoke(jig.Form, new object[] { new Message(), Keys.F12 });
                handled.Set();
            });
            return handled;
        }

        /// <summary>
        /// Lists every nested control depth-first, each parent before its children: a form holding
        /// a panel that contains a button yields the panel, then the button.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Control> Descendants(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }
    }
}
