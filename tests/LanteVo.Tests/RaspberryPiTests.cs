using System.IO;
using LanteVo.Common;
using Xunit;
using static LanteVo.Common.JigStoreCmdResponse.Common;

namespace LanteVo.Tests
{
    /// <summary>
    /// RaspberryPi.json (SSH shell as "pi") and SftpSoundPlayer.json (SFTP as "jig") against the
    /// sshd stand-in (stubs/sshd), with the Pi's tools it installs.
    /// </summary>
    [Collection("LanteVo")]
    public class RaspberryPiTests
    {
        [Fact]
        public void CpBox_MacWriteMatchAndUsbEther_NgAnswerFails()
        {
            Dispatch.StartSshd();
            Isolated.Run(() =>
            {
                var pi = Dispatch.Load("RaspberryPi");
                Dispatch.Run(pi, "Connect");
                JigStoreCmdResponse.Picsy.MacAddressList.Data = new[] { "0A1B2C3D4E5F" };
                Dispatch.Run(pi, "CpBoxMacAddressWrite");
                Dispatch.Run(pi, "CpBoxMacAddressMatchCheck");
                // A Realtek adapter needs nothing more: no skip is set.
                Dispatch.Run(pi, "CpBoxUsbEtherDeviceInfoCheck");
                Assert.False(IsSeqSkip.Data);

                // The eFuse tool refuses a malformed MAC: its NG answer ends the step.
                JigStoreCmdResponse.Picsy.MacAddressList.Data = new[] { "0A1B2C" };
                Dispatch.Fails(pi, "CpBoxMacAddressWrite");
                JigStoreCmdResponse.Picsy.MacAddressList.Data = null;
                Dispatch.Fails(pi, "CpBoxMacAddressWrite");
                Dispatch.Run(pi, "Disconnect");
            });
        }

        [Fact]
        public void SoundPlayer_UploadsSoundAndCycleLogs_MissingFileFails()
        {
            Dispatch.StartSshd();
            Isolated.Run(() =>
            {
                var sp = Dispatch.Load("SftpSoundPlayer");
                Dispatch.Run(sp, "Connect");
                Dispatch.Run(sp, "TransferBeep");
                Assert.Equal(File.ReadAllBytes("data/sound/Beep.wav"), File.ReadAllBytes("/tmp/sound/Beep.wav"));

                // The cycle's logs go to <board>_<cycle folder> on the player.
                TmpLogFolderName.Data = "LINE_T" + System.DateTime.Now.Ticks;
                TmpLogFolder.Data = Path.Combine(JigSession.Folder, "tmp", TmpLogFolderName.Data);
                Directory.CreateDirectory(TmpLogFolder.Data);
                File.WriteAllText(Path.Combine(TmpLogFolder.Data, "JigLog-1.log"), "cycle log");
                KibanId.Data = "K9";
                Dispatch.Run(sp, "TransferJigLog");
                Assert.Equal("cycle log", File.ReadAllText($"/tmp/sound/K9_{TmpLogFolderName.Data}/JigLog-1.log"));

                Dispatch.Fails(sp, "TransferBeep", new JigJsonSftpSoundPlayer.RequestData { FileName = "data/sound/None.wav" });
                Dispatch.Run(sp, "Disconnect");
            });
        }
    }
}
