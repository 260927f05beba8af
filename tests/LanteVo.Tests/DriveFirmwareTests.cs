using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanteVo.Command.Cdb;
using LanteVo.Common;
using Xunit;
using static LanteVo.Common.JigJsonDrive;

namespace LanteVo.Tests
{
    /// <summary>
    /// The connect/firmware jobs of Drive.json (connect, traceability, EM boot firmware, product version,
    /// reset, history erase, release FW) against the console stand-in's drive, and the CDB layouts they rest on.
    /// </summary>
    [Collection("LanteVo")]
    public class DriveFirmwareTests
    {
        /// <summary>In an Isolated body: the console stand-in on the Diag port (its drive: DriveModel.Of) and the Drive definitions.</summary>
        private static ConsoleStub.ConsoleServer Console(out JigJsonBase json)
        {
            var console = new ConsoleStub.ConsoleServer(Path.Combine(JigSession.Folder, "console")).Start(new[] { "Diag" });
            json = Dispatch.Load("Drive");
            JigStoreCmdResponse.Diag.ModelType.Data = JigStoreCmdResponse.Diag.ModelTypeEnum.CEX;
            return console;
        }

        private static Dictionary<string, ResponseData> Spec(string key, string spec) =>
            new Dictionary<string, ResponseData> { [key] = new ResponseData { Spec = new List<string> { spec } } };

        /// <summary>The first 17 characters of inquiry + FW version match a spec with the FW mode; another drive fails.</summary>
        [Fact]
        public void DriveConnect_InquiryMatches_OtherDriveFails()
        {
            Isolated.Run(() =>
            {
                using (var console = Console(out var json))
                {
                    Dispatch.Run(json, "DriveConnect");
                    Assert.True(JigStoreCmdResponse.Drive.IsDoneDriveConnectCheck.Data);
                    Assert.StartsWith("JIGDRIVEBD-5000 OPTICAL 10620001A", JigStoreCmdResponse.Drive.DriveVersion.Data);
                    Dispatch.Run(json, "GetTraceability");
                    ConsoleStub.DriveModel.Of(console).Product = "BD-6000 OPTICAL";
                    Dispatch.Fails(json, "DriveConnect");
                }
            });
        }

        /// <summary>
        /// Skipped while the drive has firmware; a drive without it gets the image of the firm folder; an odd-sized
        /// image ends the step FAIL before anything is sent.
        /// </summary>
        [Fact]
        public void EmBootFirmwareWrite_WritesOnlyWhenMissing_OddImageFails()
        {
            Isolated.Run(() =>
            {
                using (var console = Console(out var json))
                {
                    var drive = ConsoleStub.DriveModel.Of(console);
                    Dispatch.Run(json, "EmBootFirmwareWrite");
                    var image = Path.Combine(JigSession.Folder, "Firm", "BD_EM_BOOT_FW");
                    Directory.CreateDirectory(Path.GetDirectoryName(image));
                    drive.FwWritten = false;
                    File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
                    Dispatch.Fails(json, "EmBootFirmwareWrite");
                    Assert.False(drive.FwWritten);
                    File.WriteAllBytes(image, new byte[] { 1, 2, 3, 4 });
                    Dispatch.Run(json, "EmBootFirmwareWrite");
                    File.Delete(image);
                    Assert.True(drive.FwWritten);
                }
            });
        }

        /// <summary>The version the drive writes must be the spec's; a drive holding another product version refuses (error code).</summary>
        [Fact]
        public void FwProductVerWrite_WritesVersion_ErrorCodeOrOtherVersionFails()
        {
            Isolated.Run(() =>
            {
                using (var console = Console(out var json))
                {
                    var drive = ConsoleStub.DriveModel.Of(console);
                    Dispatch.Run(json, "FwProductVerWrite");
                    Assert.Equal(new byte[] { 0x10, 0x62 }, drive.ProductVersion);
                    Dispatch.Fails(json, "FwProductVerWrite", null, Spec("Version", "1064"));
                    drive.ProductVersion = new byte[] { 0x10, 0x60 };
                    Dispatch.Fails(json, "FwProductVerWrite");
                }
            });
        }

        /// <summary>Hot reset after the MODE SELECT permit: TEST UNIT READY reports the reset; the history it left is
        /// erased; a failing reset command ends the step FAIL.</summary>
        [Fact]
        public void Reset_ThenEraseHistory_FailingResetFails()
        {
            Isolated.Run(() =>
            {
                using (var console = Console(out var json))
                {
                    var drive = ConsoleStub.DriveModel.Of(console);
                    Dispatch.Run(json, "Reset");
                    Assert.Contains(drive.History, e => e[0] == 0x3B);
                    Dispatch.Run(json, "EraseDriveHistory");
                    Assert.Empty(drive.History);
                    Dispatch.Fails(json, "EraseDriveHistory", null, Spec("ErrorCode", "^0001$"));
                    drive.FailNext(0x3B, 0x05);
                    Dispatch.Fails(json, "Reset");
                }
            });
        }

        /// <summary>
        /// A revision below 1063 is only logged; an odd one must be release firmware, which refuses the VU command
        /// (05/20/00); a drive that takes it, or an even revision, FAILs.
        /// </summary>
        [Fact]
        public void ReleaseFwCheck_OddRevisionRefusingVu_Passes_OtherwiseFails()
        {
            Isolated.Run(() =>
            {
                using (var console = Console(out var json))
                {
                    var drive = ConsoleStub.DriveModel.Of(console);
                    Dispatch.Run(json, "ReleaseFwCheck");
                    drive.Revision = "1065";
                    Dispatch.Fails(json, "ReleaseFwCheck");
                    drive.ReleaseFw = true;
                    Dispatch.Run(json, "ReleaseFwCheck");
                    drive.Revision = "1066";
                    Dispatch.Fails(json, "ReleaseFwCheck");
                }
            });
        }

        /// <summary>From the start with the DRIVE inspection: every drive job against the console's drive (a console with a
        /// drive: hwType PS5), the operator answering the disc prompts; PASS.</summary>
        [Fact]
        public void Start_DriveInspection_Passes()
        {
            using (new DataFile("data/config/factoryIni.json", File.ReadAllText(Path.Combine(JigSession.Folder, "data/config/factoryIni.json")).Replace("\"inspection\": \"PI\"", "\"inspection\": \"DRIVE\"")))
            {
                Isolated.Run(() =>
                {
                    using (var console = new ConsoleStub.ConsoleServer(Path.Combine(JigSession.Folder, "console")).Start(new[] { "Diag" }))
                    {
                        console.State["hwType"] = "PS5";
                        using (var jig = new JigSession())
                        {
                            // The operator puts the disc in when the EL and FT inserts ask for it (and takes it out at the end).
                            JigDialogMessage dialog;
                            while (JigSession.MessageOf(dialog = jig.WaitForm<JigDialogMessage>(d => !JigSession.MessageOf(d).Contains("remove disc"), 110000)).Contains("Insert Disc."))
                            {
                                jig.Answer(dialog, "OK");
                            }
                            var end = JigSession.MessageOf(dialog);
                            JigSession.Until(() => jig.Whole.PassCount + jig.Whole.FailCount == 1, "end of the cycle");
                            Assert.True(jig.Whole.PassCount == 1, end);
                            Assert.Contains("Do next inspection", end);
                        }
                    }
                });
            }
        }

        /// <summary>CDB bytes of the standard commands and the reply offsets of the vendor ones.</summary>
        [Fact]
        public void Cdb_LayoutsOfRequestsAndReplies()
        {
            Assert.Equal(new byte[] { 0x12, 0, 0, 0, 0xA0, 0 }, new Inquiry().GetRequestCdbData(0xA0).CdbData);
            var log = new LogSense().GetRequestCdbData(new LogSense.RequestData { PageCode = 0x31, LogDataSize = new byte[] { 0x20, 0x00 } });
            Assert.Equal(new byte[] { 0x4D, 0, 0x71, 0, 0, 0, 0, 0x20, 0x00, 0 }, log.CdbData);
            Assert.Equal(0x2000u, log.AllocationLength);
            var select = new ModeSelect().GetRequestCdbData(new ModeSelect.RequestData { ParameterListLength = new byte[] { 0, 2 }, TransferData = new byte[2] });
            Assert.Equal((CdbBase.DataOut, 0x55, 2), (select.AttapiProtocol.Value, (int)select.CdbData[0], (int)select.CdbData[8]));
            Assert.Equal(new byte[] { 0xFC, 0x05, 0x01, 0x10 }, new BgsSetting().GetRequestCdbData(new BgsSetting.RequestData { Mode = BgsSetting.ModeType.BgsOnOff, Param = new BgsSetting().BgsOn }).CdbData.Take(4));

            var reply = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
            var inquiry = new Inquiry().ExtractResponseCdbData(reply);
            Assert.Equal((8, 28, 36, 20), (inquiry.InquiryData.ResultData[0], inquiry.InquiryData.ResultData.Length, inquiry.FwVersionData.ResultData[0], inquiry.FwVersionData.ResultData.Length));
            var trace = new TraceabilityInfo().ExtractResponseCdbData(reply);
            Assert.Equal(new byte[] { 2, 3, 4, 13, 14, 22, 26, 30, 34, 53, 54, 55, 56, 57 }, new[] { trace.DriveGenerationMajorData.ResultData[0], trace.DriveGenerationMinorData.ResultData[0],
                trace.DriveSerialNumberData.ResultData[0], trace.DriveSerialNumberData.ResultData[9], trace.OpSerialNumberData.ResultData[0], trace.OpIdData.ResultData[0],
                trace.BuLotData.ResultData[0], trace.SoftVersionData.ResultData[0], trace.DriveFwData.ResultData[0], trace.DriveFwData.ResultData[19],
                trace.ProcessIdData.ResultData[0], trace.BoardIdData.ResultData[0], trace.MotorDriveIdData.ResultData[0], trace.LoadingTypeData.ResultData[0] });
            var version = new SetProductVersion().ExtractResponseCdbData(reply);
            Assert.Equal(new byte[] { 2, 3, 4, 5 }, version.ErrorCode.ResultData.Concat(version.FwProductVersion.ResultData));
            Assert.Equal(new byte[] { 2, 3, 4, 5, 6, 7 }, new GetDiscInfo().ExtractResponseCdbData(reply).TimeStamp.ResultData);
            Assert.Throws<JigCustomException>(() => new TraceabilityInfo().ExtractResponseCdbData(new byte[20]));
        }
    }
}
