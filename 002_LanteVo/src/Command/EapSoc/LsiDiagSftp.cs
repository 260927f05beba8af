/*
 * Uploads firmware and image files to the target by SFTP and then, for the "AndRun" methods, sends
 * a command that names the uploaded file and reads the judged response. The FW1 file is picked
 * from NANDINFO.txt by finding the row whose NAND id appears in
 * JigStoreCmdResponse.Soc.NandInfo.Data, so that data must be stored by an earlier step. The first
 * image path comes from JigStoreCmdResponse.Picsy.ManufacturingImage.Data in the same way. Most
 * uploads go through the private SftpFileUpload; TokenWriter instead calls
 * JigExtensions.SftpFileUpload directly with the host and account settings held in this class.
 */
using LanteVo.Command.EapSoc;
using LanteVo.Command.SftpLsiDiag;
using LanteVo.Common;
using LanteVo.Command.SftpLsiDiag.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Command.EapSoc
{
    /// <summary>
    /// Lsi向けのSFTPコマンドを送信
    /// </summary>
    internal class LsiDiagSftp : EapSocBase
    {
        /// <summary>
        /// Fw1 ファイル書き込みByEapSoc build 用の enum データタイプ
        /// </summary>
        public enum EfcFw1DataType
        {
            /// <summary>
            /// Each value is used as a column index into a tab-split NANDINFO.txt line, for example
            /// GameOsEfcFw = 3 selects the fourth field; columns 0 and 1 hold the NAND name and id.
            /// </summary>
            LinuxEfcFw = 2,

            GameOsEfcFw = 3,

            LinuxToken = 4
        }

        /// <summary>
        /// Fw1のパス置き換えに使用するパターン識別子
        /// </summary>
        private const string Fw1Pattern = "{fw1}";

        /// <summary>
        /// Fw2のパス置き換えに使用するパターン識別子
        /// </summary>
        private const string Fw2Pattern = "{fw2}";
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="eapSocCommand"></param>
        public LsiDiagSftp(EapSocCommand eapSocCommand) : base(eapSocCommand)
        {
        }

        /// <summary>
        /// 接続先サーバ名
        /// </summary>
        private string HostName
        {
            // This and the next three properties are read only by TokenWriter; the private
            // SftpFileUpload does not use them.
            get { return JigFactoryIni.NetworkSettings.Target.Ip; }
        }

        /// <summary>
        /// ターゲット側の指定パス
        /// </summary>
        private string SftpTargetPath
        {
            get { return Properties.Settings.Default.SftpTargetPath; }
        }

        /// <summary>
        /// 証明書へのパス
        /// </summary>
        private string CertificatePath
        {
            // The certificate path comes from the NFS server section of JigFactoryIni, while the
            // account and target path come from application settings.
            get { return JigFactoryIni.NetworkSettings.NfsServer.SftpCertificatePath; }
        }

        /// <summary>
        /// SftpログインID
        /// </summary>
        private string SftpAccount
        {
            get { return Properties.Settings.Default.SftpAccount; }
        }

        /// <summary>
        /// 1st image 書き込み用  
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task FirstImageWriter(JigJsonEapSoc.NonRequestData req, JigJsonEapSoc.ResponseData res)
        {
            try
            {
                await Task.Delay(0);

                string imageFile;
                // An unset stored image path is logged and rejected; the catch below logs the
                // failure again with " Failed transfer 1st image." added.
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Picsy.ManufacturingImage.Data))
                {
                    string error = $"Picsy of ManufacturingImage is not set.";
                    JigLogManager.Instance.SetErrorAsync(error);
                    throw new ArgumentException(error);
                }
                imageFile = JigStoreCmdResponse.Picsy.ManufacturingImage.Data;
                await this.SftpFileUpload(imageFile);
            }
            catch (Exception e)
            {
                // The logged text is the whole exception string followed by the suffix, so an
                // unset image leaves two error log entries.
                JigLogManager.Instance.SetErrorAsync(e + " Failed transfer 1st image.");
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// 1st image 書き込み用(リトライ用コマンド)
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task FirstImageWriterRetry(JigJsonEapSoc.NonRequestData req, JigJsonEapSoc.ResponseData res)
        {
            try
            {
                // Runs exactly the same steps as FirstImageWriter.
                await Task.Delay(0);

                string imageFile;
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Picsy.ManufacturingImage.Data))
                {
                    string error = $"Picsy of ManufacturingImage is not set.";
                    JigLogManager.Instance.SetErrorAsync(error);
                    throw new ArgumentException(error);
                }
                imageFile = JigStoreCmdResponse.Picsy.ManufacturingImage.Data;
                await this.SftpFileUpload(imageFile);
            }
            catch (Exception e)
            {
                JigLogManager.Instance.SetErrorAsync(e + " Failed transfer 1st image.");
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// FW1書き換え用
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task Fw1WriterAndRun(JigJsonEapSoc.RequestData req, JigJsonEapSoc.ResponseData res)
        {
            try
            {
                JigExtensions.ExtractFileFromZip("EFC_FW1_DATA");
                // Fw1FilePathFromNandDevice extracts "EFC_FW1_DATA" again itself and returns the
                // GameOsEfcFw column path for the matching NAND.
                var outputFileImage = this.Fw1FilePathFromNandDevice(EfcFw1DataType.GameOsEfcFw);

                await this.SftpFileUpload(outputFileImage);

                // Appends only the file name, with no separator, to req.Command; for example "fwup
                // " plus "a.bin" gives "fwup a.bin", so any spacing must already be in
                // req.Command.
                var req2 = new JigJsonEapSoc.RequestData()
                {
                    Command = req.Command + Path.GetFileName(outputFileImage),
                };
                var buff2 = this.CreateRequestPacket(req2);
                await this.EapSocCommand.Write(buff2);
                await this.EapSocCommand.Read(res.Judge, res.NgJudge, 45000, 260000);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Fw1イメージファイル書き込み
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task ImageWriterAndRun(JigJsonEapSoc.FileRequestData req, JigJsonEapSoc.ResponseData res)
        {
            try
            {
                // The upload uses the path returned by FileExistenceCheck, but the command appends
                // req.FileName exactly as given in the request.
                string outputFileImage = JigExtensions.FileExistenceCheck(req.FileName);

                await this.SftpFileUpload(outputFileImage);

                var request = new JigJsonEapSoc.RequestData()
                {
                    Command = req.Command + req.FileName,
                };
                var packetData = this.CreateRequestPacket(request);
                await this.EapSocCommand.Write(packetData);
                await this.EapSocCommand.Read(res.Judge, res.NgJudge, 45000, 260000);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// トークンファイル書き込み
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task TokenWriter(JigJsonEapSoc.NonRequestData req, JigJsonEapSoc.NonResponseData res)
        {
            try
            {
                JigExtensions.ExtractFileFromZip("EFC_FW1_DATA");

                // Uses the LinuxToken column (index 4) and the settings-based upload, called
                // without await; no command is sent and nothing is read.
                JigExtensions.SftpFileUpload(
                    Fw1FilePathFromNandDevice(EfcFw1DataType.LinuxToken),
                    HostName,
                    SftpTargetPath,
                    CertificatePath,
                    SftpAccount);
                await Task.Delay(0);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// FW1書き換えとFW2 書き込み用
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task Fw1Fw2WriterAndRun(JigJsonEapSoc.FileRequestData req, JigJsonEapSoc.ResponseData res)
        {
            try
            {
                // Both archives are unpacked before the paths are resolved: FW1 by NAND match, FW2
                // from req.FileName.
                JigExtensions.ExtractFileFromZip("EFC_FW1_DATA");
                JigExtensions.ExtractFileFromZip("EAP_LOADER_FW");
                var fw1FileImage = Fw1FilePathFromNandDevice(EfcFw1DataType.GameOsEfcFw);

                var fw2FileImage = JigExtensions.FileExistenceCheck(req.FileName);

                // FW1 is uploaded first; if that upload fails, FW2 is not attempted.
                await this.SftpFileUpload(fw1FileImage);
                await this.SftpFileUpload(fw2FileImage);

                var Command = string.Empty;

                // With no Args, fixed options point at /tmpfs/; for example "cmd" with f1.bin and
                // f2.bin gives "cmd -f /tmpfs/f1.bin -a /tmpfs/f2.bin".
                if (req.Args == null)
                {
                    Command = req.Command + " -f /tmpfs/" + Path.GetFileName(fw1FileImage) + " -a /tmpfs/" + Path.GetFileName(fw2FileImage);
                }
                else if (req.Args.Count == 1)
                {
                    // With one arg, the base class's GetExecCommand builds the text, then {fw1}
                    // and {fw2} are replaced by bare file names with no directory.
                    var args = req.Args.First();
                    Command = this.GetExecCommand(req.Command, args)
                        .Replace(Fw1Pattern, Path.GetFileName(fw1FileImage))
                        .Replace(Fw2Pattern, Path.GetFileName(fw2FileImage));
                }
                else
                {
                    // Reached for an empty Args list as well as for two or more entries.
                    var error = $"Args is invalid.";
                    JigLogManager.Instance.SetErrorAsync(error);
                    throw new ArgumentException(error);
                }

                var request = new JigJsonEapSoc.RequestData()
                {
                    Command = Command,
                };
                var packetData = this.CreateRequestPacket(request);
                await this.EapSocCommand.Write(packetData);
                await this.EapSocCommand.Read(res.Judge, res.NgJudge, 45000, 260000);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }


        /// <summary>
        /// 書き込みに使用する FW1 ファイルのパスを選択して取得する。  
        /// </summary>
        /// <param name="efcFw1DataType">NANDINFO.txtの列番号</param>
        /// <returns>書き込みたいFW1ファイルパス</returns>
        private string Fw1FilePathFromNandDevice(EfcFw1DataType efcFw1DataType)
        {
            try
            {                
                // Extracts the archive on every call, even when the caller has just done so.
                JigExtensions.ExtractFileFromZip("EFC_FW1_DATA");
                var nandConfigFile = JigExtensions.FileExistenceCheck("NANDINFO.txt");
                List<Tuple<string, string, string>> nandDisk = new List<Tuple<string, string, string>>();
                using (StreamReader sr = new StreamReader(nandConfigFile))
                {
                    // Peek returns -1 only at end of stream, so every line, blank ones included,
                    // is parsed.
                    while (sr.Peek() > -1)
                    {
                        string line = sr.ReadLine();
                        // RemoveEmptyEntries merges consecutive tabs, which shifts the later
                        // columns; a line with no more fields than the index, for example fewer
                        // than four for GameOsEfcFw, throws FormatException.
                        var lines = line.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (lines.Length <= (int)efcFw1DataType)
                        {
                            var error = "Can not split line. / " + line;
                            JigLogManager.Instance.SetErrorAsync(error);
                            throw new FormatException(error);
                        }

                        JigLogManager.Instance.SetInfoAsync($"Load nand info. nand name : {lines[0]} / nand id : {lines[1]} / path : {lines[(int)efcFw1DataType]}");
                        // Only the first 12 characters of the id are kept; an id shorter than that
                        // makes Substring throw, and that failure is wrapped below.
                        nandDisk.Add(new Tuple<string, string, string>(lines[0], lines[1].Substring(0, 12), lines[(int)efcFw1DataType]));
                    }
                }

                List<string> nandIdConfigData = new List<string>();
                //nandデバイスのid にマッチする書き込みFw1ファイルのパスを検索
                if (!string.IsNullOrEmpty(JigStoreCmdResponse.Soc.NandInfo.Data))
                {
                    foreach (var it in nandDisk)
                    {
                        if (JigStoreCmdResponse.Soc.NandInfo.Data.Contains(it.Item2))
                        {
                            JigLogManager.Instance.SetInfoAsync($"nand info match name : {it.Item1}");
                            JigLogManager.Instance.SetInfoAsync($"nand info match id : {it.Item2}");
                            // The chosen column value is resolved through FileExistenceCheck
                            // before it is returned.
                            var path = JigExtensions.FileExistenceCheck(it.Item3);

                            return path;
                        }
                       // Ids that do not match are collected only to report them if no row
                       // matches.
                       nandIdConfigData.Add(it.Item2);
                    }
                }
                else
                {
                    var error = $"is not set nandInfo. execute after the get nand info.";
                    JigLogManager.Instance.SetErrorAsync(error);
                    throw new ArgumentNullException(error);
                }

                {
                    // Reached only when every row was checked without a match; the message lists
                    // the configured ids and the stored NAND data.
                    var error = $"can not found nand device id." +
                    $"\n" +
                    $"set nand device config data : {string.Join("\n", nandIdConfigData)}" +
                    $"\n" +
                    $"get nand device config data : {JigStoreCmdResponse.Soc.NandInfo.Data}";
                    JigLogManager.Instance.SetErrorAsync(error);
                    throw new ArgumentException(error);
                }
            }
            catch (Exception e)
            {
                // Every error above, including the FormatException and ArgumentException, reaches
                // callers as JigCustomException, and their own catch blocks wrap it again.
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// sftp通信用
        /// </summary>
        /// <param name="imageFile"></param>
        /// <returns></returns>
        private async Task SftpFileUpload(string imageFile)
        {
            try
            {
                // A new interface and command object are created for each upload, so no SFTP state
                // is kept between uploads.
                var sftp = new SftpLsiDiagIf(new SftpLsiDiagCommand());
                JigLogManager.Instance.SetInfoAsync($"Image File : {imageFile}");
                await sftp.SftpTransferImageFile(imageFile);
            }
            catch (JigCustomException)
            {
                // A JigCustomException is rethrown unchanged, keeping its stack; only other
                // exceptions are wrapped.
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

    }
}
