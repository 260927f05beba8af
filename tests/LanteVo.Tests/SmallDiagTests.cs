using System;
using System.IO;
using System.Linq;
using System.Text;
using LanteVo.Common;
using Xunit;
using static LanteVo.Tests.ConsoleJobs;

namespace LanteVo.Tests
{
    /// <summary>
    /// The SmallDiag jobs of data/sequence/Command/SmallDiag.json against the console stand-in, and the
    /// inspection SDIAG that runs the SmallDiag, KernelDiag and NetworkLoader jobs from the start.
    /// </summary>
    [Collection("LanteVo")]
    public class SmallDiagTests
    {
        /// <summary>The identity is stored (board id upper-cased, versions, types); an ether link other than the judge's is a spec NG.</summary>
        [Fact]
        public void GetInformationInAdvance_StoresIdentity_EtherLinkJudged()
        {
            Isolated.Run(() =>
            {
                using (var console = Start("SmallDiag"))
                {
                    Step("SmallDiag.Connect", "SmallDiag.GetInformationInAdvance");
                    Assert.Equal("KB1A2B3C4D", JigStoreCmdResponse.Common.KibanId.Data);
                    Assert.Equal("8.00.0", JigStoreCmdResponse.Diag.SdkVersion.Data);
                    Assert.Equal(JigStoreCmdResponse.Diag.HwTypeEnum.PS5, JigStoreCmdResponse.Diag.HwType.Data);
                    Assert.Equal("01AB7F10", JigStoreCmdResponse.Common.SocCuid.Data);
                    Assert.True(JigStoreCmdResponse.Common.IsDriveExist.Data);

                    console.State["id.etherLink"] = "100M";
                    Assert.Contains("EtherLink = 100M [SPEC: ^1000M$]", Fails("SmallDiag.GetInformationInAdvance"));
                    Step("SmallDiag.Disconnect");
                }
            });
        }

        /// <summary>Hardware settings reach the console; shutdown is answered.</summary>
        [Fact]
        public void ChangeHardwareSettings_AndShutdownSystem_ReachTheConsole()
        {
            Isolated.Run(() =>
            {
                using (var console = Start("SmallDiag"))
                {
                    Step("SmallDiag.Connect", "SmallDiag.ChangeHardwareSettings", "SmallDiag.ShutdownSystem");
                    Assert.Equal("Manual", console.State["hw.fanControlMode"]);
                    Assert.Equal(512L, Convert.ToInt64(console.State["hw.fanDuty"]));
                    Assert.Equal(1, console.State["shutdowns"]);
                }
            });
        }

        /// <summary>Flags are written at their offset and read back whole; the CS flag's byte 12 is the generation,
        /// and with its commit flag "02" the CS repair reference number names the log files.</summary>
        [Fact]
        public void ProcessFlags_SetGet_CsRepairInformationTakesReferenceNumber()
        {
            Isolated.Run(() =>
            {
                using (var console = Start("SmallDiag"))
                {
                    Step("SmallDiag.Connect", "SmallDiag.SetManufacturingProcessFlag", "SmallDiag.GetManufacturingProcessFlag");
                    Assert.Equal(new byte[] { 1, 1, 0, 0 }, ((byte[])console.State["manufacturingFlag"]).Take(4));

                    Step("SmallDiag.SetCsProcessFlag", "SmallDiag.GetCsProcessFlag", "SmallDiag.GetCsRepairInformation");
                    Assert.Equal("000000000000000000000000430200000000", JigStoreCmdResponse.Common.KouteiFlag.Data.PadRight(36, '0').Substring(0, 36));
                    Assert.Equal("RN2026121300000017", JigStoreCmdResponse.Diag.ReferenceNumber.Data);
                    Assert.Equal("RN2026121300000017", JigStoreCmdResponse.Common.ReferenceNumberForFileName.Data);
                    Assert.Equal(2, (int)JigStoreCmdResponse.Diag.CmtCount.Data);
                }
            });
        }

        /// <summary>The 2016-byte EMC error log is read, cleared on the console, and the CS variant writes its text file
        /// and hands it to the opener.</summary>
        [Fact]
        public void EmcErrorLog_GetClearAndCsFileOpened()
        {
            using (var opener = new Opener())
            {
                Isolated.Run(() =>
                {
                    using (var console = Start("SmallDiag"))
                    {
                        Step("SmallDiag.Connect", "SmallDiag.GetEmcErrorLog", "SmallDiag.ClearEmcErrorLog");
                        Assert.True(File.ReadAllBytes(Path.Combine(console.Folder, "emc_error.log")).All(b => b == 0));
                        Step("SmallDiag.GetEmcErrorLogCS");
                    }
                });
                var text = File.ReadAllText(opener.Next(1));
                Assert.Contains("== Emc Error Log ==", text);
            }
        }

        /// <summary>The crash report is saved as the console holds it, and the crash count is read.</summary>
        [Fact]
        public void CrashReport_SavedAsTheConsoleHoldsIt_CountRead()
        {
            Isolated.Run(() =>
            {
                using (var console = Start("SmallDiag"))
                {
                    Step("SmallDiag.Connect", "SmallDiag.GetCrashReport", "SmallDiag.GetGameOsCrashCount");
                    var crash = Directory.GetFiles(Path.Combine(console.Folder, "crash")).Single();
                    Assert.Equal(File.ReadAllBytes(crash), File.ReadAllBytes(Saved(".zip").Single()));
                    Assert.Equal(2, console.Received.Count(r => r.Command.StartsWith("Get") && r.Command != "GetResult"));
                }
            });
        }

        /// <summary>Kernel messages are polled in the background and read once more at stop, each read saved as an OS log.</summary>
        [Fact]
        public void KernelMessage_PolledUntilStop_EachReadSaved()
        {
            Isolated.Run(() =>
            {
                using (var console = Start("SmallDiag"))
                {
                    Step("SmallDiag.Connect", "SmallDiag.StartKernelMessage");
                    JigSession.Until(() => console.Received.Count(r => r.Command == "GetKernelMessage") >= 2, "two polls");
                    Step("SmallDiag.StopKernelMessage");
                    int reads = console.Received.Count(r => r.Command == "GetKernelMessage");
                    Assert.True(reads >= 3, reads + " reads");
                    Assert.Contains("SmallDiag: kernel message ", File.ReadAllText(Saved(".oslog").First()));
                }
            });
        }

        /// <summary>The thermal logs are saved; every judged column must keep within its min/max.</summary>
        [Fact]
        public void ThermalLogs_SavedAndColumnsJudged()
        {
            var path = "data/sequence/Command/SmallDiag.json";
            using (new DataFile(path, File.ReadAllText(Path.Combine(JigSession.Folder, path)).Replace("\"key\": \"T(SoC)\", \"max\": 90", "\"key\": \"T(SoC)\", \"max\": 60")))
            {
                Isolated.Run(() =>
                {
                    using (Start("SmallDiag"))
                    {
                        Step("SmallDiag.Connect", "SmallDiag.GetLsiBigDiagThermalLog");
                        Assert.StartsWith("time,T(SoC),T(Exhaust),FanDuty", File.ReadAllText(Saved("lsi_big_diag_thermal.csv").Single()));
                        Assert.Contains("T(SoC) = 68.5 [SPEC: Max 60]", Fails("SmallDiag.GetLsiThermalDiagLog"));
                    }
                });
            }
        }

        /// <summary>Big diag installs from the jig's package URL through GetResult polling and its log is collected;
        /// a SoC temperature over the limit for the continuous count ends it FAIL with the console's codes.</summary>
        [Fact]
        public void BigDiag_InstallsAndInspects_TemperatureOverLimitFails()
        {
            var path = "data/sequence/Command/SmallDiag.json";
            using (new DataFile(path, File.ReadAllText(Path.Combine(JigSession.Folder, path)).Replace("\"temperature\": 95", "\"temperature\": 65")))
            {
                Isolated.Run(() =>
                {
                    using (var console = Start("SmallDiag"))
                    {
                        Step("SmallDiag.Connect");
                        var text = Fails("SmallDiag.StartBigDiagInstallationAndInspection");
                        Assert.Contains("Error Code: 0x00010003", text);
                        Assert.Contains("Temperature = 0x00010003", text);
                        Assert.Contains(console.Received, r => r.Command == "GetResult");
                        Assert.Equal("http://127.0.0.1:8080/", console.State["installs"]);
                        Step("SmallDiag.GetDiagLogMessage");
                        Assert.Contains("SoC temperature over 65 for 3 rows", File.ReadAllText(Saved(".log").Single(f => f.Contains("BigDiag"))));
                    }
                });
            }
        }

        /// <summary>Each preinstall path text of the image package names an image; the console gets its folder URL on the jig's server.</summary>
        [Fact]
        public void PreinstallImage_InstalledFromThePackageFolderUrl()
        {
            Isolated.Run(() =>
            {
                var package = Path.Combine(JigSession.Folder, "Firm", "PKG1");
                Directory.CreateDirectory(Path.Combine(package, "img"));
                File.WriteAllText(Path.Combine(package, "img", "preinstall_image.pkg"), "image");
                File.WriteAllText(Path.Combine(package, "preinstall_path1.txt"), Path.Combine(package, "img", "preinstall_image.pkg") + "\n");
                JigStoreCmdResponse.Common.ImagePackageId.Data = "PKG1";
                try
                {
                    using (var console = Start("SmallDiag"))
                    {
                        Step("SmallDiag.Connect", "SmallDiag.StartPreinstallImageInstallation");
                        Assert.Equal("http://127.0.0.1:8080/PKG1/img/", console.State["installs"]);
                    }
                }
                finally
                {
                    Directory.Delete(package, true);
                }
            });
        }

        /// <summary>A command the console answers with an error ends the step FAIL with the console's error code.</summary>
        [Fact]
        public void ConsoleError_EndsStepFailWithItsCode()
        {
            Isolated.Run(() =>
            {
                using (var console = Start("SmallDiag"))
                {
                    Step("SmallDiag.Connect");
                    console.FailNext("SmallDiag", "GetGameOsCrashCount", 0x7A01);
                    Assert.Contains("Error Code: 0x00007a01", Fails("SmallDiag.GetGameOsCrashCount"));
                    Assert.Equal("0x00007a01", JigStoreCmdResponse.Error.ErrorNo.Data);
                }
            });
        }

        /// <summary>The inspection SDIAG runs the three families' jobs from the program's start to PASS.</summary>
        [Fact]
        public void InspectionSdiag_FromStart_Passes()
        {
            var ini = "data/config/factoryIni.json";
            using (new DataFile(ini, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(Path.Combine(JigSession.Folder, ini)), "\"inspection\": \"\\w+\"", "\"inspection\": \"SDIAG\"")))
            {
                Isolated.Run(() =>
                {
                    using (var console = new ConsoleStub.ConsoleServer(ConsoleFolder).Start(new[] { "SmallDiag", "KernelDiag", "NetworkLoader" }))
                    using (var jig = new JigSession())
                    {
                        jig.WaitDialog("Do next inspection", 60000);
                        JigSession.Until(() => jig.Text("PassCountLabel") == "1", "PASS count 1");
                        JigSession.Until(() => jig.Text("StatusDisplay") == "PASS", "PASS shown");
                        Assert.Equal(1, console.State["executed.netload_test.sh"]);
                        Assert.Equal("http://127.0.0.1:8080/", console.State["installs"]);
                        var folder = Directory.GetDirectories(Path.Combine(JigSession.Folder, "Log", "Pass", DateTime.Now.ToString("yyyyMMdd")), "KB1A2B3C4D_SDIAG_*").Single();
                        Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder, "Oslog")));
                        Assert.Contains("big diag inspection PASS", File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "BigDiagLog")).Single()));
                    }
                });
            }
        }
    }
}
