/*
 * Runs one diagnostic command over the shared DiagCommand as a MessagePack request and reply, with
 * each message framed by the PacketLength marker and then a 4-byte payload length, most
 * significant byte first. A subclass supplies RequestDataSet to build the serialized request and
 * ResponseDataSet to judge the reply. RequestAndResponse connects through JigRetryExecutor, sends
 * the request and reads the framed reply. When the reply status is "running", it hands over to
 * ResponseGetResult, which polls GetResult with a 200 ms wait before each request until the status
 * changes. The final reply bytes go to ResponseDataSet, a failure may trigger a ShutdownSystem
 * command, and the connection is closed at the end.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using MessagePack;
using Newtonsoft.Json;
using System.Threading;
using System.Text.RegularExpressions;
using LanteVo.Common;
using MessagePack.Resolvers;
using static LanteVo.Common.JigCustomException;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// Each concrete command supplies the two abstract delegates. The DiagCommand set in the
    /// constructor is reused for every connect, send, read and disconnect, including the nested
    /// ShutdownSystem call.
    /// </summary>
    internal abstract class DiagBase
    {
        /// <summary>
        /// DiagCommand.
        /// </summary>
        public DiagBase(DiagCommand diagCommand)
        {
            DiagCommand = diagCommand;
        }

        /// <summary>
        /// Gets or sets the DiagCommand.
        /// </summary>
        protected DiagCommand DiagCommand { get; set; }

        /// <summary>
        /// Gets the GetResult.
        /// </summary>
        protected string GetResult { get { return "GetResult"; } }

        /// <summary>
        /// Gets the GetResultの生成元データ転送関数.
        /// </summary>
        protected abstract RequestDataSetDelegate RequestDataSet { get; }

        /// <summary>
        /// Gets the データ検証関数.
        /// </summary>
        protected abstract ResponseDataSetDelegate ResponseDataSet { get; }

        /// <summary>
        /// Gets the GetResultの生成元データ転送関数.
        /// </summary>
        protected delegate byte[] RequestDataSetDelegate(JigJsonDiag.RequestData cmd);

        /// <summary>
        /// Gets the データ検証関数.
        /// </summary>
        protected delegate void ResponseDataSetDelegate(byte[] resMsgPack, JigJsonDiag.ResponseData cmd);

        /// <summary>
        /// Gets the GetResultのCommandVersion.
        /// </summary>
        protected uint GetResultVersion { get { return 1; } }

        /// <summary>
        /// Gets the Running Status.
        /// </summary>
        protected string RunningStatus { get { return "running"; } }

        /// <summary>
        /// Gets the Polling Interval(ms).
        /// </summary>
        protected int PollingInterval { get { return 200; } }

        /// <summary>
        /// Get the Data Packet length(Byte).
        /// </summary>
        protected byte[] PacketLength { get { return new byte[] { 0x50, 0x61, 0x63, 0x6b, 0x65, 0x74, 0x4c, 0x65, 0x6e, 0x67, 0x74, 0x68 }; } }

        /// <summary>
        /// Get the Data Packet Data length(Byte).
        /// </summary>
        protected int PacketDataLength { get { return 4; } }

        /// <summary>
        /// Gets the Max Result Store Limit.
        /// </summary>
        protected int ParameterLogMax { get { return 20; } }

        /// <summary>
        /// 要求と応答（Diag共通）.
        /// </summary>
        /// <param name="reqData">リクエスト情報.</param>
        /// <param name="resData">レスポンス情報.</param>
        public async Task RequestAndResponse(JigJsonDiag.RequestData reqData, JigJsonDiag.ResponseData resData)
        {
            var className = GetType().Name;
            var funcName = nameof(this.RequestAndResponse);
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                // Connecting happens outside the main try. A connection failure is wrapped and
                // thrown before anything is sent, so neither ShutdownOnError nor the Disconnect in
                // the finally below runs for it.
                await this.LoopConnect();
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            
            try
            {
                // The subclass delegate returns the complete serialized MessagePack request, and
                // only the frame header is added here.
                var sendReq = this.RequestDataSet(reqData);
                var msgPackLengthReq = this.AddPacketLength(sendReq);
                await this.DiagCommand.DataWriteAsync(msgPackLengthReq);

                // Reads exactly one frame header: the marker bytes plus PacketDataLength (4)
                // length bytes. With the 12-byte marker, that is 16 bytes.
                var msgPackLengthRes = await this.DiagCommand.DataReadBinaryAsync(this.PacketLength.Length + this.PacketDataLength);
                // The first bytes of the header must equal the marker exactly. Any other prefix
                // means the stream is out of step, so the exchange is aborted and the raw header
                // is logged.
                if (!this.PacketLength.SequenceEqual(msgPackLengthRes.Take(this.PacketLength.Length)))
                {
                    JigLogManager.Instance.SetErrorAsync($"Response Header:{msgPackLengthRes.ToByteString()}");
                    throw new ArgumentException("Response header data was wrong.");
                }

                // The 4 length bytes arrive most significant first and are reversed before
                // BitConverter.ToInt32. On a little-endian host, 00 00 01 2C becomes 2C 01 00 00
                // and decodes to 300.
                int messagePackSize = BitConverter.ToInt32(msgPackLengthRes.Skip(this.PacketLength.Length).Take(this.PacketDataLength).Reverse().ToArray(), 0);
                JigLogManager.Instance.SetInfoAsync($"Receive MessagePacket Size:{messagePackSize}");
                // A length whose top bit is set, such as 80 00 00 00, decodes to a negative int,
                // which cannot be a read size and is rejected.
                if (messagePackSize < 0)
                {
                    JigLogManager.Instance.SetErrorAsync($"Response Header:{msgPackLengthRes.ToByteString()}");
                    throw new ArgumentException("Response data length was wrong.");
                }
                var resMsgPack = await this.DiagCommand.DataReadBinaryAsync(messagePackSize);
                // Only the base command block is read here, which is enough to inspect the status.
                // The subclass later deserializes the same bytes into its own block type.
                var resMsgPackData = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resMsgPack, StandardResolverAllowPrivate.Instance);
                // A "running" status means the command has not finished, so the reply is replaced
                // by the last GetResult reply, whose status is no longer running. Any other status
                // is judged as received.
                if (resMsgPackData.CommandBlock.Status.Equals(this.RunningStatus))
                {
                    resMsgPack = await this.ResponseGetResult(resMsgPackData.CommandBlock.Command);
                }

                // The delegate judges the final reply against resData and throws on a mismatch,
                // which sends control to the catch below.
                this.ResponseDataSet(resMsgPack, resData);
            }
            catch (Exception e)
            {
                // Any failure while sending, reading, polling or judging first runs the optional
                // shutdown and is then wrapped. A JigCustomException from the judge is wrapped
                // again here as the inner exception.
                await this.ShutdownOnError(resData);
                throw new JigCustomException(e);
            }
            finally 
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
                // Disconnect runs after success and after failure alike. An exception it raises is
                // wrapped and thrown from the finally, which replaces any exception already in
                // flight.
                try
                {
                    await this.Disconnect();
                }
                catch (Exception e)
                {
                    throw new JigCustomException(e);
                }
            }
        }

        /// <summary>
        /// Parameter of a GetResult request, carrying the name of the command whose result is being
        /// polled under the key getCommandType.
        /// </summary>
        [MessagePackObject]
        public sealed class CommandTypeParameter
        {
            [Key("getCommandType")]
            public string GetCommandType { get; set; }
        }

        /// <summary>
        /// Request envelope around a subclass's command block. The Key attributes set the
        /// MessagePack map keys written on the wire.
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMessagePackData<T> where T : RequestCommandBlock
        {
            [Key("header")]
            public Header Header { get; set; }
            [Key("commandBlock")]
            public T CommandBlock { get; set; }
        }

        /// <summary>
        /// Separate envelope for GetResult, because RequestGetResult does not derive from
        /// RequestCommandBlock and so cannot satisfy the constraint on
        /// RequestMessagePackData&lt;T&gt;.
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestGetResultData
        {
            [Key("header")]
            public Header Header { get; set; }
            [Key("commandBlock")]
            public RequestGetResult CommandBlock { get; set; }
        }

        /// <summary>
        /// Reply envelope, read with the base block to check the status and read again by
        /// subclasses with their own block type.
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMessagePackData<T> where T : ResponseCommandBlock
        {
            [Key("header")]
            public Header Header { get; set; }
            [Key("commandBlock")]
            public T CommandBlock { get; set; }
        }

        /// <summary>
        /// Header written into every request and filled with the configured jig number and the
        /// local send time.
        /// </summary>
        [MessagePackObject]
        protected sealed class Header
        {
            [Key("clientId")]
            public uint ClientId { get; set; }
            [Key("timestamp")]
            public string Timestamp { get; set; }
        }

        [MessagePackObject]
        protected class RequestCommandBlock
        {
            [Key("command")]
            public string Command { get; set; }
            [Key("commandVersion")]
            public uint CommandVersion { get; set; }
        }

        [MessagePackObject]
        protected class ResponseCommandBlock
        {
            [Key("command")]
            public string Command { get; set; }
            [Key("commandVersion")]
            public uint CommandVersion { get; set; }
            [Key("status")]
            public string Status { get; set; }
            /// <summary>
            /// Nullable, so a reply without an error code leaves it null. The subclasses print a
            /// code only when a value is present.
            /// </summary>
            [Key("errorCode")]
            public int? ErrorCode { get; set; }
        }

        [MessagePackObject]
        protected class RequestGetResult
        {
            [Key("command")]
            public string Command { get; set; }
            [Key("commandVersion")]
            public uint CommandVersion { get; set; }
            [Key("parameter")]
            public CommandTypeParameter Parameter { get; set; }
        }

        /// <summary>
        /// Polls with GetResult requests for commandName on a background task and returns the raw
        /// MessagePack bytes of the first reply whose status is not "running".
        /// </summary>
        protected async Task<byte[]> ResponseGetResult(string commandName)
        {
            var className = GetType().Name;
            var funcName = nameof(this.ResponseGetResult);
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                // These locals are written by the polling lambda and read after it completes.
                // resMsgPack holds the last body received.
                var resultMsgPack = new ResponseMessagePackData<ResponseCommandBlock>();
                byte[] resMsgPack = null;

                var parameter = new CommandTypeParameter
                {
                    GetCommandType = commandName
                };
                var reqGetResult = new RequestGetResult
                {
                    Command = this.GetResult,
                    CommandVersion = this.GetResultVersion,
                    Parameter = parameter
                };
                // Logs the GetResult parameter as JSON, for example
                // {"GetCommandType":"MountDrive"}.
                this.ParameterLogOutput(parameter);

                // The source is passed with the task to JigTaskMonitor. The lambda checks the
                // token at the start of each pass, so cancelling ends polling before the next
                // request.
                CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
                cancelTokenSource.Token.ThrowIfCancellationRequested();
                // Set by the lambda when a non-running status arrives. It is the only normal exit
                // from the loop, which has no iteration limit of its own.
                bool judge = false;
                var task = Task.Run(
                    async () =>
                    {
                        while (!judge)
                        {
                            cancelTokenSource.Token.ThrowIfCancellationRequested();
                            // The wait comes before each request, so even the first poll is sent
                            // 200 ms after the initial running reply.
                            await Task.Delay(this.PollingInterval);
                            // The envelope is rebuilt on every pass, so each poll carries a fresh
                            // timestamp while reusing the same command block.
                            var sendData = MessagePackSerializer.Serialize(this.CreateGetResultMessagePack(reqGetResult), StandardResolverAllowPrivate.Instance);
                            var msgPackLengthReq = this.AddPacketLength(sendData);
                            await this.DiagCommand.DataWriteAsync(msgPackLengthReq);

                            // Each poll reply is framed like the first reply, so the same header
                            // read, marker check and length decoding repeat here.
                            var msgPackLengthRes = await this.DiagCommand.DataReadBinaryAsync(this.PacketLength.Length + this.PacketDataLength);
                            JigLogManager.Instance.SetDebugAsync($"Receive Packet Length:{BitConverter.ToString(msgPackLengthRes).Replace("-", string.Empty)}");
                            if (!this.PacketLength.SequenceEqual(msgPackLengthRes.Take(this.PacketLength.Length)))
                            {
                                JigLogManager.Instance.SetErrorAsync("Response header data was wrong.");
                                throw new ArgumentException("Response header data was wrong.");
                            }

                            int messagePackSize = BitConverter.ToInt32(msgPackLengthRes.Skip(this.PacketLength.Length).Take(this.PacketDataLength).Reverse().ToArray(), 0);
                            JigLogManager.Instance.SetDebugAsync($"Receive MessagePacket Size:{messagePackSize}");
                            if (messagePackSize < 0)
                            {
                                JigLogManager.Instance.SetErrorAsync("Response data length was wrong.");
                                throw new ArgumentException("Response data length was wrong.");
                            }
                            resMsgPack = await this.DiagCommand.DataReadBinaryAsync(messagePackSize);

                            JigLogManager.Instance.SetDebugAsync($"Receive MessagePack:{BitConverter.ToString(resMsgPack).Replace("-", string.Empty)}");
                            resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resMsgPack, StandardResolverAllowPrivate.Instance);
                            // Polling stops on any status other than "running". Judging that
                            // status is left to ResponseDataSet.
                            if (!resultMsgPack.CommandBlock.Status.Equals(this.RunningStatus))
                            {
                                JigLogManager.Instance.SetInfoAsync($"GetResult Status:{resultMsgPack.CommandBlock.Status}");
                                judge = true;
                            }
                        }
                    }, cancelTokenSource.Token);

                // Registers the polling task and its cancellation source with JigTaskMonitor
                // before waiting on it.
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, this.GetType().FullName, nameof(this.ResponseGetResult), true);
                // An exception from the loop surfaces here and is handled by the catches below.
                // This includes the OperationCanceledException raised by a cancelled token.
                await task;
                return resMsgPack;
            }
            catch (JigCustomException)
            {
                // A JigCustomException passes through unchanged, and every other exception is
                // wrapped.
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Request MassagePackData にパケットヘッダ情報を追加します.
        /// </summary>
        /// <param name="reqMsgPack">Diag通信用にシリアライズしたデータ.</param>
        /// <returns>Request MassagePackDataにパケットヘッダ情報を追加した情報.</returns>
        protected byte[] AddPacketLength(byte[] reqMsgPack)
        {
            // BitConverter uses host byte order, so the length is reversed to send it most
            // significant byte first. On a little-endian host, a 300-byte payload gives 2C 01 00
            // 00, which is sent as 00 00 01 2C.
            byte[] msgPackLength = BitConverter.GetBytes(reqMsgPack.Length);
            byte[] packetSample = this.PacketLength.Concat(msgPackLength.Reverse()).ToArray();
            // The result is the marker, then the 4 length bytes, then the payload, with no padding
            // in between.
            byte[] LengthRequest = new byte[packetSample.Length + reqMsgPack.Length];
            Array.Copy(packetSample, 0, LengthRequest, 0, packetSample.Length);
            Array.Copy(reqMsgPack, 0, LengthRequest, packetSample.Length, reqMsgPack.Length);
            return LengthRequest;
        }

        /// <summary>
        /// Make a Request MassagePackData.
        /// </summary>
        protected RequestMessagePackData<T> CreateMessagePack<T>(T reqCmdBlock) where T : RequestCommandBlock
        {
            var className = GetType().Name;
            var funcName = nameof(this.CreateMessagePack);
            JigLogManager.Instance.SetDebugAsync($"{className}.{funcName} Start");

            // Uses the local time when the envelope is built. "/" and ":" in the format are
            // culture separators, so the text follows the current culture.
            DateTime now = DateTime.Now;
            var reqMsgPack = new RequestMessagePackData<T>();
            // ClientId is the configured jig number converted to uint.
            reqMsgPack.Header = new Header
            {
                ClientId = Convert.ToUInt32(JigFactoryIni.LineSettings.JigNumber),
                Timestamp = now.ToString("yyyy/MM/dd HH:mm:ss")
            };
            reqMsgPack.CommandBlock = reqCmdBlock;

            JigLogManager.Instance.SetDebugAsync($"{className}.{funcName} End");
            return reqMsgPack;
        }

        /// <summary>
        /// Make a Get Result Request MassagePackData.
        /// </summary>
        protected RequestGetResultData CreateGetResultMessagePack(RequestGetResult reqCmdName)
        {
            var className = GetType().Name;
            var funcName = nameof(this.CreateGetResultMessagePack);
            JigLogManager.Instance.SetDebugAsync($"{className}.{funcName} Start");

            // Builds the same header as CreateMessagePack around the GetResult block, which the
            // generic envelope cannot hold.
            DateTime now = DateTime.Now;
            var reqMsgPack = new RequestGetResultData();
            reqMsgPack.Header = new Header
            {
                ClientId = Convert.ToUInt32(JigFactoryIni.LineSettings.JigNumber),
                Timestamp = now.ToString("yyyy/MM/dd HH:mm:ss")
            };
            reqMsgPack.CommandBlock = reqCmdName;

            JigLogManager.Instance.SetDebugAsync($"{className}.{funcName} End");
            return reqMsgPack;
        }

        /// <summary>
        /// DiagCommand用UnityのIsMatchです.
        /// </summary>
        /// <param name="resData">ResponseData.</param>
        /// <param name="pattern">Pattern String.</param>
        protected void IsMatch(string resData, string pattern)
        {
            var message = $"Judge match : {resData} / judge string : {pattern}";
            // Regex.IsMatch succeeds on a match anywhere in the text unless the pattern is
            // anchored, so the pattern "ok" accepts "not ok". A null resData or pattern makes
            // Regex throw ArgumentNullException.
            if (!Regex.IsMatch(resData, pattern))
            {
                JigLogManager.Instance.SetErrorAsync("NG " + message);
                throw new ArgumentException("Judgement is false.");
            }

            JigLogManager.Instance.SetInfoAsync("OK " + message);
        }

        /// <summary>
        /// Diag CommandResponse Parameter IsMatch.
        /// </summary>
        /// <param name="name">JudgeName</param>
        /// <param name="resParam">ResponseData.</param>
        /// <param name="pattern">Pattern String.</param>
        protected void JudgeDiagCommandResponseParameter(string name, string resParam, string pattern)
        {
            var message = $"{name} Judge match : {resParam} / judge string : {pattern}";
            if (!Regex.IsMatch(resParam, pattern))
            {
                JigLogManager.Instance.SetErrorAsync("NG " + message);
                // The ArgumentException is thrown and caught locally so it becomes the inner
                // exception of a JigCustomException. That exception is tagged as a spec NG and
                // carries the command name and a judge message built from the name, value and
                // pattern.
                try
                {
                    throw new ArgumentException("Judgement is false.");
                }
                catch (Exception e)
                {
                    var customException = new JigCustomException(e, CommandType.MoseDiag, NgTypeIndex.SpecNg);
                    customException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(GetType()));
                    var specJudge = JigNgDialogMsgMaker.Common.SpecJudge(name, resParam, pattern);
                    customException.AddNgDialogIndividualMessage(specJudge.Item1, specJudge.Item2, true);
                    throw customException;
                }
            }

            JigLogManager.Instance.SetInfoAsync("OK " + message);
        }

        /// <summary>
        /// Diag CommandResponse Status IsMatch.
        /// </summary>
        /// <param name="resCmdBlock">Response Command Block.</param>
        /// <param name="pattern">Pattern String.</param>
        protected void JudgeDiagCommandResponseStatus(ResponseCommandBlock resCmdBlock, string pattern)
        {
            var message = $"{this.GetType().Name} Judge match : {resCmdBlock.Status} / judge string : {pattern}";
            // The pattern is the expected status regex from the response settings. ShutdownOnError
            // passes "finished".
            if (!Regex.IsMatch(resCmdBlock.Status, pattern))
            {
                JigLogManager.Instance.SetErrorAsync("NG " + message);
                try
                {
                    throw new ArgumentException("Judgement is false.");
                }
                catch (Exception e)
                {
                    // Tagged as a command response status NG. The dialog text is built from the
                    // reply's command version, status and error code, and the error code may be
                    // null.
                    var customException = new JigCustomException(e, CommandType.MoseDiag, NgTypeIndex.CommandResponseStatusNg);
                    customException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(GetType()));
                    customException.AddNgDialogIndividualMessage(listData: JigNgDialogMsgMaker.Diag.GetDiagCommandResponse(resCmdBlock.CommandVersion, resCmdBlock.Status, resCmdBlock.ErrorCode), lineFeed: true);
                    throw customException;
                }
            }

            JigLogManager.Instance.SetInfoAsync("OK " + message);
        }

        /// <summary>
        /// リクエストパラメータをログ出力します.
        /// </summary>
        /// <param name="reqParam">Request Command Parameter.</param>
        protected void ParameterLogOutput(object reqParam)
        {
            // Null members are omitted, and Json.NET uses property names rather than MessagePack
            // keys. A ShutdownSystem parameter with Depth null and Mode 2 logs as {"Mode":2}.
            var params1 = JsonConvert.SerializeObject(reqParam, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            JigLogManager.Instance.SetInfoAsync($"Request data: {params1}");
        }

        /// <summary>
        /// コネクト.
        /// </summary>
        protected async Task Connect()
        {
            try
            {
                // Host and port come from the factory and application settings. A failed connect
                // is reported as a LAN connection NG for this command.
                var host = JigFactoryIni.NetworkSettings.Target.Ip;
                var port = Properties.Settings.Default.PortDiag;
                try
                {
                    await this.DiagCommand.Connect(host, port, true);
                }
                catch (Exception e)
                {
                    var customException = new JigCustomException(e, CommandType.MoseDiag, NgTypeIndex.LanConnectNg);
                    customException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(GetType()));
                    throw customException;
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

        /// <summary>
        /// ループコネクト.
        /// </summary>
        protected async Task LoopConnect()
        {
            try
            {
                var host = JigFactoryIni.NetworkSettings.Target.Ip;
                var port = Properties.Settings.Default.PortDiag;

                // Connects through JigRetryExecutor with a 90000L argument. The error callback
                // turns the exception it receives into a LAN connection NG.
                await JigRetryExecutor.RetryTimeDesignationErrorAsync(
                    async () =>
                    {
                        await this.DiagCommand.Connect(host, port, true);
                    },
                    ex =>
                    {
                        throw new JigCustomException(ex, CommandType.MoseDiag, NgTypeIndex.LanConnectNg);
                    },
                    null,
                    90000L);
            }
            catch (JigCustomException e)
            {
                // The command name is added to any JigCustomException raised during the retry, not
                // only to the one from the callback.
                e.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(GetType()));
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// 切断.
        /// </summary>
        protected async Task Disconnect()
        {
            try
            {
                // Task.Delay(0) completes at once, and the disconnect itself runs synchronously on
                // the shared DiagCommand.
                await Task.Delay(0);
                this.DiagCommand.Disconnect();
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

        /// <summary>
        /// Diag Shutdown Idle処理.
        /// </summary>
        protected async Task ShutdownOnError(JigJsonDiag.ResponseData resData)
        {
            try
            {
                // The shutdown runs only when a value is present and set to true.
                if (resData.IsShutdownOnError.HasValue && resData.IsShutdownOnError.Value)
                {
                    // Runs ShutdownSystem on the same DiagCommand. Its own RequestAndResponse
                    // connects and disconnects that DiagCommand before the caller's finally calls
                    // Disconnect.
                    JigLogManager.Instance.SetInfoAsync("ShutdownOnError Start.");
                    var cmd = new ShutdownSystem(this.DiagCommand);
                    var reqData = new JigJsonDiag.RequestData()
                    {
                        CommandVersion = 1
                    };
                    // The nested reply status must match "finished". Otherwise the shutdown fails
                    // with a status NG, and that exception leaves the caller's catch in place of
                    // the original error.
                    var realResData = new JigJsonDiag.ResponseData()
                    {
                        Judge = "finished"
                    };
                    await cmd.RequestAndResponse(reqData, realResData);
                    JigLogManager.Instance.SetInfoAsync("ShutdownOnError End.");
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
