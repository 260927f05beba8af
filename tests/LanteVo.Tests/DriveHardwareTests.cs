using System;
using System.IO;
using System.Linq;
using ConsoleStub;
using LanteVo.Command.Cdb;
using LanteVo.Common;
using Xunit;
using Store = LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Tests
{
    /// <summary>
    /// The hardware jobs of data/sequence/Command/Drive.json (laser IOP/VOP, driver bit and SIF,
    /// SDRAM, temperatures, fan duty, BU code) against the console stand-in's drive
    /// (stubs/console/DriveHardware.cs), and the CDB layouts they rest on.
    /// </summary>
    [Collection("LanteVo")]
    public class DriveHardwareTests
    {
        private static ConsoleServer console;

        private static JigJsonBase json;

        /// <summary>Inside an Isolated body: the console stand-in on the Diag port (dispose it) and Drive.json loaded.</summary>
        private static ConsoleServer Start()
        {
            console = new ConsoleServer(Path.Combine(JigSession.Folder, "console")).Start(new[] { "Diag" });
            json = Dispatch.Load("Drive");
            Store.Diag.HwType.Data = Store.Diag.HwTypeEnum.PS5;
            return console;
        }

        private static DriveModel Drive => DriveModel.Of(console);

        private static string Text(JigCustomException e) => e.AppendMessage + "\n" + e.AppendNgDialogMessage;

        /// <summary>EL and FT read the three lasers' IOP and their rise over the stage's wait; FT stores them; one out of its limits fails.</summary>
        [Fact]
        public void IopCheck_ElAndFt_JudgeEachLaser()
        {
            Isolated.Run(() =>
            {
                using (Start())
                {
                    Dispatch.Run(json, "M_Iop_Check_El");
                    Dispatch.Run(json, "M_Iop_Check_Ft");
                    Assert.Equal(50u, Store.Drive.IopBdEx2.Data);
                    Assert.Equal(41u, Store.Drive.IopDvd.Data);
                    Assert.Equal((short)2, Store.Drive.DiopBdEx2.Data);

                    Drive.LaserIop[1] = 70;
                    Assert.Contains("DVD IOP 73mA", Text(Dispatch.Fails(json, "M_Iop_Check_El")));
                }
            });
        }

        /// <summary>VOP waits for the unit to be ready, then judges the three lasers' voltage.</summary>
        [Fact]
        public void VopCheck_JudgesEachLaser()
        {
            Isolated.Run(() =>
            {
                using (Start())
                {
                    Dispatch.Run(json, "M_Vop_Check");
                    Assert.Equal(5169u, Store.Drive.VopBdEx2.Data);
                    Assert.Equal(2270u, Store.Drive.VopDvd.Data);

                    Drive.LaserVop[2] = 6500;
                    Assert.Contains("BD SL VOP 6469mV", Text(Dispatch.Fails(json, "M_Vop_Check")));
                }
            });
        }

        /// <summary>
        /// The driver's version bit (bit 1 of the register the request names) must equal TiBit; its
        /// serial interface's write/read check flags must match the spec.
        /// </summary>
        [Fact]
        public void DriverBitAndSifCheck_JudgeTheDriver()
        {
            Isolated.Run(() =>
            {
                using (Start())
                {
                    Dispatch.Run(json, "M_Ti_Driver_Bit_Check");
                    Drive.TiRegisters[0] = 0x50;
                    Dispatch.Fails(json, "M_Ti_Driver_Bit_Check");

                    Dispatch.Run(json, "M_Driver_Sif_Check");
                    Drive.DriverSifCheckFlag = 0x0102;
                    Assert.Contains("0102", Text(Dispatch.Fails(json, "M_Driver_Sif_Check")));
                }
            });
        }

        /// <summary>A clean SDRAM passes; stuck bits fail with the count, first address and data read there.</summary>
        [Fact]
        public void SdramCheck_StuckBitsFail()
        {
            Isolated.Run(() =>
            {
                using (Start())
                {
                    Dispatch.Run(json, "M_Sdram_Check");
                    Drive.SdramFaults[0x100] = (0x10, 0);
                    Drive.SdramFaults[0x40] = (0, 1);
                    var text = Text(Dispatch.Fails(json, "M_Sdram_Check"));
                    Assert.Contains("00000004", text);
                    Assert.Contains("00000100", text);
                    Assert.Contains("00000010", text);
                }
            });
        }

        /// <summary>
        /// The fan duty is set and read back; then the console's sensors and, once the drive is
        /// connected, its OP temperature are judged against their maximums.
        /// </summary>
        [Fact]
        public void FanDutyThenTempCheck_JudgesSensorsAndOpTemp()
        {
            Isolated.Run(() =>
            {
                using (Start())
                {
                    Dispatch.Run(json, "M_Fan_Duty");
                    Assert.Equal(80L, Convert.ToInt64(console.State["fanDuty"]));

                    Drive.OpTemp = 65;
                    Store.Drive.IsDoneDriveConnectCheck.Data = false;
                    Dispatch.Run(json, "M_Temp_Check");
                    Store.Drive.IsDoneDriveConnectCheck.Data = true;
                    Assert.Contains("OP Temp exceeds the maximum value", Text(Dispatch.Fails(json, "M_Temp_Check")));
                    Drive.OpTemp = 45;
                    Dispatch.Run(json, "M_Temp_Check");
                }
            });
        }

        /// <summary>The drive's BU code must be one of its BU model's codes, from the N- or T-drive table.</summary>
        [Fact]
        public void AnkiCheck_BuCodeOfModel()
        {
            Isolated.Run(() =>
            {
                using (Start())
                {
                    Dispatch.Run(json, "M_Anki_Setup_N");
                    Dispatch.Run(json, "M_Anki_Setup_T");
                    JigFactoryIni.DriveSettings.BuModelName = "BU1";
                    Store.Drive.BuModelCode.Data = "A02";
                    Dispatch.Run(json, "M_Anki_Check");
                    Store.Drive.BuModelCode.Data = "B01";
                    Assert.Contains("BU Code is not match", Text(Dispatch.Fails(json, "M_Anki_Check")));

                    Store.Diag.HwType.Data = Store.Diag.HwTypeEnum.Devkit;
                    Store.Drive.BuModelCode.Data = "T01";
                    Dispatch.Run(json, "M_Anki_Check");
                    JigFactoryIni.DriveSettings.BuModelName = "BU9";
                    Assert.Contains("is not found", Text(Dispatch.Fails(json, "M_Anki_Check")));
                }
            });
        }

        /// <summary>Vendor FC 60-63: the request fields in CDB bytes 2 on; replies parsed at their offsets.</summary>
        [Fact]
        public void Cdb_HardwareLayouts()
        {
            var viop = new GetViop();
            var request = viop.GetRequestCdbData(new GetViop.RequestData { Mode = GetViop.ModeType.MEASURE_VOP, Media = GetViop.MediaType.BDEX2_DVD_BDSL, WaitBd = 200, WaitDvd = 5, WaitBd2 = 9 });
            Assert.Equal(new byte[] { 0xFC, 0x60, 0x02, 0x07, 200, 5, 9, 0, 0, 0, 0, 0 }, request.CdbData);
            Assert.Equal(CdbBase.DataIn, request.AttapiProtocol);
            Assert.Equal(16u, request.AllocationLength);
            var reply = viop.ExtractResponseCdbData(Enumerable.Range(0, 16).Select(i => (byte)i).ToArray());
            Assert.Equal(new byte[] { 0, 1 }, reply.ResultData.ResultData);
            Assert.Equal(new byte[] { 2, 3 }, reply.OpTempData.ResultData);
            Assert.Equal(new byte[] { 8, 9 }, reply.BdSlViopData.ResultData);
            Assert.Equal(new byte[] { 14, 15 }, reply.BdSldViopData.ResultData);

            Assert.Equal(new byte[] { 0xFC, 0x61, 0x2A }, new ReadTiRegister().GetRequestCdbData(new ReadTiRegister.RequestData { Address = 0x2A }).CdbData.Take(3));
            Assert.Equal(0x07, new ReadTiRegister().ExtractResponseCdbData(new byte[] { 0x4F, 0x4B, 0x07 }).RegisterValue.ResultData.Single());

            var sdram = new SdramTest().ExtractResponseCdbData(new byte[] { 1, 0, 0, 0, 4, 0, 0, 1, 0, 0, 0, 0, 0x10 });
            Assert.Equal(new byte[] { 1 }, sdram.ResultData.ResultData);
            Assert.Equal(new byte[] { 0, 0, 0, 4 }, sdram.TotalErrorNumData.ResultData);
            Assert.Equal(new byte[] { 0, 0, 1, 0 }, sdram.FirstErrorAddressData.ResultData);
            Assert.Equal(new byte[] { 0, 0, 0, 0x10 }, sdram.FirstErrorDataData.ResultData);

            Assert.Equal(new byte[] { 0xFC, 0x63 }, new GetTemp().GetRequestCdbData().CdbData.Take(2));
            Assert.Equal(new byte[] { 0x00, 0x2D }, new GetTemp().ExtractResponseCdbData(new byte[] { 0x4F, 0x4B, 0x00, 0x2D }).OpTempData.ResultData);
            Assert.Throws<JigCustomException>(() => new GetTemp().ExtractResponseCdbData(new byte[] { 0x4F, 0x4B }));
        }
    }
}
