using System.Linq;
using ConsoleStub;
using LanteVo.Command.Cdb;
using LanteVo.Common;
using Xunit;
using static LanteVo.Common.JigJsonDrive;
using Store = LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Tests
{
    /// <summary>
    /// The read-quality and seek jobs of data/sequence/Command/Drive.json (RFDAC, eccentricity, JAMI,
    /// TE ratio, two-point and trick-play seek) against the console stand-in's drive
    /// (stubs/console/DriveQuality.cs), and the CDB layouts they rest on.
    /// </summary>
    [Collection("LanteVo")]
    public class DriveQualityTests : IClassFixture<DriveConsole>
    {
        private static JigJsonBase json;

        private readonly DriveConsole console;

        private DriveModel Drive => console.Drive;

        public DriveQualityTests(DriveConsole console)
        {
            this.console = console;
            // The jig log's first use moves a log left in tmp/ to the cycle's folder, which a start sets.
            Store.Common.TmpLogFolder.Data = Store.Common.TmpLogFolder.Data ?? System.IO.Path.Combine(JigSession.Folder, "Log", "Tmp", "drive");
            json = json ?? Dispatch.Load("Drive");
        }

        private static string Text(JigCustomException e) => e.AppendMessage + "\n" + e.AppendNgDialogMessage;

        private static System.Collections.Generic.Dictionary<string, AutoRetryRequestData> NoRetry(string key) =>
            new System.Collections.Generic.Dictionary<string, AutoRetryRequestData> { [key] = new AutoRetryRequestData() };

        /// <summary>Both BLANK_HYS bytes are judged against hex limits; one over its Max fails.</summary>
        [Fact]
        public void OrionRfdacCheck_JudgesBothBytes()
        {
            Dispatch.Run(json, "M_ORION_RFDAC_Check");
            Drive.BlankHysHigh = 0x39;
            try
            {
                Assert.Contains("BLANK_HYS_HIGH RFDAC Check", Text(Dispatch.Fails(json, "M_ORION_RFDAC_Check")));
            }
            finally
            {
                Drive.BlankHysHigh = 0x30;
            }
        }

        /// <summary>The eccentricity is measured at the fixed CAV speed with tracking off; over Max fails.</summary>
        [Fact]
        public void DvdEccentricCheck_JudgesMax()
        {
            Dispatch.Run(json, "M_DVD_Ecentric_Check");
            Assert.Equal(2000, Drive.SpindleRpm);
            Assert.False(Drive.Tracking);
            Drive.Eccentricity = 51;
            try
            {
                Assert.Contains("Eccentricity", Text(Dispatch.Fails(json, "M_DVD_Ecentric_Check", NoRetry("AutoRetry"))));
            }
            finally
            {
                Drive.Eccentricity = 35;
            }
        }

        /// <summary>Inner and outer areas read, adjust FB/SA and tilt, then measure JAMI; the middle seeks only.
        /// Track servo ON is retried while the drive answers "NG"; a JAMI over Max fails and moves the PSN on; a read past the disc fails.</summary>
        [Fact]
        public void JamiCheck_ThreeAreas_TrackRetryAndMaxJudged()
        {
            Dispatch.Run(json, "M_JAMI_Check_Setup_Inner");
            Dispatch.Run(json, "M_JAMI_Check_Setup_Middle");
            Dispatch.Run(json, "M_JAMI_Check_Setup_Outer");
            Drive.TrackOnFailures = 1;
            Dispatch.Run(json, "M_JAMI_Check_Inner");
            Assert.Equal(0, Drive.TrackOnFailures);
            Assert.True(Drive.Tracking);
            Dispatch.Run(json, "M_JAMI_Check_Middle");
            Assert.InRange(Drive.SeekPsn, 0x00600000, 0x00610000);
            Dispatch.Run(json, "M_JAMI_Check_Outer");
            Assert.Equal(0, Drive.SpindleRpm);

            Drive.JamiPercent = 12.1;
            var count = Store.Drive.JamiCheckCounter.Data["BD-ROM_SL_L0"];
            try
            {
                Assert.Contains("JamiValue", Text(Dispatch.Fails(json, "M_JAMI_Check_Middle", NoRetry("BD-ROM_SL_L0"))));
                Assert.Equal(count + 1, Store.Drive.JamiCheckCounter.Data["BD-ROM_SL_L0"]);
                // The outer area's READ(10) lies past the end of a smaller disc: CHECK CONDITION.
                Drive.Capacity = 0x00100000;
                Dispatch.Fails(json, "M_JAMI_Check_Outer", NoRetry("BD-ROM_SL_L0"));
            }
            finally
            {
                Drive.JamiPercent = 8.0;
                Drive.Capacity = 0x00BA5000;
            }
        }

        /// <summary>The middle area also judges JAMI at the plus and minus SHIYA offsets: one over Max fails.</summary>
        [Fact]
        public void JamiCheck_Middle_PlusOffsetOverMax_Fails()
        {
            Dispatch.Run(json, "M_JAMI_Check_Setup_Middle");
            Drive.JamiPercent = 11.0; // 11.0 % at offset 0, 12.9 % at +0x0754
            try
            {
                Assert.Contains("JamiValue (Plus)", Text(Dispatch.Fails(json, "M_JAMI_Check_Middle", NoRetry("BD-ROM_SL_L0"))));
            }
            finally
            {
                Drive.JamiPercent = 8.0;
            }
        }

        /// <summary>The TE ratio (DPP/MPP outer over inner, two rounds averaged) is judged; an MPP falling outwards fails.</summary>
        [Fact]
        public void RdCheck_JudgesTeRatio()
        {
            Dispatch.Run(json, "M_RD_Check_Setup");
            Dispatch.Run(json, "M_RD_Check");
            Assert.Equal(0, Drive.TeMode);
            Drive.TeMppFall = 0.5;
            try
            {
                Assert.Contains("TE Ratio", Text(Dispatch.Fails(json, "M_RD_Check", NoRetry("BD-R_DL"))));
            }
            finally
            {
                Drive.TeMppFall = 0;
            }
        }

        /// <summary>The A/B seek aging passes within its access-time spec; slow seeks fail, also after the retry at shifted LBAs.
        /// A BD-ROM TL disc then has its D-Info areas read for the model its time stamp names; an area past the disc fails.</summary>
        [Fact]
        public void TwoPointSeek_JudgesAccessTimesAndDInfo()
        {
            Dispatch.Run(json, "M_Two_Point_Seek_Setup");
            Dispatch.Run(json, "M_Two_Point_Seek_Setup_DInfo");
            Dispatch.Run(json, "M_Two_Point_Seek");
            Assert.InRange(Store.Diag.MaxAccessTimeA.Data, 100u, 200u);
            Dispatch.Run(json, "M_Two_Point_Seek_TL");
            Drive.SeekSpanMs = 300;
            try
            {
                Assert.Contains("MaxAccessTimeA", Text(Dispatch.Fails(json, "M_Two_Point_Seek")));
                Drive.SeekSpanMs = 80;
                Drive.Capacity = 0x00A80000;
                Assert.Contains("DInfo Error Code", Text(Dispatch.Fails(json, "M_Two_Point_Seek_TL")));
            }
            finally
            {
                Drive.SeekSpanMs = 80;
                Drive.Capacity = 0x00BA5000;
            }
        }

        /// <summary>The trick-play aging passes; one that runs past the end of the disc fails with its sense and
        /// reports the last LBA it reached.</summary>
        [Fact]
        public void TrickPlaySeek_SeekBeyondDiscFails()
        {
            Dispatch.Run(json, "M_Trick_Play_Seek_Setup");
            Dispatch.Run(json, "M_Trick_Play_Seek");
            Drive.Capacity = 0x00180000;
            try
            {
                Assert.Contains("Drive Aging Read Error", Text(Dispatch.Fails(json, "M_Trick_Play_Seek")));
                Assert.Equal(0x0017C000u, Store.Diag.LastAccessLba.Data);
            }
            finally
            {
                Drive.Capacity = 0x00BA5000;
            }
        }

        /// <summary>READ(10) is the standard CDB with 2048-byte blocks; vendor requests carry their fields
        /// from byte 2; TE Vpp readings are taken only when the data length is that of ten.</summary>
        [Fact]
        public void Cdb_RequestsAndReplies()
        {
            var read = new Read().GetRequestCdbData(new Read.RequestData { LogicalBlockAddress = new byte[] { 0, 0x12, 0x34, 0x56 }, TransferLength = new byte[] { 0, 0x20 } });
            Assert.Equal(new byte[] { 0x28, 0, 0, 0x12, 0x34, 0x56, 0, 0, 0x20, 0 }, read.CdbData);
            Assert.Equal(0x10000u, read.AllocationLength);
            Assert.Equal(CdbBase.DataIn, read.AttapiProtocol);

            var spindle = new SetSpindle().GetRequestCdbData(new SetSpindle.RequestData { Sw = 1, Rpm = new byte[] { 0x07, 0xD0 } });
            Assert.Equal(new byte[] { 0xFC, 0x53, 1, 0x07, 0xD0 }, spindle.CdbData.Take(5));
            Assert.Equal(CdbBase.DataIn, spindle.AttapiProtocol);
            var servo = new TrackServo().GetRequestCdbData(new TrackServo.RequestData { ModeA = TrackServo.RequestData.ModeAType.ON });
            Assert.Equal(new byte[] { 0xFC, 0x54, 1, 0 }, servo.CdbData.Take(4));
            Assert.Equal(new byte[] { 0x4E, 0x47 }, new TrackServo().ExtractResponseCdbData(new byte[] { 0x4E, 0x47 }).Result.ResultData);

            var te = new MeasureTeVpp();
            Assert.Equal(24u, te.GetRequestCdbData(new MeasureTeVpp.RequestData { MeasureCount = 10 }).AllocationLength);
            var ten = new byte[] { 0x4F, 0x4B, 0, 20 }.Concat(Enumerable.Range(0, 10).SelectMany(i => new byte[] { 0x03, (byte)i })).ToArray();
            var res = te.ExtractResponseCdbData(ten);
            Assert.True(res.DataLengthCheck);
            Assert.Equal(new byte[] { 0x03, 9 }, res.TeVppResult[9].ResultData);
            Assert.False(te.ExtractResponseCdbData(new byte[] { 0x4F, 0x4B, 0, 18 }.Concat(new byte[18]).ToArray()).DataLengthCheck);

            var jami = new GetJamiValue().ExtractResponseCdbData(new byte[] { 0x4F, 0x4B, 0x00, 0x55 });
            Assert.Equal(new byte[] { 0x00, 0x55 }, jami.JamiAverage.ResultData);
        }
    }
}
