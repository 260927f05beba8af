using System.Linq;
using LanteVo.Common;
using Xunit;
using static LanteVo.Tests.ConsoleJobs;

namespace LanteVo.Tests
{
    /// <summary>The KernelDiag jobs of data/sequence/Command/KernelDiag.json against the console stand-in.</summary>
    [Collection("LanteVo")]
    public class KernelDiagTests
    {
        /// <summary>The identity is stored from the KernelDiag service.</summary>
        [Fact]
        public void GetInformationInAdvance_StoresIdentity()
        {
            Isolated.Run(() =>
            {
                using (Start("KernelDiag"))
                {
                    Step("KernelDiag.Connect", "KernelDiag.GetInformationInAdvance", "KernelDiag.Disconnect");
                    Assert.Equal("KB1A2B3C4D", JigStoreCmdResponse.Common.KibanId.Data);
                    Assert.Equal(JigStoreCmdResponse.Diag.ModelTypeEnum.CEX, JigStoreCmdResponse.Diag.ModelType.Data);
                }
            });
        }

        /// <summary>Kernel messages are polled until stop and read once more then; each read is saved as an OS log,
        /// and a failing read at stop ends the step FAIL with the console's code.</summary>
        [Fact]
        public void KernelMessage_PolledUntilStop_ErrorAtStopFails()
        {
            Isolated.Run(() =>
            {
                using (var console = Start("KernelDiag"))
                {
                    Step("KernelDiag.Connect", "KernelDiag.StartKernelMessage");
                    JigSession.Until(() => console.Received.Count(r => r.Command == "GetKernelMessage") >= 2, "two polls");
                    Step("KernelDiag.StopKernelMessage");
                    Assert.True(console.Received.Count(r => r.Command == "GetKernelMessage") >= 3);
                    Assert.Contains("KernelDiag: kernel message ", System.IO.File.ReadAllText(Saved(".oslog").First()));

                    Step("KernelDiag.StartKernelMessage");
                    console.FailNext("KernelDiag", "GetKernelMessage", 0x5101);
                    Assert.Contains("Error Code: 0x00005101", Fails("KernelDiag.StopKernelMessage"));
                }
            });
        }
    }
}
