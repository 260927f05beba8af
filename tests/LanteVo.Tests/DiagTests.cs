/*
 * Tests the console's Diag and DiagAuth jobs against a console stub that one class fixture starts
 * on the Diag port and shares across the tests of this class. Because the fixture is shared, the
 * constructor empties the stub's received queue so each test sees only its own requests. Some
 * tests run the whole program through JigSession, with DataFile overriding a configuration or
 * sequence file. Others call single jobs through DiagJobs, which loads both definitions once into
 * a static dictionary and then invokes each job by reflection. DiagJobs.Run needs Start to have
 * been called first, since Definitions stays null until then.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ConsoleStub;
using LanteVo.Common;
using Xunit;
using Store = LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Tests
{
    /// <summary>
    /// The Diag and DiagAuth jobs against the console stand-in of stubs/console: from the program's
    /// start with the DIAG inspection, and each job through the classes as
    /// data/sequence/Command/Diag.json and DiagAuth.json join them.
    /// </summary>
    [Collection("LanteVo")]
    public class DiagTests : IClassFixture<DiagTests.Console>
    {
        public sealed class Console : IDisposable
        {
            /// <summary>
            /// Started at construction on the Diag port only, so every test in the class talks to
            /// this one stub until the fixture is disposed.
            /// </summary>
            public readonly ConsoleServer Stub = new ConsoleServer(Path.Combine(JigSession.Folder, "console")).Start(new[] { "Diag" });

            public void Dispose() => Stub.Dispose();
        }

        private readonly ConsoleServer stub;

        public DiagTests(Console console)
        {
            stub = console.Stub;
            // Clears what earlier tests in the class sent, so the Commands and Received assertions
            // below only see this test's requests.
            while (stub.Received.TryDequeue(out _)) { }
        }

        /// <summary>
        /// Builds a new array on each access, in the order the stub received the requests.
        /// </summary>
        private string[] Commands => stub.Received.Select(r => r.Command).ToArray();

        /// <summary>
        /// From the start: identity, auth exchange, image package ID from Picsy, hardware, USB, flags,
        /// preinstall and other software checks, logs, shutdown; PASS.
        /// </summary>
        [Fact]
        public void Start_DiagInspection_Passes()
        {
            // The preinstall list of the image package Picsy gives for the console's kiban ID.
            var firm = Path.Combine(JigSession.Folder, "Firm", "IPK71273997");
            // The crc list is tab-separated, with the content ID in the second column, and the
            // stub's preinstall folder gets a file of that ID so the check finds the content on
            // the console.
            Directory.CreateDirectory(firm);
            File.WriteAllText(Path.Combine(firm, "preinstall_crc.txt"), "A\tCUSA00001\n");
            File.WriteAllText(Path.Combine(firm, "preinstall_path1.txt"), "");
            Directory.CreateDirectory(Path.Combine(stub.Folder, "preinstall"));
            File.WriteAllText(Path.Combine(stub.Folder, "preinstall", "CUSA00001"), "");
            // string.Replace needs the exact text "inspection": "PI" with its spacing; if the file
            // were formatted otherwise, nothing would change and the PI inspection would run
            // instead of DIAG.
            using (new DataFile("data/config/factoryIni.json", File.ReadAllText(Path.Combine(JigSession.Folder, "data/config/factoryIni.json")).Replace("\"inspection\": \"PI\"", "\"inspection\": \"DIAG\"")))
            {
                Isolated.Run(() =>
                {
                    using (new PicsyStub.PicsyServer(JigSession.Folder))
                    using (var jig = new JigSession())
                    {
                        // The end-of-cycle dialog's message becomes the assertion message below,
                        // so a FAIL reports what the dialog said.
                        var end = JigSession.MessageOf(jig.WaitDialog("Do next inspection", 60000));
                        // Waits until exactly one cycle is counted, pass or fail, before judging
                        // which.
                        JigSession.Until(() => jig.Whole.PassCount + jig.Whole.FailCount == 1, "end of the cycle");
                        Assert.True(jig.Whole.PassCount == 1, end);
                        Assert.Equal("KIBAN00000000001A", Store.Common.KibanId.Data);
                    }
                });
            }
            // The stub's record after the session: shutdown was the last request, the log was
            // fetched, and exactly one preinstall check sent the single ID from
            // preinstall_crc.txt.
            Assert.Equal("ShutdownSystem", Commands.Last());
            Assert.Contains("GetLog", Commands);
            Assert.Equal("CUSA00001", stub.Received.Single(r => r.Command == "CheckPreinstallImage").Str("contentIdList"));
        }

        /// <summary>
        /// An error answer ends the step FAIL; the dialog shows the error and detail codes.
        /// </summary>
        [Fact]
        public void Start_ErrorAnswer_FailsWithItsCodes()
        {
            // The code is larger than int.MaxValue, so unchecked lets the cast wrap it to a
            // negative int.
            stub.FailNext("Diag", "GetInformationInAdvance", unchecked((int)0x8EA00101), true);
            using (new DataFile("data/config/factoryIni.json", File.ReadAllText(Path.Combine(JigSession.Folder, "data/config/factoryIni.json")).Replace("\"inspection\": \"PI\"", "\"inspection\": \"DIAG\"")))
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        var message = JigSession.MessageOf(jig.WaitDialog("Diag.GetInformationInAdvance"));
                        // The dialog shows the code in lowercase hex, once on its own and once as
                        // the detail code.
                        Assert.Contains("0x8ea00101", message);
                        Assert.Contains("Detail Error Code: KibanId = 0x8ea00101", message);
                        JigSession.Until(() => jig.Whole.FailCount == 1, "FAIL count 1");
                    }
                });
            }
        }

        /// <summary>
        /// The plug not turned between the two USB-C runs: Cancel in the retry dialog fails the
        /// sequence, as the dialog says.
        /// </summary>
        [Fact]
        public void Start_PlugNotTurnedAndRetryCancelled_Fails()
        {
            // CC1 is set once and the USB-C inspection runs twice with no CC2 switch between, so
            // the second run sees the plug unturned.
            using (new DataFile("data/sequence/PI/Inspection.json", "{\"Sub\": [\"Diag.SetUsbTypeCJigBoardCc1\", \"Diag.StartUsbTypeCInspection\", \"Diag.StartUsbTypeCInspection\"]}"))
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        // Cancel in the retry dialog gives up the retry, and the cycle is then
                        // counted as one FAIL.
                        jig.Answer(jig.WaitDialog("Plug Orientation Judge Error."), "Cancel");
                        JigSession.Until(() => jig.Whole.PassCount + jig.Whole.FailCount == 1, "end of the cycle");
                        Assert.Equal(1, jig.Whole.FailCount);
                    }
                });
            }
        }

        /// <summary>Identity stored from the answer; the auth exchange with the console as client.</summary>
        [Fact]
        public void Jobs_IdentityAndAuth()
        {
            Isolated.Run(() =>
            {
                // Runs in order: Connect must come before Auth, and Disconnect ends the session.
                DiagJobs.Start("Diag.GetInformationInAdvance", "DiagAuth.Connect", "DiagAuth.Auth", "DiagAuth.Disconnect");
                Assert.Equal("KIBAN00000000001A", Store.Common.KibanId.Data);
                Assert.Equal("1.00", Store.Diag.DiagVersion.Data);
                Assert.Equal("0x01", Store.Diag.OsBootMode.Data);
                Assert.Equal(16, Store.Common.SocCuid.Data.Length);
            });
        }

        /// <summary>An auth answer sent twice in one write is read at once and fails on its length.</summary>
        [Fact]
        public void Jobs_AuthAnswerSentTwice_FailsOnItsLength()
        {
            // The stub writes its next auth answer twice in one write, so the jig reads both at
            // once and the length no longer matches.
            stub.Auth.RepeatNext = true;
            Isolated.Run(() =>
            {
                DiagJobs.Start("DiagAuth.Connect");
                Assert.Contains("Command length error", DiagJobs.Fails("DiagAuth.Auth"));
                // Disconnect still runs after the failed Auth so the session Connect opened is
                // ended.
                DiagJobs.Run("DiagAuth.Disconnect");
            });
        }

        /// <summary>
        /// Settings written, then read back through running/GetResult; a temperature over its maximum
        /// fails the judge.
        /// </summary>
        [Fact]
        public void Jobs_HardwareSettingsAndCondition()
        {
            Isolated.Run(() =>
            {
                DiagJobs.Start("Diag.ChangeHardwareSettings", "Diag.GetHardwareCondition");
                Assert.Equal(80u, Store.Diag.CurrentFanDuty.Data);
                // Changes the request object the definition holds, so the next
                // ChangeHardwareSettings sends FanDuty 0 and the condition read afterwards fails
                // its judge.
                DiagJobs.Definitions["Diag"].CmdList["ChangeHardwareSettings"].Item2.GetType().GetProperty("FanDuty").SetValue(DiagJobs.Definitions["Diag"].CmdList["ChangeHardwareSettings"].Item2, 0u);
                DiagJobs.Run("Diag.ChangeHardwareSettings");
                Assert.Contains("Judgement is false", DiagJobs.Fails("Diag.GetHardwareCondition"));
            });
            // Each of the four commands is followed by its own GetResult, which gives eight
            // requests for two runs of each job.
            Assert.Equal(new[] { "ChangeHardwareSettings", "GetResult", "GetHardwareCondition", "GetResult", "ChangeHardwareSettings", "GetResult", "GetHardwareCondition", "GetResult" }, Commands);
        }

        /// <summary>
        /// Board, set and repair-set (the jig's Wi-Fi settings), USB-C (the plug must be turned
        /// between the two runs), USB link and HDMI inspections.
        /// </summary>
        [Fact]
        public void Jobs_Inspections()
        {
            Isolated.Run(() =>
            {
                // The first USB-C run under CC1 records the orientation as normal.
                DiagJobs.Start("Diag.StartPwbInspection", "Diag.StartSetInspection", "Diag.StartSetInspectionForCs", "Diag.SetUsbTypeCJigBoardCc1", "Diag.StartUsbTypeCInspection");
                Assert.Equal("normal", Store.Diag.PlugOrientation.Data);
                // A second run without the plug turned must fail; only after CC2 is set does the
                // next run pass.
                DiagJobs.Fails("Diag.StartUsbTypeCInspection");
                DiagJobs.Start("Diag.SetUsbTypeCJigBoardCc2", "Diag.StartUsbTypeCInspection", "Diag.CheckUsbLinkSpeed", "Diag.ChangeHdmiVideoOutput");
            });
            // The stub keeps the HDMI format it was told, and the Wi-Fi values come from the jig's
            // settings carried in the requests.
            Assert.Equal("1080p60", stub.State["hdmiFormat"]);
            Assert.Equal("jig-5g", stub.Received.Single(r => r.Command == "StartSetInspection").Str("wlan5gTargetSsid"));
            Assert.Equal(36, stub.Received.Single(r => r.Command == "StartSetInspectionForCs").Num("wlan5gChannel"));
        }

        /// <summary>Process flags, CS repair information and the manufacturing-mode expiry, kept by the console.</summary>
        [Fact]
        public void Jobs_FlagsRepairAndExpiry()
        {
            Isolated.Run(() =>
            {
                DiagJobs.Start("Diag.ControlManufacturingProcessFlag", "Diag.SetCsRepairInformation", "Diag.GetCsRepairInformation", "Diag.SetExpirationTimeOfManufacturingMode", "Diag.GetExpirationTimeOfManufacturingMode");
                Assert.Equal("00000101000000000000000000000000", Store.Common.KouteiFlag.Data);
                Assert.Equal("NA", Store.Common.ReferenceNumberForFileName.Data);
            });
            Assert.Equal(1, ((byte[])stub.State["csRepair"])[0x19]);
            // 86400 seconds is one day, and the lower bound allows for time passing between the
            // set and this check.
            Assert.InRange(((DateTime)stub.State["expiration"] - DateTime.Now).TotalSeconds, 86000, 86400);
        }

        /// <summary>
        /// Preinstall content IDs from Firm/&lt;image package&gt;/preinstall_crc.txt must be on the
        /// console; a non-empty user directory fails; the manufacturing updater runs.
        /// </summary>
        [Fact]
        public void Jobs_PreinstallUserDirectoryAndUpdater()
        {
            // Two content IDs are listed but only the first is put on the console, and the user
            // directory gets a file so it is not empty.
            var firm = Path.Combine(JigSession.Folder, "Firm", "IPK0001");
            Directory.CreateDirectory(firm);
            File.WriteAllText(Path.Combine(firm, "preinstall_crc.txt"), "A\tCUSA00001\nB\tCUSA00002\n");
            File.WriteAllText(Path.Combine(firm, "preinstall_path1.txt"), "");
            Directory.CreateDirectory(Path.Combine(stub.Folder, "preinstall"));
            File.WriteAllText(Path.Combine(stub.Folder, "preinstall", "CUSA00001"), "");
            File.Delete(Path.Combine(stub.Folder, "preinstall", "CUSA00002"));
            Directory.CreateDirectory(Path.Combine(stub.Folder, "user"));
            File.WriteAllText(Path.Combine(stub.Folder, "user", "save.dat"), "");
            Isolated.Run(() =>
            {
                DiagJobs.Start("Diag.StartManuUpdater");
                // Set directly because no GetInformationInAdvance ran here; it names the
                // Firm/IPK0001 folder the check reads.
                Store.Common.ImagePackageId.Data = "IPK0001";
                DiagJobs.Fails("Diag.CheckPreinstallImage");
                DiagJobs.Fails("Diag.CheckUserDirectory");
            });
            // Both IDs are sent, comma-joined in file order, even though only one is present.
            Assert.Equal("CUSA00001,CUSA00002", stub.Received.Single(r => r.Command == "CheckPreinstallImage").Str("contentIdList"));
            // With both contents present and the user directory empty, the same two checks now
            // pass.
            File.WriteAllText(Path.Combine(stub.Folder, "preinstall", "CUSA00002"), "");
            File.Delete(Path.Combine(stub.Folder, "user", "save.dat"));
            Isolated.Run(() =>
            {
                // With no jobs given, Start only makes sure the definitions are loaded.
                DiagJobs.Start();
                Store.Common.ImagePackageId.Data = "IPK0001";
                DiagJobs.Run("Diag.CheckPreinstallImage");
                DiagJobs.Run("Diag.CheckUserDirectory");
            });
        }

        /// <summary>
        /// The EMC error log holds the error the console answered until cleared; the crash report
        /// and the diag log are saved as files.
        /// </summary>
        [Fact]
        public void Jobs_LogCollection()
        {
            File.WriteAllText(Path.Combine(stub.Folder, "crash_report"), "crash-1");
            // The stub answers the next CheckUserDirectory with this code; it fits in an int, so
            // no unchecked cast is needed.
            stub.FailNext("Diag", "CheckUserDirectory", 0x0EA0BEEF);
            Isolated.Run(() =>
            {
                DiagJobs.Start();
                // A relative folder under JigSession.Folder, where the log and the saved report
                // files are read back below.
                Store.Common.TmpLogFolder.Data = "tmp";
                DiagJobs.Fails("Diag.CheckUserDirectory");
                DiagJobs.Start("Diag.GetEmcErrorLog", "Diag.ClearEmcErrorLog", "Diag.GetCrashReport", "Diag.GetLog");
            });
            var log = File.ReadAllText(Path.Combine(JigSession.Folder, "tmp", "JigLog.log"));
            // Each error log line is "#", two hex digits, then the answered code in uppercase hex.
            Assert.Matches("# [0-9A-F]{2} 0EA0BEEF", log);
            Assert.Equal("crash-1", File.ReadAllText(Directory.GetFiles(Path.Combine(JigSession.Folder, "tmp", "CrashReportLog")).Single()));
            Assert.Contains("Diag GetCrashReport v1", File.ReadAllText(Directory.GetFiles(Path.Combine(JigSession.Folder, "tmp", "LsiDiagLog")).Single()));
        }

        /// <summary>The mode read back skips the sequence when it is not the expected one.</summary>
        [Fact]
        public void Jobs_WlanBtModeShutdownAndAbort()
        {
            Isolated.Run(() =>
            {
                DiagJobs.Start("Diag.SetWlanBtDeviceMode", "Diag.GetWlanBtDeviceMode");
                Assert.False(Store.Common.IsSeqSkip.Data);
                // Mode 0 makes the mode read back differ from the expected one, which sets
                // IsSeqSkip.
                DiagJobs.Definitions["Diag"].CmdList["SetWlanBtDeviceMode"].Item2.GetType().GetProperty("Mode").SetValue(DiagJobs.Definitions["Diag"].CmdList["SetWlanBtDeviceMode"].Item2, 0u);
                DiagJobs.Start("Diag.SetWlanBtDeviceMode", "Diag.GetWlanBtDeviceMode", "Diag.Abort", "Diag.ShutdownSystem");
                Assert.True(Store.Common.IsSeqSkip.Data);
            });
            // The abort request names StartManuUpdater as the command to abort.
            Assert.Equal("StartManuUpdater", stub.Received.Single(r => r.Command == "Abort").Str("commandType"));
        }

        /// <summary>A reply without the PacketLength marker fails the step.</summary>
        [Fact]
        public void Framing_WrongMarkerFails()
        {
            // Frees the Diag port so a raw listener can answer in place of the stub.
            stub.Dispose();
            var listener = new TcpListener(IPAddress.Loopback, ConsoleServer.Ports["Diag"]);
            listener.Start();
            Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    // Reads the request before answering; 4096 bytes is taken to be enough for one
                    // request.
                    client.GetStream().Read(new byte[4096], 0, 4096);
                    // Frame builds a well-formed reply around one byte; overwriting its first byte
                    // with 'X' breaks only the PacketLength marker.
                    var wrong = ConsoleServer.Frame(new byte[] { 0x80 });
                    wrong[0] = (byte)'X';
                    client.GetStream().Write(wrong, 0, wrong.Length);
                    // Keeps the connection open until the jig sends more or closes it.
                    client.GetStream().Read(new byte[16], 0, 16);
                }
            });
            try
            {
                Isolated.Run(() =>
                {
                    DiagJobs.Start();
                    Assert.Contains("Response header data was wrong.", DiagJobs.Fails("Diag.CheckUserDirectory"));
                });
            }
            finally
            {
                listener.Stop();
                // Restarts the stub in finally so later tests in the class still find it on the
                // Diag port.
                stub.Start(new[] { "Diag" });
            }
        }
    }

    /// <summary>Runs definition entries "Family.Name" as the controller does.</summary>
    internal static class DiagJobs
    {
        /// <summary>
        /// Static and loaded only on the first Start, so Store.Reset runs once and changes made to
        /// request objects stay for later runs.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, JigJsonBase> Definitions;

        public static void Start(params string[] jobs)
        {
            // Loads the factory ini, sets up the task monitor and resets the store before both
            // definitions are built.
            if (Definitions == null)
            {
                JigFactoryIni.LoadSetFactoryIni();
                JigTaskMonitor.Setup();
                Store.Reset();
                var diag = new JigJsonDiag();
                diag.Setup();
                var auth = new JigJsonDiagAuth();
                auth.Setup();
                Definitions = new System.Collections.Generic.Dictionary<string, JigJsonBase> { ["Diag"] = diag, ["DiagAuth"] = auth };
            }
            foreach (var job in jobs)
            {
                Run(job);
            }
        }

        public static void Run(string job)
        {
            // The job is "Family.Name"; a name without a dot makes name[1] throw.
            var name = job.Split('.');
            var definition = Definitions[name[0]];
            var cmd = definition.CmdList[name[1]];
            // Item1 of a definition entry is "Class.Method", and Item2 and Item3 are its request
            // and response objects.
            var call = cmd.Item1.Split('.');
            // The class is looked up as LanteVo.Command.<Family>.<Class> in the program's
            // assembly, and the overload is chosen by the exact runtime types of the request and
            // response.
            var method = typeof(JigJsonDiag).Assembly.GetType("LanteVo.Command." + name[0] + "." + call[0]).GetMethod(call[1], new[] { cmd.Item2.GetType(), cmd.Item3.GetType() });
            // An exception held by the returned task is rethrown as itself by GetResult, which
            // lets the catch below see JigCustomException.
            try
            {
                ((Task)method.Invoke(definition.ClsInstances[call[0]], new[] { cmd.Item2, cmd.Item3 })).GetAwaiter().GetResult();
            }
            catch (JigCustomException e)
            {
                // Turns the program's error into InvalidOperationException with its departure
                // text, which Fails then returns.
                throw new InvalidOperationException(job + " failed: " + e.DepartureException);
            }
        }

        /// <summary>Runs a job that must fail and gives what it failed on.</summary>
        public static string Fails(string job) => Assert.Throws<InvalidOperationException>(() => Run(job)).Message;
    }
}
