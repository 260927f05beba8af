using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace LanteVo.Tests
{
    /// <summary>
    /// The instrument jobs (RFID, fan tester, ground-bond tester, safety analyzer, HDMI tester,
    /// scales, PIC) run by the controller from the start against the stand-ins of stubs/instruments.
    /// </summary>
    [Collection("LanteVo")]
    public class InstrumentTests
    {
        private static readonly string[] Devices = { "Rfid", "FanTester", "GroundBondTester", "ElectricalSafetyMultiAnalyzer", "HdmiTester", "WeightCg6000", "WeightHv60Kgv", "Pic" };

        /// <summary>
        /// Runs one cycle of the inspection and checks its end and its log: the log must hold each
        /// part.
        /// </summary>
        private static void Cycle(string result, params string[] log)
        {
            using (var jig = new JigSession())
            {
                jig.WaitDialog("Do next inspection");
                JigSession.Until(() => jig.Text(result == "PASS" ? "PassCountLabel" : "FailCountLabel") == "1", result + " count 1");
                var file = Directory.GetFiles(Path.Combine(JigSession.Folder, "Log", result == "PASS" ? "Pass" : "Fail"), "JigLog-*.log", SearchOption.AllDirectories).Single();
                var text = File.ReadAllText(file);
                foreach (var part in log)
                {
                    Assert.True(text.Contains(part), "Not in the log: " + part);
                }
            }
        }

        private static DataFile Steps(params string[] steps) => new DataFile("data/sequence/PI/Inspection.json", "{\"Sub\": [\"" + string.Join("\", \"", steps) + "\"]}");

        /// <summary>
        /// The shipped inspection INST runs every job to PASS: RFID polling, write and read of a
        /// block; fan ADC range and diff checks; ground-bond test and result; safety analyzer
        /// remote mode, test and the 10-field result; HDMI set/get, upload and packet read;
        /// weighing on both scales; PIC GPIO writes, reset and temperature logging.
        /// </summary>
        [Fact]
        public void Inst_ShippedInspection_RunsEveryJobToPass()
        {
            var devices = Devices.Select(d => new StandIn(d)).ToArray();
            var ini = File.ReadAllText(Path.Combine(JigSession.Folder, "data/config/factoryIni.json")).Replace("\"inspection\": \"PI\"", "\"inspection\": \"INST\"");
            try
            {
                using (new DataFile("data/config/factoryIni.json", ini))
                {
                    Isolated.Run(() => Cycle("PASS",
                        "Gpio Data:1001", "Gpio Data:1", "Gpio Data:0", "Gpio Data:1", "[PUM TEMP] 19 00 (25.5000deg.)",
                        "Response:02 00 30 06 81 01 12 34 56 78 03 D1 0D", "Read Data:JIG-0001",
                        "OK [FAN AD] 1000 [Min:900 Max:1100]", "[PrevAdDiff:-1 PrevMinDiff:-10 PrevMaxDiff:10]",
                        "Result:1,PASS,5.000E-02", "OK Judge match : REM", ",PASS,6.000E+00,1.200E+02,5.000E-02,0.000E+00,0.000E+00,1.0",
                        "Result Data:00FFFFFFFFFFFF0010AC", "OK [WEIGHT2] 12.345g [Min:10.000g Max:15.000g]", "OK [WEIGHT] 12.345kg [Min:10.000kg Max:15.000kg]"));
                }
                var rfid = (Instruments.Rfid)devices[0].Device;
                Assert.Equal("JIG-0001", Encoding.ASCII.GetString(rfid.Block(8)).TrimEnd('\0'));
                Assert.Equal(new ushort[] { 0x9, 0x1, 0x0, 0x1 }, ((Instruments.Pic)devices[7].Device).Writes);
            }
            finally
            {
                foreach (var d in devices) d.Dispose();
            }
        }

        /// <summary>
        /// A tag whose key A is not the jig's answers NG (status 31) to the authentication frame:
        /// the write step fails.
        /// </summary>
        [Fact]
        public void Rfid_TagRefusingTheKey_FailsTheWrite()
        {
            using (var rfid = new StandIn("Rfid"))
            using (Steps("Rfid.Connect", "Rfid.JigIdWrite"))
            {
                ((Instruments.Rfid)rfid.Device).Key = new byte[] { 1, 2, 3, 4, 5, 6 };
                Isolated.Run(() => Cycle("FAIL", "CMD:02 00 83 09 23 60 08 FF FF FF FF FF FF 03 16 0D", "Command Response is NG. Detail: 02 00 31 00 03 36 0D"));
            }
        }

        /// <summary>
        /// A fan reading above max is read again once (retryNum 1), then fails the step.
        /// </summary>
        [Fact]
        public void Fan_ReadingOutOfRange_RetriesOnceThenFails()
        {
            using (var fan = new StandIn("FanTester"))
            using (Steps("FanTester.Connect", "FanTester.AdcRead"))
            {
                ((Instruments.FanTester)fan.Device).Level = 1200;
                Isolated.Run(() => Cycle("FAIL", "Retry 1 [FAN AD] 1200 [Min:900 Max:1100]", "NG [FAN AD] 1201 [Min:900 Max:1100]"));
            }
        }

        /// <summary>
        /// A fan tester that does not answer ends the read with the non-response timeout.
        /// </summary>
        [Fact]
        public void Fan_NoAnswer_FailsOnTimeout()
        {
            using (new StandIn("FanTester", answering: false))
            using (Steps("FanTester.Connect", "FanTester.AdcRead"))
            {
                Isolated.Run(() => Cycle("FAIL", "Command non response timeout."));
            }
        }

        /// <summary>
        /// A ground-bond resistance above the upper limit gives UFAIL in the result, which the
        /// ngJudge turns into a failed step.
        /// </summary>
        [Fact]
        public void GroundBond_ResistanceAboveLimit_FailsOnNgJudge()
        {
            using (var gbt = new StandIn("GroundBondTester"))
            using (Steps("GroundBondTester.Connect", "GroundBondTester.Remote", "GroundBondTester.UpperLimit", "GroundBondTester.ResultForm", "GroundBondTester.Start", "GroundBondTester.Result"))
            {
                ((Instruments.Scpi)gbt.Device).Resistance = 0.5m;
                Isolated.Run(() => Cycle("FAIL", "NG Judge match : 1,UFAIL,5.000E-01"));
            }
        }

        /// <summary>
        /// The safety analyzer: a test started while not in remote mode only reports ready (256),
        /// is retried once and fails; in remote mode a resistance above the limit reports upper
        /// fail (4) and the step fails after the result is logged.
        /// </summary>
        [Fact]
        public void Safety_NotRemoteOrOutOfRange_Fails()
        {
            using (var esma = new StandIn("ElectricalSafetyMultiAnalyzer"))
            {
                using (Steps("ElectricalSafetyMultiAnalyzer.Connect", "ElectricalSafetyMultiAnalyzer.ExecuteTest"))
                {
                    Isolated.Run(() => Cycle("FAIL", "Result :256", "Test retry is executed.", "Result :256", "Test retry is failed."));
                }
                ((Instruments.Scpi)esma.Device).Resistance = 0.5m;
                using (Steps("ElectricalSafetyMultiAnalyzer.Connect", "ElectricalSafetyMultiAnalyzer.SetRemoteMode", "ElectricalSafetyMultiAnalyzer.ExecuteTest"))
                {
                    Isolated.Run(() => Cycle("FAIL", "Result :4", ",UFAIL,", "Result is error."));
                }
            }
        }

        /// <summary>
        /// A command the HDMI tester does not know is answered NAK with error code 02: the step
        /// fails without a tester recovery (only code 16 asks for one).
        /// </summary>
        [Fact]
        public void Hdmi_Nak_FailsTheCommand()
        {
            using (new StandIn("HdmiTester"))
            using (new DataFile("data/sequence/Command/HdmiTester.json", "{\"Connect\": {\"call\": \"HdmiTester.Connect\"}, \"Unknown\": {\"call\": \"HdmiTester.Type2Command\", \"req\": {\"command1\": \"61\", \"command2\": \"00\"}}}"))
            using (Steps("HdmiTester.Connect", "HdmiTester.Unknown"))
            {
                Isolated.Run(() => Cycle("FAIL", "CMD:0261000364", "HDMI Response(Error):1500020305", "HDMI Error Code: 0x02"));
            }
        }

        /// <summary>
        /// An upload of more than 256 packets wraps the one-byte packet number to 00, so every
        /// frame keeps its length and the data reads back whole (the read's judge).
        /// </summary>
        [Fact]
        public void Hdmi_UploadPast256Packets_ReadsBackWhole()
        {
            var data = string.Concat(Enumerable.Range(0, 258).Select(i => ((byte)i).ToString("X2")));
            using (new StandIn("HdmiTester"))
            using (new DataFile("data/sequence/Command/HdmiTester.json", "{\"Connect\": {\"call\": \"HdmiTester.Connect\"}, \"Upload\": {\"call\": \"HdmiTester.Type6Command\", \"req\": {\"command1\": \"51\", \"command2\": \"20\", \"sendData\": \"" + data + "\", \"sendSize\": 1}}, \"Read\": {\"call\": \"HdmiTester.Type5Command\", \"req\": {\"command1\": \"41\", \"command2\": \"20\"}, \"res\": {\"judge\": \"^" + data + "$\"}}}"))
            using (Steps("HdmiTester.Connect", "HdmiTester.Upload", "HdmiTester.Read"))
            {
                Isolated.Run(() => Cycle("PASS"));
            }
        }

        /// <summary>
        /// A stable weight above max fails the weighing step (no retry dialog configured).
        /// </summary>
        [Fact]
        public void Weight_AboveMax_Fails()
        {
            using (var scale = new StandIn("WeightCg6000"))
            using (Steps("WeightCg6000.Connect", "WeightCg6000.GetWeight"))
            {
                ((Instruments.Scale)scale.Device).Load = 20m;
                Isolated.Run(() => Cycle("FAIL", "NG [WEIGHT2] 20.000g [Min:10.000g Max:15.000g]"));
            }
        }
    }
}
