/*
 * Runs one image upload as a complete SFTP session on a single SftpLsiDiag: connect, transfer,
 * disconnect. The three calls share one response object.
 */
using System;
using System.Threading.Tasks;
using LanteVo.Common;

namespace LanteVo.Command.SftpLsiDiag.Interface
{
    /// <summary>
    /// LSI診断SFTPインターフェースクラス : 接続、転送、切断を一度に行う
    /// </summary>
    internal class SftpLsiDiagIf
    {
        private readonly SftpLsiDiag sftpLsiDiag;

        public SftpLsiDiagIf(SftpLsiDiagCommand sftpCommand)
        {
            sftpLsiDiag = new SftpLsiDiag(sftpCommand);
        }

        /// <summary>
        /// イメージファイル転送
        /// </summary>
        public async Task SftpTransferImageFile(string imageFile)
        {
            var req = new JigJsonSftpLsiDiag.NonRequestData();
            var res = new JigJsonSftpLsiDiag.ResponseData();
            try
            {
                await sftpLsiDiag.Connect(req, res);
                // The inner finally disconnects even when the transfer throws, so a failed upload
                // still closes the session. A failed connect skips both the transfer and the
                // disconnect.
                try
                {
                    await sftpLsiDiag.SftpTransferImageFile(new JigJsonSftpLsiDiag.RequestData { FileName = imageFile }, res);
                }
                finally
                {
                    await sftpLsiDiag.Disconnect(req, res);
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }
    }
}
