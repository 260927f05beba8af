/*
 * Reads factoryIni.json from the config folder with Json.NET and keeps its five top-level sections
 * in static properties for the rest of the program. LoadSetFactoryIni must run before these
 * properties are read, because they are null until then. The nested classes mirror the JSON
 * layout, and each JsonProperty name gives the exact key.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace LanteVo.Common
{
    internal static class JigFactoryIni
    {
        /// <summary>
        /// The whole deserialized file; the five section properties below point at its members.
        /// </summary>
        public static FactoryIniJson JObject { get; private set; }
        public static Network NetworkSettings { get; private set; }
        public static Serial SerialSettings { get; private set; }
        public static Line LineSettings { get; private set; }
        public static Feature FeatureSettings { get; private set; }
        public static Drive DriveSettings { get; private set; }

        public static void LoadSetFactoryIni()
        {
            try
            {
                // A read or parse failure throws before any property is assigned, so earlier
                // values stay. A section missing from the JSON leaves its property null, and with
                // default settings Json.NET ignores keys that have no matching member.
                JObject = JsonConvert.DeserializeObject<FactoryIniJson>(File.ReadAllText(Path.Combine(JigCommon.ConfigPathBase, $@"factoryIni.json")));
                NetworkSettings = JObject.NetworkSettings;
                SerialSettings = JObject.SerialSettings;
                LineSettings = JObject.LineSettings;
                FeatureSettings = JObject.FeatureSettings;
                DriveSettings = JObject.DriveSettings;
            }
            catch (Exception e)
            {
                // Any failure, including a missing file, is wrapped with an added note naming the
                // file.
                var exe = new JigCustomException(e);
                exe.AddMessage("factoryIni.json load error");
                throw exe;
            }
        }

        /// <summary>
        /// Shared address shape of host text and TCP port; a missing port reads as 0.
        /// </summary>
        [JsonObject]
        public class NetworkData
        {
            [JsonProperty("ip")]
            public string Ip { get; set; }

            [JsonProperty("port")]
            public int Port { get; set; }
        }

        /// <summary>
        /// The picsy endpoint adds a certificate file path to the address.
        /// </summary>
        [JsonObject]
        public class Picsy : NetworkData
        {
            [JsonProperty("certificatePath")]
            public string CertificatePath { get; set; }
        }

        /// <summary>
        /// Same shape as Picsy, declared as its own type for the productionSystem key.
        /// </summary>
        [JsonObject]
        public class ProductionSystem : NetworkData
        {
            [JsonProperty("certificatePath")]
            public string CertificatePath { get; set; }
        }

        /// <summary>
        /// Used for both soundPlayer and ngPrinter: an address plus a certificate, a remote target
        /// path and an account.
        /// </summary>
        [JsonObject]
        public class Sftp : NetworkData
        {
            [JsonProperty("certificatePath")]
            public string CertificatePath { get; set; }

            [JsonProperty("targetPath")]
            public string TargetPath { get; set; }

            [JsonProperty("account")]
            public string Account { get; set; }
        }

        /// <summary>
        /// The jig's own address with two separate ports, read from portEap and portAuth.
        /// </summary>
        [JsonObject]
        public class Jig
        {
            [JsonProperty("ip")]
            public string Ip { get; set; }

            [JsonProperty("portEap")]
            public int PortEap { get; set; }

            [JsonProperty("portAuth")]
            public int PortAuth { get; set; }
        }

        /// <summary>
        /// Addresses only, with no port: the normal address, the 10G address and the gateway.
        /// </summary>
        [JsonObject]
        public class Target
        {
            [JsonProperty("ip")]
            public string Ip { get; set; }

            [JsonProperty("ip10g")]
            public string Ip10g { get; set; }

            [JsonProperty("gateway")]
            public string Gateway { get; set; }
        }

        /// <summary>
        /// Server addresses plus the path and subnet settings read from diagRoot, subnet10G and
        /// nfsPath10gbeTest.
        /// </summary>
        [JsonObject]
        public class NfsServer
        {
            [JsonProperty("ip")]
            public string Ip { get; set; }

            [JsonProperty("ip10g")]
            public string Ip10g { get; set; }

            [JsonProperty("diagRoot")]
            public string DiagRoot { get; set; }

            [JsonProperty("sftpCertificatePath")]
            public string SftpCertificatePath { get; set; }

            [JsonProperty("subnet10G")]
            public string Subnet10G { get; set; }

            [JsonProperty("nfsPath10gbeTest")]
            public string NfsPath10gbeTest { get; set; }
        }

        /// <summary>
        /// Maps networkSettings; each key below is a separate object in the JSON.
        /// </summary>
        [JsonObject]
        public class Network
        {
            [JsonProperty("picsy")]
            public Picsy Picsy { get; set; }

            [JsonProperty("jig")]
            public Jig Jig { get; set; }

            [JsonProperty("target")]
            public Target Target { get; set; }

            [JsonProperty("nfsServer")]
            public NfsServer NfsServer { get; set; }

            [JsonProperty("plc")]
            public NetworkData Plc { get; set; }

            [JsonProperty("raspberryPi")]
            public NetworkData RaspberryPi { get; set; }

            [JsonProperty("starChart")]
            public NetworkData StarChart { get; set; }

            [JsonProperty("barcode")]
            public NetworkData Barcode { get; set; }

            [JsonProperty("soundPlayer")]
            public Sftp SoundPlayer { get; set; }

            [JsonProperty("productionSystem")]
            public ProductionSystem ProductionSystem { get; set; }

            [JsonProperty("ngPrinter")]
            public Sftp NgPrinter { get; set; }

            /// <summary>
            /// Reuses NetworkData, so the DHCP start entry is given with ip and port keys.
            /// </summary>
            [JsonProperty("dhcpStartIpAddress")]
            public NetworkData DhcpStartIpAddress { get; set; }
        }

        /// <summary>
        /// Both values are declared as strings, including the baud rate.
        /// </summary>
        [JsonObject]
        public class SerialData
        {
            [JsonProperty("portname")]
            public string PortName { get; set; }

            [JsonProperty("baudrate")]
            public string BaudRate { get; set; }
        }

        /// <summary>
        /// One port setting per attached device; a device absent from the JSON leaves its member
        /// null.
        /// </summary>
        [JsonObject]
        public class Serial
        {
            [JsonProperty("emc")]
            public SerialData Emc { get; set; }

            [JsonProperty("eapSoc")]
            public SerialData EapSoc { get; set; }

            [JsonProperty("barcode")]
            public SerialData Barcode { get; set; }

            [JsonProperty("hdmiTester")]
            public SerialData HdmiTester { get; set; }

            [JsonProperty("pic")]
            public SerialData Pic { get; set; }
            [JsonProperty("electricalSafetyMultiAnalyzer")]
            public SerialData ElectricalSafetyMultiAnalyzer { get; set; }
            [JsonProperty("groundBondTester")]
            public SerialData GroundBondTester { get; set; }
            [JsonProperty("rfid")]
            public SerialData Rfid { get; set; }
            [JsonProperty("fanTester")]
            public SerialData FanTester { get; set; }
            [JsonProperty("weightHv60Kgv")]
            public SerialData WeightHv60Kgv { get; set; }
            [JsonProperty("weightCg6000")]
            public SerialData WeightCg6000 { get; set; }
        }

        /// <summary>
        /// The channels are nullable, so an absent or null value stays null rather than becoming 0.
        /// Keys containing dots are matched by Json.NET as plain property names.
        /// </summary>
        [JsonObject]
        public class WlanSetting
        {
            [JsonProperty("ch2.4g")]
            public int? Ch24g { get; set; }

            [JsonProperty("ssid2.4g")]
            public string Ssid24g { get; set; }

            [JsonProperty("ch5g")]
            public int? Ch5g { get; set; }

            [JsonProperty("ssid5g")]
            public string Ssid5g { get; set; }
        }

        /// <summary>
        /// Line and factory identity strings plus the WLAN block; autoProductLine reads as false
        /// when absent.
        /// </summary>
        [JsonObject]
        public class Line
        {
            [JsonProperty("autoProductLine")]
            public bool AutoProductLine { get; set; }

            [JsonProperty("lineCode")]
            public string LineCode { get; set; }

            [JsonProperty("divisionCode")]
            public string DivisionCode { get; set; }

            [JsonProperty("factoryName")]
            public string FactoryName { get; set; }

            [JsonProperty("factoryCode")]
            public string FactoryCode { get; set; }

            [JsonProperty("inspection")]
            public string Inspection { get; set; }

            [JsonProperty("jigNumber")]
            public string JigNumber { get; set; }

            [JsonProperty("wlan")]
            public WlanSetting Wlan { get; set; }
        }

        /// <summary>
        /// Independent flags, one per reader type, each false when absent.
        /// </summary>
        [JsonObject]
        public class BarcodeType
        {
            [JsonProperty("honeywellXenon1900")]
            public bool HoneywellXenon1900 { get; set; }

            [JsonProperty("lv3000L")]
            public bool Lv3000L { get; set; }

            [JsonProperty("keyenceSr700")]
            public bool KeyenceSr700 { get; set; }

            [JsonProperty("hid")]
            public bool Hid { get; set; }
        }

        /// <summary>
        /// Independent flags, one per tester model, each false when absent.
        /// </summary>
        [JsonObject]
        public class HdmiTester
        {
            [JsonProperty("va1845")]
            public bool Va1845 { get; set; }

            [JsonProperty("va1849")]
            public bool Va1849 { get; set; }
        }

        /// <summary>
        /// Settings under featureSettings.pdm; a missing lineNo reads as 0.
        /// </summary>
        [JsonObject]
        public class Pdm
        {
            [JsonProperty("lineNo")]
            public int LineNo { get; set; }

            [JsonProperty("operatorCode")]
            public string OperatorCode { get; set; }

            [JsonProperty("checkStepNo")]
            public bool CheckStepNo { get; set; }
        }

        /// <summary>
        /// Feature switches; missing booleans read as false and a missing device count reads as 0.
        /// </summary>
        [JsonObject]
        public class Feature
        {
            [JsonProperty("barcodeType")]
            public BarcodeType BarcodeType { get; set; }

            [JsonProperty("soundRecordDeviceNum")]
            public int SoundRecordDeviceNum { get; set; }

            [JsonProperty("printer")]
            public bool Printer { get; set; }

            [JsonProperty("logUpload")]
            public bool LogUpload { get; set; }

            [JsonProperty("hdmiTester")]
            public HdmiTester HdmiTester { get; set; }

            [JsonProperty("traceability")]
            public bool Traceability { get; set; }

            [JsonProperty("facilityLog")]
            public bool FacilityLog { get; set; }

            [JsonProperty("pdm")]
            public Pdm Pdm { get; set; }
        }

        [JsonObject]
        public class Drive
        {

            [JsonProperty("buModelName")]
            public string BuModelName { get; set; }

            [JsonProperty("misInsertionCheck")]
            public bool MisInsertionCheck { get; set; }
        }

        /// <summary>
        /// Root object, with one property per top-level key of factoryIni.json.
        /// </summary>
        [JsonObject]
        public class FactoryIniJson
        {
            [JsonProperty("networkSettings")]
            public Network NetworkSettings { get; set; }

            [JsonProperty("serialSettings")]
            public Serial SerialSettings { get; set; }

            [JsonProperty("lineSettings")]
            public Line LineSettings { get; set; }

            [JsonProperty("featureSettings")]
            public Feature FeatureSettings { get; set; }

            [JsonProperty("driveSettings")]
            public Drive DriveSettings { get; set; }
        }
    }
}
