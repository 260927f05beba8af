/*
 * Wraps an SSH.NET SftpClient, kept in one field, so subclasses can connect with a private key,
 * check remote paths, change and create remote directories, and upload and download files. Connect
 * must run first, because it builds the client that every other method uses; Disconnect clears it
 * again. Each operation logs through JigLogManager, lets a JigCustomException pass unchanged and
 * wraps any other exception in a new JigCustomException, so callers see one exception type. Remote
 * paths are checked with Exists before acting: a missing directory makes ChangeDirectory fail,
 * while an existing one makes CreateDirectory only log a warning.
 */
using Renci.SshNet;
using LanteVo.Common;
using System;
using System.IO;


namespace LanteVo
{
    /// <summary>
    /// Sftp処理クライアントクラス
    /// </summary>
    internal abstract class SftpClientBase
    {
        /// <summary>
        /// Set by a successful Connect and reset to null by a failed Connect or by Disconnect.
        /// Until Connect succeeds, the other methods call through a null reference, and that
        /// exception reaches callers wrapped as a JigCustomException.
        /// </summary>
        private SftpClient sftpClient;

        /// <summary>
        /// Sftp接続する。
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="name"></param>
        /// <param name="keyFile"></param>
        public void Connect(string host, int port, string name, string keyFile)
        {
            // Logs the target and the key file path before any work starts, so the attempt is
            // recorded even if loading the key fails.
            Message.Info.SftpConnecting(host, port, name, keyFile);

            try
            {
                // PrivateKeyFile loads and parses the key file here, so a missing or unreadable
                // key throws before any network connection is made and is handled by the general
                // catch below.
                var authenticationMethod
                    = new PrivateKeyAuthenticationMethod(name, new PrivateKeyFile(keyFile));
                var connectionInfo
                    = new ConnectionInfo(host, port, name, authenticationMethod);
                sftpClient = new SftpClient(connectionInfo);
                // The ArgumentException thrown by the IsConnected check below is caught by the
                // general catch and rethrown as a JigCustomException.
                sftpClient.Connect();
                // 接続判定
                if (!sftpClient.IsConnected)
                {
                    string errMsg = "SFTP connect error.";
                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new ArgumentException(errMsg);
                }
            }
            catch (JigCustomException)
            {
                // Clearing the field on failure means a later Disconnect finds null and skips the
                // disconnect call.
                sftpClient = null;
                Message.Warning.Internal();
                throw;
            }
            catch (Exception ex)
            {
                sftpClient = null;
                Message.Warning.Internal();
                throw new JigCustomException(ex);
            }

            // Reached only when no exception was thrown, so this message is logged only after a
            // connection that reports itself connected.
            Message.Info.SftpConnected();
        }

        /// <summary>
        /// Sftpを切断する。
        /// </summary>
        public void Disconnect()
        {
            Message.Debug.SftpDisconnecting();

            try
            {
                // 接続判定
                if (sftpClient != null && sftpClient.IsConnected)
                {
                    // Because of this guard, calling Disconnect twice or after a failed Connect
                    // only logs and clears the field.
                    sftpClient.Disconnect();
                }
            }
            catch (JigCustomException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                // インスタンスを破棄する。
                sftpClient = null;
            }

            Message.Debug.SftpDisconnected();
        }

        /// <summary>
        /// フォルダの存在を確認する。
        /// </summary>
        /// <param name="dirName"></param>
        /// <returns></returns>
        public bool IsExist(string dirName)
        {
            Message.Debug.SftpIsExist();

            try
            {
                // SSH.NET's Exists checks any remote path, so a file path also gives true here.
                if (sftpClient.Exists(dirName))
                {
                    return true;
                }

                return false;
            }
            catch (JigCustomException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// ディレクトリを移動する。
        /// </summary>
        /// <param name="dirName"></param>
        public void ChangeDirectory(string dirName)
        {
            Message.Debug.SftpChangeDirectory();

            try
            {
                // Checking first turns a missing directory into a logged error that names the
                // path.
                if (sftpClient.Exists(dirName))
                {
                    JigLogManager.Instance.SetInfoAsync("Directory is changed. " +
                        $"[Directory:{dirName}]");
                    // After this call, relative paths given to the other methods resolve against
                    // the new working directory.
                    sftpClient.ChangeDirectory(dirName);
                }
                else
                {
                    string errMsg = "Directory is not found. " +
                        $"[Directory:{dirName}]";

                    JigLogManager.Instance.SetErrorAsync(errMsg);
                    throw new ArgumentException(errMsg);
                }
            }
            catch (JigCustomException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// フォルダを作成する。
        /// </summary>
        /// <param name="dirName"></param>
        public void CreateDirectory(string dirName)
        {
            Message.Debug.SftpCreateDirectory();

            try
            {
                // An existing path is not an error. The method only logs a warning, so repeated
                // calls with the same directory do not throw.
                if (sftpClient.Exists(dirName) == false)
                {
                    JigLogManager.Instance.SetInfoAsync("Directory is created. " +
                        $"[Directory:{dirName}]");
                    sftpClient.CreateDirectory(dirName);
                }
                else
                {
                    string warnMsg = "Directory has been existence already. " +
                        $"[Directory:{dirName}]";

                    JigLogManager.Instance.SetWarnAsync(warnMsg);
                }
            }
            catch (JigCustomException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// ファイルをSFTPサーバにアップロードする。
        /// </summary>
        /// <param name="dirName"></param>
        /// <param name="fileName"></param>
        public void PutFile(string dirName, string fileName)
        {
            Message.Debug.SftpPutFile();

            try
            {
                // The local file is opened first, so a missing local file fails before any remote
                // call is made.
                using (var ms = File.OpenRead(fileName))
                {
                    //ファイル名が変わっていたら変えて転送
                    string putFileName = fileName.Replace("\\", "/");
                    // Only the last segment of the local path is kept and joined to dirName with a
                    // slash. For example, fileName C:\data\a.csv and dirName /upload become
                    // C:/data/a.csv; LastIndexOf finds index 7, and the result is /upload/a.csv. A
                    // name with no separator gives -1 plus 1, which is 0, so the whole name is
                    // used.
                    putFileName = $"{dirName}/{putFileName.Substring(putFileName.LastIndexOf("/") + 1)}";
                    JigLogManager.Instance.SetInfoAsync($"Send File:{putFileName}");

                    // This check only adds a log line. The upload below passes canOverride as
                    // true, so an existing remote file is replaced either way.
                    if (sftpClient.Exists(putFileName))
                    {
                        JigLogManager.Instance.SetInfoAsync($"File overwrite because has been existence already. " +
                            $"[File:{putFileName}]");
                    }

                    // The null argument is the progress callback, so no upload progress is
                    // reported.
                    sftpClient.UploadFile(ms, putFileName, true, null);
                }
            }
            catch (JigCustomException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// ファイルをSFTPサーバからダウンロードする。
        /// </summary>
        /// <param name="getFilePath"></param>
        /// <param name="saveFilePath"></param>
        public void GetFile(string getFilePath, string saveFilePath)
        {
            Message.Debug.SftpGetFile();

            try
            {
                // Create truncates any existing file, so a shorter download over a longer
                // existing local file leaves no old tail bytes at the end.
                using (var ms = File.Create(saveFilePath))
                {
                    // If the download fails partway, the local file has already been created or
                    // truncated and keeps whatever was written before the failure.
                    sftpClient.DownloadFile(getFilePath, ms);
                    JigLogManager.Instance.SetInfoAsync($"Save File:{saveFilePath}");
                }
            }
            catch (JigCustomException ex)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// SSH使用時の警告メッセージ。
        /// </summary>
        private class Message
        {
            /// <summary>
            /// Static logging helpers grouped by log level. Both failure paths of Connect log
            /// Warning.Internal before rethrowing.
            /// </summary>
            public class Warning
            {
                public static void Internal()
                {
                    JigLogManager.Instance.SetWarnAsync("SFTP client can not access.");
                }
            }

            public class Info
            {
                /// <summary>
                /// Writes the host, port, user name and key file path at info level in a single
                /// entry.
                /// </summary>
                public static void SftpConnecting(string host, int port, string name, string keyFile)
                {
                    JigLogManager.Instance.SetInfoAsync("SFTP client connection server / Host : " + host +
                        " / Port : " + port +
                        " / Name : " + name +
                        " / KeyFile : " + keyFile);
                }

                public static void SftpConnected()
                {
                    JigLogManager.Instance.SetInfoAsync("SFTP client connected server.");
                }

                public static void SftpChangeDirectory(string dirName)
                {
                    JigLogManager.Instance.SetInfoAsync("SFTP Changed directory.");
                }

                public static void SftpCreatedDirectory(string dirName)
                {
                    JigLogManager.Instance.SetInfoAsync("SFTP Created directory. Directory : " + dirName);
                }

                public static void SftpPutFile(string fileName)
                {
                    JigLogManager.Instance.SetInfoAsync("SFTP put file. File : " + fileName);
                }
            }

            public class Debug
            {
                public static void SftpDisconnecting()
                {
                    JigLogManager.Instance.SetDebugAsync("SFTP client disconnecting server.");
                }

                public static void SftpDisconnected()
                {
                    JigLogManager.Instance.SetDebugAsync("SFTP client disconnected server.");
                }

                public static void SftpIsExist()
                {
                    JigLogManager.Instance.SetDebugAsync("SFTP Directory exists.");
                }

                public static void SftpChangeDirectory()
                {
                    JigLogManager.Instance.SetDebugAsync("SFTP Change Directory.");
                }

                public static void SftpCreateDirectory()
                {
                    JigLogManager.Instance.SetDebugAsync("SFTP Create Directory.");
                }

                public static void SftpPutFile()
                {
                    JigLogManager.Instance.SetDebugAsync("SFTP Put File.");
                }

                public static void SftpGetFile()
                {
                    JigLogManager.Instance.SetDebugAsync("SFTP Get File.");
                }
            }
        }
    }
}
