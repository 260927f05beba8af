using System;
using System.IO;
using System.Linq;
using LanteVo.Common;
using Xunit;

namespace LanteVo.Tests
{
    /// <summary>
    /// The PLC jobs of data/sequence/Command/Plc.json against the PLC stand-in (stubs/plc), one test
    /// a job, then the MC protocol frames and the paths that end a step FAIL.
    /// </summary>
    [Collection("LanteVo")]
    public class PlcTests
    {
        private const string CellScript = @"
when SW100.0=1: SW300.0=1
when SW100.2=1: SW300.0=0 SW300.1=0
when SW100.3=1: SW300.1=1
when SW100.4=1: SW300.1=1
when SW100.6=1: SW300.1=1
SW29F=1";

        /// <summary>
        /// Reads count consecutive registers as device + "0x" + hex address, e.g. Words(jig, "W",
        /// 0x20, 3) reads W0x20, W0x21 and W0x22 and returns them in that order.
        /// </summary>
        private static int[] Words(PlcJig jig, string device, int first, int count) =>
            Enumerable.Range(first, count).Select(a => jig.Plc.Get(device + "0x" + a.ToString("X"))).ToArray();

        /// <summary>
        /// The step must throw exactly JigCustomException; the tests then check the
        /// DepartureException it carries, the cause the step ended on.
        /// </summary>
        private static Exception Departure(Action step) => Assert.Throws<JigCustomException>(step).DepartureException;

        /// <summary>
        /// Runs a step that waits on the PLC, stops the inspection once the given bit is on, and
        /// checks that the step ends, cancelled.
        /// </summary>
        private static void StopWhileWaiting(PlcJig jig, string step, string bit)
        {
            // The task monitor has to be running, or ForceExit below would have nothing to stop.
            var monitor = JigTaskMonitor.Run();
            var running = System.Threading.Tasks.Task.Run(() => jig.Run(step));
            // Waiting for the step's own request bit shows the step has reached its wait loop
            // before the stop is sent.
            JigSession.Until(() => jig.Plc.Get(bit) == 1, bit);
            // ForceExit is awaited so the stop has gone out before the step is checked.
            JigTaskMonitor.ForceExit().Wait();
            // Bounded at 10 seconds, so a step that ignores the stop fails the test instead of
            // hanging it.
            Assert.True(((IAsyncResult)running).AsyncWaitHandle.WaitOne(10000), step + " still running");
            // IsAssignableFrom also accepts subclasses of OperationCanceledException, such as
            // TaskCanceledException.
            Assert.IsAssignableFrom<OperationCanceledException>(Departure(() => running.GetAwaiter().GetResult()));
            // The monitor task is allowed to finish before the next test starts its own.
            monitor.Wait();
        }

        /// <summary>
        /// factoryIni.json naming the inspection data/sequence/PLC for one test.
        /// </summary>
        private static DataFile PlcInspection() => new DataFile("data/config/factoryIni.json",
            File.ReadAllText(Path.Combine(JigSession.Folder, "data/config/factoryIni.json")).Replace("\"inspection\": \"PI\"", "\"inspection\": \"PLC\""));

        private static PlcStub.McServer StandIn() => PlcStub.McServer.ForSettings(Path.Combine(JigSession.Folder, "data/config/factoryIni.json"));

        /// <summary>
        /// The shipped inspection from the program's start, against the stand-in playing
        /// stubs/plc/PLC.txt: every step of every PLC job passes, the cycle ends PASS and set-out
        /// leaves the cell handshake clear.
        /// </summary>
        [Fact]
        public void Inspection_PlcFromTheStart_EndsPass()
        {
            // The PLC inspection setting holds only inside this using block, which covers the
            // whole program run.
            using (PlcInspection())
            {
                Isolated.Run(() =>
                {
                    using (var plc = StandIn())
                    {
                        plc.Apply(File.ReadAllText(Path.Combine(JigSession.Folder, "PLC.txt")));
                        using (var jig = new JigSession())
                        {
                            // The next-inspection dialog is awaited before the counters and
                            // display are read.
                            jig.WaitDialog("Do next inspection");
                            JigSession.Until(() => jig.Text("PassCountLabel") == "1", "PASS count 1");
                            JigSession.Until(() => jig.Text("StatusDisplay") == "PASS", "PASS shown");
                            // plc.Get accepts both a whole word (SW100) and single bits (SW300.0,
                            // SW300.1).
                            Assert.Equal(new[] { 0, 0, 0 }, new[] { "SW100", "SW300.0", "SW300.1" }.Select(plc.Get).ToArray());
                        }
                    }
                });
            }
        }

        /// <summary>
        /// A register that never reaches its value ends its step FAIL when the step's timeout runs
        /// out, and the cycle ends FAIL.
        /// </summary>
        [Fact]
        public void Inspection_RegisterNeverReached_StepFailsOnItsTimeout()
        {
            // Sequence and inspection files reduced to one job that connects and waits for M101;
            // both finalizers run only the disconnect.
            using (PlcInspection())
            using (new DataFile("data/sequence/PLC/Inspection.json", "{\"Wait\": [\"Plc.Connect\", \"Plc.WaitM101On\"], \"End\": [\"Plc.Disconnect\"]}"))
            using (new DataFile("data/sequence/PLC/Sequence.json",
                "{\"Setup\": [], \"Main\": [\"Wait\"], \"PassFinalize\": [\"End\"], \"FailFinalize\": [\"End\"], \"RetryFinalize\": [], \"NextPreparate\": []}"))
            {
                Isolated.Run(() =>
                {
                    // No script is applied, so nothing ever turns M101 on and the wait can only
                    // end on its timeout.
                    using (StandIn())
                    using (var jig = new JigSession())
                    {
                        var dialog = jig.WaitDialog("Do next inspection");
                        Assert.Contains("ErrorCode : 0x000008000001", JigSession.MessageOf(dialog));
                        // M101 appears as "M0065", its address in four hex digits (101 = 0x65).
                        Assert.Contains("Plc data check timeout: \"M0065\" \"On\".", JigSession.MessageOf(dialog));
                        JigSession.Until(() => jig.Text("FailCountLabel") == "1", "FAIL count 1");
                        JigSession.Until(() => jig.Text("StatusDisplay") == "FAIL", "FAIL shown");
                    }
                });
            }
        }

        [Fact]
        public void Registers_WrittenReadWaitedAndCompared()
        {
            Isolated.Run(() =>
            {
                // The preset D registers give ReadD100 something to read and let WaitD102Ready
                // complete.
                using (var jig = new PlcJig("D100=1234,5678 D102=2"))
                {
                    jig.Run("ReadD100", "WriteM100On", "WaitM100On", "CheckM100On", "WriteOffsetW10Bit3On", "WaitOffsetW10Bit3On",
                        "CheckW10Bit3On", "WriteWordW20", "WaitD102Ready");
                    Assert.Equal(1, jig.Plc.Get("M100"));
                    // W10 is 8 because only bit 3 is on (1 << 3).
                    Assert.Equal(8, jig.Plc.Get("W10"));
                    // WriteWordW20 puts 1, 2 and 3 into W0x20 to W0x22.
                    Assert.Equal(new[] { 1, 2, 3 }, Words(jig, "W", 0x20, 3));

                    // A word bit that is off fails the compare.
                    jig.Plc.Set("W10.3", 0);
                    // Judge[1] is the expected bit value; Response[0] is what was read from W10
                    // bit 3.
                    Assert.Equal("Judgement Error : Judge[1] Response[0]", Departure(() => jig.Run("CheckW10Bit3On")).Message);
                }
            });
        }

        [Fact]
        public void CellHandshake_SetInRetryFailPassSetOutRestart()
        {
            Isolated.Run(() =>
            {
                using (var jig = new PlcJig(CellScript))
                {
                    jig.Run("WaitSetIn");
                    // After set-in, only bit 1 of SW100 is on (value 2).
                    Assert.Equal(1 << 1, jig.Plc.Get("SW100"));
                    Assert.True(JigStoreCmdResponse.Plc.HasSetIn.Data);

                    // The PLC's retry budget (SW29F = 1): the first failure asks for a retry, the second is NG.
                    jig.Run("FailProcess");
                    // First failure: bit 6 alone, value 64, asking the PLC for a retry.
                    Assert.Equal(1 << 6, jig.Plc.Get("SW100"));
                    jig.Run("FailProcess");
                    // Second failure: bit 4 joins bit 6, 64 | 16 = 80, the NG answer once the
                    // budget of one retry is used.
                    Assert.Equal(1 << 6 | 1 << 4, jig.Plc.Get("SW100"));

                    // Connect runs again after SetOutProcess so the later commands have a
                    // connection to use.
                    jig.Run("SetOutProcess", "Connect");
                    // Set-out leaves both SW100 and SW300 at zero.
                    Assert.Equal(new[] { 0, 0 }, new[] { jig.Plc.Get("SW100"), jig.Plc.Get("SW300") });
                    Assert.False(JigStoreCmdResponse.Plc.HasSetIn.Data);

                    jig.Run("WaitSetIn", "PassProcess");
                    // After a pass, only bit 3 is on (value 8).
                    Assert.Equal(1 << 3, jig.Plc.Get("SW100"));
                    jig.Run("RestartProcess");
                    // Restart adds bit 5 to the pass bit: 32 | 8 = 40.
                    Assert.Equal(1 << 5 | 1 << 3, jig.Plc.Get("SW100"));
                }
            });
        }

        [Fact]
        public void TrayIdAndProductSerial_ReadFromThePlc()
        {
            Isolated.Run(() =>
            {
                // Tray ID words are preset; the serial appears in SW400 only once the jig raises
                // SW100.10.
                using (var jig = new PlcJig("SW500=0x5678,0x1234\nwhen SW100.10=1: SW400=\"AB123456789\""))
                {
                    jig.Run("GetTrayId", "GetProductSerial");
                    // 0x5678 in SW500 and 0x1234 in SW501 come back as "12345678", the higher
                    // word's digits first.
                    Assert.Equal("12345678", JigStoreCmdResponse.Common.TrayIdBin.Data);
                    Assert.Equal("AB123456789", JigStoreCmdResponse.Barcode.ProductSerial.Data);
                    // The serial read from SW400 is echoed word for word, nine words, into SW200.
                    Assert.Equal(Words(jig, "SW", 0x400, 9), Words(jig, "SW", 0x200, 9));
                    // The request bit is lowered again after the read.
                    Assert.Equal(0, jig.Plc.Get("SW100.10"));

                    // A serial of another length is refused and the request dropped.
                    jig.Plc.Apply("when SW100.10=1: SW400=\"AB12\" SW402=0,0,0,0,0,0,0");
                    Assert.IsType<FormatException>(Departure(() => jig.Run("GetProductSerial")));
                    // The request bit is lowered on the failure path too.
                    Assert.Equal(0, jig.Plc.Get("SW100.10"));
                }
            });
        }

        [Fact]
        public void FacilityErrorAndMaintenanceCodes_NgPrintFileAndMessages()
        {
            Isolated.Run(() =>
            {
                using (var jig = new PlcJig("D3307=101 D3350=2 D3330=123"))
                {
                    // Any NgPrinter files left in the target folder are removed first, so Single
                    // below can only find the file this run writes.
                    var folder = Path.Combine(JigSession.Folder, JigFactoryIni.NetworkSettings.NgPrinter.TargetPath);
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                    jig.Run("GetFacilityErrorCodeULDR", "GetFacilityMaintenanceCodeULDR", "GetM2UsedCount");
                    // Single fails if the jobs wrote no NG print file, or more than one.
                    var print = File.ReadAllText(Directory.GetFiles(folder, "NgPrinter_*.json").Single());
                    Assert.Contains("\"code\": \"101\"", print);
                    Assert.Contains("[ULDR][E101]Tray tra", print);
                    Assert.Equal("Clean the tray guide", JigStoreCmdResponse.Plc.MaintenanceMessage.Data);
                    // The pass message is compared exactly as the store holds it.
                    Assert.Equal("製品 PASS", JigStoreCmdResponse.Plc.MaintenancePassMessage.Data);
                    Assert.Contains("123", JigStoreCmdResponse.Plc.M2UsedMessage.Data);
                }
            });
        }

        [Fact]
        public void CylinderCableDiscAndPowerSwitch_ActuatedUntilTheirSensorsConfirm()
        {
            Isolated.Run(() =>
            {
                // Preset sensor bits in SW300 to SW302, then rules that move those sensors when
                // the jig sets output bits in SW101 and SW102.
                using (var jig = new PlcJig(@"SW302.3=1 SW302.7=1 SW301.14=1 SW302.2=1 SW300.6=1
when SW101.0=1: SW301.3=1 SW302.3=0
when SW102.0=1: SW301.3=0 SW302.3=1
when SW101.4=1: SW301.7=1 SW302.7=0
when SW102.4=1: SW301.7=0 SW302.7=1
when SW101.14=1: SW301.14=0
when SW102.14=1: SW302.15=1"))
                {
                    // CheckAutoCableInOut has to run before the assertion on IsAutoCableInOut
                    // below.
                    jig.Run("CylinderReset", "CheckAutoCableInOut", "WaitCableIn", "UsbTypecIn");
                    Assert.Equal(1, jig.Plc.Get("SW301.3"));
                    jig.Run("UsbTypecOut", "PowerSwPush", "Disc1In", "DiscOut");
                    Assert.True(JigStoreCmdResponse.Plc.IsAutoCableInOut.Data);
                    // The outputs dropped again but disc 1 in; sensors: USB-C out, switch released, disc in and ejected.
                    Assert.Equal(new[] { 1 << 14, 0 }, Words(jig, "SW", 0x101, 2));
                    Assert.Equal(new[] { 0, 1, 1, 0, 1 },
                        new[] { "SW301.3", "SW302.3", "SW302.7", "SW301.14", "SW302.15" }.Select(jig.Plc.Get).ToArray());
                }
            });
        }

        [Fact]
        public void LedImageCheck_TriggerOkAndNgWithItsCode()
        {
            Isolated.Run(() =>
            {
                // Rules for both edges of SW100.7: the OK bits go on when the trigger rises and
                // are cleared when it falls.
                using (var jig = new PlcJig("when SW100.7=1: SW302.1=1 SW300.7=1\nwhen SW100.7=0: SW302.1=0 SW300.7=0 SW300.10=0"))
                {
                    jig.Run("LedIp1", "LedIp1Confirm");
                    // Confirm leaves the trigger lowered.
                    Assert.Equal(0, jig.Plc.Get("SW100.7"));

                    // Re-applying replaces the rising-edge reaction: the OK bit stays off, the NG
                    // bit goes on and SW420 gets the code 18.
                    jig.Plc.Apply("when SW100.7=1: SW300.7=0 SW300.10=1 SW420=18");
                    Assert.Equal("Blue led test error. NG code : 18", Departure(() => jig.Run("LedIp1")).Message);
                    // The NG code is also stored as text for the error report.
                    Assert.Equal("18", JigStoreCmdResponse.Error.ErrorNo.Data);
                    // The trigger is lowered even when the step fails.
                    Assert.Equal(0, jig.Plc.Get("SW100.7"));
                }
            });
        }

        [Fact]
        public void PanelIds_WrittenForThePosCodeOfTheRegisterSetting()
        {
            Isolated.Run(() =>
            {
                // D200 holds the POS code text that ReadPosCode reads.
                using (var jig = new PlcJig("D200=\"POS0000001\""))
                {
                    jig.Run("ReadPosCode", "WriteModelId", "WriteDestinationId", "WriteUpperPanelId", "WriteLowerPanelId");
                    // ModelA = 1, Europe = 2, upper panel 0x00010002, lower panel 3: the low word first.
                    Assert.Equal(new[] { 1, 2, 2, 1, 3, 0 }, Words(jig, "D", 210, 6));

                    // Any other D200 value gives a POS code that WriteModelId fails on.
                    jig.Plc.Set("D200", 0x5858);
                    jig.Run("ReadPosCode");
                    Assert.IsType<NullReferenceException>(Departure(() => jig.Run("WriteModelId")));
                }
            });
        }

        [Fact]
        public void UvTimTimeAndM6_ExchangedWithThePlc()
        {
            Isolated.Run(() =>
            {
                // The out time is an hour back, so the time read later lies in the past.
                var outTime = DateTime.Now.AddHours(-1);
                // D18140 takes the year split in two words, century then year (2025 becomes 20,
                // 25), followed by month, day, hour, minute and second.
                var script = string.Format(@"D18101=1 D18105=5000,0 D18110=""KIBAN00000000001""
D18130=20,26,1,1,9,0,0 D18140={0},{1},{2},{3},{4},{5},{6}
when D18100.3=1: D18101.1=1
D16012=""KIBAN00000000001"" D16028=2026,12,13,10,15,30
when D16100.0=1: D16012=0,0,0,0,0,0,0,0
D7001=1", outTime.Year / 100, outTime.Year % 100, outTime.Month, outTime.Day, outTime.Hour, outTime.Minute, outTime.Second);
                using (var jig = new PlcJig(script))
                {
                    // These UV commands run in this order so that the read data is stored before
                    // the total time and done flags are written.
                    jig.Run("UvWaitInDataWriteDone", "UvReadKibanIdOrHsId", "UvReadUvTime", "UvWriteUvTotalTime", "UvWriteOutDataRegistDone");
                    Assert.Equal("KIBAN00000000001", JigStoreCmdResponse.Common.KibanId.Data);
                    // 0xF means bits 0 to 3 of D18100 are all on.
                    Assert.Equal(0xF, jig.Plc.Get("D18100"));
                    // The total time written to D18150 matches the 5000,0 preset in D18105.
                    Assert.Equal(new[] { 5000, 0 }, Words(jig, "D", 18150, 2));
                    // A four-digit year in one word makes 16 digits, not a time.
                    jig.Plc.Apply("D18140=2026,12,13,10,15,30,0");
                    // The same UV read that passed above now throws FormatException on this time.
                    Assert.IsType<FormatException>(Departure(() => jig.Run("UvReadUvTime")));

                    jig.Run("GetTimPrintInformation");
                    // The file name joins the board ID from D16012 with the time from D16028,
                    // written as yyyyMMddHHmmss.
                    Assert.True(File.Exists(Path.Combine(JigSession.Folder, "Tim", "KIBAN00000000001_20261213101530.txt")));
                    // D16100 is zero again once the jig sees the board ID cleared.
                    Assert.Equal(0, jig.Plc.Get("D16100"));

                    jig.Run("StartM6", "WriteKibanIdUvDoneStatus", "WriteKibanIdUvTimeCheckResult");
                    Assert.True(JigStoreCmdResponse.Plc.IsTimCheck.Data);
                    // D7000 holds bit 9 and bit 7: 512 | 128 = 640.
                    Assert.Equal(1 << 9 | 1 << 7, jig.Plc.Get("D7000"));
                }
            });
        }

        /// <summary>
        /// A PLC that never clears the board ID after the acquired flag: stopping the inspection
        /// ends the TIM step.
        /// </summary>
        [Fact]
        public void TimPrintInformation_BoardIdNeverCleared_EndsOnStop()
        {
            Isolated.Run(() =>
            {
                // No rule clears D16012, so the step keeps waiting after it raises D16100.0.
                using (var jig = new PlcJig(@"D16012=""KIBAN00000000001"" D16028=2026,12,13,10,15,30"))
                {
                    StopWhileWaiting(jig, "GetTimPrintInformation", "D16100.0");
                }
            });
        }

        [Fact]
        public void TestkitIp_EnteredModelMatchedWithWhatThePlcDetects()
        {
            Isolated.Run(() =>
            {
                using (var jig = new PlcJig("when W200.12=1: W300.3=1"))
                {
                    // With no model entered, the step ends with ArgumentNullException.
                    Assert.IsType<ArgumentNullException>(Departure(() => jig.Run("StartTestkitIP")));
                    JigStoreCmdResponse.Common.ModelInfo.Data = JigStoreCmdResponse.Common.Model.Eiger;
                    jig.Run("StartTestkitIP");
                    // The request bit is lowered after a match.
                    Assert.Equal(0, jig.Plc.Get("W200.12"));

                    // The PLC detects a console where a test kit was entered.
                    JigStoreCmdResponse.Common.ModelInfo.Data = JigStoreCmdResponse.Common.Model.EigerTestKit;
                    // A mismatch between the entered model and W300.3 ends in FormatException.
                    Assert.IsType<FormatException>(Departure(() => jig.Run("StartTestkitIP")));
                }
            });
        }

        /// <summary>
        /// A PLC that never turns on the console or the test kit signal: stopping the inspection
        /// ends the test kit IP step and lowers the request signal.
        /// </summary>
        [Fact]
        public void TestkitIp_NoSignalEver_EndsOnStop()
        {
            Isolated.Run(() =>
            {
                // An empty script: no signal ever answers the request.
                using (var jig = new PlcJig(""))
                {
                    JigStoreCmdResponse.Common.ModelInfo.Data = JigStoreCmdResponse.Common.Model.Eiger;
                    // StopWhileWaiting waits for W200.12, the step's request bit, before it stops
                    // the inspection.
                    StopWhileWaiting(jig, "StartTestkitIP", "W200.12");
                    Assert.Equal(0, jig.Plc.Get("W200.12"));
                }
            });
        }

        /// <summary>
        /// The 3E binary requests as the PLC receives them, and a PLC that answers an error end
        /// code or a device the code does not know.
        /// </summary>
        [Fact]
        public void Frames_3EBinaryRequestsAndErrorEndCode()
        {
            Isolated.Run(() =>
            {
                using (var jig = new PlcJig(""))
                {
                    // Frames recorded while connecting are cleared, so indexes 0 to 3 are the four
                    // commands below, in send order.
                    jig.Plc.Frames.Clear();
                    jig.Run("ReadD100", "WriteM100On", "WriteWordW20", "WaitM100On");
                    // Formats one recorded request as dash-separated hex bytes for an exact
                    // comparison.
                    string Hex(int i) => BitConverter.ToString(jig.Plc.Frames[i]);
                    Assert.Equal("50-00-00-FF-FF-03-00-0C-00-0C-00-01-04-00-00-64-00-00-A8-02-00", Hex(0));
                    Assert.Equal("50-00-00-FF-FF-03-00-0C-00-0C-00-02-14-01-00-01-64-00-00-90-01", Hex(1));
                    Assert.Equal("50-00-00-FF-FF-03-00-12-00-0C-00-01-14-00-00-20-00-00-B4-03-00-01-00-02-00-03-00", Hex(2));
                    Assert.Equal("50-00-00-FF-FF-03-00-0C-00-0C-00-01-04-01-00-64-00-00-90-01-00", Hex(3));

                    // Gets the controller's own Plc instance so Read can be called directly with a
                    // hand-built request.
                    var plc = jig.Command<Command.Plc.Plc>("Plc");
                    var read = new JigJsonPlc.RequestRead { Device = "L", Address = 0, Point = 1 };
                    Assert.Equal("End code error. [C05B]", Departure(() => plc.Read(read, new JigJsonPlc.NonResponseData()).GetAwaiter().GetResult()).Message);

                    // A device name outside the table is refused before anything is sent.
                    var frames = jig.Plc.Frames.Count;
                    read.Device = "X";
                    Assert.Equal("Unknown device :X.", Departure(() => plc.Read(read, new JigJsonPlc.NonResponseData()).GetAwaiter().GetResult()).Message);
                    Assert.Equal(frames, jig.Plc.Frames.Count);
                }
            });
        }
    }
}
