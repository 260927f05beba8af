namespace LanteVo.Command.NetworkLoader
{
    #region using
    using LanteVo.Common;
    using static LanteVo.Common.JigJsonNetworkLoader;
    using MessagePack;
    using MessagePack.Resolvers;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using LanteVo.Command.NetworkLoader;
    using LanteVo.Command;
    using System.Text.RegularExpressions;
    using static LanteVo.Common.JigStoreCmdResponse;
    using System.IO;
    using Force.Crc32;
    using LanteVo.Properties;
    #endregion using

    /// <summary>
    /// DeployProgramクラス
    /// </summary>
    class DeployProgramFile : NetworkLoaderBase
    {
        /// <summary>
        /// Both base delegates throw if read; packets here are built by CreateRequestPacket and
        /// parsed by ResponseDeployProgramDataSet instead.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => throw new NotSupportedException();
        protected override ResponseDataSetDelegate ResponseDataSet => throw new NotSupportedException();
        /// <summary>
        /// Request FilePath values that select a whole diag set; the matching archive folder under
        /// the image package is scanned for zips and config ini files.
        /// </summary>
        private const string Diag1st = "GAME_OS_DIAG_1ST";
        private const string Diag2nd = "GAME_OS_DIAG_2ND";
        /// <summary>
        /// Relative to the image package folder, whose path ends in a slash, so plain concatenation
        /// yields a full path.
        /// </summary>
        private const string Diag1stFolder = "archive/" + Diag1st;
        private const string Diag2ndFolder = "archive/" + Diag2nd;
        private const string IniExtension = ".ini";
        private const string KernelMessageIniFile = @"kernel_message_diag.ini";
        /// <summary>
        /// Kept as strings because DeployProgramBase turns them into the last chunk's fileType with
        /// int.Parse; SetFileInformation tags zips with the archive code and ini files with the
        /// single code.
        /// </summary>
        private const string FileTypeSingle = "0"; //通常のファイル
        private const string FileTypeArchive = "1"; //アーカイブファイル
        /// <summary>
        /// Substring filter in SetFileInformation: an ini file is picked only if its full path
        /// contains this text.
        /// </summary>
        private const string Config = "/config/";
        #region Constructor/Destructor
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="networkLoaderCommand">Cmdクラスのインスタンス</param>
        public DeployProgramFile(NetworkLoaderCommand networkLoaderCommand) : base(networkLoaderCommand)
        {
        }
        #endregion

        /// <summary>
        /// プロダクト用のDeployProgram通信関数
        /// </summary>
        /// <param name="reqData">リクエストデータ</param>
        /// <param name="resData">レスポンスデータ</param>
        /// <returns>DeployProgram実行結果</returns>
        public async Task IorESetDeployProgramRequestAndResponse(IoESetDeployRequestData reqData, ResponseData resData)
        {
            string className;
            className = GetType().Name;
            string funcName;
            funcName = "IorESetDeployProgramRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            try
            {
                // KIBANID Check & Extract Request Data
                var StrKiban = Common.KibanId.Data.Substring(0, 5);
                // The board ID's first five characters are used as a regex pattern, and IsMatch is
                // unanchored, so they may appear anywhere in the request's KibanId. The E entry is
                // tested first, so when both match, E wins. A board ID shorter than five
                // characters makes Substring throw, which surfaces as JigCustomException.
                DeployRequestData deploy;
                if(reqData.DeployE != null && new Regex(StrKiban).IsMatch(reqData.DeployE.KibanId))
                {
                    // Only path, name, type and split size come from the matched entry;
                    // CommandVersion comes from the outer request.
                    deploy = new DeployRequestData 
                    {
                        CommandVersion = reqData.CommandVersion,
                        FilePath = reqData.DeployE.FilePath,
                        FileName = reqData.DeployE.FileName,
                        FileType = reqData.DeployE.FileType,
                        SplitSize = reqData.DeployE.SplitSize,
                    };
                }
                else if (reqData.DeployI != null && new Regex(StrKiban).IsMatch(reqData.DeployI.KibanId))
                {
                    deploy = new DeployRequestData
                    {
                        CommandVersion = reqData.CommandVersion,
                        FilePath = reqData.DeployI.FilePath,
                        FileName = reqData.DeployI.FileName,
                        FileType = reqData.DeployI.FileType,
                        SplitSize = reqData.DeployI.SplitSize,
                    };
                }
                else
                {
                    // Reached when neither entry is present or neither KibanId matches the board.
                    throw new ArgumentException("KibanID of deploy has not set.");
                }
                // The chosen entry's FilePath is used exactly as given, with no firmware or image
                // package prefix.
                await DeployProgramBase(deploy, resData, deploy.FilePath);
            }
            catch (Exception e)
            {
                // Every failure, including the ArgumentException above, leaves as
                // JigCustomException wrapping the original.
                throw new JigCustomException(e);
            }
            finally
            {
                // Runs even when an exception escapes, so every Start log line gets a matching End
                // line.
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// DeployProgram通信関数
        /// </summary>
        /// <param name="reqData">リクエストデータ</param>
        /// <param name="resData">レスポンスデータ</param>
        /// <returns>DeployProgram実行結果</returns>
        public async Task DeployProgramRequestAndResponse(DeployRequestData reqData, ResponseData resData)
        {
            string className;
            className = GetType().Name;
            string funcName;
            funcName = "DeployProgramRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            try
            {
                // Maps local file path to {name sent to the target, file type code}; each entry
                // later becomes its own transfer, and adding a duplicate path would make Add
                // throw.
                Dictionary<string, string[]> fileInformations = new Dictionary<string, string[]>();
                var imagePackageId = Common.ImagePackageId.Data;
                if(!string.IsNullOrEmpty(imagePackageId))
                {
                    // Image package root, e.g. FirmPath "C:/firm" with package ID "ABC" gives
                    // "C:/firm/ABC/".
                    var imagePackFilePath = Settings.Default.FirmPath + @"/" + imagePackageId + @"/";
                    // The exact diag names are tested before the .ini check, so these two values
                    // never reach the ini branch.
                    if (reqData.FilePath.Equals(Diag1st))
                    {
                        // Extraction runs only when a file named after the diag set sits in the
                        // package root; otherwise the existing archive folder is scanned as it is.
                        if(File.Exists(imagePackFilePath + Diag1st))
                        {
                            JigExtensions.ExtractFileFromZip(Diag1st);
                        }
                        var file = imagePackFilePath + Diag1stFolder;
                        fileInformations = SetFileInformation(file);
                    }
                    else if (reqData.FilePath.Equals(Diag2nd))
                    {
                        if (File.Exists(imagePackFilePath + Diag2nd))
                        {
                            JigExtensions.ExtractFileFromZip(Diag2nd);
                        }
                        var file = imagePackFilePath + Diag2ndFolder;
                        fileInformations = SetFileInformation(file);
                    }
                    else if (reqData.FilePath.Contains(IniExtension))
                    {
                        var filePath = Directory.GetFiles(imagePackFilePath, reqData.FilePath, SearchOption.AllDirectories);
                        if (filePath.Length < 1)
                        {
                            JigLogManager.Instance.SetErrorAsync("Ini file(" + reqData.FilePath + ") does not exist.");
                            throw new ArgumentException("Ini file(" + reqData.FilePath + ")  does not exist.");
                        }
                        else
                        {
                            // Every match gets its ip_address line replaced with the target IP
                            // from the factory ini, but only the first match is added for
                            // transfer.
                            var ip = JigFactoryIni.NetworkSettings.Target.Ip;
                            var replaceFrom = "ip_address = ";
                            var reFrom = replaceFrom + ".*";
                            var reTo = replaceFrom + ip;
                            foreach (var updataTarget in filePath)
                            {
                                JigExtensions.ReplaceInFile(updataTarget, reFrom, reTo);
                            }
                            fileInformations.Add(filePath.First(), new string[] { Path.GetFileName(filePath.First()), FileTypeSingle });
                        }
                    }
                    else
                    {
                        // Other paths go through FileExistenceCheck, and the name and type sent
                        // are the request's own.
                        var file = JigExtensions.FileExistenceCheck(reqData.FilePath);
                        fileInformations.Add(file, new string[] { reqData.FileName, reqData.FileType });
                    }
                }
                else
                {
                    // A null or empty image package ID stops the call before any file lookup.
                    JigLogManager.Instance.SetErrorAsync("ImagePackageID has not set.");
                    throw new ArgumentException("ImagePackageID has not set.");
                }
                // Files are sent one after another, each awaited, all sharing the request's
                // CommandVersion and SplitSize; an exception on one file stops the remaining ones.
                foreach (var info in fileInformations)
                {
                    var reqDatum = new DeployRequestData
                    {
                        CommandVersion = reqData.CommandVersion,
                        FilePath = info.Key,
                        FileName = info.Value[0],
                        FileType = info.Value[1],
                        SplitSize = reqData.SplitSize,
                    };
                    await DeployProgramBase(reqDatum, resData, reqDatum.FilePath);
                }
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// DeployProgram通信関数
        /// </summary>
        /// <param name="reqData">リクエストデータ</param>
        /// <param name="resData">レスポンスデータ</param>
        /// <returns>DeployProgram実行結果</returns>
        public async Task DeployProgramRequestAndResponseOnlyUnzipCs(DeployRequestData reqData, ResponseData resData)
        {
            string className;
            className = GetType().Name;
            string funcName;
            funcName = "DeployProgramRequestAndResponseOnlyUnzipCs";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            try
            {
                // File selection matches DeployProgramRequestAndResponse, but every branch returns
                // before any transfer, so a call only extracts archives, rewrites ini IP lines and
                // checks that files exist.
                Dictionary<string, string[]> fileInformations = new Dictionary<string, string[]>();
                var imagePackageId = Common.ImagePackageId.Data;
                if (!string.IsNullOrEmpty(imagePackageId))
                {
                    var imagePackFilePath = Settings.Default.FirmPath + @"/" + imagePackageId + @"/";
                    if (reqData.FilePath.Equals(Diag1st))
                    {
                        if (File.Exists(imagePackFilePath + Diag1st))
                        {
                            JigExtensions.ExtractFileFromZip(Diag1st);
                        }
                        var file = imagePackFilePath + Diag1stFolder;
                        fileInformations = SetFileInformation(file);
                        return;
                    }
                    else if (reqData.FilePath.Equals(Diag2nd))
                    {
                        if (File.Exists(imagePackFilePath + Diag2nd))
                        {
                            JigExtensions.ExtractFileFromZip(Diag2nd);
                        }
                        var file = imagePackFilePath + Diag2ndFolder;
                        fileInformations = SetFileInformation(file);
                        return;
                    }
                    else if (reqData.FilePath.Contains(IniExtension))
                    {
                        // Ini matches are still rewritten on disk here, although nothing is sent
                        // afterwards.
                        var filePath = Directory.GetFiles(imagePackFilePath, reqData.FilePath, SearchOption.AllDirectories);
                        if (filePath.Length < 1)
                        {
                            JigLogManager.Instance.SetErrorAsync("Ini file(" + reqData.FilePath + ") does not exist.");
                            throw new ArgumentException("Ini file(" + reqData.FilePath + ")  does not exist.");
                        }
                        else
                        {
                            var ip = JigFactoryIni.NetworkSettings.Target.Ip;
                            var replaceFrom = "ip_address = ";
                            var reFrom = replaceFrom + ".*";
                            var reTo = replaceFrom + ip;
                            foreach (var updataTarget in filePath)
                            {
                                JigExtensions.ReplaceInFile(updataTarget, reFrom, reTo);
                            }
                            fileInformations.Add(filePath.First(), new string[] { Path.GetFileName(filePath.First()), FileTypeSingle });
                        }
                        return;
                    }
                    else
                    {
                        var file = JigExtensions.FileExistenceCheck(reqData.FilePath);
                        fileInformations.Add(file, new string[] { reqData.FileName, reqData.FileType });
                        return;
                    }
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("ImagePackageID has not set.");
                    // A missing image package ID throws before any file work, as in the sending
                    // variant.
                    throw new ArgumentException("ImagePackageID has not set.");
                }
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// DeployProgram通信関数
        /// </summary>
        /// <param name="reqData">リクエストデータ</param>
        /// <param name="resData">レスポンスデータ</param>
        /// <returns>DeployProgram実行結果</returns>
        public async Task DeployProgramRequestAndResponseForLocal(DeployRequestData reqData, ResponseData resData)
        {
            string className;
            className = GetType().Name;
            string funcName;
            funcName = "DeployProgramRequestAndResponseForLocal";
            JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " Start");
            try
            {
                // Plain concatenation with no separator, so FilePath must begin with one unless
                // FirmPath ends in one, e.g. "C:/firm" + "/app.bin".
                var filePath = Settings.Default.FirmPath + reqData.FilePath;
                // Unlike the other entry points, FileName and FileType are taken straight from the
                // request.
                await DeployProgramBase(reqData, resData, filePath);
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// DeployProgram通信関数
        /// </summary>
        /// <param name="reqData">リクエストデータ</param>
        /// <param name="resData">レスポンスデータ</param>
        /// <param name="filePath">Diag ファイルパス</param>
        /// <returns>DeployProgram実行結果</returns>
        private async Task DeployProgramBase(DeployRequestData reqData, ResponseData resData, string filePath)
        {
            string className;
            className = GetType().Name;
            string funcName;
            funcName = "DeployProgramRequestAndResponseForLocal";
            JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " Start");
            try
            {
                // The size is read as UInt32, so the fileSize and offset fields sent to the target
                // are 32-bit.
                var fileSize = JigExtensions.FileSizeUInt32(filePath);
                int transferSize;
                // No split size means a single transfer carrying the whole file.
                if (string.IsNullOrEmpty(reqData.SplitSize))
                {
                    transferSize = (int)fileSize;
                }
                else if(!int.TryParse(reqData.SplitSize, out transferSize))
                {
                    string msg = string.Format("System transferable file size exceeds the limit. Force split size : {0} byte",int.MaxValue);
                    JigLogManager.Instance.SetErrorAsync(msg);
                    throw new ArgumentOutOfRangeException(msg);
                }
                // Example: fileSize 10 and transferSize 4 give lastTransferSize 10 % 4 = 2 and
                // transferCount ceil(2.5) = 3, so 4 bytes go at offset 0, 4 at offset 4, then 2 at
                // offset 8. When the size divides evenly, e.g. 8 by 4, the last chunk is a full 4
                // bytes.
                var lastTransferSize = (fileSize % transferSize != 0) ? (int)(fileSize % transferSize) : transferSize;
                var transferCount = (int)Math.Ceiling((double)fileSize / (double)transferSize);
                // One command block is reused for every chunk and changed in place. Command is
                // this class's runtime name, so renaming the class changes the command the target
                // receives. CommandVersion.Value throws when the request has no version.
                var requestCmd = new RequestMsgPackCmdBlock()
                {
                    Command = className,
                    CommandVersion = reqData.CommandVersion.Value,
                    Parameter = new RequestParameter
                    {
                        FileName = reqData.FileName,
                        FileSize = fileSize,
                    },
                };
                JigLogManager.Instance.SetInfoAsync($"DeployProgramFile Detail FilePath : {filePath} / FileSize : {fileSize} / TransferSize : {transferSize} / TransferCount : {transferCount}");
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    JigLogManager.Instance.SetInfoAsync("Start Check CRC32. FilePath : " + filePath);
                    // The CRC covers the whole file and is computed before any chunk is sent;
                    // ComputeHash reads the stream through to its end.
                    var hash = new Crc32Algorithm().ComputeHash(fs);
                    // The four hash bytes are combined with hash[0] as the most significant byte,
                    // e.g. bytes 12 34 56 78 give 0x12345678.
                    uint crc32 = (uint)hash[0] << 24 | (uint)hash[1] << 16 | (uint)hash[2] << 8 | hash[3];
                    JigLogManager.Instance.SetInfoAsync("Complete Check CRC32. CRC32 : " + crc32.ToString("X4"));
                    // Rewind after hashing; without it every chunk read would start at end of
                    // file.
                    fs.Position = 0;
                    var transferData = new byte[transferSize];
                    // Every chunk but the last goes out with fileType and crc still unset; both
                    // are filled in only for the final chunk.
                    for (int i = 0; i < transferCount - 1; i++)
                    {
                        JigLogManager.Instance.SetInfoAsync($"DeployProgramFile Transfer TransferCount : {i + 1}");
                        await fs.ReadAsync(transferData, 0, transferSize);
                        // Offset is chunk index times chunk size, e.g. i = 2 with 4-byte chunks
                        // gives offset 8.
                        requestCmd.Parameter.Offset = (uint)(transferSize * i);
                        requestCmd.Parameter.FileData = transferData;

                        var req = CreateRequestPacket(requestCmd);
                        // Each chunk's reply is received and judged before the next chunk is read
                        // from the file.
                        var res = await PacketRequestAndResponse(req);
                        ResponseDeployProgramDataSet(res, resData);

                        // After sending, FileData is swapped for a copy of its first
                        // ParameterLogMax * 2 bytes so the log shows only a prefix; the packet
                        // already sent is unaffected, and the shared read buffer keeps its data
                        // because only the reference is replaced.
                        var log = new byte[ParameterLogMax * 2];
                        Buffer.BlockCopy(requestCmd.Parameter.FileData, 0, log, 0, ParameterLogMax * 2);
                        requestCmd.Parameter.FileData = log;
                        ParameterLogOutput(requestCmd);
                    }
                    // The final chunk gets its own buffer sized to the remainder.
                    transferData = new byte[lastTransferSize];
                    JigLogManager.Instance.SetInfoAsync($"DeployProgramFile LastTransfer TransferCount : {transferCount}");
                    await fs.ReadAsync(transferData, 0, lastTransferSize);
                    // With a single transfer, transferCount - 1 is 0, so the offset is 0.
                    requestCmd.Parameter.Offset = (uint)(transferSize * (transferCount - 1));
                    requestCmd.Parameter.FileData = transferData;
                    // A non-numeric FileType makes int.Parse throw here, after all earlier chunks
                    // have already been sent.
                    requestCmd.Parameter.FileType = int.Parse(reqData.FileType);
                    requestCmd.Parameter.Crc = crc32;

                    var req2 = CreateRequestPacket(requestCmd);
                    var res2 = await PacketRequestAndResponse(req2);
                    ResponseDeployProgramDataSet(res2, resData);

                    // The prefix copy happens here only when the last chunk is longer than the log
                    // limit, so a short final chunk is logged whole.
                    if (transferData.Length > ParameterLogMax * 2)
                    {
                        var log = new byte[ParameterLogMax * 2];
                        Buffer.BlockCopy(requestCmd.Parameter.FileData, 0, log, 0, ParameterLogMax * 2);
                        requestCmd.Parameter.FileData = log;
                    }
                    ParameterLogOutput(requestCmd);
                }
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// リクエストメッセージパック作成関数
        /// </summary>
        /// <param name="reqCmdBlock">リクエストメッセージパックイメージ</param>
        /// <returns>メッセージパック</returns>
        private byte[] CreateRequestPacket(RequestMsgPackCmdBlock reqCmdBlock)
        {
            // The block is wrapped by the base's CreateMessagePack and then serialized with a
            // contractless resolver that also allows private members.
            var reqData = CreateMessagePack<RequestMsgPackCmdBlock>(reqCmdBlock);
            return MessagePackSerializer.Serialize(reqData, ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// ファイル名と共に、Diagファイル名と読み込み情報を返す
        /// </summary>
        /// <param name="fileDiagPath">Diagファイルのフォルダパス</param>
        /// <returns></returns>
        private Dictionary<string, string[]> SetFileInformation(string fileDiagPath)
        {
            // Keys are full paths, values are {file name, type code}; a zip and an ini file cannot
            // clash as keys because their extensions differ.
            Dictionary<string, string[]> fileInformations = new Dictionary<string, string[]>();
            // Every zip anywhere below the folder is sent as an archive; finding none at all is an
            // error.
            var zipFiles = Directory.GetFiles(fileDiagPath, "*.zip", SearchOption.AllDirectories);
            if (zipFiles.Length < 1)
            {
                JigLogManager.Instance.SetErrorAsync("Zip file does not exist.");
                throw new ArgumentException("Zip file does not exist.");
            }
            else
            {
                foreach (var files in zipFiles)
                {
                    fileInformations.Add(files, new string[] { Path.GetFileName(files), FileTypeArchive });
                }
            }
            // Only .ini files under a "/config/" directory are picked. Each has its target IP
            // rewritten before it is added as a single-type file.
            var iniFiles = Directory.GetFiles(fileDiagPath, "*.ini", SearchOption.AllDirectories)
                .Where((files) => files.Contains(Config)).ToArray();

            foreach (var targetFile in iniFiles)
            {
                var ip = JigFactoryIni.NetworkSettings.Target.Ip;
                var replaceFrom = @"ip_address = ";
                var reFrom = replaceFrom + ".*";
                var reTo = replaceFrom + ip;
                // The rewrite is done on disk before the file is listed, so the later transfer
                // sends the updated content.
                JigExtensions.ReplaceInFile(targetFile, reFrom, reTo);
                fileInformations.Add(targetFile, new string[] { Path.GetFileName(targetFile), FileTypeSingle });
            }
            return fileInformations;
        }

        /// <summary>
        /// Diagファイル転送のリクエストメッセージパックイメージ作成関数
        /// </summary>
        /// <param name="requestData">リクエストデータ</param>
        /// <param name="fileData">分割ファイルデータ</param>
        /// <param name="fileSize">ファイルサイズ</param>
        /// <param name="offset">ファイルオフセット</param>
        /// <param name="crc">CRC32</param>
        /// <returns>DeployProgramデータのメッセージパック</returns>
        private byte[] RequestDeployProgramDataSet(DeployRequestData requestData, byte[] fileData,
            uint? fileSize, uint? offset, uint? crc)
        {
            string className;
            className = nameof(DeployProgramFile);

            // A null FileType stays null in the packet; otherwise Convert.ToInt32 parses the
            // string, e.g. "1" becomes 1.
            int? Filetype;
            if (requestData.FileType == null)
            {
                Filetype = null;
            }
            else
            {
                Filetype = Convert.ToInt32(requestData.FileType);
            }

            var parameter = new RequestParameter()
            {
                Offset = offset,
                Crc = crc,
                FileName = requestData.FileName,
                FileSize = fileSize,
                FileType = Filetype,
                FileData = fileData,

            };
            // CommandVersion is converted with Convert.ToUInt32 here, unlike the .Value read in
            // DeployProgramBase.
            RequestMsgPackCmdBlock reqCmdBlock = new RequestMsgPackCmdBlock()
            {
                Command = className,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = parameter,
            };
            // Serialization happens before the log truncation below, so the returned bytes keep
            // the full file data.
            var reqData = CreateMessagePack(reqCmdBlock);
            var packData = MessagePackSerializer.Serialize(reqData, ContractlessStandardResolverAllowPrivate.Instance);
            if (fileSize > ParameterLogMax * 2)
            {
                var log = new byte[ParameterLogMax * 2];

                Buffer.BlockCopy(reqCmdBlock.Parameter.FileData, 0, log, 0, ParameterLogMax * 2);
                reqCmdBlock.Parameter.FileData = log;
            }
            ParameterLogOutput(parameter);
            return packData;
        }

        /// <summary>
        /// 通信処理関数
        /// </summary>
        /// <param name="reqMsgPack">リクエストメッセージパック</param>
        /// <returns>レスポンスメッセージパック</returns>
        private async Task<byte[]> PacketRequestAndResponse(byte[] reqMsgPack)
        {
            // Request frame on the wire: the PacketLength marker bytes, then the payload length
            // from ToBytes, then the MessagePack payload.
            var length = reqMsgPack.Length.ToBytes();
            await NetworkLoaderCommand.DataWriteAsync(PacketLength);
            await NetworkLoaderCommand.DataWriteAsync(length);
            JigLogManager.Instance.SetInfoAsync($"Complete PacketLength Send. PacketLength : {reqMsgPack.Length}");

            await NetworkLoaderCommand.DataWriteAsync(reqMsgPack);
            JigLogManager.Instance.SetInfoAsync("Complete Packet Send.");

            // The reply header is the same marker followed by PacketDataLength length bytes; both
            // are read in one call and split below.
            var resMsgPackWithLength = await NetworkLoaderCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
            var resPacketLength = new byte[PacketLength.Length];
            Buffer.BlockCopy(resMsgPackWithLength, 0, resPacketLength, 0, PacketLength.Length);
            // A header without the expected marker is rejected before its length field is used.
            if (!PacketLength.SequenceEqual(resPacketLength))
            {
                throw new ArgumentException("Response header data was wrong.");
            }
            var resPacketData = new byte[PacketDataLength];
            Buffer.BlockCopy(resMsgPackWithLength, PacketLength.Length, resPacketData, 0, PacketDataLength);
            // The decoded value is the exact byte count of the body read that follows.
            var resMsgPackLength = resPacketData.ToInt32();
            JigLogManager.Instance.SetInfoAsync($"Complete PacketLength Receive. PacketLength : {resMsgPackLength}");

            var resMsgPack = await NetworkLoaderCommand.DataReadBinaryAsync(resMsgPackLength);
            JigLogManager.Instance.SetDebugAsync("Complete Packet Receive.");

            // Only the common command block is read here, to check the status; the caller
            // deserializes the returned bytes again into its own block type.
            var result = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(
                resMsgPack, StandardResolverAllowPrivate.Instance);

            // A RunningStatus reply means the target has not finished; ResponseGetResult fetches
            // the final reply under the same command name, and that reply replaces the first one.
            if (result.CommandBlock.Status.Equals(RunningStatus))
            {
                resMsgPack = await ResponseGetResult(result.CommandBlock.Command);
            }
            return resMsgPack;
        }

        /// <summary>
        /// Diagファイル転送のレスポンスメッセージパックイメージを元にして、
        /// レスポンスデータに各値を代入する処理
        /// </summary>
        /// <param name="msgPack">MessagePackのbyte値</param>
        /// <param name="responseData">レスポンスデータ</param>
        private void ResponseDeployProgramDataSet(byte[] msgPack, ResponseData responseData)
        {
            // Starts as an empty object so ErrorCodeOutput can still run when deserialization
            // itself fails.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(
                msgPack, StandardResolverAllowPrivate.Instance);
                // The judgement is written into responseData.Judge.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);
            }
            catch (JigCustomException)
            {
                // A JigCustomException raised while judging is rethrown unchanged after the error
                // code is logged; any other exception is logged as a parse failure and wrapped.
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception e)
            {
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(e + " / Can not parse.");
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Logs the target's error code as eight lowercase hex digits, e.g. 255 as 000000ff;
        /// nothing is logged when the block or its code is missing.
        /// </summary>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
        }

        /// <summary>
        /// リクエストパラメータ
        /// </summary>
        [MessagePackObject()]
        protected sealed class RequestParameter
        {
            /// <summary>
            /// ファイル名
            /// </summary>
            [Key("filename")]
            public string FileName { get; set; }

            /// <summary>
            /// ファイルサイズ
            /// </summary>
            [Key("fileSize")]
            public uint? FileSize { get; set; }

            /// <summary>
            /// オフセット
            /// </summary>
            [Key("offset")]
            public uint? Offset { get; set; }

            /// <summary>
            /// CRC32
            /// </summary>
            [Key("crc")]
            public uint? Crc { get; set; }

            /// <summary>
            /// ファイルタイプ
            /// </summary>
            [Key("fileType")]
            public int? FileType { get; set; }

            /// <summary>
            /// ファイルデータ
            /// </summary>
            [Key("fileData")]
            public byte[] FileData { get; set; }

        }

        /// <summary>
        /// リクエストメッセージパックイメージ
        /// </summary>
        [MessagePackObject()]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>
            /// パラメータ
            /// </summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// Adds no members; it is the concrete type that response bytes are deserialized into.
        /// </summary>
        [MessagePackObject()]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
        }
    }
}
