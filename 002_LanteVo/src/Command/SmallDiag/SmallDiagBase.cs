/*
 * Sends diagnostic commands to the unit over the shared SmallDiagCommand connection and returns
 * the replies. Each request is framed as the ASCII marker "PacketLength", then a 4-byte big-endian
 * body length, then the MessagePack body. Replies come back in the same frame and are read in two
 * steps. RequestAndResponse gets the body from the subclass's RequestDataSet, frames and writes
 * it, then reads the reply. If the reply status is "running", it polls GetResult once a second
 * until the status changes, and hands the final body to the subclass's ResponseDataSet. The other
 * helpers build envelopes, judge reply strings by regex, connect or disconnect, and on failure can
 * run a ShutdownSystem command before the error is rethrown.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using LanteVo.Common;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MessagePack;
using MessagePack.Resolvers;
using static LanteVo.Common.JigJsonSmallDiag;

namespace LanteVo.Command.SmallDiag
{
    /// <summary>
    /// SmallDiagbコマンドで共通で行う処理のクラス
    /// </summary>
    internal abstract class SmallDiagBase
    {
        #region プロパティ
        /// <summary>
        /// SmallDiagCommand
        /// </summary>
        protected SmallDiagCommand SmallDiagCommand { get; set; } = null;
        /// <summary>
        /// SmallDiagCommand
        /// </summary>
        public SmallDiagBase(SmallDiagCommand smallDiagCommand)
        {
            // Every write and read in this class and its subclasses goes through this connection
            // object, so instances built on the same SmallDiagCommand share one socket.
            SmallDiagCommand = smallDiagCommand;
        }
        /// <summary>
        /// GetResultコマンド名
        /// </summary>
        protected string GetResult { get { return "GetResult"; } }
        /// <summary>
        /// GetResultコマンドバージョン
        /// </summary>
        protected uint GetResultVersion { get { return 1; } }
        /// <summary>
        /// 実行状態
        /// </summary>
        protected string RunningStatus { get { return "running"; } }
        /// <summary>
        /// GetResult完了監視周期(1秒)
        /// </summary>
        protected int PollingInterval { get { return 1 * 1000; } }

        /// <summary>
        /// パケットヘッダ
        /// </summary>
		protected byte[] PacketLength { get { return Encoding.ASCII.GetBytes("PacketLength"); } }

        /// <summary>
        /// パケットデータ項目サイズ
        /// </summary>
		protected int PacketDataLength { get { return sizeof(UInt32); } }

        /// <summary>
        /// Static, so every SmallDiagBase subclass shares this one semaphore; with an initial and
        /// maximum count of 1, only one holder runs at a time. In the shown code it is only taken
        /// around the diag-log request loop.
        /// </summary>
        public static SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Turns the caller's RequestData into an unframed MessagePack body; AddPacketLength adds
        /// the frame header afterwards.
        /// </summary>
        protected delegate byte[] RequestDataSetDelegate(RequestData cmd);
        /// <summary>
        /// Receives the unframed body of the final reply, after any GetResult polling, and fills
        /// the caller's ResponseData from it.
        /// </summary>
        protected delegate void ResponseDataSetDelegate(byte[] resMsgPack, ResponseData cmd);
        /// <summary>
        /// Subclasses that never call RequestAndResponse make these getters throw
        /// NotSupportedException, so calling RequestAndResponse on them fails at the first step.
        /// </summary>
        protected abstract RequestDataSetDelegate RequestDataSet { get; }
        protected abstract ResponseDataSetDelegate ResponseDataSet { get; }
        #endregion

        #region MessagePack用クラス
        /// <summary>
        /// With MessagePackObject(false), each member needs a Key attribute; string keys make the
        /// object serialize as a map keyed by these names.
        /// </summary>
        [MessagePackObject(false)]
        public sealed class CommandTypeParameter
        {
            [Key("getCommandType")]
            public string GetCommandType { get; set; }
        }

        /// <summary>
        /// T can be any subclass of RequestCommandBlock, so a command's extra fields serialize
        /// beside command and commandVersion under commandBlock.
        /// </summary>
        [MessagePackObject(false)]
        protected sealed class RequestMessagePackData<T> where T : RequestCommandBlock
        {
            [Key("header")]
            public Header Header { get; set; }
            [Key("commandBlock")]
            public T CommandBlock { get; set; }
        }

        /// <summary>
        /// A separate, non-generic envelope is needed because RequestGetResult does not derive from
        /// RequestCommandBlock.
        /// </summary>
        [MessagePackObject(false)]
        protected sealed class RequestGetResultData
        {
            [Key("header")]
            public Header Header { get; set; }
            [Key("commandBlock")]
            public RequestGetResult CommandBlock { get; set; }
        }

        /// <summary>
        /// RequestAndResponse deserializes replies into the base ResponseCommandBlock, only to read
        /// the command name and status before the raw bytes are passed on.
        /// </summary>
        [MessagePackObject(false)]
        protected sealed class ResponseMessagePackData<T> where T : ResponseCommandBlock
        {
            [Key("header")]
            public Header Header { get; set; }
            [Key("commandBlock")]
            public T CommandBlock { get; set; }
        }

        /// <summary>
        /// Filled by CreateMessagePack and CreateGetResultMessagePack with the jig number and the
        /// local time as "yyyy/MM/dd HH:mm:ss".
        /// </summary>
        [MessagePackObject(false)]
        protected sealed class Header
        {
            [Key("clientId")]
            public uint ClientId { get; set; }
            [Key("timestamp")]
            public string Timestamp { get; set; }
        }

        [MessagePackObject(false)]
        protected class RequestCommandBlock
        {
            [Key("command")]
            public string Command { get; set; }
            [Key("commandVersion")]
            public uint CommandVersion { get; set; }
        }

        /// <summary>
        /// Status drives the polling decision: the exact string "running" means the command is
        /// still in progress.
        /// </summary>
        [MessagePackObject(false)]
        protected class ResponseCommandBlock
        {
            [Key("command")]
            public string Command { get; set; }
            [Key("commandVersion")]
            public uint CommandVersion { get; set; }
            [Key("status")]
            public string Status { get; set; }
            /// <summary>
            /// Nullable, so a reply without an error code gives null rather than 0.
            /// </summary>
            [Key("errorCode")]
            public int? ErrorCode { get; set; }
        }

        /// <summary>
        /// Its parameter names the command whose result is requested, which is taken from the
        /// earlier "running" reply.
        /// </summary>
        [MessagePackObject(false)]
        protected class RequestGetResult
        {
            [Key("command")]
            public string Command { get; set; }
            [Key("commandVersion")]
            public uint CommandVersion { get; set; }
            [Key("parameter")]
            public CommandTypeParameter Parameter { get; set; }
        }



        #endregion

        #region メソッド

        /// <summary>
        /// Request送受信
        /// </summary>
        /// <param name="reqData">リクエストデータ</param>
        /// <param name="resData">レスポンスデータ</param>
        public async Task RequestAndResponse(RequestData reqData, ResponseData resData)
        {
            string className = this.GetType().Name;
            string funcName = "RequestAndResponse";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                // MessagePack作成・送信
                byte[] reqMsgPack = RequestDataSet(reqData);
                // The frame adds 16 bytes: 12 for the ASCII marker and 4 for the length.
                byte[] writeData = AddPacketLength(reqMsgPack);
                await SmallDiagCommand.DataWriteAsync(writeData);

                // 返事受信
                byte[] recv = await SmallDiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                // Reads the 16-byte header and compares its first 12 bytes with the marker. On a
                // mismatch it logs the raw header and throws, which the catch below turns into
                // shutdown handling.
                if (!PacketLength.SequenceEqual(recv.Take(PacketLength.Length)))
                {
                    JigLogManager.Instance.SetErrorAsync($"Response Header:" + recv.ToByteString());
                    throw new ArgumentException("Response header data was wrong.");
                }
                // The 4 length bytes are reversed before BitConverter, so on a little-endian host
                // they are read as big-endian. For example, bytes 00 00 01 2C become 2C 01 00 00,
                // which gives 300.
                int packetSize = BitConverter.ToInt32(
                     recv.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                JigLogManager.Instance.SetInfoAsync($"Receive MessagePacket Size:" + packetSize);
                // A length with its top bit set comes out negative and is rejected. A length of 0
                // passes and reads an empty body.
                if (packetSize < 0)
                {
                    JigLogManager.Instance.SetErrorAsync($"Response packet size was wrong.");
                    throw new ArgumentException("Response packet size was wrong.");
                }
                // Reads exactly packetSize bytes, the whole MessagePack body of this reply.
                byte[] resMsgPack = await SmallDiagCommand.DataReadBinaryAsync(packetSize);

                ResponseMessagePackData<ResponseCommandBlock> resMsg = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resMsgPack, StandardResolverAllowPrivate.Instance);
                // The comparison is case-sensitive and ordinal. A reply with no status throws a
                // null reference here, which the catch handles like any other failure.
                if (resMsg.CommandBlock.Status.Equals(RunningStatus))
                {
                    // Replaces the "running" body with the final GetResult reply, so
                    // ResponseDataSet only ever sees a finished result.
                    resMsgPack = await ResponseGetResult(resMsg.CommandBlock.Command);
                }
                // 返事の解析
                ResponseDataSet(resMsgPack, resData);

            }
            catch (Exception ex)
            {
                // Any failure in the steps above may trigger a shutdown first. If ShutdownOnError
                // itself throws, that exception replaces the original one.
                await ShutdownOnError(resData);
                // There is no separate catch for JigCustomException here, so one already raised by
                // a helper is wrapped again.
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }

        }

        /// <summary>
        /// GetResult送受信
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        /// <returns></returns>
        protected async Task<byte[]> ResponseGetResult(string commandName)
        {
            string className = this.GetType().Name;
            string funcName = "ResponseGetResult";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {


                // Overwritten on every poll. Only the last deserialized reply decides when the
                // loop ends.
                ResponseMessagePackData<ResponseCommandBlock> resultMsgPack = new ResponseMessagePackData<ResponseCommandBlock>();
                byte[] resMsgPack = null;

                CommandTypeParameter parameter = new CommandTypeParameter();
                // The GetResult request names the command that answered "running", so the unit
                // reports on that command.
                parameter.GetCommandType = commandName;

                // This one request object is reused on every poll; only the header, with its fresh
                // timestamp, is rebuilt each time.
                var reqGetResult = new RequestGetResult
                {
                    Command = GetResult,
                    CommandVersion = GetResultVersion,
                    Parameter = parameter,
                };
                ParameterLogOutput(parameter);

                // The token is passed both to Task.Run and to JigTaskMonitor, which can cancel it.
                // The loop checks it once at the top of each poll.
                var cancelTokenSource = new CancellationTokenSource();
                cancelTokenSource.Token.ThrowIfCancellationRequested();

                // Captured by the lambda below and set to true inside it once a non-running status
                // arrives, which ends the loop.
                bool judge = false;

                // Each iteration waits PollingInterval first, so the first GetResult goes out
                // about 1 s after the "running" reply. A result that needs three polls takes at
                // least 3 s.
                var task = Task.Run(async () =>
                  {
                      while (!judge)
                      {
                          cancelTokenSource.Token.ThrowIfCancellationRequested();

                          // GetResultを送る周期
                          await Task.Delay(PollingInterval);

                          // Rebuilds the envelope on every poll so each request carries the
                          // current timestamp.
                          byte[] reqMsgPackNr = MessagePackSerializer.Serialize(CreateGetResultMessagePack(reqGetResult), StandardResolverAllowPrivate.Instance);
                          byte[] writeData = AddPacketLength(reqMsgPackNr);
                          await SmallDiagCommand.DataWriteAsync(writeData);
                          byte[] recv = await SmallDiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
                          // Logs the 16 header bytes as hex with the dashes from
                          // BitConverter.ToString removed.
                          JigLogManager.Instance.SetDebugAsync($"Receive Packet Length:" +
                              BitConverter.ToString(recv).Replace("-", string.Empty));

                          // These are the same header and length checks as in RequestAndResponse.
                          // A failure faults the task and comes back out at the await below.
                          if (!PacketLength.SequenceEqual(recv.Take(PacketLength.Length)))
                          {
                              JigLogManager.Instance.SetErrorAsync($"Response header data was wrong.");
                              throw new ArgumentException("Response header data was wrong.");
                          }

                          int packetSize = BitConverter.ToInt32(
                              recv.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                          JigLogManager.Instance.SetInfoAsync($"Receive MessagePacket Size:" + packetSize);
                          if (packetSize < 0)
                          {
                              JigLogManager.Instance.SetErrorAsync($"Response packet size was wrong.");
                              throw new ArgumentException("Response packet size was wrong.");
                          }
                          // Writes to the outer variable, so after the loop it holds the body of
                          // the last reply read.
                          resMsgPack = await SmallDiagCommand.DataReadBinaryAsync(packetSize);
                          JigLogManager.Instance.SetDebugAsync($"Receive MessagePack:" +
                              BitConverter.ToString(resMsgPack).Replace("-", string.Empty));
                          resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resMsgPack, StandardResolverAllowPrivate.Instance);

                          // Any status other than "running" ends polling, including error
                          // statuses; judging the result is left to ResponseDataSet.
                          if (!resultMsgPack.CommandBlock.Status.Equals(RunningStatus))
                          {
                              JigLogManager.Instance.SetInfoAsync($"GetResult Status:" + resultMsgPack.CommandBlock.Status);
                              // get result sequenceの更新があったらループを解除する。
                              judge = true;
                          }
                      }
                  }, cancelTokenSource.Token);

                // スレッドに更新があるかどうかを監視するタスクを追加する。
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, this.GetType().FullName, "ResponseGetResult", true);

                // Rethrows any exception from the polling loop. A cancellation from the monitor
                // arrives as an OperationCanceledException and is wrapped below.
                await task;

                return resMsgPack;
            }
            catch (JigCustomException)
            {
                // JigCustomException passes up unchanged so its NG details are kept; other
                // exceptions are wrapped.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// Requestパケットをベースにパケットデータを付加する処理
        /// </summary>
        /// <param name="reqMsgPack"></param>
        /// <returns></returns>
        protected byte[] AddPacketLength(byte[] reqMsgPack)
        {
            // BitConverter gives the body length in host byte order. Reversing it puts it in
            // big-endian order on a little-endian host, matching what the readers above expect.
            byte[] packetSize = BitConverter.GetBytes(reqMsgPack.Length);
            // For a 300-byte body this gives "PacketLength" followed by 00 00 01 2C, and the whole
            // frame is 316 bytes.
            byte[] packetHeader = PacketLength.Concat(packetSize.Reverse()).ToArray();
            byte[] writeData = new byte[packetHeader.Length + reqMsgPack.Length];
            Array.Copy(packetHeader, 0, writeData, 0, packetHeader.Length);
            // Copies the body straight after the 16-byte header.
            Array.Copy(reqMsgPack, 0, writeData, packetHeader.Length, reqMsgPack.Length);
            return writeData;
        }

        /// <summary>
        /// MessagePack作成
        /// </summary>
        /// <typeparam name="T">CommandBlockクラス</typeparam>
        /// <param name="reqCmdBlock">リクエストメッセージのCommandBlockクラス</param>
        /// <returns>リクエストメッセージのMessagePackクラス</returns>
        protected RequestMessagePackData<T> CreateMessagePack<T>(T reqCmdBlock) where T : RequestCommandBlock
        {
            string className = GetType().Name;
            string funcName = "CreateMessagePack";
            JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " Start");

            // Local time with no time-zone information; it is used only for the header timestamp.
            DateTime dt = DateTime.Now;

            RequestMessagePackData<T> msg = new RequestMessagePackData<T>();
            // The jig number goes through Convert.ToUInt32, so a value that cannot convert to a
            // uint throws here.
            msg.Header = new Header
            {
                ClientId = Convert.ToUInt32(JigFactoryIni.LineSettings.JigNumber),
                Timestamp = dt.ToString("yyyy/MM/dd HH:mm:ss")
            };
            // Stores the caller's block object as is; it is not copied.
            msg.CommandBlock = reqCmdBlock;

            JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " End");
            return msg;
        }
        /// <summary>
        /// GetResult MessagePack作成
        /// </summary>
        /// <param name="reqCmdName">GetResultコマンドMessagePackクラス群</param>
        /// <returns>リクエストメッセージのMessagePackクラス</returns>
        protected RequestGetResultData CreateGetResultMessagePack(RequestGetResult reqCmdName)
        {
            string className = GetType().Name;
            string funcName = "CreateGetResultMessagePack";
            JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " Start");

            DateTime dt = DateTime.Now;

            // Builds the same header as CreateMessagePack, but for the GetResult envelope.
            // ResponseGetResult calls it once per poll.
            RequestGetResultData msg = new RequestGetResultData();
            msg.Header = new Header
            {
                ClientId = Convert.ToUInt32(JigFactoryIni.LineSettings.JigNumber),
                Timestamp = dt.ToString("yyyy/MM/dd HH:mm:ss")
            };
            msg.CommandBlock = reqCmdName;

            JigLogManager.Instance.SetDebugAsync(className + "." + funcName + " End");
            return msg;
        }


        /// <summary>
        /// 応答メッセージを正規表現で一致確認
        /// </summary>
        /// <param name="resData">推測対象の文字列</param>
        /// <param name="pattern">正規表現の条件文字列</param>
        protected void IsMatch(string resData, string pattern)
        {
            string judgeMsg = "Judge match : " + resData + " / judge string : " + pattern;
            // Regex.IsMatch finds the pattern anywhere in the text unless it is anchored. For
            // example, "finished" matches both "finished" and "unfinished".
            if (!Regex.IsMatch(resData, pattern))
            {
                JigLogManager.Instance.SetErrorAsync("NG " + judgeMsg);
                // A plain ArgumentException with no NG-dialog details; the three-argument overload
                // below adds those details.
                throw new ArgumentException("Judgement is false.");
            }
            JigLogManager.Instance.SetInfoAsync("OK " + judgeMsg);
        }

        /// <summary>
        /// 応答メッセージを正規表現で一致確認して結果をNG画面に表示する。
        /// </summary>
        /// <param name="name">判定名：（ステータスID+や測定箇所名）</param>
        /// <param name="resData">推測対象の文字列</param>
        /// <param name="pattern">正規表現の条件文字列</param>
        protected void IsMatch(string name, string resData, string pattern)
        {
            string judgeMsg = name + " Judge match : " + resData + " / judge string : " + pattern;
            if (!Regex.IsMatch(resData, pattern))
            {
                JigLogManager.Instance.SetErrorAsync("NG " + judgeMsg);
                try
                {
                    // The exception is thrown and caught straight away so that the
                    // JigCustomException wraps an ArgumentException that has a stack trace.
                    throw new ArgumentException("Judgement is false.");
                }
                catch (Exception ex)
                {
                    var jce = new JigCustomException(ex, JigCustomException.CommandType.SmallDiag, JigCustomException.NgTypeIndex.SpecNg);
                    jce.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(this.GetType()));
                    // Builds the NG-dialog text from the judgement name, the value tested and the
                    // pattern, and attaches it to the exception thrown next.
                    var (message, errorDetail) = JigNgDialogMsgMaker.Common.SpecJudge(name, resData, pattern);
                    jce.AddNgDialogIndividualMessage(message, errorDetail, true);
                    throw jce;
                }

            }
            JigLogManager.Instance.SetInfoAsync("OK " + judgeMsg);
        }

        /// <summary>
        /// レスポンスメッセージの実行ステータスが正規表現に一致するか判定する。
        /// </summary>
        /// <param name="resCmdBlock">ResponseDataクラスのCommandBlock</param>
        /// <param name="pattern">正規表現の条件文字列</param>
        protected void JudgeDiagCommandResponseStatus(ResponseCommandBlock resCmdBlock, string pattern)
        {
            string judgeMsg = this.GetType().Name + " Judge match : " + resCmdBlock.Status + " / judge string : " + pattern;
            // Applies the same regex rule to the reply's Status field; a null Status makes
            // Regex.IsMatch throw ArgumentNullException.
            if (!Regex.IsMatch(resCmdBlock.Status, pattern))
            {
                JigLogManager.Instance.SetErrorAsync("NG " + judgeMsg);
                try
                {
                    throw new ArgumentException("Judgement is false.");
                }
                catch (Exception ex)
                {
                    // Tagged CommandResponseStatusNg rather than SpecNg, so the reply's status is
                    // reported as a command failure rather than a spec mismatch.
                    var jce = new JigCustomException(ex, JigCustomException.CommandType.SmallDiag, JigCustomException.NgTypeIndex.CommandResponseStatusNg);
                    jce.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(this.GetType()));

                    // The dialog text is derived from the reply's command version, status and
                    // error code, which may be null.
                    var messageAndDetailList = JigNgDialogMsgMaker.Diag.GetDiagCommandResponse(
                        resCmdBlock.CommandVersion,
                        resCmdBlock.Status,
                        resCmdBlock.ErrorCode);
                    jce.AddNgDialogIndividualMessage(messageAndDetailList, true);

                    throw jce;
                }

            }
            JigLogManager.Instance.SetInfoAsync("OK " + judgeMsg);
        }

        /// <summary>
        /// 渡された値のログを出力する
        /// <paramref name="reqParam"/> コマンドのパラメータクラス
        /// </summary>
        protected void ParameterLogOutput(object reqParam)
        {
            string log = null;

            // nullは省いて書き込む
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
            };

            // Newtonsoft writes C# property names, not the MessagePack keys, so a GetResult
            // parameter logs as {"GetCommandType":"..."} on one line.
            log = JsonConvert.SerializeObject(reqParam, Formatting.None, settings);

            JigLogManager.Instance.SetInfoAsync("Request data: " + log);
        }

        /// <summary>
        /// 車両と接続
        /// </summary>
        protected async Task Connect()
        {
            try
            {
                string targetIp = JigFactoryIni.NetworkSettings.Target.Ip;
                // The target IP comes from the factory ini file and the port from the application
                // settings.
                int targetPort = Properties.Settings.Default.PortSmallDiag;

                try
                {
                    await SmallDiagCommand.Connect(targetIp, targetPort, true);
                }
                catch (Exception ex)
                {
                    // Any connect failure is reported as LanConnectNg. The outer catch handles
                    // failures in reading the settings, which get a plain wrap.
                    throw new JigCustomException(ex, JigCustomException.CommandType.SmallDiag, JigCustomException.NgTypeIndex.LanConnectNg);
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// 車両と接続(リトライ処理付き)
        /// </summary>
        protected async Task LoopConnect()
        {
            try
            {
                string host = JigFactoryIni.NetworkSettings.Target.Ip;
                int port = Properties.Settings.Default.PortSmallDiag;

                // JigRetryExecutor runs the connect attempt. The error lambda turns the exception
                // it receives into a LanConnectNg JigCustomException, and 90 * 1000 is passed as
                // its final argument.
                await JigRetryExecutor.RetryTimeDesignationErrorAsync(
                    async () => await SmallDiagCommand.Connect(host, port, true),
                    ex => { throw new JigCustomException(ex, JigCustomException.CommandType.SmallDiag, JigCustomException.NgTypeIndex.LanConnectNg); },
                    null,
                    90 * 1000
                );
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// 車両との切断
        /// </summary>
        /// <returns></returns>
        protected async Task Disconnect()
        {
            try
            {
                // Gives the async method something to await; the disconnect that follows is
                // synchronous.
                await Task.Delay(0);
                SmallDiagCommand.Disconnect();
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        /// <summary>
        /// エラー発生時に電源OFFするかどうかで放電処理を実行する
        /// <param name="resData">レスポンスデータ</param>
        /// </summary>
        protected async Task ShutdownOnError(ResponseData resData)
        {
            try
            {
                // Only an explicit true triggers the shutdown.
                if (resData.IsShutdownOnError == true)
                {
                    JigLogManager.Instance.SetInfoAsync("ShutdownOnError Start.");
                    // The shutdown command is built on the same connection that just failed, so it
                    // still depends on that socket.
                    ShutdownSystem cmd = new ShutdownSystem(SmallDiagCommand);
                    RequestData req = new RequestData()
                    {
                        CommandVersion = 1
                    };
                    // Judge holds the regex "finished" for the shutdown reply.
                    ResponseData res = new ResponseData()
                    {
                        Judge = "finished" // 正規表現
                    };

                    // If the shutdown command fails, its exception propagates and replaces the
                    // error the caller was handling.
                    await cmd.RequestAndResponse(req, res);
                    JigLogManager.Instance.SetInfoAsync("ShutdownOnError End.");
                }
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        #endregion
    }
}
