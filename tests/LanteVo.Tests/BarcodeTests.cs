using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace LanteVo.Tests
{
    /// <summary>
    /// The barcode jobs from the start: the HID reader through the keyboard-input form (the test
    /// types the labels), the Keyence reader over TCP and the LV3000L reader on a serial line.
    /// </summary>
    [Collection("LanteVo")]
    public class BarcodeTests
    {
        private static DataFile Ini(string inspection, string barcodeType = "hid")
        {
            var ini = File.ReadAllText(Path.Combine(JigSession.Folder, "data/config/factoryIni.json"))
                .Replace("\"inspection\": \"PI\"", "\"inspection\": \"" + inspection + "\"")
                .Replace("\"hid\": true", "\"hid\": " + (barcodeType == "hid" ? "true" : "false"))
                .Replace("\"" + barcodeType + "\": false", "\"" + barcodeType + "\": true");
            return new DataFile("data/config/factoryIni.json", ini);
        }

        internal static void Type(JigSession jig, params string[] labels)
        {
            foreach (var label in labels)
            {
                jig.Type(jig.WaitForm<JigKeyboardInputForm>(), label);
            }
        }

        private static string Log(string result)
        {
            return File.ReadAllText(Directory.GetFiles(Path.Combine(JigSession.Folder, "Log", result), "JigLog-*.log", SearchOption.AllDirectories).Single());
        }

        /// <summary>
        /// The shipped inspection BCR: board, SoC and heat-sink IDs, tray ID, serial, product code
        /// and product serial scanned through the keyboard form; the three IDs written to the
        /// RFID tag and read back; the LED confirmed by scanning PASS.
        /// </summary>
        [Fact]
        public void Bcr_ScannedIdsWrittenToTheTagAndConfirmedByScan_Pass()
        {
            using (var rfid = new StandIn("Rfid"))
            using (Ini("BCR"))
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        Type(jig, "ABCDEFGHIJKLMN", "SOC0123456789", "HS-42", "TRAY123456789-01234567", "1234567", "CUH12345", "F1A1BK00101234567", "PASS");
                        jig.WaitDialog("Do next inspection");
                        JigSession.Until(() => jig.Text("PassCountLabel") == "1", "PASS count 1");
                        var log = Log("Pass");
                        foreach (var part in new[] { "KibanID: ABCDEFGHIJKLMN00", "SocID: SOC0123456789", "HeatSinkID: HS-42", "Tray ID(Binary) : 01234567", "SerialNo: 1234567", "ProductCode: CUH12345", "ProductSerial: F1A1BK00101234567", "Read Data:ABCDEFGHIJKLMN00", "Read Data:SOC0123456789", "Read Data:HS-42", "scan data: PASS" })
                        {
                            Assert.Contains(part, log);
                        }
                    }
                });
                var tag = (Instruments.Rfid)rfid.Device;
                Assert.Equal("ABCDEFGHIJKLMN00", Encoding.ASCII.GetString(tag.Block(4)));
                Assert.Equal("SOC0123456789", Encoding.ASCII.GetString(tag.Block(5)).TrimEnd('\0'));
            }
        }

        /// <summary>
        /// A board ID of a wrong length is refused with a dialog and scanned again once; a second
        /// wrong scan fails the step. Scanning the fail code at the confirmation fails it at once.
        /// </summary>
        [Fact]
        public void Hid_WrongScans_FailTheStep()
        {
            using (new DataFile("data/sequence/PI/Inspection.json", "{\"Sub\": [\"Barcode.KibanIdScanInfinity\"]}"))
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        Type(jig, "SHORT");
                        jig.Answer(jig.WaitDialog("The wrong KibanID was read: SHORT."), "OK");
                        Type(jig, "lowercase-id!!");
                        jig.Answer(jig.WaitDialog("The wrong KibanID was read: lowercase-id!!."), "OK");
                        jig.WaitDialog("Do next inspection");
                        Assert.Contains("The wrong KibanID was read. ID: lowercase-id!! / Judge:^[0-9A-Z]+$", Log("Fail"));
                    }
                });
            }
            using (new DataFile("data/sequence/PI/Inspection.json", "{\"Sub\": [\"Barcode.LedCheck\"]}"))
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        Type(jig, "MAYBE", "FAIL");
                        jig.WaitDialog("Do next inspection");
                        var log = Log("Fail");
                        Assert.True(log.IndexOf("Failed to check Ether LED. scanned \"FAIL\".") > 0, "fail code");
                    }
                });
            }
        }

        /// <summary>
        /// With traceability on, a board ID of the right length but not of the digits the model's
        /// "target" key asks for is marked and scanned again; the traceability data scan checks
        /// its key's digits and pattern the same way.
        /// </summary>
        [Fact]
        public void Traceability_ScansCheckedAgainstTheModelSetting()
        {
            const string data = "{\"M1\":{\"modelName\":\"Model 1\",\"setting\":[{\"key\":\"target\",\"resetCode\":\"TARGET RESET\",\"safety\":[{\"digits\":16,\"pattern\":\"^[0-9A-Z]+$\"}]},{\"key\":\"serial_label\",\"resetCode\":\"SERIAL RESET\",\"safety\":[{\"digits\":17,\"pattern\":\"^F\"}]}]}}";
            var setting = "{\"header\":{\"version\":\"1.0\",\"sha256\":\"" + Common.JigExtensions.ToSHA256ComputeHash(data) + "\"},\"data\":" + data + "}";
            var ini = File.ReadAllText(Path.Combine(JigSession.Folder, "data/config/factoryIni.json")).Replace("\"traceability\": false", "\"traceability\": true");
            using (new DataFile("data/config/factoryIni.json", ini))
            using (new DataFile("data/setting/TraceabilitySafetySetting.json", setting))
            using (new DataFile("data/sequence/PI/Inspection.json", "{\"Sub\": [\"Barcode.Target\", \"Barcode.SerialLabel\"]}"))
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        Type(jig, "ABCDEFGHIJKLMN", "ABCDEFGHIJKLMN00", "G1A1BK00101234567", "F1A1BK00101234567");
                        jig.WaitDialog("Do next inspection");
                        JigSession.Until(() => jig.Text("PassCountLabel") == "1", "PASS count 1");
                        var log = Log("Pass");
                        var at = 0;
                        foreach (var part in new[] { "Digits is not match.", "Traceability data digits check & anki check error", "KibanID: ABCDEFGHIJKLMN00", "Request traceability key : serial_label", "Digits check OK. But anki check string is not match.", "Digits Check OK. And Anki check OK." })
                        {
                            at = log.IndexOf(part, at, StringComparison.Ordinal);
                            Assert.True(at >= 0, "Not in the log in order: " + part);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// The Keyence reader answers LON with the label in front of it, or ERROR when there is
        /// none, which fails the length check.
        /// </summary>
        [Fact]
        public void Keyence_LonReadsTheLabel_ErrorFails()
        {
            using (var keyence = (IDisposable)Instruments.Program.Start("Keyence", "50400", "ABCDEFGHIJKLMNOP", "SOC-1"))
            using (Ini("PI", "keyenceSr700"))
            using (new DataFile("data/sequence/PI/Inspection.json", "{\"Sub\": [\"Barcode.Connect\", \"Barcode.KibanIdScan\", \"Barcode.SocIdScan\", \"Barcode.KibanIdScan\"]}"))
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        jig.WaitDialog("Do next inspection");
                        var log = Log("Fail");
                        foreach (var part in new[] { "KibanID: ABCDEFGHIJKLMNOP", "SocID: SOC-1", "The wrong KibanID was read. ID: ERROR" })
                        {
                            Assert.Contains(part, log);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// The LV3000L reader reads a label on its trigger command *#06#.
        /// </summary>
        [Fact]
        public void Lv3000L_TriggerReadsTheLabel()
        {
            using (new StandIn("Barcode", true, "ABCDEFGHIJKLMN"))
            using (Ini("PI", "lv3000L"))
            using (new DataFile("data/sequence/PI/Inspection.json", "{\"Sub\": [\"Barcode.Connect\", \"Barcode.KibanIdScan\", \"Barcode.Disconnect\"]}"))
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        jig.WaitDialog("Do next inspection");
                        JigSession.Until(() => jig.Text("PassCountLabel") == "1", "PASS count 1");
                        Assert.Contains("KibanID: ABCDEFGHIJKLMN00", Log("Pass"));
                    }
                });
            }
        }
    }
}
