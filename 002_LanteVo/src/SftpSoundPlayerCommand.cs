/*
 * Names an SFTP client that adds nothing to SftpClientBase.
 */
namespace LanteVo
{
    class SftpSoundPlayerCommand : SftpClientBase
    {
    }
}
