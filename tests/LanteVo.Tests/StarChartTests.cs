using System.Linq;
using LanteVo.Common;
using StarChartStub;
using Xunit;
using static LanteVo.Common.JigStoreCmdResponse.Common;

namespace LanteVo.Tests
{
    /// <summary>
    /// StarChart.json commands against the line server stand-in on factoryIni's starChart port.
    /// </summary>
    [Collection("LanteVo")]
    public class StarChartTests
    {
        [Fact]
        public void Jobs_BindLookUpUvTimeAndNotify_AgainstLineServer()
        {
            Isolated.Run(() =>
            {
                // The Division given to the server is the value GetDivision later copies into the
                // line settings.
                using (var server = new StarChartServer(50300) { Division = "X" })
                {
                    var sc = Dispatch.Load("StarChart");
                    // StartUp with firstTimeOnly goes out once per run.
                    Dispatch.Run(sc, "StartUp");
                    Dispatch.Run(sc, "StartUp");
                    // The second StartUp sends nothing, so the server holds a single StartUp.
                    Assert.Equal(new[] { "StartUp" }, server.Commands);

                    TrayIdBin.Data = "54303031";
                    KibanId.Data = "K123";
                    Dispatch.Run(sc, "BindId");
                    // Clearing the board ID first shows that GetBoardId takes its value from the
                    // server's binding rather than from the store.
                    KibanId.Data = null;
                    Dispatch.Run(sc, "GetBoardId");
                    Assert.Equal("K123", KibanId.Data);
                    Dispatch.Run(sc, "GetTrayIdStr");
                    Assert.Equal("T001", TrayIdStr.Data);
                    Dispatch.Run(sc, "GetDivision");
                    Assert.Equal("X", JigFactoryIni.LineSettings.DivisionCode);

                    // UV time: read, add, write back with the lastTime read; a stale lastTime is refused.
                    JigStoreCmdResponse.Plc.IsUvKibanId.Data = true;
                    JigStoreCmdResponse.Barcode.HeatSinkId.Data = "HS1";
                    Dispatch.Run(sc, "GetUvTime");
                    Assert.Equal(0u, KibanIdUvTotalTime.Data);
                    KibanIdUvTotalTime.Data += 42;
                    Dispatch.Run(sc, "SetUvTime");
                    // The server's lastTime changed on the first write, so the second write
                    // carries a stale one and is refused; the read after it returns 0 + 42 = 42.
                    Dispatch.Fails(sc, "SetUvTime");
                    Dispatch.Run(sc, "GetUvTime");
                    Assert.Equal(42u, KibanIdUvTotalTime.Data);

                    Dispatch.Run(sc, "NotifyResult");
                    // The server records exactly one result, equal to the store's Result as text.
                    Assert.Equal(Result.Data.ToString(), server.Results.Single());

                    // Unbound: GetBoardId ends FAIL, the judged form lets "notFound" through.
                    Dispatch.Run(sc, "UnBindId");
                    Dispatch.Fails(sc, "GetBoardId");
                    Dispatch.Run(sc, "GetBoardIdOrNone");
                    // Once the board is unbound, unbinding it again fails.
                    Dispatch.Fails(sc, "UnBindId");
                }
            });
        }

        [Fact]
        public void VersionCheck_AsksRebootOrReload_UnknownImageFails()
        {
            Isolated.Run(() =>
            {
                using (var server = new StarChartServer(50300))
                {
                    var sc = Dispatch.Load("StarChart");
                    ImagePackageId.Data = "IMG1";
                    Dispatch.Run(sc, "VersionCheck");

                    // A newer program on the line: the step asks for a reboot whose callback sends Reboot.
                    server.MappsVer = "9.9.9";
                    // The reboot request travels as the step's departure exception; Reboot reaches
                    // the server only when its callback is run.
                    var reboot = (JigRebootRequiredException)Dispatch.Fails(sc, "VersionCheck").DepartureException;
                    Assert.DoesNotContain("Reboot", server.Commands);
                    reboot.CallBack().GetAwaiter().GetResult();
                    Assert.Equal("Reboot", server.Commands.Last());

                    // With MappsVer cleared, only the newer inspection version remains, and
                    // VersionCheck asks for a reload instead of a reboot.
                    server.MappsVer = null;
                    server.InspectionVer = "9.9.9";
                    Assert.IsType<JigReloadRequiredException>(Dispatch.Fails(sc, "VersionCheck").DepartureException);

                    server.InspectionVer = null;
                    // The server's package set lacks the IMG1 stored earlier, so VersionCheck
                    // fails with the unregistered message.
                    server.ImagePackageIds = new System.Collections.Generic.HashSet<string> { "IMG2" };
                    Assert.Contains("Mapps no Register", Dispatch.Fails(sc, "VersionCheck").DepartureException.Message);
                }
            });
        }
    }
}
