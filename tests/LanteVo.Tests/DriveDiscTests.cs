using System;
using System.IO;
using System.Linq;
using ConsoleStub;
using LanteVo.Command.Cdb;
using LanteVo.Common;
using LanteVo.Properties;
using Xunit;
using Store = LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Tests
{
    /// <summary>
    /// The disc jobs of data/sequence/Command/Drive.json (insert EL and FT, startup retry, sled home,
    /// stop, eject) against the console stand-in's drive (stubs/console/DriveDisc.cs), and the CDB
    /// layouts they rest on.
    /// </summary>
    [Collection("LanteVo")]
    public class DriveDiscTests : IClassFixture<DriveConsole>
    {
        private static JigJsonBase json;

        private readonly DriveConsole console;

        private DriveModel Drive => console.Drive;

        public DriveDiscTests(DriveConsole console)
        {
            this.console = console;
            console.Stub.State["hwType"] = "PS5";
            Drive.Media = "BD";
            Drive.LoadMs = 1500;
            Drive.EjectMs = 800;
            Drive.StopMs = 600;
            Drive.StartupMs = 2500;
            Drive.Insert();
        }

        private static JigJsonBase Json()
        {
            // The jig log's first use moves a log left in tmp/ to the cycle's folder, which a start sets.
            Store.Common.TmpLogFolder.Data = Store.Common.TmpLogFolder.Data ?? Path.Combine(JigSession.Folder, "Log", "Tmp", "drive");
            json = json ?? Dispatch.Load("Drive");
            Store.Diag.HwType.Data = Store.Diag.HwTypeEnum.PS5;
            Store.Diag.ModelType.Data = Store.Diag.ModelTypeEnum.CEX;
            return json;
        }

        /// <summary>The steps run from the start in the PI inspection; the operator answers the insert prompts.</summary>
        private static DataFile Steps(params string[] steps) =>
            new DataFile("data/sequence/PI/Inspection.json", "{\"Sub\": [\"Diag.GetInformationInAdvance\", " + string.Join(", ", steps.Select(s => "\"Drive." + s + "\"")) + "]}");

        private static string Log(string result) =>
            File.ReadAllText(Directory.GetFiles(Path.Combine(JigSession.Folder, "Log", result), "JigLog-*.log", SearchOption.AllDirectories).Single());

        /// <summary>
        /// From the start, the DRIVE inspection's DiscIn and DiscOut: EL insert ejects and prompts, FT
        /// insert loads the prompted disc and judges it as BD-ROM SL by its disc structure, startup
        /// retry, sled home, stop, eject; then the wait until the operator took the disc; PASS.
        /// </summary>
        [Fact]
        public void Start_InsertStopEject_Pass()
        {
            var subs = File.ReadAllLines(Path.Combine(JigSession.Folder, "data/sequence/DRIVE/Inspection.json"))
                .Where(l => l.Contains("\"DiscIn\"") || l.Contains("\"DiscOut\"")).Select(l => l.Substring(l.IndexOf('[') + 1).TrimEnd(']', ','));
            using (new DataFile("data/sequence/PI/Inspection.json", "{\"Sub\": [\"Diag.GetInformationInAdvance\", " + string.Join(", ", subs) + ", \"Drive.M_Wait_Disc_Removal\"]}"))
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        jig.Answer(jig.WaitDialog("(Disc 1) BD-ROM_SL Insert Disc."), "OK");
                        jig.Answer(jig.WaitDialog("(Disc 2) BD-ROM_SL Insert Disc."), "OK");
                        jig.WaitDialog("Do next inspection", 60000);
                        JigSession.Until(() => jig.Whole.PassCount == 1, "PASS count 1");
                        var log = Log("Pass");
                        foreach (var part in new[] { "OK DiscStructureBuf[14] 4F [SPEC 4F]", "OK LoadingTime 1500ms", "OK StartupTime 2500ms", "Sled Home Result : 4F4B", "DiscStopTime pass. Stop Time: 600ms", "OK Disc Flags" })
                        {
                            Assert.Contains(part, log);
                        }
                    }
                });
            }
            Assert.False(Drive.DiscPresent || Drive.DiscInSlot);
        }

        /// <summary>
        /// Loader mode from the start: EL insert ejects at full voltage, waits on the media event until
        /// the operator's disc is in and judges its load time at the reduced voltage; EL eject judges the
        /// eject time; FT insert sets the FT spindle mode and waits until the drive is ready; PASS.
        /// </summary>
        [Fact]
        public void Start_LoaderMode_InsertEjectInsert_Pass()
        {
            var done = false;
            // The operator puts a disc into the slot once the ejected one is taken.
            var hand = System.Threading.Tasks.Task.Run(() =>
            {
                while (!done)
                {
                    lock (Drive) if (!Drive.DiscPresent && !Drive.DiscInSlot) Drive.Insert();
                    System.Threading.Thread.Sleep(50);
                }
            });
            try
            {
                using (Steps("M_Disc_Insert_El_Setup_N", "M_Disc_Insert_El", "M_Disc_Insert_El_Loader_Judge", "M_Disc_Eject_El", "M_Disc_Eject_El_Loader_Judge", "M_Disc_Insert_Ft_Setup_N", "M_Disc_Insert_Ft", "M_Disc_Insert_Ft_Loader_Judge"))
                {
                    Isolated.Run(() =>
                    {
                        Settings.Default["LoaderMode"] = true;
                        using (var jig = new JigSession())
                        {
                            jig.WaitDialog("Do next inspection", 60000);
                            JigSession.Until(() => jig.Whole.PassCount == 1, "PASS count 1");
                            var log = Log("Pass");
                            foreach (var part in new[] { "MediaPresent : 02 [SPEC 02]", "OK LoadingTime 1870ms", "OK EjectTime 1000ms", "FT Mode Setting.", "Retry 02/04/01" })
                            {
                                Assert.Contains(part, log);
                            }
                        }
                    });
                }
            }
            finally
            {
                done = true;
                hand.Wait();
            }
            Assert.True(Drive.DiscPresent && Drive.SpindleFtMode && Drive.VoltageRate == 80);
        }

        /// <summary>A startup time over its maximum is retried once by eject and load, then fails the FT insert.</summary>
        [Fact]
        public void Start_StartupTimeOverMax_FailsAfterOneRetry()
        {
            Drive.StartupMs = 5100;
            using (Steps("M_Disc_Insert_Ft_Setup_N", "M_Disc_Insert_Ft"))
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        jig.Answer(jig.WaitDialog("BD-ROM_SL Insert Disc."), "OK");
                        jig.WaitDialog("Do next inspection", 60000);
                        JigSession.Until(() => jig.Whole.FailCount == 1, "FAIL count 1");
                        var log = Log("Fail");
                        Assert.Contains("TestUnitReady Loop Restart.", log);
                        Assert.Contains("NG Startup Time Judge Error.", log);
                    }
                });
            }
        }

        /// <summary>
        /// Startup retry reloads the disc; sled home answers OK, and NG when the sled does not move;
        /// stop judges the stop time; in loader mode the eject runs at the reduced voltage, whose
        /// longer eject time the loader judge fails.
        /// </summary>
        [Fact]
        public void Jobs_StartupRetrySledHomeStopEject()
        {
            var json = Json();
            Dispatch.Run(json, "M_Disc_Insert_Ft_Setup_N");
            Dispatch.Run(json, "M_Startup_Retry");
            Assert.True(Drive.DiscPresent && Drive.DiscSpinning);

            Dispatch.Run(json, "M_Sled_Home");
            Drive.SledJammed = true;
            try
            {
                Assert.Contains("NG Sled Home Result : 4E47", Dispatch.Fails(json, "M_Sled_Home").AppendMessage);
            }
            finally
            {
                Drive.SledJammed = false;
            }

            Dispatch.Run(json, "M_Disc_Stop_Setup_N");
            Dispatch.Run(json, "M_Disc_Stop");
            Assert.False(Drive.DiscSpinning);
            Drive.Insert();
            Drive.StopMs = 1600;
            Assert.Contains("DiscStopTime upper limit error. Stop Time: 1600ms:", Dispatch.Fails(json, "M_Disc_Stop").AppendMessage);

            Settings.Default["LoaderMode"] = true;
            try
            {
                Drive.StopMs = 600;
                Drive.Insert();
                Dispatch.Run(json, "M_Disc_Eject_Setup_N");
                Dispatch.Run(json, "M_Disc_Eject");
                Dispatch.Run(json, "M_Disc_Eject_Loader_Judge");
                Assert.Equal(80, Drive.VoltageRate);
                Assert.True(!Drive.DiscPresent && Drive.DiscInSlot);

                Drive.Insert();
                Drive.EjectMs = 1300;
                Dispatch.Run(json, "M_Disc_Eject");
                Assert.Contains("NG EjectTime 1620ms [SPEC: Min 200ms Max 1500ms]", Dispatch.Fails(json, "M_Disc_Eject_Loader_Judge").AppendMessage);
            }
            finally
            {
                Settings.Default["LoaderMode"] = false;
            }
        }

        /// <summary>A startup time over its maximum after the startup retry's reload fails the step.</summary>
        [Fact]
        public void Jobs_StartupRetry_StartupTimeOverMax_Fails()
        {
            var json = Json();
            Dispatch.Run(json, "M_Disc_Insert_Ft_Setup_N");
            Drive.StartupMs = 5100;
            Assert.Contains("Judgement is false.", Dispatch.Fails(json, "M_Startup_Retry").DepartureException.Message);
        }

        /// <summary>The CDBs the disc commands build and the reply fields they read.</summary>
        [Fact]
        public void Cdb_DiscCommandLayouts()
        {
            var loading = new GetLoadingData();
            var req = loading.GetRequestCdbData(GetLoadingData.EjectTimeType.EjectMotorDriveTime, 120);
            Assert.Equal(new byte[] { 0xFC, 0x20, 0x00, 0x00, 0x78 }, req.CdbData.Take(5));
            Assert.Equal((CdbBase.DataIn, 120u), (req.AttapiProtocol.Value, req.AllocationLength.Value));
            var res = loading.ExtractResponseCdbData(new byte[] { 0x4F, 0x4B, 0x00, 0x96, 0x00, 0x50, 0xA5, 0x00 });
            Assert.Equal(new byte[] { 0x00, 0x96, 0x00, 0x50, 0xA5 }, res.LoadTime.ResultData.Concat(res.EjectTime.ResultData).Concat(res.Flags.ResultData));

            Assert.Equal(new byte[] { 0, 0, 0x01, 0xF4 }, new GetDiscStopTime().ExtractResponseCdbData(new byte[] { 0x4F, 0x4B, 0, 0, 0x01, 0xF4 }).StopTimeData.ResultData);
            Assert.Equal(new byte[] { 0, 0, 0x0B, 0xB8 }, new GetStartupTime().ExtractResponseCdbData(new byte[] { 0x4F, 0x4B, 9, 9, 9, 9, 0, 0, 0x0B, 0xB8 }).StartupTimeData.ResultData.Skip(4));
            Assert.Equal(new byte[] { 0x4E, 0x47 }, new MoveSliderHome().ExtractResponseCdbData(new byte[] { 0x4E, 0x47 }).ResultData.ResultData);

            var voltage = new ReducedVoltageMode().GetRequestCdbData(50);
            Assert.Equal((CdbBase.NonData, (byte)0x23, (byte)50), (voltage.AttapiProtocol.Value, voltage.CdbData[1], voltage.CdbData[2]));

            var structure = new ReadDiscStructure().GetRequestCdbData(new ReadDiscStructure.RequestData
            {
                MediaType = 0x01, Address = new byte[] { 0, 0, 0, 1 }, LayerNumber = 2, FormatCode = 0, AllocationLen = new byte[] { 0x01, 0x00 }, Flags = new byte[] { 0x40, 0 },
            });
            Assert.Equal(new byte[] { 0xAD, 0x01, 0, 0, 0, 1, 2, 0, 0x01, 0x00, 0x40, 0 }, structure.CdbData);
            Assert.Equal(256u, structure.AllocationLength);
            var config = new GetConfiguration().GetRequestCdbData(new GetConfiguration.RequestData { AllocationLen = new byte[] { 0x01, 0x00 } });
            var info = new ReadDiscInformation().GetRequestCdbData(new ReadDiscInformation.RequestData { AllocationLen = new byte[] { 0x00, 0x22 } });
            Assert.Equal((0x46, 256u, 0x51, 34u), (config.CdbData[0], config.AllocationLength.Value, info.CdbData[0], info.AllocationLength.Value));

            var gesn = new GetEventStatusNotification();
            Assert.Equal(new byte[] { 0x4A, 0x01, 0, 0, 0x10, 0, 0, 0, 0x08, 0 }, gesn.GetRequestCdbData().CdbData);
            Assert.Equal(0x02, gesn.ExtractResponseCdbData(new byte[] { 0, 6, 4, 0x10, 2, 0x02, 0, 0 }).MediaPresentData.ResultData.Single());
        }
    }
}
