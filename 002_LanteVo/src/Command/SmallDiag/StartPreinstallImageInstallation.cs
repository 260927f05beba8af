/*
 * Installs preinstall images on the diagnostic target by sending one command for each package path
 * listed in the path text files. The main method reads every preinstall_path*.txt in the firmware
 * folder for the current image package id and takes the last line of each file as a package path.
 * Each path becomes an HTTP URL on the jig's server, which is put into a MessagePack request and
 * sent behind the packet-length header, under the shared semaphore. If the reply status is still
 * running, a background task monitored by JigTaskMonitor polls with GetResult requests until the
 * status changes, and the final reply is judged into resData. Any failure calls ShutdownOnError
 * and is rethrown wrapped in JigCustomException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonSmallDiag;

namespace LanteVo.Command.SmallDiag
{
    /// <summary>Start PreinstallImageInstallation</summary>
    internal class StartPreinstallImageInstallation : SmallDiagBase
    {
        /// <summary>Preinstall Image Texr Data</summary>
        private const string PreinstallImagePackageName = "preinstall_image.pkg";

        /// <summary>PreInstallImage</summary>
        private const string PreInstallImage = "PREINSTALL_IMAGE";

        /// <summary>PreInstallImage Path Pattern</summary>
        private const string PreInstallPathTextPattern = "preinstall_path*.txt";

        /// <summary>Initializes a new instance of the <see cref="StartPreinstallImageInstallation"/> class.</summary>
        /// <param name="smallDiagCommand">Instance of SmallDiagCommand Class</param>
        public StartPreinstallImageInstallation(SmallDiagCommand smallDiagCommand)
            : base(smallDiagCommand)
        {
        }

        /// <summary>Request Data Set</summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            // No delegate is supplied, because this class builds its request itself in
            // CreateRequestData.
            get { return null; }
        }

        /// <summary>Response Data Set</summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            // No delegate is supplied, because replies are parsed by
            // ResponseStartPreinstallImageInstallationDataSet.
            get { return null; }
        }

        /// <summary>
        /// Start PreinstallImageInstallation Request And Response
        /// </summary>
        /// <param name="reqData">Request Data</param>
        /// <param name="resData">Response Data</param>
        /// <returns>Task</returns>
        public async Task StartPreinstallImageInstallationRequestAndResponse(RequestData reqData, ResponseData resData)
        {
            // className and funcName are used only for the Start and End log lines.
            var className = this.GetType().Name;
            var funcName = "StartPreinstallImageInstallationRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                // The whole list is built and checked before anything is sent, so a bad folder, a
                // missing file or an empty last line stops the command before any package is
                // installed.
                var preinstallImagePathList = this.PreinstallImagePathList();
                // Packages are processed one after another, each with its own send, optional
                // polling, and judge. A failure part way through leaves the earlier packages
                // already sent.
                foreach (var preinstallImagePath in preinstallImagePathList)
                {
                    var url = this.DownloadUrl(preinstallImagePath);

                    var requestDataByte = this.CreateRequestData(reqData, url);
                    var addSendByte = this.AddPacketLength(requestDataByte);

                    byte[] serverResponseBinary;

                    try
                    {
                        // The write and both reads happen while holding the semaphore that the
                        // polling loop also takes, so one request and its reply never interleave
                        // with another exchange on the connection.
                        await semaphore.WaitAsync();

                        // send
                        await this.SmallDiagCommand.DataWriteAsync(addSendByte);

                        // header response message read
                        var response = await this.SmallDiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                        // check of packet length data
                        if (!PacketLength.SequenceEqual(response.Take(PacketLength.Length)))
                        {
                            // The reply must start with the same fixed PacketLength prefix; any
                            // other start is treated as a broken frame.
                            JigLogManager.Instance.SetErrorAsync("Response header data was wrong.");
                            throw new ArgumentException("Response header data was wrong.");
                        }

                        // response massage body read
                        var packetByte = response.Skip(PacketLength.Length).Take(PacketDataLength);
                        // The length field is reversed before ToInt32, so on a little-endian host
                        // it is read as big-endian. For example, bytes 00 00 01 2C become 2C 01 00
                        // 00, which gives 300.
                        var packetInt = BitConverter.ToInt32(packetByte.Reverse().ToArray(), 0);
                        JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + packetInt);

                        // Exactly the announced number of bytes is read as the MessagePack body.
                        serverResponseBinary = await this.SmallDiagCommand.DataReadBinaryAsync(packetInt);
                    }
                    finally
                    {
                        // The semaphore is released even when a send or read throws, so the
                        // polling loop and later packages are not blocked.
                        semaphore.Release();
                    }

                    // This first parse is used only for the status and command name; the full
                    // parse with parameters happens in the DataSet method.
                    var msgPackResponse = MessagePack.MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(
                        serverResponseBinary,
                        MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                    // A running status means the install is still going on, so the polling result
                    // replaces serverResponseBinary as the reply that gets judged.
                    if (msgPackResponse.CommandBlock.Status.Equals(this.RunningStatus))
                    {
                        // polling processing
                        serverResponseBinary = await this.StartPreInstallImageResponseGetResult(msgPackResponse.CommandBlock.Command);
                    }

                    // The reply is judged into resData.Judge once for each package in the list.
                    this.ResponseStartPreinstallImageInstallationDataSet(serverResponseBinary, resData);
                }
            }
            catch (Exception e)
            {
                // The catch takes every exception, including a JigCustomException from the
                // helpers, so those are wrapped once more after ShutdownOnError runs.
                await this.ShutdownOnError(resData);
                throw new JigCustomException(e);
            }
            finally
            {
                // The End line is logged on both success and failure.
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// Open "preinstall_path*.txt" and Get Url
        /// </summary>
        /// <returns>string</returns>
        private List<string> PreinstallImagePathList()
        {
            try
            {
                var rtn = new List<string>();

                // The folder is FirmPath combined with the image package id taken from the shared
                // store.
                var path = Path.Combine(Properties.Settings.Default.FirmPath, JigStoreCmdResponse.Common.ImagePackageId.Data);

                // Check firmware directory
                if (!Directory.Exists(path))
                {
                    var errmsg = "Can not find directory. / " + path;
                    JigLogManager.Instance.SetErrorAsync(errmsg);
                    throw new FileNotFoundException(errmsg);
                }


                // Check file existence
                FileInfo[] preinstallImagePathFile = new DirectoryInfo(path).GetFiles(PreInstallPathTextPattern);
                // There must be at least one preinstall_path*.txt file; an empty match is an error
                // and is never treated as nothing to do.
                if (preinstallImagePathFile.Count() == 0)
                {
                    var errmsg = "PreinstallImagePathText no data.";
                    JigLogManager.Instance.SetErrorAsync(errmsg);
                    throw new ArgumentException(errmsg);
                }

                // File open
                var file = preinstallImagePathFile
                    .OrderBy(item => item.FullName)
                    .ToArray();

                // Files are handled in order of full path as a string, so preinstall_path10.txt
                // comes before preinstall_path2.txt.
                foreach (var fi in file)
                {
                    var preInstallImagePath = fi.FullName;
                    JigLogManager.Instance.SetInfoAsync("Start read file. / " + preInstallImagePath);
                    // String to be retrieved from text
                    string tp = string.Empty;

                    // File loading
                    using (StreamReader sr = new StreamReader(preInstallImagePath))
                    {
                        // Every line is read and logged, but only the last line is kept in tp. A
                        // single trailing newline does not create an empty last line, because Peek
                        // returns -1 after the final ReadLine.
                        while (sr.Peek() > -1)
                        {
                            tp = sr.ReadLine();
                            JigLogManager.Instance.SetInfoAsync("Read Data:" + tp);
                        }
                    }

                    // Check existence and seperate letter
                    if (string.IsNullOrEmpty(tp))
                    {
                        // This covers an empty file and a file whose last line is blank, even if
                        // earlier lines held a path.
                        var errmsg = "File end is empty. / " + preInstallImagePath;
                        JigLogManager.Instance.SetErrorAsync(errmsg);
                        throw new ArgumentException(errmsg);
                    }

                    rtn.Add(tp);
                    JigLogManager.Instance.SetInfoAsync("Success read file. / " + preInstallImagePath);
                }

                if (rtn.Count == 0)
                {
                    var errmsg = "PreinstallImage path no data.";
                    JigLogManager.Instance.SetErrorAsync(errmsg);
                    throw new ArgumentException(errmsg);
                }

                return rtn;
            }
            catch (JigCustomException)
            {
                // A JigCustomException passes through as it is; any other exception is wrapped
                // once.
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// Get URL
        /// </summary>
        /// <param name="preinstallImagePath">preinstallImagePath</param>
        /// <returns>Download URL</returns>
        private string DownloadUrl(string preinstallImagePath)
        {
            try
            {
                // An empty path is rejected here without the error log that the later checks
                // write.
                if (string.IsNullOrEmpty(preinstallImagePath))
                {
                    throw new ArgumentException("File end is empty. / " + preinstallImagePath);
                }

                // The base URL points at the jig's own HTTP server, using the configured IP
                // address and port.
                var url = "http://" + JigFactoryIni.NetworkSettings.Jig.Ip + ":" + Properties.Settings.Default.PortHttpServer + "/";

                // check package file
                if (preinstallImagePath.LastIndexOf(PreinstallImagePackageName) < 0)
                {
                    // A path that does not contain the package file name anywhere is rejected.
                    var errmsg = "preinstall_image.pkg was not found in the path text file / " + preinstallImagePath;
                    JigLogManager.Instance.SetErrorAsync(errmsg);
                    throw new ArgumentException(errmsg);
                }

                // check existence is preinstall_image.pkg in path
                if (!File.Exists(preinstallImagePath))
                {
                    // The package file must exist on local disk before its folder is offered over
                    // HTTP.
                    var errmsg = "Can not find preinstall_image.pkg. / " + preinstallImagePath;
                    JigLogManager.Instance.SetErrorAsync(errmsg);
                    throw new FileNotFoundException(errmsg);
                }


                // drop firmware path and preinstall_image.pkg
                var dropFirmwarePathAndFileName = preinstallImagePath
                    .Replace(Path.GetFullPath(Properties.Settings.Default.FirmPath), string.Empty)
                    .Replace("\\", "/")
                    .Replace(PreinstallImagePackageName, string.Empty);

                // preinstall image URL
                url += dropFirmwarePathAndFileName;

                return url;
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

        /// <summary>Create Request Data</summary>
        /// <param name="requestData">Request Data</param>
        /// <param name="url">URL PreInstall Image</param>
        /// <returns>Byte[] message pack serialize data</returns>
        private byte[] CreateRequestData(RequestData requestData, string url)
        {
            // The command name sent to the target is this class's name,
            // StartPreinstallImageInstallation.
            var commandName = this.GetType().Name;

            var cmdParam = new RequestParameter { Url = url };

            JigLogManager.Instance.SetInfoAsync("PreinstallImage URL:" + cmdParam.Url);

            var reqCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,                                                      // Command
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),              // Command Version
                Parameter = cmdParam,
            };

            // The request is serialized with the contractless resolver, while replies are read
            // with the standard resolver and their Key attributes.
            var serializeData = MessagePack.MessagePackSerializer.Serialize(
                CreateMessagePack(reqCmdBlock),
                MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);

            // The parameter is logged after serialization, so the log shows the URL that was
            // actually sent.
            this.ParameterLogOutput(cmdParam);

            return serializeData;
        }

        /// <summary>
        /// StartPreinstallImageInstallation Response Data Set
        /// </summary>
        /// <param name="msgPack">Response Message Pack Serialize Data</param>
        /// <param name="responseData">Response Data</param>
        private void ResponseStartPreinstallImageInstallationDataSet(byte[] msgPack, ResponseData responseData)
        {
            // The empty instance lets ErrorCodeOutput in the catch blocks run even when
            // deserialization fails before anything is assigned.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                resultMsgPack = MessagePack.MessagePackSerializer.Deserialize<
                    ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                // The install progress is logged before the status is judged.
                this.ParameterOutput(resultMsgPack);

                // Response ResultCodeToJudge
                this.JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);
            }
            catch (JigCustomException)
            {
                // An error from the judge keeps its type after the error code is recorded.
                this.ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception e)
            {
                this.ErrorCodeOutput(resultMsgPack);
                // A parse or other failure is logged together with the exception text, then
                // wrapped.
                JigLogManager.Instance.SetErrorAsync(e + " / " + "Can not parse.");
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// PreInstallImage Response Get Result
        /// </summary>
        /// <param name="commandName">Command Name</param>
        /// <returns>Byte[] message pack serialize data</returns>
        private async Task<byte[]> StartPreInstallImageResponseGetResult(string commandName)
        {
            var className = this.GetType().Name;
            var funcName = "ResponseGetResult";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

                // resMsgPack holds the latest raw reply. After the loop it holds the first reply
                // whose status was no longer running.
                byte[] resMsgPack = null;

                // GetResult carries the name of the command whose result is being polled.
                var cmdParam = new CommandTypeParameter { GetCommandType = commandName };

                var reqGetResult = new RequestGetResult
                {
                    Command = this.GetResult,
                    CommandVersion = this.GetResultVersion,
                    Parameter = cmdParam
                };

                this.ParameterLogOutput(cmdParam);

                // The token source is registered with JigTaskMonitor below, so the loop can be
                // cancelled from outside. The loop checks the token before each delay.
                var cancelTokenSource = new System.Threading.CancellationTokenSource();
                //Responce Polling
                cancelTokenSource.Token.ThrowIfCancellationRequested(); // In the event that the cancellation request is already generated
                // The loop has no count limit. It ends only on a non-running status, an exception,
                // or cancellation of the token.
                var responsePollingStop = false;
                var task = Task.Run(async () =>
                {
                    while (responsePollingStop == false)
                    {
                        cancelTokenSource.Token.ThrowIfCancellationRequested();
                        // Each poll, including the first, waits PollingInterval before sending.
                        await Task.Delay(this.PollingInterval);

                        try
                        {
                            // This is the same semaphore as the main exchange, so polls never
                            // overlap another request and its reply.
                            await semaphore.WaitAsync();

                            // 送信用データの作成
                            var bGetResultRequestData = MessagePack.MessagePackSerializer.Serialize(
                                this.CreateGetResultMessagePack(reqGetResult),
                                MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                            var bAddGetResultRequestData = this.AddPacketLength(bGetResultRequestData);

                            // send
                            await this.SmallDiagCommand.DataWriteAsync(bAddGetResultRequestData);

                            // header response message read
                            var bGetResultResponse = await this.SmallDiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
                            JigLogManager.Instance.SetDebugAsync("Receive Packet Length:" + BitConverter.ToString(bGetResultResponse).Replace("-", string.Empty));

                            // check of packet length data
                            if (!PacketLength.SequenceEqual(bGetResultResponse.Take(PacketLength.Length)))
                            {
                                // An exception thrown inside the task comes out at await task and
                                // is then wrapped by the catch below.
                                throw new ArgumentException("Response header data was wrong.");
                            }

                            // response massage body read
                            var packetInt = BitConverter.ToInt32(bGetResultResponse.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                            JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + packetInt);

                            var tempResMsgPack = await this.SmallDiagCommand.DataReadBinaryAsync(packetInt);
                            resMsgPack = tempResMsgPack;
                            JigLogManager.Instance.SetDebugAsync("Receive MessagePack:" + BitConverter.ToString(resMsgPack).Replace("-", string.Empty));

                            resultMsgPack = MessagePack.MessagePackSerializer.Deserialize<
                            ResponseMessagePackData<ResponseMsgPackCmdBlock>>(resMsgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                            this.ParameterOutput(resultMsgPack);

                            // Any status other than running ends the loop, including error
                            // statuses; those are judged later by the caller.
                            if (!resultMsgPack.CommandBlock.Status.Equals(this.RunningStatus))
                            {
                                JigLogManager.Instance.SetInfoAsync("GetResult Status:" + resultMsgPack.CommandBlock.Status);
                                responsePollingStop = true;
                            }
                        }
                        finally
                        {
                            // The semaphore is released after every poll, whether it succeeded or
                            // not.
                            semaphore.Release();
                        }

                    }
                }, cancelTokenSource.Token);

                // The task is registered together with its token before it is awaited.
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, this.GetType().FullName, "ResponseGetResult", true); //Register task and cancellation token
                await task;

                // The raw bytes are returned, not the parsed object, because the caller parses
                // them again with its DataSet method.
                return resMsgPack;
            }
            catch (JigCustomException)
            {
                throw;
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
        /// PreinstallImage Response Parameter Debug Out Put
        /// </summary>
        /// <param name="resultMsgPack">Result Message Pack</param>
        private void ParameterOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // Replies without a parameter block log nothing.
            if (resultMsgPack.CommandBlock.Parameter != null)
            {
                // PreinstallImage data:installProgress Output
                if (resultMsgPack.CommandBlock.Parameter.InstallProgress.HasValue)
                {
                    JigLogManager.Instance.SetInfoAsync("Detail Info(InstallProgress):" + resultMsgPack.CommandBlock.Parameter.InstallProgress);
                }
            }
        }

        /// <summary>
        /// PreinstallImage Response Error Code Debug Out Put
        /// </summary>
        /// <param name="resultMsgPack">Result Message Pack</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // errMsg stays empty when the reply has no error code, and SetErrorPrintDetail is
            // still called with it.
            var errMsg = string.Empty;

            var detailData = string.Empty;

            // The ?. guards against a CommandBlock that is still null after a failed parse.
            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                // x8 gives eight lowercase hex digits, so 255 becomes "0x000000ff".
                errMsg = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                // The code is stored in the shared Diag store as well as being logged.
                JigStoreCmdResponse.Diag.ErrorCode.Data = resultMsgPack.CommandBlock.ErrorCode.Value;
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + JigStoreCmdResponse.Diag.ErrorCode.Data.ToString("x8"));
            }

            errMsg.SetErrorPrintDetail(detailData);
        }

        /// <summary>
        /// PreinstallImage data Response Detail 
        /// </summary>
        [MessagePack.MessagePackObject(false)]
        public sealed class ResponseParameter
        {
            /// <summary>installProgress</summary>
            [MessagePack.Key("installProgress")]
            public uint? InstallProgress { get; set; }
        }

        /// <summary>
        /// PreinstallImage Request Parameter
        /// </summary>
        [MessagePack.MessagePackObject(false)]
        protected sealed class RequestParameter
        {
            /// <summary>url</summary>
            [MessagePack.Key("url")]
            public string Url { get; set; }
        }

        /// <summary>
        /// PreinstallImage Request Command Block
        /// </summary>
        [MessagePack.MessagePackObject(false)]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>parameter</summary>
            [MessagePack.Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// PreinstallImage Response Command Block
        /// </summary>
        [MessagePack.MessagePackObject(false)]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>parameter</summary>
            [MessagePack.Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }
    }
}
