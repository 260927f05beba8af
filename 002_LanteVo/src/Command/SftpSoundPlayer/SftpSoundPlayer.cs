/*
 * Sends files to a sound player host over SFTP through a shared SftpSoundPlayerCommand, with host,
 * port, account, certificate path and target directory read from JigFactoryIni. Connect opens the
 * session with those settings, and the transfer methods and Disconnect call the same command
 * object. Each public method runs its SFTP calls synchronously and rethrows any failure wrapped in
 * JigCustomException. One transfer path uploads a single local file; the other builds a per-board
 * log directory and uploads every matching file from the local temporary log folder.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonSftpSoundPlayer;
using System.Threading.Tasks;
using System.IO;
using System;

namespace LanteVo.Command.SftpSoundPlayer
{
    class SftpSoundPlayer
    {
        #region const define
        #endregion

        #region enum define
        #endregion

        #region structure define
        #endregion

        #region variable
        #endregion

        #region constructor
        public SftpSoundPlayer(SftpSoundPlayerCommand sftpCommand)
        {
            this.SftpCommand = sftpCommand;
        }
        #endregion

        #region property

        /// <summary>
        /// The connection properties are looked up in JigFactoryIni on every access rather than
        /// cached in this class.
        /// </summary>
        protected string Host
        {
            get
            {
               return JigFactoryIni.NetworkSettings.SoundPlayer.Ip;
            }
        }

        protected int Port
        {
            get
            {
                return JigFactoryIni.NetworkSettings.SoundPlayer.Port;
            }
        }

        protected string Account
        {
            get
            {
                return JigFactoryIni.NetworkSettings.SoundPlayer.Account;
            }
        }

        protected string CertificatePath
        {
            get
            {
                return JigFactoryIni.NetworkSettings.SoundPlayer.CertificatePath;
            }
        }

        protected string TargetPath
        {
            get
            {
                return JigFactoryIni.NetworkSettings.SoundPlayer.TargetPath;
            }
        }

        private SftpSoundPlayerCommand SftpCommand { get; set; }
        #endregion

        #region public member functions
        public async Task Connect(NonRequestData req, ResponseData res)
        {
            try
            {
                // Task.Delay(0) returns an already completed task, so the SFTP call below still
                // runs synchronously on the caller's thread.
                await Task.Delay(0);
                this.SftpCommand.Connect(this.Host, this.Port, this.Account,this.CertificatePath);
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
                this.SftpCommand.Disconnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// 指定ディレクトリへファイル転送する。ディレクトリが未定（空文字）の場合、ルート直下にファイル転送する。
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task SftpTransferFile(RequestData req, ResponseData res)
        {
            try
            {
                await Task.Delay(0);
                // A relative FileName is resolved against the process's current directory.
                if (File.Exists(req.FileName) == false)
                {
                    // File not found.
                    string message = $"{req.FileName} is not found.";
                    JigLogManager.Instance.SetErrorAsync(message);
                    // This exception is caught by the handler below and reaches the caller wrapped
                    // in JigCustomException, after the message has been logged.
                    throw new System.ArgumentException(message);
                }

                this.SftpCommand.ChangeDirectory(this.TargetPath);
                // The file is placed in TargetPath; unlike the log transfer, this path neither
                // checks for nor creates the remote directory.
                this.SftpCommand.PutFile(this.TargetPath,  req.FileName);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        public async Task SftpTransferLogDataCreateParentDirectory(RequestData req, ResponseData res)
        {
            try
            {
                await Task.Delay(0);

                // スロットIDを取得し親ディレクトリ名を作成
                string slotId = string.Empty;
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Common.KibanId.Data))
                {
                    slotId = JigStoreCmdResponse.Common.KibanId.Data;
                }
                // A board id such as "A01" gives the prefix "A01_"; an empty or null id gives no
                // prefix.
                string parentDirString = string.IsNullOrEmpty(slotId) ? string.Empty : slotId + "_";

                // ドライブ名、親ディレクトリ名、TMPフォルダ名の組み合わせを FullPath にする
                string fullPath = this.TargetPath + "/" +  parentDirString + JigStoreCmdResponse.Common.TmpLogFolderName.Data;

                // Only TargetPath is created on demand; fullPath below is created without an
                // existence check.
                if (!this.SftpCommand.IsExist(this.TargetPath))
                {
                    this.SftpCommand.CreateDirectory(this.TargetPath);
                }

                // create parent directory.
                this.SftpCommand.CreateDirectory(fullPath);

                // transfer files.
                foreach (string fileName in Directory.EnumerateFiles(
                    JigStoreCmdResponse.Common.TmpLogFolder.Data, "*" + req.FileName + "*")) 
                {
                    // The pattern "*" + FileName + "*" matches any name containing FileName, and
                    // an empty FileName matches every file; only the top level of the folder is
                    // searched.
                    this.SftpCommand.PutFile(fullPath, fileName);
                }
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        #endregion
    }
}
