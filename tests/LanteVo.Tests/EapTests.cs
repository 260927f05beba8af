using System;
using System.IO;
using System.Linq;
using LanteVo.Common;
using Xunit;

namespace LanteVo.Tests
{
    /// <summary>
    /// The EAP loader job through LoaderFirm against the UDP stand-in (stubs/eap).
    /// </summary>
    [Collection("LanteVo")]
    public class EapTests
    {
        /// <summary>
        /// Connect, challenge, answer (as the Picsy step stores it), a file written in 8136-byte
        /// pieces whose SHA-1 range the loader finds fully written, then diag start.
        /// </summary>
        [Fact]
        public void EapLoader_AuthWriteSha1Diag_Pass()
        {
            Isolated.Run(() =>
            {
                using (var loader = new EapStub.EapLoader(50010))
                {
                    var eap = Dispatch.Load("Eap");
                    foreach (var step in new[] { "Connect", "Auth1Request" }) Dispatch.Run(eap, step);
                    Assert.Equal(0x48, JigStoreCmdResponse.Eap.ChallengeData.Data.Length);
                    JigStoreCmdResponse.Picsy.EapLoaderFwAuth.Data = "A1B2C3D4";
                    Dispatch.Run(eap, "Auth2Request");

                    var file = Path.Combine(JigSession.Folder, "tmp", "image.bin");
                    File.WriteAllBytes(file, Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray());
                    Dispatch.Run(eap, "WrMemRequestByFile", new JigJsonEap.WrMemRequestData { Address = "80001000", FileName = file });
                    Dispatch.Run(eap, "DiagRun");

                    Assert.Equal(new[] { "14 0", "16 0", "12 0", "12 0", "12 0", "18 0", "1A 0" }, loader.Log);
                    Assert.True(loader.DiagStarted);
                }
            });
        }

        /// <summary>
        /// A write before the challenge is answered gets a non-zero result: the request fails with
        /// the reply's type and result.
        /// </summary>
        [Fact]
        public void EapLoader_WriteBeforeAuth2_FailsWithResult()
        {
            Isolated.Run(() =>
            {
                using (new EapStub.EapLoader(50010))
                {
                    var eap = Dispatch.Load("Eap");
                    foreach (var step in new[] { "Connect", "Auth1Request" }) Dispatch.Run(eap, step);
                    var error = Dispatch.Fails(eap, "WrMemRequestByFile");
                    Assert.Equal("Command (0x13) Error. result: 00000003", error.DepartureException.Message);
                }
            });
        }
    }
}
