using System.Collections.Generic;
using System.Linq;
using LanteVo.Command.Cdb;
using LanteVo.Common;
using Xunit;

namespace LanteVo.Tests
{
    /// <summary>
    /// The jitter, defocus margin, BD jitter/SER, DVD jitter/BER and address error rate jobs of
    /// data/sequence/Command/Drive.json against the console's drive model, and the vendor CDBs
    /// (FC 40-45) they rest on.
    /// </summary>
    [Collection("LanteVo")]
    public class DriveJitterTests : IClassFixture<DriveConsole>
    {
        private readonly ConsoleStub.DriveModel drive;
        private readonly JigJsonBase json;

        public DriveJitterTests(DriveConsole console)
        {
            drive = console.Drive;
            drive.Media = "BD";
            drive.DiscPresent = true;
            drive.FocusBalance = drive.BestFocusBalance = 0x0100;
            drive.JitterPercent = 6.0;
            drive.LdcFails = drive.PiUncorrectable = 0;
            drive.AdipUncorrectable = 0.01;
            json = Dispatch.Load("Drive");
        }

        private static Dictionary<string, JigJsonDrive.AutoRetryRequestData> NoRetry(string key) =>
            new Dictionary<string, JigJsonDrive.AutoRetryRequestData> { [key] = new JigJsonDrive.AutoRetryRequestData() };

        /// <summary>P-Jitter at the start PSN passes within 8.5 %; above it the step ends FAIL.</summary>
        [Fact]
        public void Jitter_PJitterJudged()
        {
            Dispatch.Run(json, "M_Jitter_Setup");
            Dispatch.Run(json, "M_Jitter");
            drive.JitterPercent = 9.0;
            var error = Dispatch.Fails(json, "M_Jitter", NoRetry("BD-ROM_SL_L0"));
            Assert.Contains("AutoRetry Error", error.DepartureException.Message);
        }

        /// <summary>
        /// BD, BD-TL and DVD margins pass with the balance at its best and leave it where it was;
        /// a balance off its best puts one side over the spec at every position: FAIL.
        /// </summary>
        [Fact]
        public void DefocusMargins_PassAtBestBalance_FailOffIt()
        {
            Dispatch.Run(json, "M_BD_Defocus_Margin_Check");
            Dispatch.Run(json, "M_BD_TL_Defocus_Margin_Check");
            drive.Media = "DVD";
            Dispatch.Run(json, "M_DVD_Defocus_Margin_Check");
            Assert.Equal(0x0100, drive.FocusBalance);

            drive.Media = "BD";
            drive.FocusBalance = 0x0700; // +0x800 lands 0xE00 off the best: 9.5 % > 9.0 %
            Assert.Contains("Retry Over", Dispatch.Fails(json, "M_BD_Defocus_Margin_Check").DepartureException.Message);
        }

        /// <summary>
        /// BD inner and outer jitter/SER and DVD jitter/PI/PO pass; an LDC correction failure or a
        /// PI uncorrectable error is over its spec at every position: FAIL.
        /// </summary>
        [Fact]
        public void JitAndErrorRates_PassAndFailOnUncorrectable()
        {
            Dispatch.Run(json, "M_Jit_And_Ser_Check_Inner");
            Dispatch.Run(json, "M_Jit_And_Ser_Check_Outer");
            drive.LdcFails = 1;
            Assert.Contains("Auto retry Error", Dispatch.Fails(json, "M_Jit_And_Ser_Check_Inner").DepartureException.Message);

            drive.Media = "DVD";
            Dispatch.Run(json, "M_DVD_Jit_And_Ber_Check");
            drive.PiUncorrectable = 1;
            Assert.Contains("Auto Retry Error", Dispatch.Fails(json, "M_DVD_Jit_And_Ber_Check").DepartureException.Message);
        }

        /// <summary>The STW address error rate (corrected + 15 x uncorrectable) / (45 x samples) is judged.</summary>
        [Fact]
        public void AddressErrorRate_StwRateJudged()
        {
            Dispatch.Run(json, "M_Address_ErrorRate_Setup");
            Dispatch.Run(json, "M_Address_ErrorRate");
            drive.AdipUncorrectable = 1;
            Assert.Contains("Auto Retry Error", Dispatch.Fails(json, "M_Address_ErrorRate", NoRetry("BD-R_SL_L0")).DepartureException.Message);
        }

        /// <summary>A seek beyond the disc or without one ends with CHECK CONDITION: the step FAILs.</summary>
        [Fact]
        public void Seek_BeyondDiscOrNoDisc_Fails()
        {
            drive.LastPsn = 0x000FFFFF;
            try
            {
                Dispatch.Fails(json, "M_BD_Defocus_Margin_Check"); // seeks 0x00100000 first
            }
            finally
            {
                drive.LastPsn = 0x00CA4FFF;
            }
            drive.DiscPresent = false;
            Dispatch.Fails(json, "M_DVD_Jit_And_Ber_Check");
        }

        /// <summary>Request fields go to CDB bytes 2 on, big-endian; reply fields come from their offsets.</summary>
        [Fact]
        public void VendorCdbs_BuildAndParse()
        {
            var seek = new VuSeek().GetRequestCdbData(new VuSeek.RequestData { Speed = 2, Pause = 1, PsnMsf = new byte[] { 0, 0x18, 0, 0 } });
            Assert.Equal(new byte[] { 0xFC, 0x40, 2, 1, 0, 0x18, 0, 0, 0, 0, 0, 0 }, seek.CdbData);
            Assert.Equal(CdbBase.DataIn, seek.AttapiProtocol);

            var jm = new JitterMeasure();
            var measure = jm.GetRequestCdbData(new JitterMeasure.RequestData { Jitter = jm.IMlse, Address = new byte[] { 0, 0x10, 4, 0 }, Mode = (byte)(jm.SieMode + jm.OnlyMeasureOneRevolution) });
            Assert.Equal(new byte[] { 0xFC, 0x41, 2, 0, 0x10, 4, 0, 0x41 }, measure.CdbData.Take(8));
            Assert.Equal(new byte[] { 0x03, 0xE8 }, jm.ExtractResponseCdbData(new byte[] { 0x4F, 0x4B, 0x03, 0xE8 }).JitterValueData.ResultData);

            var pio = new PioErrorMeasure();
            var dvd = pio.GetRequestCdbData(new PioErrorMeasure.RequestData { Address = new byte[] { 0, 3, 0, 0 }, SamplingCount = 1, BisSelect = 1, PioSelect = pio.Po }, PioErrorMeasure.Media.Dvd);
            Assert.Equal(new byte[] { 0xFC, 0x44, 1, 0, 3, 0, 0, 1, 1 }, dvd.CdbData.Take(9));
            var bd = pio.ExtractBdResponseCdbData(new byte[] { 0x4F, 0x4B, 0, 0, 0, 8, 0, 0, 0, 2, 0, 5 });
            Assert.Equal(new byte[] { 0, 0, 0, 2 }, bd.LdcErrorCorrectionFailCount.ResultData);
            Assert.Equal(new byte[] { 0, 5 }, bd.BisCount.ResultData);

            var adip = new MeasureAdip().GetRequestCdbData(new MeasureAdip.RequestData { Mode = MeasureAdip.RequestData.MeasureMode.STW, Address = new byte[] { 0, 0x40, 0, 0 }, SamplingCount = new byte[] { 1, 0 } });
            Assert.Equal(new byte[] { 0xFC, 0x45, 1, 0, 0x40, 0, 0, 0, 0, 1, 0 }, adip.CdbData.Take(11));
        }
    }
}
