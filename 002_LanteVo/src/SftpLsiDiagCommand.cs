/*
 * An empty subclass; every member it has is inherited from SftpClientBase.
 */
namespace LanteVo
{
    internal class SftpLsiDiagCommand : SftpClientBase
    {
    }
}
