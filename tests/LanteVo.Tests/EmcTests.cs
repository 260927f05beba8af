using System.IO;
using System.Linq;
using LanteVo.Common;
using Xunit;

namespace LanteVo.Tests
{
    /// <summary>
    /// The EMC console rules the Emc commands rest on, against the stand-in (stubs/uart).
    /// </summary>
    [Collection("LanteVo")]
    public class EmcTests
    {
        /// <summary>
        /// In checksum mode the command goes out as "cmd:XX" and replies are judged without their
        /// ":XX"; a line without a valid sum that matches the judge (the prompt) fails the step.
        /// </summary>
        [Fact]
        public void EmcSession_ChecksumMode_StripsSumsAndFailsALineWithoutOne()
        {
            Isolated.Run(() =>
            {
                using (new UartStub.EmcConsole("/tmp/ttyEmc"))
                {
                    var emc = Dispatch.Load("Emc");
                    foreach (var step in new[] { "Connect", "CheckSumModeOn" }) Dispatch.Run(emc, step);
                    var version = (JigJsonEmc.ResponseData)emc.CmdList["Version"].Item3;
                    version.Judge = "^OK ver fw 0 00000000$";
                    Dispatch.Run(emc, "Version");

                    version.Judge = "^>$";
                    var error = Dispatch.Fails(emc, "Version");
                    Assert.Equal("OK Judge match. But CheckSum error : > / judge string : ^>$", error.DepartureException.Message);
                    Dispatch.Run(emc, "Disconnect");
                }
            });
        }

        /// <summary>
        /// Firmware of several 128-byte XMODEM blocks (last one padded) arrives whole; an unknown
        /// command's NG reply and a reply that never matches (no-response timeout) fail the step.
        /// </summary>
        [Fact]
        public void EmcSession_XmodemBlocksNgJudgeAndTimeout()
        {
            Isolated.Run(() =>
            {
                using (var console = new UartStub.EmcConsole("/tmp/ttyEmc"))
                {
                    var emc = Dispatch.Load("Emc");
                    var file = Path.Combine(JigSession.Folder, "tmp", "fw.bin");
                    File.WriteAllBytes(file, Enumerable.Range(0, 300).Select(i => (byte)(i % 251)).ToArray());
                    ((JigJsonEmc.FileRequestData)emc.CmdList["XmodemTransferForLocal"].Item2).FileName = file;
                    foreach (var step in new[] { "Connect", "FwLoadRequest", "XmodemTransferForLocal", "FwLoadResult" }) Dispatch.Run(emc, step);
                    Assert.True(console.Received.Single().SequenceEqual(File.ReadAllBytes(file)));

                    var request = (JigJsonEmc.RequestData)emc.CmdList["Version"].Item2;
                    request.Command = "bogus";
                    var error = Dispatch.Fails(emc, "Version");
                    Assert.StartsWith("NG Judge match : NG bogus unknown", error.DepartureException.Message);

                    request.Command = "ver";
                    var response = (JigJsonEmc.ResponseData)emc.CmdList["Version"].Item3;
                    response.Judge = "^OK ver fw 9";
                    response.NonResTimeoutMs = 300;
                    error = Dispatch.Fails(emc, "Version");
                    Assert.Equal("EMC non response timeout.", error.DepartureException.Message);
                    Dispatch.Run(emc, "Disconnect");
                }
            });
        }
    }
}
