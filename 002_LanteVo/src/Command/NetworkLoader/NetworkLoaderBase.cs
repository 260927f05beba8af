/*
 * Frames, sends and receives MessagePack commands over the connection held by
 * NetworkLoaderCommand, and checks the replies. A subclass supplies RequestDataSet to serialize a
 * request and ResponseDataSet to handle the final reply. RequestAndResponse calls the first,
 * prefixes the bytes with the marker-and-length header from AddPacketLength, writes them, and
 * reads a header and body back. While the reply status is "running", it hands over to
 * ResponseGetResult, which polls with GetResult requests until another status arrives, and the
 * last body read goes to ResponseDataSet. IsMatch and JudgeDiagCommandResponseStatus turn regex
 * mismatches into exceptions, and Connect, LoopConnect and Disconnect manage the connection the
 * exchanges use.
 */
using LanteVo.Common;
using LanteVo.Properties;
using MessagePack;
using MessagePack.Resolvers;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using static LanteVo.Common.JigCustomException;
using static LanteVo.Common.JigJsonNetworkLoader;
using static LanteVo.Common.JigNgDialogMsgMaker;
using static LanteVo.Common.JigNgDialogMsgMaker.Diag;

namespace LanteVo.Command.NetworkLoader
{
    internal abstract class NetworkLoaderBase
    {
        /// <summary>
        /// 要求用データセット
        /// </summary>
        protected abstract RequestDataSetDelegate RequestDataSet { get; }
        /// <summary>
        /// Called once per RequestAndResponse with the caller's request data; it returns only the
        /// MessagePack body, because AddPacketLength adds the header afterwards.
        /// </summary>
        protected delegate byte[] RequestDataSetDelegate(RequestData cmd);
        /// <summary>
        /// 応答用データセット
        /// </summary>
        protected abstract ResponseDataSetDelegate ResponseDataSet { get; }
        /// <summary>
        /// Gets the body of the final non-running reply, which is either the first reply or the
        /// last GetResult poll, together with the caller's ResponseData; anything it throws is
        /// wrapped by RequestAndResponse.
        /// </summary>
        protected delegate void ResponseDataSetDelegate(byte[] resMsgPack, ResponseData cmd);

        /// <summary>
        /// NetworkLoaderコマンドクラス
        /// </summary>
        protected NetworkLoaderCommand NetworkLoaderCommand { get; set; }
        /// <summary>
        /// GetResultのコマンド名称
        /// </summary>
        protected string GetResult { get { return "GetResult"; } }
        /// <summary>
        /// GetResultのコマンドバージョン
        /// </summary>
        protected uint GetResultVersion { get { return 1; } }
        /// <summary>
        /// GetResultのコマンド実行状態
        /// </summary>
        protected string RunningStatus { get { return "running"; } }
        /// <summary>
        /// 実行状態を問い合わせ間隔[ms]
        /// </summary>
        protected int PollingInterval { get { return 200; } }
        /// <summary>
        /// パケットデータの長さ(ASCII:"PacketLength")
        /// </summary>
        protected byte[] PacketLength { get { return new byte[] { 0x50, 0x61, 0x63, 0x6b, 0x65, 0x74, 0x4c, 0x65, 0x6e, 0x67, 0x74, 0x68, }; } }
        /// <summary>
        /// 送受信データの長さを表すデータの長さ
        /// </summary>
        protected int PacketDataLength { get { return 4; } }
        /// <summary>
        /// コマンドパラメータのログ出力最大値
        /// </summary>
        protected int ParameterLogMax { get { return 20; } }

        /// <summary>
        /// コマンドハンドラー
        /// </summary>
        /// <param name="networkLoaderCommand">コマンドクラス</param>
        public NetworkLoaderBase(NetworkLoaderCommand networkLoaderCommand)
        {
            NetworkLoaderCommand = networkLoaderCommand;
        }

        #region コマンド実行・応答
        /// <summary>
        /// 要求データ、応答データのセットを使ってコマンドを送受信する。
        /// </summary>
        /// <param name="reqData">要求用データ</param>
        /// <param name="resData">応答用データ</param>
        /// <returns></returns>
        public async Task RequestAndResponse(RequestData reqData, ResponseData resData)
        {
            string className = GetType().Name;
            string funcName = nameof(RequestAndResponse);

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            try
            {
                // The subclass delegate serializes the request, and the header is prepended here,
                // so the delegate must not frame the data itself.
                byte[] requestMsgPack = RequestDataSet(reqData);
                byte[] reqMsgPackWithLength = AddPacketLength(requestMsgPack);
                // コマンド送信
                await NetworkLoaderCommand.DataWriteAsync(reqMsgPackWithLength);

                // レスポンスデータ長取得
                byte[] resPacketHeaderData = await NetworkLoaderCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
                // Reads exactly 16 bytes (12 marker bytes plus a 4-byte length) and rejects the
                // reply unless the first 12 equal the marker, which stops a misaligned stream from
                // being read as a length.
                if (!PacketLength.SequenceEqual(resPacketHeaderData.Take(PacketLength.Length)))
                {
                    JigLogManager.Instance.SetErrorAsync("Response Header:" + resPacketHeaderData.ToByteString());
                    throw new ArgumentException("Response header data was wrong.");
                }
                // The length is sent most-significant byte first. For example, length bytes 00 00
                // 01 2C are reversed to 2C 01 00 00, which BitConverter reads as 300 on a
                // little-endian machine, so the next read takes 300 bytes.
                var resDataLength = BitConverter.ToInt32(resPacketHeaderData.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                JigLogManager.Instance.SetInfoAsync("Receive MessagePacket Size:" + resDataLength);

                // レスポンスデータ取得
                byte[] resMsgPack = await NetworkLoaderCommand.DataReadBinaryAsync(resDataLength);
                // Deserializes only into the generic ResponseCommandBlock to read Status and
                // Command; the subclass delegate parses the same bytes again into its own type.
                var resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resMsgPack, StandardResolverAllowPrivate.Instance);
                // A null Status throws here, and the exception is wrapped below.
                if (resultMsgPack.CommandBlock.Status.Equals(RunningStatus))
                {
                    // The reply's command name is sent as the GetResult target, and the polled
                    // body replaces resMsgPack, so ResponseDataSet never sees the "running" reply.
                    resMsgPack = await ResponseGetResult(resultMsgPack.CommandBlock.Command);
                }
                // レスポンスデータ判定
                ResponseDataSet(resMsgPack, resData);
            }
            catch (Exception ex)
            {
                // Every exception, including a JigCustomException raised by a delegate, is wrapped
                // in a new JigCustomException.
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }
        #endregion

        #region GetResult
        /// <summary>
        /// 指定したコマンドのGetResultを実行する。
        /// コマンド実行状態がrunningの間は、loopingしながら応答を待ち続ける。
        /// </summary>
        /// <param name="commandName">getResult対象のコマンド名</param>
        /// <returns>応答データ</returns>
        protected async Task<byte[]> ResponseGetResult(string commandName)
        {
            string className = GetType().Name;
            string funcName = nameof(ResponseGetResult);

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            try
            {
                // Overwritten on every poll; the loop always runs at least once because judge
                // starts false, so resMsgPack is never returned as null.
                var resultMsgPack = new ResponseMessagePackData<ResponseCommandBlock>();
                byte[] resMsgPack = null;

                // getResultリクエスト用MessagePackの作成
                var getCommandType = new CommandTypeParameter { GetCommandType = commandName };
                var reqGetResult = new RequestGetResult
                {
                    Command = GetResult,
                    CommandVersion = GetResultVersion,
                    Parameter = getCommandType
                };
                // Logs the GetResult parameter once before polling, not once per poll.
                ParameterLogOutput(getCommandType);

                // ポーリング
                bool judge = false;
                while (judge == false)
                {
                    // The delay comes before each send, including the first, so the first
                    // GetResult goes out at least 200 ms after the "running" reply.
                    await Task.Delay(PollingInterval);
                    // A new envelope is built on each pass, so each poll carries a fresh timestamp
                    // while the command block stays the same.
                    byte[] reqMsgPack = MessagePackSerializer.Serialize(CreateGetResultMessagePack(reqGetResult), StandardResolverAllowPrivate.Instance);
                    byte[] reqMsgPackWithLength = AddPacketLength(reqMsgPack);
                    // コマンド送信
                    await NetworkLoaderCommand.DataWriteAsync(reqMsgPackWithLength);

                    // レスポンスデータ長取得
                    byte[] resPacketHeaderData = await NetworkLoaderCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
                    JigLogManager.Instance.SetDebugAsync("Receive Packet Length:" + BitConverter.ToString(resPacketHeaderData).Replace("-", string.Empty));
                    if (!PacketLength.SequenceEqual(resPacketHeaderData.Take(PacketLength.Length)))
                    {
                        // The same marker check as in RequestAndResponse, but the bad header is
                        // logged only at debug level above.
                        throw new ArgumentException("Response header data was wrong.");
                    }
                    var resDataLength = BitConverter.ToInt32(resPacketHeaderData.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                    JigLogManager.Instance.SetInfoAsync("Receive MessagePacket Size:" + resDataLength);

                    // レスポンスデータ取得
                    resMsgPack = await NetworkLoaderCommand.DataReadBinaryAsync(resDataLength);
                    JigLogManager.Instance.SetDebugAsync("Receive MessagePack:" + BitConverter.ToString(resMsgPack).Replace("-", string.Empty));
                    // Every poll reply is parsed into the generic block only to read Status; the
                    // caller parses the returned bytes fully.
                    resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resMsgPack, StandardResolverAllowPrivate.Instance);
                    // running状態でなければ終了
                    if (!resultMsgPack.CommandBlock.Status.Equals(RunningStatus))
                    {
                        JigLogManager.Instance.SetInfoAsync("GetResult Status:" + resultMsgPack.CommandBlock.Status);
                        judge = true;
                    }
                }
                // Returns the raw body of the first poll whose status is not "running"; polling
                // has no count limit and stops only on such a status or an exception.
                return resMsgPack;
            }
            catch (JigCustomException)
            {
                // A JigCustomException passes through unchanged, while any other exception is
                // wrapped once.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }
        #endregion

        #region 送信データヘッダ追加
        /// <summary>
        /// 送信用バイナリにヘッダを付けて返す
        /// </summary>
        /// <param name="reqMsgPack">コマンドデータ</param>
        /// <returns>送信コマンドデータ</returns>
        protected byte[] AddPacketLength(byte[] reqMsgPack)
        {
            // 電文の大きさを指定byte数に指定してバイトに変換、なしRev
            byte[] intArray = BitConverter.GetBytes(reqMsgPack.Length);

            // データの大きさをデータの長さ(4byte)に指定して変換、ありRev
            byte[] PacketHeader = PacketLength.Concat(intArray.Reverse()).ToArray();

            // 新しいデータを生成
            var buf = new byte[PacketHeader.Length + reqMsgPack.Length];

            // 電文のヘッダ部を入れる
            Array.Copy(PacketHeader, 0, buf, 0, PacketHeader.Length);

            // 電文の最後に本文を入れる
            Array.Copy(reqMsgPack, 0, buf, PacketHeader.Length, reqMsgPack.Length);

            // For a 300-byte body the buffer holds the marker, then 00 00 01 2C (the length
            // reversed from BitConverter's order), then the body, 316 bytes in all. An empty body
            // gives only the 16-byte header with a length of zero.
            return buf;
        }
        #endregion

        #region コマンド要求データ生成
        /// <summary>
        /// MessagePackデータ生成メソッド
        /// </summary>
        /// <typeparam name="T">コマンドデータタイプ</typeparam>
        /// <param name="reqCmdBlock">要求用コマンドブロック</param>
        /// <returns>要求用MessagePackデータ</returns>
        protected RequestMessagePackData<T> CreateMessagePack<T>(T reqCmdBlock) where T : RequestCommandBlock
        {
            string className   = GetType().Name;
            string funcName    = nameof(CreateMessagePack);

            JigLogManager.Instance.SetDebugAsync($"{className}.{funcName} Start");

            // Local time is used, and "/" in a custom format string is replaced by the current
            // culture's date separator.
            DateTime dt = DateTime.Now;
            RequestMessagePackData<T> reqMsgPack = new RequestMessagePackData<T>();
            // uint.Parse throws on a null, non-numeric or out-of-range JigNumber, so a bad setting
            // fails before anything is sent.
            reqMsgPack.Header = new Header
            {
                ClientId = uint.Parse(JigFactoryIni.LineSettings.JigNumber),
                Timestamp = dt.ToString("yyyy/MM/dd HH:mm:ss")
            };
            // The command block is stored as given, without copying, so the serialized request
            // reflects its state at serialization time.
            reqMsgPack.CommandBlock = reqCmdBlock;

            JigLogManager.Instance.SetDebugAsync($"{className}.{funcName} End");
            return reqMsgPack;
        }
        /// <summary>
        /// GetResultのMessagePackデータ生成メソッド
        /// </summary>
        /// <param name="reqCmdName">要求用GetResultコマンドブロック</param>
        /// <returns>要求用MessagePackデータ</returns>
        protected RequestGetResultData CreateGetResultMessagePack(RequestGetResult reqCmdName)
        {
            string className   = GetType().Name;
            string funcName    = nameof(CreateGetResultMessagePack);

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            DateTime dt = DateTime.Now;
            var reqMsgPack = new RequestGetResultData();
            // Unlike CreateMessagePack, Convert.ToUInt32 returns 0 for a null JigNumber rather
            // than throwing; a non-numeric value still throws.
            reqMsgPack.Header = new Header
            {
                ClientId = Convert.ToUInt32(JigFactoryIni.LineSettings.JigNumber),
                Timestamp = dt.ToString("yyyy/MM/dd HH:mm:ss")
            };
            reqMsgPack.CommandBlock = reqCmdName;

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            return reqMsgPack;
        }
        #endregion

        #region 応答データのパターンマッチ判定
        /// <summary>
        /// 文字列の判定
        /// </summary>
        /// <param name="resData">応答データ</param>
        /// <param name="pattern">チェックする文字列</param>
        protected void IsMatch(string resData, string pattern)
        {
            // The pattern is a regular expression and is not anchored. For example, pattern "OK"
            // also matches "NOK" unless it is written as "^OK$".
            string judgeStr = "Judge match : " + resData + " / judge string : " + pattern;
            // A null resData or pattern makes Regex.IsMatch throw ArgumentNullException, which
            // propagates instead of the judgement exception.
            if (!System.Text.RegularExpressions.Regex.IsMatch(resData, pattern))
            {
                JigLogManager.Instance.SetErrorAsync("NG " + judgeStr);
                // This overload throws a plain ArgumentException with no NG type, while the named
                // overload below builds a dialog-ready JigCustomException.
                throw new ArgumentException("Judgement is false.");
            }
            JigLogManager.Instance.SetInfoAsync("OK " + judgeStr);
        }
        /// <summary>
        /// 文字列の判定
        /// </summary>
        /// <param name="name">検査名・項目など表示名</param>
        /// <param name="resData">応答データ</param>
        /// <param name="pattern">チェックする文字列</param>
        protected void IsMatch(string name, string resData, string pattern)
        {
            string judgeStr = name + " Judge match : " + resData + " / judge string : " + pattern;
            if (!System.Text.RegularExpressions.Regex.IsMatch(resData, pattern))
            {
                JigLogManager.Instance.SetErrorAsync("NG " + judgeStr);
                try
                {
                    // Throwing and then catching gives the ArgumentException a stack trace before
                    // it becomes the inner exception.
                    throw new ArgumentException("Judgement is false.");
                }
                catch (Exception ex)
                {
                    // Marked as a spec NG for the NetworkLoaderDiag command type; the command name
                    // comes from this runtime class.
                    JigCustomException jigEx = new JigCustomException(ex, CommandType.NetworkLoaderDiag, NgTypeIndex.SpecNg);
                    jigEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(this.GetType()));
                    (string itemName, string resultData) = JigNgDialogMsgMaker.Common.SpecJudge(name, resData, pattern);
                    jigEx.AddNgDialogIndividualMessage(itemName, resultData, true);
                    throw jigEx;
                }
            }
            JigLogManager.Instance.SetInfoAsync("OK " + judgeStr);
        }
        /// <summary>
        /// diagコマンドResponseデータの判定
        /// </summary>
        /// <param name="resCmdBlock">応答データ</param>
        /// <param name="pattern">チェックする文字列</param>
        protected void JudgeDiagCommandResponseStatus(ResponseCommandBlock resCmdBlock, string pattern)
        {
            // Only Status is matched against the pattern; CommandVersion and ErrorCode are used
            // just for the NG message.
            string judgeStr = GetType().Name + " Judge match : " + resCmdBlock.Status + " / judge string : " + pattern;
            if (!System.Text.RegularExpressions.Regex.IsMatch(resCmdBlock.Status, pattern))
            {
                JigLogManager.Instance.SetErrorAsync("NG " + judgeStr);
                try
                {
                    throw new ArgumentException("Judgement is false.");
                }
                catch (Exception ex)
                {
                    // This uses the response-status NG type, unlike the spec NG raised by the
                    // named IsMatch overload.
                    JigCustomException jigEx = new JigCustomException(ex, CommandType.NetworkLoaderDiag, NgTypeIndex.CommandResponseStatusNg);
                    jigEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(this.GetType()));
                    // ErrorCode may be null when the reply carries none, and it is passed on as
                    // is.
                    var itemList = JigNgDialogMsgMaker.Diag.GetDiagCommandResponse(resCmdBlock.CommandVersion, resCmdBlock.Status, resCmdBlock.ErrorCode);
                    jigEx.AddNgDialogIndividualMessage(itemList, true);
                    throw jigEx;
                }
            }
            JigLogManager.Instance.SetInfoAsync("OK " + judgeStr);
        }
        #endregion

        #region ログ出力
        /// <summary>
        /// コマンドパラメータのログ出力
        /// </summary>
        /// <param name="reqParam">パラメータ</param>
        protected void ParameterLogOutput(object reqParam)
        {
            // Newtonsoft ignores the MessagePack Key attributes, so the log shows C# property
            // names. For example, Depth null and Mode 1 logs {"Mode":1}.
            string request = JsonConvert.SerializeObject(reqParam, Formatting.None,
                                                         new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            JigLogManager.Instance.SetInfoAsync("Request data: " + request);
        }
        #endregion

        #region TCP系
        protected async Task Connect()
        {
            try
            {
                // Host and port are read inside the outer try, so a failure to read the settings
                // is wrapped without an NG type.
                string host = JigFactoryIni.NetworkSettings.Target.Ip;
                int port = Settings.Default.PortNetLoadDiag;
                try
                {
                    await NetworkLoaderCommand.Connect(host, port, true);
                }
                catch (Exception ex)
                {
                    // Only a failure of the connect call itself is tagged as a LAN connection NG.
                    throw new JigCustomException(ex, CommandType.NetworkLoaderDiag, NgTypeIndex.LanConnectNg);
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

        protected async Task LoopConnect()
        {
            try
            {
                string host = JigFactoryIni.NetworkSettings.Target.Ip;
                int port = Settings.Default.PortNetLoadDiag;
                // Connection attempts go through the retry helper; its error callback throws a
                // LAN-connection-NG JigCustomException when invoked.
                await JigRetryExecutor.RetryTimeDesignationErrorAsync(
                    async () => await NetworkLoaderCommand.Connect(host, port, true),
                    (ex) => { throw new JigCustomException(ex, CommandType.NetworkLoaderDiag, NgTypeIndex.LanConnectNg); },
                    null,
                    90000L
                );
            }
            catch (JigCustomException)
            {
                // A JigCustomException passes through as is; any other exception is wrapped once.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        protected async Task Disconnect()
        {
            try
            {
                // Task.Delay(0) returns an already-completed task, so the await does not yield and
                // the disconnect runs synchronously.
                await Task.Delay(0);
                NetworkLoaderCommand.Disconnect();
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

        #region コマンド共通クラス

        /// <summary>
        /// ポーリング用getResult共通クラス
        /// </summary>
        [MessagePackObject]
        public sealed class CommandTypeParameter
        {
            /// <summary>
            /// String keys make MessagePack write this object as a map, with getCommandType as its
            /// field name.
            /// </summary>
            [Key("getCommandType")]
            public string GetCommandType { get; set; }
        }
        #endregion

        #region コマンド共通要求/応答クラス
        /// <summary>
        /// 要求/応答データクラス
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMessagePackData<T> where T : RequestCommandBlock
        {
            /// <summary>
            /// The header and commandBlock keys form the outer map shared by every request and
            /// reply.
            /// </summary>
            [Key("header")]
            public Header Header { get; set; }
            [Key("commandBlock")]
            public T CommandBlock { get; set; }
        }

        /// <summary>
        /// A separate envelope is needed because RequestGetResult does not derive from
        /// RequestCommandBlock and so cannot satisfy the constraint of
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
        /// Replies are read into this envelope; T selects how much of the command block is parsed.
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
        /// Both requests and replies use this header; on requests ClientId comes from JigNumber and
        /// Timestamp from local time.
        /// </summary>
        [MessagePackObject]
        protected sealed class Header
        {
            [Key("clientId")]
            public uint ClientId { get; set; }
            [Key("timestamp")]
            public string Timestamp { get; set; }
        }

        /// <summary>
        /// Subclasses add a parameter key; the command name and version keys live here so every
        /// request carries them.
        /// </summary>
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
            /// Nullable, so a reply without an error code deserializes to null and is not logged as
            /// code 0.
            /// </summary>
            [Key("errorCode")]
            public int? ErrorCode { get; set; }
        }

        [MessagePackObject]
        protected class RequestGetResult
        {
            /// <summary>
            /// GetResult sends its own command name and version, and names the polled command
            /// inside Parameter.
            /// </summary>
            [Key("command")]
            public string Command { get; set; }
            [Key("commandVersion")]
            public uint CommandVersion { get; set; }
            [Key("parameter")]
            public CommandTypeParameter Parameter { get; set; }
        }
        #endregion
    }
}
