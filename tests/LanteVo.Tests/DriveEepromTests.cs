using System;
using System.Collections.Generic;
using System.Linq;
using ConsoleStub;
using LanteVo.Command.Cdb;
using LanteVo.Common;
using Xunit;
using Store = LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Tests
{
    /// <summary>
    /// The V-EEPROM, process-ID and mode jobs of data/sequence/Command/Drive.json against the
    /// console stand-in's drive (stubs/console/DriveEeprom.cs), and the CDB rules they rest on.
    /// </summary>
    [Collection("LanteVo")]
    public class DriveEepromTests : IClassFixture<DriveConsole>
    {
        private static JigJsonBase json;

        private readonly DriveModel drive;

        public DriveEepromTests(DriveConsole console)
        {
            drive = console.Drive;
            json = json ?? Dispatch.Load("Drive");
            Store.Diag.HwType.Data = Store.Diag.HwTypeEnum.PS5;
        }

        private static string Text(JigCustomException e) => e.AppendMessage + "\n" + e.AppendNgDialogMessage;

        /// <summary>Init writes table, revisions and the LDD OP data and reads them back; the check passes until a byte
        /// changes behind the checksum; an OP block with a bad checksum or a foreign BU code ends the init FAIL.</summary>
        [Fact]
        public void VEepromInit_WritesImage_CheckJudgesChecksum()
        {
            drive.OpData = DriveModel.Seal(BitConverter.GetBytes(123456789012345UL).Reverse().Concat(new byte[] { 0x3A }).Concat(new byte[55]).ToArray());
            Dispatch.Run(json, "M_Veeprom_Init_Setup_N");
            Dispatch.Run(json, "M_Veeprom_Init");
            Assert.Equal(0x08, drive.Eeprom[0x40]);
            Assert.Equal(drive.OpData, drive.Eeprom.Skip(0x100).Take(64));
            Assert.Equal("123456789012345", Store.Drive.OpSerial.Data);
            Dispatch.Run(json, "M_Veeprom_Check");

            drive.Eeprom[0x1FF0] ^= 1;
            Assert.Contains("NG V-EEPROM", Text(Dispatch.Fails(json, "M_Veeprom_Check")));

            drive.OpData[20] ^= 1;
            Assert.Contains("LDD Memory CheckSum NG", Text(Dispatch.Fails(json, "M_Veeprom_Init")));
            drive.OpData = DriveModel.Seal(BitConverter.GetBytes(999456789012345UL).Reverse().Concat(new byte[] { 0x3A }).Concat(new byte[55]).ToArray());
            Assert.Contains("BU Code is not match", Text(Dispatch.Fails(json, "M_Veeprom_Init")));
        }

        /// <summary>The stage's ID lands at 0x28 and the check reads it against its hex limits.</summary>
        [Fact]
        public void ProcessWrite_ThenCheck_JudgesId()
        {
            Dispatch.Run(json, "M_Process_Write_Setup");
            Dispatch.Run(json, "M_Process_Write_ElectricityEnd_BD");
            Assert.Equal(0x01, drive.Eeprom[0x28]);
            Assert.Contains("below the minimum", Text(Dispatch.Fails(json, "M_Process_Check_FT1End")));

            Dispatch.Run(json, "M_Process_Write_FT1End");
            Dispatch.Run(json, "M_Process_Check_FT1End");
            Assert.Equal(0x02, (byte)Store.Drive.ProcessId.Data);
        }

        /// <summary>The loader-mode bit is put back to the table's; resume, lens-heat and electricity modes land at their addresses.</summary>
        [Fact]
        public void Modes_WriteTheirVepBytes()
        {
            drive.Eeprom[0x40] = 0xF1;
            Dispatch.Run(json, "M_Loader_Mode_Diff_Check");
            Assert.Equal(0xF9, drive.Eeprom[0x40]);

            Dispatch.Run(json, "M_ResumeMode");
            Dispatch.Run(json, "M_Lens_Heat_Protection_Setting");
            Assert.Equal(new byte[] { 1, 1 }, drive.Eeprom.Skip(0x41).Take(2));

            Dispatch.Run(json, "M_Electricity_Adjust_Mode_On");
            Assert.Equal(0xFF, drive.Eeprom[0xF00]);
            Dispatch.Run(json, "M_Electricity_Adjust_Mode_Off");
            Assert.Equal(0x00, drive.Eeprom[0xF00]);
            Assert.Contains("other than", Text(Dispatch.Fails(json, "M_Electricity_Adjust_Mode_Off", new Dictionary<string, JigJsonDrive.RequestData> { ["Mode"] = new JigJsonDrive.RequestData { Spec = new List<string> { "On" } } })));
        }

        /// <summary>READ/WRITE BUFFER take the standard layout; a V-EEPROM whose sum differs from its last two bytes is refused;
        /// the vendor replies give their fields at their offsets.</summary>
        [Fact]
        public void Cdb_BufferLayoutsChecksumAndVendorFields()
        {
            var read = new ReadBuff().GetRequestCdbData(new ReadBuff.RequestData { Mode = 2, BufferId = 0x80, BufferOffset = new byte[] { 0, 1, 2 }, AllocationLen = new byte[] { 0, 0x20, 0 } });
            Assert.Equal(new byte[] { 0x3C, 2, 0x80, 0, 1, 2, 0, 0x20, 0, 0 }, read.CdbData);
            Assert.Equal(0x2000u, read.AllocationLength);
            Assert.Equal(CdbBase.DataIn, read.AttapiProtocol);
            var write = new WriteBuffer().GetRequestCdbData(new WriteBuffer.RequestData { Mode = 2, BufferId = 0x80, BufferOffset = new byte[] { 0, 0x0F, 0 }, ParameterLen = new byte[] { 0, 0, 1 }, TransferData = new byte[] { 0xFF } });
            Assert.Equal(new byte[] { 0x3B, 2, 0x80, 0, 0x0F, 0, 0, 0, 1, 0 }, write.CdbData);
            Assert.Equal(CdbBase.DataOut, write.AttapiProtocol);
            Assert.Equal(new byte[] { 0xFF }, write.TransferData);

            var buff = new ReadBuff();
            Assert.Equal(0x0003, buff.CurrentCheckSum(new ReadBuff.ResponseData { TransferData = new byte[] { 1, 2, 0xFF, 0xFC } }));
            Assert.Throws<FormatException>(() => buff.CurrentCheckSum(new ReadBuff.ResponseData { TransferData = new byte[] { 1, 3, 0xFF, 0xFC } }));

            var init = new VuEepromInitialize().GetRequestCdbData(new VuEepromInitialize.RequestData { SubFunctionCode1 = 1, SubFunctionCode2 = 2, SubFunctionCode3 = 3, SubFunctionCode4 = 4, SubFunctionCode5 = new byte[] { 5, 6, 7, 8 } });
            Assert.Equal(new byte[] { 0xFC, 0x10, 1, 2, 3, 4, 5, 6, 7, 8, 0, 0 }, init.CdbData);
            Assert.Equal(new byte[] { 0x12, 0x34 }, new VuEepromInitialize().ExtractResponseCdbData(new byte[] { 0x4F, 0x4B, 0x12, 0x34 }).ErrorCodeData.ResultData);
            var ldd = new ReadLddMemory().ExtractResponseCdbData(new byte[] { 0x4F, 0x4B, 3, 6 }.Concat(Enumerable.Range(0, 64).Select(i => (byte)i)).ToArray());
            Assert.Equal((3, 6, 63), (ldd.ErrorCodeData.ResultData[0], ldd.LddMemoryWriteCountData.ResultData[0], ldd.OpDataData.ResultData[63]));
        }
    }
}
