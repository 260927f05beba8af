/*
 * Uploads an image file over SFTP to the target's IP through the SftpLsiDiagCommand it is given.
 * SftpLsiDiagIf calls Connect, then SftpTransferImageFile, then Disconnect. Host, account, key
 * path and remote folder are read from settings on every access, so a changed setting takes effect
 * at the next connect. Every failure in these methods is rethrown wrapped in JigCustomException.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonSftpLsiDiag;

namespace LanteVo.Command.SftpLsiDiag
{
    /// <summary>
    /// LSI診断向けSFTP転送 : ターゲット(LSI diag)へイメージファイルを置く
    /// </summary>
    class SftpLsiDiag
    {
        /// <summary>SSHの標準ポート</summary>
        private const int Port = 22;

        public SftpLsiDiag(SftpLsiDiagCommand sftpCommand)
        {
            this.SftpCommand = sftpCommand;
        }

        private string Host => JigFactoryIni.NetworkSettings.Target.Ip;

        private string Account => Properties.Settings.Default.SftpAccount;

        private string CertificatePath => JigFactoryIni.NetworkSettings.NfsServer.SftpCertificatePath;

        private string TargetPath => Properties.Settings.Default.SftpTargetPath;

        private SftpLsiDiagCommand SftpCommand { get; set; }

        public async Task Connect(NonRequestData req, ResponseData res)
        {
            try
            {
                // The zero delay completes immediately, so the connect itself runs synchronously.
                await Task.Delay(0);
                this.SftpCommand.Connect(this.Host, Port, this.Account, this.CertificatePath);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        public async Task Disconnect(NonRequestData req, ResponseData res)
        {
            try
            {
                await Task.Delay(0);
                // Wrapped like Connect, so a failing disconnect also surfaces as
                // JigCustomException.
                this.SftpCommand.Disconnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// イメージファイルをターゲットの指定パスへ転送する
        /// </summary>
        public async Task SftpTransferImageFile(RequestData req, ResponseData res)
        {
            try
            {
                await Task.Delay(0);
                // The local file is checked before any remote call. A missing file is logged and
                // rejected without changing the remote directory.
                if (File.Exists(req.FileName) == false)
                {
                    string message = $"{req.FileName} is not found.";
                    JigLogManager.Instance.SetErrorAsync(message);
                    throw new ArgumentException(message);
                }

                // Moves into the remote folder before the put, which is given the same folder
                // again along with the local path.
                this.SftpCommand.ChangeDirectory(this.TargetPath);
                this.SftpCommand.PutFile(this.TargetPath, req.FileName);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
    }
}
