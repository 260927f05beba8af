using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using ConsoleStub;
using PicsyStub;
using Xunit;
using Store = LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Tests
{
    /// <summary>
    /// The Picsy jobs against the stand-in server of stubs/picsy (TLS 1.2, client certificate,
    /// ticket): from the program's start with the PICSY inspection, and each job family through
    /// the classes as data/sequence/Command/Picsy.json joins them, on the unit data the other
    /// families would have read.
    /// </summary>
    [Collection("LanteVo")]
    public class PicsyTests : IClassFixture<PicsyTests.Server>
    {
        public sealed class Server : IDisposable
        {
            public readonly PicsyServer Stub = new PicsyServer(JigSession.Folder);

            public void Dispose() => Stub.Dispose();
        }

        private readonly PicsyServer stub;

        public PicsyTests(Server server)
        {
            stub = server.Stub;
            stub.Errors.Clear();
        }

        private static DataFile PicsyInspection() => new DataFile("data/config/factoryIni.json",
            File.ReadAllText(Path.Combine(JigSession.Folder, "data/config/factoryIni.json")).Replace("\"inspection\": \"PI\"", "\"inspection\": \"PICSY\""));

        /// <summary>
        /// From the start: server time, then the unit's board and SoC IDs from the console (Diag),
        /// its product code and serial scanned by the HID reader (typed into the keyboard form);
        /// with them model name, product code, image package ID, set data, MAC allocation, SMCU data, the IDPS certificates, the
        /// host and AV-host keys, the image download and checksum, the evaluation kernel image
        /// merged with the common firmware placed in Firm/, and the lookups of a board not yet
        /// recorded; the cycle passes.
        /// </summary>
        [Fact]
        public void Start_PicsyInspection_Passes()
        {
            Directory.CreateDirectory(Path.Combine(JigSession.Folder, "Firm"));
            File.WriteAllBytes(Path.Combine(JigSession.Folder, "Firm/EVAL_COMMON2"), new byte[] { 1, 2, 3 });
            using (new ConsoleServer(ConsoleJobs.ConsoleFolder).Start(new[] { "Diag" }))
            using (PicsyInspection())
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        BarcodeTests.Type(jig, "CUH12345", "F1A1BK00101234567");
                        JigSession.Until(() => jig.Whole.PassCount == 1, "PASS");
                        Assert.Equal("CUH-CUH12345" + Properties.Settings.Default.ProductBranchCode, Store.Common.ModelName.Data);
                        Assert.True(DateTime.Now - DateTime.Parse(Store.Picsy.ServerTime.Data) < TimeSpan.FromMinutes(1));
                        Assert.Equal("F1A1BK", Store.Picsy.ProductCode.Data);
                        Assert.Equal(2, Store.Picsy.MacAddressList.Data.Length);
                        Assert.Matches("^[0-9A-F]{256}$", Store.Picsy.Idps.Data);
                        Assert.Matches("^[0-9A-F]{128}$", Store.Picsy.AuthAvHostKey.Data);
                        Assert.False(Store.Common.IsBoardExist.Data);
                    }
                });
            }
            Assert.Contains(stub.Requests, r => r.Contains("<command>RequestModelNameCS</command>") && r.Contains("<user-id>" + stub.UserId + "</user-id><ticket>" + stub.Ticket + "</ticket>"));
            Assert.Contains(stub.Requests, r => r.Contains("<command>RequestMACCS</command>") && r.Contains("<kiban-id>KIBAN00000000001A</kiban-id>"));
            Assert.Contains(stub.Requests, r => r.Contains("<command>RequestActualCS</command>") && r.Contains("<product-serial>F1A1BK00101234567</product-serial>"));
        }

        /// <summary>
        /// An error answer ends the step FAIL, and the dialog shows the server's error code.
        /// </summary>
        [Fact]
        public void Start_ErrorAnswer_FailsWithItsCode()
        {
            stub.Errors["RequestTime"] = "E500";
            using (PicsyInspection())
            {
                Isolated.Run(() =>
                {
                    using (var jig = new JigSession())
                    {
                        var dialog = jig.WaitDialog("Error Code: E500");
                        Assert.Contains("Picsy.RequestTime", JigSession.MessageOf(dialog));
                        JigSession.Until(() => jig.Whole.FailCount == 1, "FAIL count 1");
                    }
                });
            }
        }

        /// <summary>
        /// Product code, image package ID, hardware set data, MAC allocation (the server's counter
        /// goes on), SMCU data and the SMCU ID check.
        /// </summary>
        [Fact]
        public void Jobs_UnitIdentity()
        {
            Isolated.Run(() =>
            {
                PicsyJobs.Start("Connect", "RequestProductCode", "RequestImagePackageID", "RequestSetData", "RequestMAC", "RequestSMCUData", "RequestCheckSMCUID");
                Assert.Equal("KIBAN0", Store.Picsy.ProductCode.Data);
                Assert.Matches("^IPK[0-9A-F]{8}$", Store.Common.ImagePackageId.Data);
                Assert.Equal("CUH100", Store.Picsy.HardWareConfiguration.Data["ProductCode"]);
                var macs = Store.Picsy.MacAddressList.Data;
                Assert.Equal(2, macs.Length);
                Assert.Equal(Convert.ToInt64(macs[0], 16) + 1, Convert.ToInt64(macs[1], 16));
                Assert.Equal(64, File.ReadAllBytes(Store.Picsy.SmcuData.Data).Length);
                Assert.Equal("0", Store.Picsy.RequestCheckSMCUID.Data);
                PicsyJobs.Run("RequestMAC");
                Assert.Equal(Convert.ToInt64(macs[1], 16) + 2, Convert.ToInt64(Store.Picsy.MacAddressList.Data[0], 16));
                PicsyJobs.Run("Disconnect");
            });
        }

        /// <summary>
        /// IDPS certificates (production, evaluation, initial) and the drive AACS keys: sized hex
        /// answers, stored as received. A TV/DVD board (15th kiban character T or D) asks for the
        /// Kit variant; a request without ticket leaves the tag out and is refused with its code.
        /// </summary>
        [Fact]
        public void Jobs_IdpsCertificatesAndDriveKeys()
        {
            Isolated.Run(() =>
            {
                PicsyJobs.Start("Connect", "RequestImagePackageID", "RequestIDpsCert", "RequestInitialIDpsCert", "RequestIDpsCertEval",
                    "RequestDriveAuthDriveKey", "RequestDriveAuthHostKey", "RequestDriveAuthAvKey", "RequestDriveAuthAvHostKey", "RequestDriveAuthPairing", "RequestDriveAuthHRL");
                Assert.Matches("^[0-9A-F]{256}$", Store.Picsy.Idps.Data);
                foreach (var key in new[] { Store.Picsy.AuthDriveKey.Data, Store.Picsy.AuthHostKey.Data, Store.Picsy.AuthAvKey.Data, Store.Picsy.AuthAvHostKey.Data, Store.Picsy.AuthPairing.Data, Store.Picsy.HostRevocationListAacs.Data })
                {
                    Assert.Matches("^[0-9A-F]{128}$", key);
                }
                Assert.Equal(6, new[] { Store.Picsy.AuthDriveKey.Data, Store.Picsy.AuthHostKey.Data, Store.Picsy.AuthAvKey.Data, Store.Picsy.AuthAvHostKey.Data, Store.Picsy.AuthPairing.Data, Store.Picsy.HostRevocationListAacs.Data }.Distinct().Count());
                Store.Common.KibanId.Data = "KIBAN000000000T1";
                PicsyJobs.Run("RequestIDpsCert");
                Store.Picsy.Ticket.Data = null;
                Assert.Contains("Error Code: E101", Assert.Throws<JigCustomException>(() => PicsyJobs.Run("RequestTime")).AppendNgDialogMessage);
                PicsyJobs.Run("Disconnect");
            });
            Assert.Contains(stub.Requests, r => r.Contains("<command>RequestIDpsCertKit</command>"));
            Assert.Contains(stub.Requests, r => r.Contains("<command>RequestTimeCS</command>") && r.Contains("<user-id>" + stub.UserId + "</user-id><time-stamp>"));
        }

        /// <summary>
        /// Image download into Firm/, its checksum, the individual image merged with the common
        /// firmware (production and evaluation).
        /// </summary>
        [Fact]
        public void Jobs_ImagesDownloadedAndMerged()
        {
            Isolated.Run(() =>
            {
                PicsyJobs.Start("Connect", "RequestImagePackageID", "RequestImageDataCommon1", "RequestImageDataCheckSum", "RequestManufacturingImage");
                var common = File.ReadAllBytes("Firm/" + Store.Common.ImagePackageId.Data + "/COMMON1");
                Assert.Equal(4096, common.Length);
                var individual = File.ReadAllBytes(Store.Picsy.IndividualImage.Data);
                Assert.Equal(256, individual.Length);
                Assert.Equal(new byte[4].Concat(individual).Concat(common), File.ReadAllBytes(Store.Picsy.ManufacturingImage.Data));
                // The evaluation merge takes the common firmware placed in Firm/ by hand.
                File.WriteAllBytes("Firm/EVAL_COMMON2", new byte[] { 1, 2, 3 });
                PicsyJobs.Run("RequestKernelImageEval");
                Assert.Equal(259, File.ReadAllBytes(Store.Picsy.KernelImage.Data).Length);
                Assert.False(File.Exists("tmp/" + Store.Picsy.IndividualImageEval.Data));
                PicsyJobs.Run("Disconnect");
            });
        }

        /// <summary>
        /// Challenge-responses: EMC-UART, M-mode (with or without dongle) or Socho diag by the unit's auth type, Kicho diag,
        /// EAP loader FW, EMC writer FW; each answer depends on its challenge.
        /// </summary>
        [Fact]
        public void Jobs_AuthChallengeResponses()
        {
            Isolated.Run(() =>
            {
                PicsyJobs.Start("Connect", "RequestEMCUARTAuth", "RequestMModeSochoDiagAuth", "RequestKichoDiagAuth", "RequestEAPLoaderFWAuth", "RequestEMCWriterFWAuth");
                var answers = new[] { Store.Picsy.EmcUartAuth.Data, Store.Picsy.SochoDiagAuth.Data, Store.Picsy.KichoDiagAuth.Data, Store.Picsy.EapLoaderFwAuth.Data, Store.Picsy.EmcWriterFwAuth.Data };
                Assert.All(answers, a => Assert.Matches("^[0-9A-F]{64}$", a));
                var first = Store.Picsy.EmcUartAuth.Data;
                Store.Emc.EmcUartChallenge.Data = "BEEF";
                Store.Diag.AuthType.Data = "00000000";
                PicsyJobs.Run("RequestEMCUARTAuth");
                PicsyJobs.Run("RequestMModeSochoDiagAuth");
                Assert.NotEqual(first, Store.Picsy.EmcUartAuth.Data);
                Assert.Matches("^[0-9A-F]{64}$", Store.Picsy.MModeAuth.Data);
                Store.Diag.AuthType.Data = "00000002";
                PicsyJobs.Run("RequestMModeSochoDiagAuth");
                Assert.Matches("^[0-9A-F]{64}$", Store.Picsy.MModeAuthDongle.Data);
                Store.Diag.AuthType.Data = "00000009";
                Assert.Contains("Type is not unknown", Assert.Throws<JigCustomException>(() => PicsyJobs.Run("RequestMModeSochoDiagAuth")).AppendMessage);
                PicsyJobs.Run("Disconnect");
            });
        }

        /// <summary>
        /// Commits are kept by the server: the actual lookups find them, the SMCU ID then counts as
        /// used (the step fails), and after the resets the lookups answer with an error code.
        /// </summary>
        [Fact]
        public void Jobs_CommitsActualsAndResets()
        {
            Isolated.Run(() =>
            {
                PicsyJobs.Start("Connect", "ReportKibanCommit", "ReportCommit", "ReportCPBoxCommit", "RequestKibanActual");
                Assert.True(Store.Common.IsBoardExist.Data);
                Store.Common.KibanId.Data = Store.Common.SocCuid.Data = null;
                PicsyJobs.Run("RequestSubKibanIDActual");
                Assert.Equal("KIBAN00000000001A", Store.Common.KibanId.Data);
                PicsyJobs.Run("RequestActual");
                Assert.Equal("0011223344556677", Store.Common.SocCuid.Data);
                Store.Common.SocCuid.Data = null;
                PicsyJobs.Run("RequestActualCS");
                Assert.Equal("0011223344556677", Store.Common.SocCuid.Data);
                PicsyJobs.Run("RequestCPBoxActual");
                Assert.Contains("already used", Assert.Throws<JigCustomException>(() => PicsyJobs.Run("RequestCheckSMCUID")).AppendMessage);
                PicsyJobs.Run("RequestKibanReset");
                PicsyJobs.Run("RequestReset");
                PicsyJobs.Run("RequestCPBoxReset");
                PicsyJobs.Run("RequestCheckSMCUID");
                Assert.Equal("0", Store.Picsy.RequestCheckSMCUID.Data);
                // A lookup that finds nothing is an error answer the job lets pass (judge ".*"): no
                // board recorded. Judged against "^0$", the same answer ends the step SpecNg.
                Store.Common.IsBoardExist.Data = false;
                PicsyJobs.Run("RequestKibanActual");
                Assert.False(Store.Common.IsBoardExist.Data);
                PicsyJobs.Response("RequestKibanActual").Judge = "^0$";
                Assert.Contains("ErrCode = E404 [SPEC: ^0$]", Assert.Throws<JigCustomException>(() => PicsyJobs.Run("RequestKibanActual")).AppendNgDialogMessage);
                Assert.Contains("Error Code: E404", Assert.Throws<JigCustomException>(() => PicsyJobs.Run("RequestCPBoxActual")).AppendNgDialogMessage);
                PicsyJobs.Run("Disconnect");
            });
        }

        /// <summary>
        /// A host CKP/index shorter than 16 characters is committed as it is and read back.
        /// </summary>
        [Fact]
        public void Jobs_ShortHostCkpIndexCommitted()
        {
            Isolated.Run(() =>
            {
                PicsyJobs.Start("Connect");
                Store.Diag.HostCkpIndex.Data = "0123ABCD";
                PicsyJobs.Run("ReportCommit");
                Store.Diag.HostCkpIndex.Data = null;
                PicsyJobs.Run("RequestActual");
                Assert.Equal("0123ABCD", Store.Diag.HostCkpIndex.Data);
                PicsyJobs.Run("RequestReset");
                PicsyJobs.Run("Disconnect");
            });
        }
    }

    /// <summary>
    /// Runs Picsy.json entries as the controller's CmdTaskAsync does, after filling in what the
    /// Diag, Barcode, EMC and EAP steps would have read from the unit, and the ticket the
    /// controller reads from ../Cert.
    /// </summary>
    internal static class PicsyJobs
    {
        private static JigJsonPicsy definitions;

        public static void Start(params string[] jobs)
        {
            JigFactoryIni.LoadSetFactoryIni();
            JigTaskMonitor.Setup();
            JigTaskMonitor.Setup();
            Store.Reset();
            definitions = new JigJsonPicsy();
            definitions.Setup();
            using (var zip = ZipFile.OpenRead("../Cert/picsy_ticket.zip"))
            using (var reader = new StreamReader(zip.Entries.Single().Open()))
            {
                Store.Picsy.UserId.Data = zip.Entries.Single().FullName.Split('_').Last();
                Store.Picsy.Ticket.Data = reader.ReadLine();
            }
            Store.Common.KibanId.Data = "KIBAN00000000001A";
            Store.Common.SubKibanId.Data = "SUB01";
            Store.Common.SocCuid.Data = "0011223344556677";
            Store.Barcode.ProductSerial.Data = "KIBAN00001";
            Store.Barcode.ProductCode.Data = "CUH100";
            Store.Barcode.CpBoxSerial.Data = "CPBOX00001";
            Store.Emc.SmcuId.Data = "5A5A5A5A";
            Store.Emc.LanMac.Data = Store.Diag.LanMacAddress.Data = Store.Diag.DevLanMacAddress.Data = "020000000001";
            Store.Diag.HdcpKsv.Data = "0123456789";
            Store.Diag.DriveOpSerial.Data = "DRIVE0001";
            Store.Diag.DriveAuthDriveKeyChallengeData.Data = Store.Diag.DriveAuthAvKeyChallengeData.Data = new byte[] { 1, 2, 3, 4 };
            Store.Diag.HostRevocationListChallengeData.Data = Store.Diag.DrivePairingKeyChallengeData.Data = new byte[] { 5, 6, 7, 8 };
            Store.Diag.AuthType.Data = "00000001";
            Store.Emc.EmcUartChallenge.Data = Store.Common.EmcWriterFwChallenge.Data = "C0FFEE";
            Store.Common.KichoDiagChallenge.Data = Store.Common.SochoDiagMModeChallenge.Data = "C0DE";
            Store.Eap.ChallengeData.Data = new byte[] { 9, 10 };
            foreach (var job in jobs)
            {
                Run(job);
            }
        }

        public static JigJsonPicsy.ResponseData Response(string job) => (JigJsonPicsy.ResponseData)definitions.CmdList[job].Item3;

        public static void Run(string job)
        {
            var cmd = definitions.CmdList[job];
            var call = cmd.Item1.Split('.');
            var method = typeof(JigJsonPicsy).Assembly.GetType("LanteVo.Command.Picsy." + call[0]).GetMethod(call[1], new[] { cmd.Item2.GetType(), cmd.Item3.GetType() });
            ((Task)method.Invoke(definitions.ClsInstances[call[0]], new[] { cmd.Item2, cmd.Item3 })).GetAwaiter().GetResult();
        }
    }
}
