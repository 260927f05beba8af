using System.IO;
using System.Linq;
using LanteVo.Common;
using Xunit;
using static LanteVo.Tests.ConsoleJobs;

namespace LanteVo.Tests
{
    /// <summary>The NetworkLoader jobs of data/sequence/Command/NetworkLoader.json against the console stand-in.</summary>
    [Collection("LanteVo")]
    public class NetworkLoaderTests
    {
        /// <summary>The identity is read and judged; shutdown carries its depth and mode.</summary>
        [Fact]
        public void GetInformationInAdvance_AndShutdownSystem()
        {
            Isolated.Run(() =>
            {
                using (var console = Start("NetworkLoader"))
                {
                    Step("NetworkLoader.Connect", "NetworkLoader.GetInformationInAdvance", "NetworkLoader.ShutdownSystem", "NetworkLoader.Disconnect");
                    Assert.Equal("KB1A2B3C4D", JigStoreCmdResponse.Common.KibanId.Data);
                    Assert.Equal("depth 0 mode 1", console.State["shutdown"]);
                }
            });
        }

        /// <summary>The program file goes in split-size chunks (file size each, CRC with the last), arrives whole and
        /// is then executed; executing a program the console does not hold ends the step FAIL with its code.</summary>
        [Fact]
        public void DeployProgramFile_InChunksWithCrc_ThenExecuted()
        {
            Isolated.Run(() =>
            {
                using (var console = Start("NetworkLoader"))
                {
                    Step("NetworkLoader.Connect");
                    Assert.Contains("Error Code: 0x00020002", Fails("NetworkLoader.ExecuteProgram"));

                    Step("NetworkLoader.DeployProgramFile", "NetworkLoader.ExecuteProgram");
                    var sent = File.ReadAllBytes(Path.Combine(JigSession.Folder, "data/sequence/SDIAG/netload_test.sh"));
                    Assert.Equal(sent, File.ReadAllBytes(Path.Combine(console.Folder, "programs", "netload_test.sh")));
                    var chunks = console.Received.Where(r => r.Command == "DeployProgramFile").ToArray();
                    Assert.Equal((sent.Length + 63) / 64, chunks.Length);
                    Assert.All(chunks, c => Assert.Equal(sent.Length, c.Num("fileSize")));
                    Assert.Equal(new[] { chunks.Length - 1 }, chunks.Select((c, i) => c.Num("crc") == null ? -1 : i).Where(i => i >= 0));
                    Assert.Equal(1, console.State["executed.netload_test.sh"]);
                }
            });
        }

        /// <summary>The EMC error log is read; the CS variant writes its text file and hands it to the opener.</summary>
        [Fact]
        public void EmcErrorLog_GetAndCsFileOpened()
        {
            using (var opener = new Opener())
            {
                Isolated.Run(() =>
                {
                    using (Start("NetworkLoader"))
                    {
                        Step("NetworkLoader.Connect", "NetworkLoader.GetEmcErrorLog", "NetworkLoader.GetEmcErrorLogCS");
                    }
                });
                Assert.Contains("== Hardware Information ==", File.ReadAllText(opener.Next(1)));
            }
        }
    }
}
