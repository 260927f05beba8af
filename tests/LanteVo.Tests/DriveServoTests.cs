using System;
using System.Linq;
using ConsoleStub;
using LanteVo.Command.Cdb;
using LanteVo.Common;
using Xunit;
using Store = LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Tests
{
    /// <summary>
    /// The servo and calibration jobs of data/sequence/Command/Drive.json (DVD and BD-TL servo
    /// adjust, DVD disc judge, FB/SA/tilt calibration and its stored result, initial offset, DPP
    /// balance, AFE gain, BCA read status) against the console stand-in's drive
    /// (stubs/console/DriveServo.cs), and the CDB layouts they rest on.
    /// </summary>
    [Collection("LanteVo")]
    public class DriveServoTests : IClassFixture<DriveConsole>
    {
        private static JigJsonBase json;

        private readonly DriveConsole console;

        private DriveModel Drive => console.Drive;

        public DriveServoTests(DriveConsole console)
        {
            this.console = console;
            json = json ?? Dispatch.Load("Drive");
            Store.Diag.HwType.Data = Store.Diag.HwTypeEnum.PS5;
        }

        private static string Text(JigCustomException e) => e.AppendMessage + "\n" + e.AppendNgDialogMessage;

        private void WithMedia(string media, Action action)
        {
            Drive.Media = media;
            try
            {
                action();
            }
            finally
            {
                Drive.Media = "BD";
            }
        }

        /// <summary>
        /// DVD servo adjust: a spindle error (2100) at the first position is retried at the next;
        /// a tilt far off gives a TILT_rel out of its limits; a BD in the drive fails the SA adjustment.
        /// </summary>
        [Fact]
        public void DvdServoAdjust_RetriesSpindleError_FailsOutOfSpecAndWrongDisc() => WithMedia("DVD-ROM_SL", () =>
        {
            Drive.ServoErrors.Enqueue((3, 0x2100));
            Dispatch.Run(json, "M_Dvd_Servo_Adjust");
            Assert.Empty(Drive.ServoErrors);

            Drive.Servo["Tilt"] = 20;
            try
            {
                Assert.Contains("Judgement is false", Text(Dispatch.Fails(json, "M_Dvd_Servo_Adjust")));
            }
            finally
            {
                Drive.Servo["Tilt"] = 1;
            }

            Drive.Media = "BD-ROM_TL";
            Assert.Contains("SA Judgement is false", Text(Dispatch.Fails(json, "M_Dvd_Servo_Adjust")));
        });

        /// <summary>BD-TL servo adjust passes on a BD; an offset out of its limits fails.</summary>
        [Fact]
        public void BdTlServoAdjust_PassesThenOffsetOutOfSpecFails()
        {
            Dispatch.Run(json, "M_BdTl_Servo_Adjust");
            Drive.Servo["HOffset"] = -300;
            try
            {
                Dispatch.Fails(json, "M_BdTl_Servo_Adjust");
            }
            finally
            {
                Drive.Servo["HOffset"] = -2;
            }
        }

        /// <summary>The DVD disc judge passes; a surface level too high fails after the sled-offset retries.</summary>
        [Fact]
        public void DvdDiscJudgeAdjust_SurfaceLevelJudged() => WithMedia("DVD-ROM_SL", () =>
        {
            Dispatch.Run(json, "M_Disc_Judge_Adjust");
            Drive.DiscDetPiLevel = 0xC000;
            try
            {
                Assert.Contains("Surface_Lv = 2100", Text(Dispatch.Fails(json, "M_Disc_Judge_Adjust")));
            }
            finally
            {
                Drive.DiscDetPiLevel = 0x8000;
            }
        });

        /// <summary>
        /// FB/SA/tilt calibration of the three layers, then the result the drive kept; a read that
        /// keeps decelerating fails after the retries.
        /// </summary>
        [Fact]
        public void FbSaTiltCal_ThenFbsaCalResult()
        {
            Dispatch.Run(json, "M_FB_SA_TILT_Cal_Setup");
            Dispatch.Run(json, "M_FB_SA_TILT_Cal");
            Dispatch.Run(json, "M_FBSA_Cal_Result");
            Assert.Equal(1, Drive.ZalvirioSpeed.type);
            Assert.Equal(0x1770, Drive.ZalvirioSpeed.speed);

            Drive.Decelerations = 6;
            try
            {
                Assert.Contains("Max over RetryCount", Text(Dispatch.Fails(json, "M_FB_SA_TILT_Cal")));
            }
            finally
            {
                Drive.Decelerations = 0;
            }
        }

        /// <summary>Initial offset, DPP balance and BCA status are each judged; one value out of its limits fails.</summary>
        [Fact]
        public void InitialOffsetDppBalanceBca_Judged()
        {
            Dispatch.Run(json, "M_Initial_Offset");
            Dispatch.Run(json, "M_DPP_Balance_Check_Setup");
            Dispatch.Run(json, "M_DPP_Balance_Check_L2");
            Dispatch.Run(json, "M_AFE_Gain_Check_Setup");
            Dispatch.Run(json, "M_AFE_Gain_Check");
            Dispatch.Run(json, "M_BCA_Read_Status_Check");

            Drive.Adc[0] = 14;
            Drive.DppBalance[1] = 700;
            Drive.BcaReadStatus = 3;
            try
            {
                Assert.Contains("V14Trim = 14", Text(Dispatch.Fails(json, "M_Initial_Offset")));
                Assert.Contains("DPP Balance L1 = 700", Text(Dispatch.Fails(json, "M_DPP_Balance_Check_L2")));
                Assert.Contains("BCA Read Status = 3", Text(Dispatch.Fails(json, "M_BCA_Read_Status_Check")));
            }
            finally
            {
                Drive.Adc[0] = 8;
                Drive.DppBalance[1] = 505;
                Drive.BcaReadStatus = 0;
            }
        }

        /// <summary>Vendor FC 30-3A: the request fields in CDB bytes 2 on, big-endian; replies parsed at their offsets.</summary>
        [Fact]
        public void Cdb_ServoLayouts()
        {
            var servo = new ServoAdjust();
            var request = servo.GetRequestCdbData(new ServoAdjust.RequestData { AdjustSledPosition = new byte[] { 0x01, 0xB0 }, AdjustPsn = new byte[] { 0x00, 0x16, 0xB0, 0x00 }, Media = (byte)(servo.BdTl | servo.WriteAdjustValue) });
            Assert.Equal(new byte[] { 0xFC, 0x30, 0x01, 0xB0, 0x00, 0x16, 0xB0, 0x00, 0x82, 0, 0, 0 }, request.CdbData);
            Assert.Equal((CdbBase.DataIn, 70u), (request.AttapiProtocol, request.AllocationLength));
            var reply = servo.ExtractResponseCdbData(Enumerable.Range(0, 70).Select(i => (byte)i).ToArray());
            Assert.Equal(new byte[] { 2 }, reply.NgAdjustNoData.ResultData);
            Assert.Equal(new byte[] { 3, 4 }, reply.ErrorCodeData.ResultData);
            Assert.Equal(new byte[] { 8, 9 }, reply.AOffsetData.ResultData);
            Assert.Equal(new byte[] { 58, 59 }, reply.SaData.ResultData);
            Assert.Equal(new byte[] { 69 }, reply.RfvgaRealgainIniData.ResultData);
            Assert.Throws<JigCustomException>(() => servo.ExtractResponseCdbData(new byte[69]));

            var fbsa = new AdjustFbSa().GetRequestCdbData(new AdjustFbSa.RequestData { Mode = AdjustFbSa.RequestData.ModeT.ModeFbSaCalFine, FbOffset = 0xFE, SaOffset = 3, Psn = 0x01FF0000 });
            Assert.Equal(new byte[] { 0xFC, 0x31, 0x02, 0xFE, 0x03, 0x01, 0xFF, 0x00, 0x00 }, fbsa.CdbData.Take(9));
            var fbsaReply = new AdjustFbSa().ExtractResponseCdbData(new byte[] { 0x4F, 0x4B, 0xFE, 0x01, 0x2C });
            Assert.Equal(-2, (sbyte)fbsaReply.ResultFb.ResultData.Single());
            Assert.Equal(new byte[] { 0x01, 0x2C }, fbsaReply.ResultSa.ResultData);
            Assert.Equal(new byte[] { 0xFC, 0x32, 0x01, 0x00, 0x20, 0x00, 0x00 }, new AdjustTilt().GetRequestCdbData(new AdjustTilt.RequestData { Mode = AdjustTilt.RequestData.ModeT.ModePJitterTrackServoOn, Psn = 0x200000 }).CdbData.Take(7));
            Assert.Equal(-4, new AdjustTilt().ExtractResponseCdbData(new byte[] { 0x4F, 0x4B, 0xFF, 0xFF, 0xFF, 0xFC }).ResultTilt.ResultData.ToInt32());

            // One reply layout a variable type: the SIF check flag and L0's FB share byte 2.
            Assert.Equal(new byte[] { 0xFC, 0x33, 0x02 }, new GetSpecificVariable().GetRequestCdbData(new GetSpecificVariable.RequestData { VariableType = GetSpecificVariable.RequestData.VariableTypeT.TI2060Status }).CdbData.Take(3));
            var variable = new GetSpecificVariable().ExtractResponseCdbData(Enumerable.Range(0, 20).Select(i => (byte)i).ToArray());
            Assert.Equal(new byte[] { 2, 3 }, variable.ResultWriteReadCheckFlag.ResultData);
            Assert.Equal(new byte[] { 2 }, variable.ResultFbAdjustL0.ResultData);
            Assert.Equal(new byte[] { 18, 19 }, variable.ResultSaRoughAdjustL2.ResultData);

            Assert.Equal(new byte[] { 0xFC, 0x39, 0x01, 0x17, 0x70 }, new ZalvirioSetReadSpeed().GetRequestCdbData(new ZalvirioSetReadSpeed.RequestData { SpeedType = 1, Speed = new byte[] { 0x17, 0x70 } }).CdbData.Take(5));
            Assert.Equal(new byte[] { 1 }, new GetAccessTime().ExtractResponseCdbData(new byte[] { 0x4F, 0x4B, 1 }).DecelerationData.ResultData);
            var dpp = new GetDppBalance().ExtractResponseCdbData(new byte[] { 0x4F, 0x4B, 1, 2, 3, 4, 5, 6, 7, 8 });
            Assert.Equal(new byte[] { 7, 8 }, dpp.L3.ResultData);
            Assert.Equal(16, new GetAfeGain().ExtractResponseCdbData(new byte[20]).AfeDataData.ResultData.Length);
        }
    }
}
