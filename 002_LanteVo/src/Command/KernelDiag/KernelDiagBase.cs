/*
 * Runs the shared request/response cycle for board diagnostic commands over the KernelDiagCommand
 * connection. A subclass supplies RequestDataSet to turn a RequestData into MessagePack bytes, and
 * ResponseDataSet to fill a ResponseData from the reply. RequestAndResponse frames the request
 * with AddPacketLength, writes it and reads a framed reply; if the reply's status is "running", it
 * hands over to ResponseGetResult, which polls with GetResult requests until the status changes.
 * Every frame sent or read is the PacketLength marker bytes, then a 4-byte size in reversed
 * BitConverter order, then the MessagePack body. IsMatch and JudgeDiagCommandResponseStatus turn
 * regex mismatches into JigCustomException, while Connect, LoopConnect and Disconnect manage the
 * one connection all calls share.
 */
using LanteVo.Common;
using MessagePack;
using MessagePack.Resolvers;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static LanteVo.Common.JigJsonKernelDiag;

namespace LanteVo.Command.KernelDiag
{
    /// <summary>
    /// 基板性能診断ベースクラス
    /// </summary>
    internal abstract class KernelDiagBase
    {
        #region プロパティ
        /// <summary>基板性能診断コマンド制御クラス</summary>
        protected KernelDiagCommand KernelDiagCommand { get; set; }
        /// <summary>基板性能診断GetResultコマンド名</summary>
        protected string GetResult { get { return "GetResult"; } }
        /// <summary>基板性能診断GetResultコマンドバージョン</summary>
        protected uint GetResultVersion { get { return 1; } }
        /// <summary>基板性能診断ステータス（Running）</summary>
        protected string RunningStatus { get { return "running"; } }
        /// <summary>基板性能診断処理実行ポーリング間隔(ms)</summary>
        protected int PollingInterval { get { return 200; } }
        /// <summary>基板性能診断メッセージパケットサイズのデータ</summary>
        protected byte[] PacketLength { get { return new byte[] { 0x50, 0x61, 0x63, 0x6B, 0x65, 0x74, 0x4C, 0x65, 0x6E, 0x67, 0x74, 0x68 }; } }
        /// <summary>基板性能診断メッセージパケットサイズ長</summary>
        protected int PacketDataLength { get { return 4; } }
        #endregion

        #region 抽象メンバ
        /// <summary>リクエストデータセット</summary>
        protected abstract RequestDataSetDelegate RequestDataSet { get; }
        /// <summary>レスポンスデータセット</summary>
        protected abstract ResponseDataSetDelegate ResponseDataSet { get; }

        /// <summary>リクエストデータセットデリゲート</summary>
        /// <param name="cmd">JSONファイルに記入されているコマンド情報とその設定値情報</param>
        /// <returns>基板性能診断コマンドにセットするMessagePackバイナリデータ</returns>
        protected delegate byte[] RequestDataSetDelegate(RequestData cmd);
        /// <summary>レスポンスデータセットデリゲート</summary>
        /// <param name="resMsgPack">基板性能診断レスポンスMessagePackデータ</param>
        /// <param name="cmd">基板性能診断レスポンスMessagePackデータからpackしたデータを書き込む領域。</param>
        protected delegate void ResponseDataSetDelegate(byte[] resMsgPack, ResponseData cmd);

        /// <summary>コマンドタイプパラメータクラス</summary>
        [MessagePackObject(keyAsPropertyName: false)]
        public sealed class CommandTypeParameter
        {
            /// <summary>コマンドタイプ</summary>
            [Key("getCommandType")]
            public string GetCommandType { get; set; }
        }
        /// <summary>基板性能診断リクエストパケットメッセージパック（コマンドタイプ使用）</summary>
        /// <typeparam name="T">RequestCommandBlockの子クラス</typeparam>
        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class RequestMessagePackData<T> where T : RequestCommandBlock
        {
            /// <summary>ヘッダー情報</summary>
            [Key("header")]
            public Header Header { get; set; }
            /// <summary>コマンドブロック</summary>
            [Key("commandBlock")]
            public T CommandBlock { get; set; }
        }
        /// <summary>基板性能診断GetResultリクエストパケットメッセージパック（コマンドタイプ未使用）</summary>
        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class RequestGetResultData
        {
            /// <summary>ヘッダー情報</summary>
            [Key("header")]
            public Header Header { get; set; }
            /// <summary>コマンドブロック</summary>
            [Key("commandBlock")]
            public RequestGetResult CommandBlock { get; set; }
        }
        /// <summary>基板性能診断レスポンスパケットメッセージパック（コマンドタイプ使用）</summary>
        /// <typeparam name="T">ResponseCommandBlockの子クラス</typeparam>
        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class ResponseMessagePackData<T> where T : ResponseCommandBlock
        {
            /// <summary>ヘッダー情報</summary>
            [Key("header")]
            public Header Header { get; set; }
            /// <summary>コマンドブロック</summary>
            [Key("commandBlock")]
            public T CommandBlock { get; set; }
        }

        /// <summary>基板性能診断メッセージパックヘッダー情報</summary>
        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class Header
        {
            /// <summary>クライアントID</summary>
            [Key("clientId")]
            public uint ClientId { get; set; }
            /// <summary>クライアントタイムスタンプ({yyyy/MM/dd HH:mm:ss})</summary>
            [Key("timestamp")]
            public string Timestamp { get; set; }
        }

        /// <summary>基板性能診断コマンドリクエストコマンドブロック</summary>
        [MessagePackObject(keyAsPropertyName: false)]
        protected class RequestCommandBlock
        {
            /// <summary>コマンド名</summary>
            [Key("command")]
            public string Command { get; set; }
            /// <summary>コマンドバージョン</summary>
            [Key("commandVersion")]
            public uint CommandVersion { get; set; }
        }
        /// <summary>基板性能診断コマンドレスポンスコマンドブロック</summary>
        [MessagePackObject(keyAsPropertyName: false)]
        protected class ResponseCommandBlock
        {
            /// <summary>コマンド名</summary>
            [Key("command")]
            public string Command { get; set; }
            /// <summary>コマンドバージョン</summary>
            [Key("commandVersion")]
            public uint CommandVersion { get; set; }
            /// <summary>コマンドステータス</summary>
            [Key("status")]
            public string Status { get; set; }
            /// <summary>エラーコード</summary>
            [Key("errorCode")]
            public int? ErrorCode { get; set; }
        }
        /// <summary>基板性能診断コマンドリクエストコマンドブロック（GetResult使用）</summary>
        [MessagePackObject(keyAsPropertyName: false)]
        protected class RequestGetResult
        {
            /// <summary>コマンド名</summary>
            [Key("command")]
            public string Command { get; set; }
            /// <summary>コマンドバージョン</summary>
            [Key("commandVersion")]
            public uint CommandVersion { get; set; }
            /// <summary>コマンドタイプパラメータ</summary>
            [Key("parameter")]
            public CommandTypeParameter Parameter { get; set; }
        }
        #endregion

        /// <summary>基板性能診断クラスのコンストラクタ</summary>
        public KernelDiagBase(KernelDiagCommand kernelDiagCommand)
        {
            // Every write, read, connect and disconnect in this class goes through this object; a
            // null argument is accepted here and only fails at the first call that uses it.
            KernelDiagCommand = kernelDiagCommand;
        }

        /// <summary>基板性能診断コマンド実行及びレスポンス処理</summary>
        /// <param name="reqData">JsonData.ExternalCommand JsonFileにある基板性能診断コマンド情報</param>
        /// <param name="resData">基板性能コマンドレスポンス結果が設定された値</param>
        public async Task RequestAndResponse(RequestData reqData, ResponseData resData)
        {
            // The runtime type name is used rather than KernelDiagBase, so log lines name the
            // concrete diagnostic subclass.
            String className = this.GetType().Name;
            String funcName = "RequestAndResponse";

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            // Any failure in encoding, I/O, header checks or decoding, including a
            // JigCustomException from ResponseGetResult, is wrapped into a new JigCustomException
            // by the catch below.
            try
            {
                //requestメッセージパック化
                byte[] reqMsgPack = RequestDataSet(reqData);

                //メッセージパックにパケットサイズを付け加える
                byte[] reqMsgPackPacket = AddPacketLength(reqMsgPack);

                //基板性能診断コマンド実行
                await KernelDiagCommand.DataWriteAsync(reqMsgPackPacket);

                //応答データ無しでステータスがRunningだった場合、継続的にGetResultを実行する
                //応答メッセージパック読込(ヘッダーパケットデータ部分ループ読込)
                byte[] resPacket = await KernelDiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
                // The reply is read in two steps: first exactly the marker plus the 4 size bytes,
                // then the body. The first PacketLength.Length bytes must equal the marker byte
                // for byte before any size is trusted.
                if (!PacketLength.SequenceEqual(resPacket.Take(PacketLength.Length)))
                {
                    JigLogManager.Instance.SetErrorAsync($"Response Header:{resPacket.ToByteString()}");
                    throw new System.ArgumentException("Response header data was wrong.");
                }
                //受信パケットサイズからレスポンスメッセージパックを読込
                int resMsgPackSize = BitConverter.ToInt32(resPacket.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                // The 4 bytes after the marker are reversed before BitConverter.ToInt32, which
                // undoes the reversal in AddPacketLength. For example, received bytes 00 00 01 2C
                // become 2C 01 00 00 and decode to 300 on a little-endian host, so the next read
                // asks for 300 bytes.
                JigLogManager.Instance.SetInfoAsync($"Receive MessagePacket Size:{resMsgPackSize}");
                // A first size byte of 0x80 or more decodes to a negative Int32 and is rejected
                // here; zero passes and leads to an empty body read.
                if (resMsgPackSize < 0)
                {
                    JigLogManager.Instance.SetErrorAsync($"Response Header:{resPacket.ToByteString()}");
                    throw new System.ArgumentException("Response packet size was wrong.");
                }
                //応答メッセージパック読込(メッセージパックデータ部分読込)
                byte[] resMsgPack = await KernelDiagCommand.DataReadBinaryAsync(resMsgPackSize);
                // Only the common header and command block fields are decoded, which is enough to
                // read Status and Command. The raw bytes, not this object, are what later go to
                // ResponseDataSet.
                var tempPacketData = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resMsgPack, StandardResolverAllowPrivate.Instance);
                // The comparison is exact and case-sensitive, so any status other than "running"
                // is passed straight on. A null Status throws here and is wrapped by the catch.
                if (tempPacketData.CommandBlock.Status.Equals(RunningStatus))
                {
                    // The reply's Command name becomes the GetResult parameter. The final
                    // non-running reply then replaces resMsgPack, so ResponseDataSet sees the
                    // finished result and not the interim one.
                    resMsgPack = await ResponseGetResult(tempPacketData.CommandBlock.Command);
                }
                // ResponseDataSet gets the body without the frame header and does its full decode
                // into resData.
                ResponseDataSet(resMsgPack, resData);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on success and failure alike, so each Start log line has a matching End.
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>基板性能診断GetResultコマンド検索</summary>
        /// <param name="commandName">コマンド名</param>
        /// <returns>基板性能診断レスポンスMessagePackデータ</returns>
        protected async Task<byte[]> ResponseGetResult(string commandName)
        {
            String className = this.GetType().Name;
            String funcName = "ResponseGetResult";

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            try
            {
                // Only an initial value; it is replaced by the decode on every loop pass.
                ResponseMessagePackData<ResponseCommandBlock> resMsgPackData = new ResponseMessagePackData<ResponseCommandBlock>();
                // Holds the last body received, which is the value returned once the loop ends.
                byte[] resMsgPack = null;

                //パラメータ
                CommandTypeParameter param = new CommandTypeParameter
                {
                    GetCommandType = commandName,
                };
                //コマンドブロック
                RequestGetResult reqGetResult = new RequestGetResult
                {
                    Command = GetResult,
                    CommandVersion = GetResultVersion,
                    Parameter = param,
                };

                // The parameter is logged once as JSON, not once per poll.
                ParameterLogOutput(param);
                var judge = false;//GetResultステータスがrunningでは無いかのループ脱出判定
                // The loop has no iteration limit or timeout. It ends only when a reply's status
                // is not "running" or when an exception leaves the method. Each pass first waits
                // PollingInterval, then builds a fresh request through CreateGetResultMessagePack,
                // so every poll carries a new timestamp while reusing the same reqGetResult block.
                // Example: three "running" replies followed by a final one means four requests and
                // at least four 200 ms waits.
                while (!judge)
                {
                    //ポーリング間隔
                    await Task.Delay(PollingInterval);

                    //基板性能診断リクエストメッセージパック化
                    byte[] reqMsgPack = MessagePackSerializer.Serialize(CreateGetResultMessagePack(reqGetResult), StandardResolverAllowPrivate.Instance);
                    //メッセージパックにパケットサイズを付け加える
                    byte[] reqMsgPackPacket = AddPacketLength(reqMsgPack);

                    //基板性能診断コマンド実行
                    await KernelDiagCommand.DataWriteAsync(reqMsgPackPacket);

                    //応答データ無しでステータスがRunningだった場合、継続的にGetResultを実行する
                    //応答メッセージパック読込(ヘッダーパケットデータ部分ループ読込)
                    byte[] resPacket = await KernelDiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
                    // The header is logged as continuous hex before it is checked, so a bad header
                    // shows in the log even though the error below does not repeat it.
                    JigLogManager.Instance.SetInfoAsync($"Receive Packet Length:{System.BitConverter.ToString(resPacket).Replace("-", string.Empty)}");
                    if (!PacketLength.SequenceEqual(resPacket.Take(PacketLength.Length)))
                    {
                        JigLogManager.Instance.SetErrorAsync("Response header data was wrong.");
                        throw new ArgumentException("Response header data was wrong.");
                    }
                    //受信パケットサイズからレスポンスメッセージパックを読込
                    int resMsgPackSize = BitConverter.ToInt32(resPacket.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                    // The size is parsed as in RequestAndResponse; here it is logged at debug
                    // level rather than info.
                    JigLogManager.Instance.SetDebugAsync($"Receive MessagePacket Size:{resMsgPackSize}");
                    if (resMsgPackSize < 0)
                    {
                        JigLogManager.Instance.SetErrorAsync("Response packet size was wrong.");
                        throw new ArgumentException("Response packet size was wrong.");
                    }
                    //応答メッセージパック読込(メッセージパックデータ部分読込)
                    resMsgPack = await KernelDiagCommand.DataReadBinaryAsync(resMsgPackSize);
                    JigLogManager.Instance.SetDebugAsync($"Receive MessagePack:{System.BitConverter.ToString(resMsgPack).Replace("-", string.Empty)}");

                    resMsgPackData = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resMsgPack, StandardResolverAllowPrivate.Instance);
                    // The loop stops at the first status other than "running", whatever it is, and
                    // that reply's bytes are returned. Testing whether the final status means
                    // success is not done here; JudgeDiagCommandResponseStatus is the helper in
                    // this class that checks a status against a pattern.
                    if (!resMsgPackData.CommandBlock.Status.Equals(RunningStatus))
                    {
                        JigLogManager.Instance.SetInfoAsync($"GetResult Status:{resMsgPackData.CommandBlock.Status}");
                        judge = true;
                    }
                }
                return resMsgPack;
            }
            catch (JigCustomException)
            {
                // Exceptions that are already JigCustomException pass through unchanged, so they
                // are not nested twice; anything else is wrapped below.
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

        /// <summary> 基板性能診断メッセージパックにパケットサイズを付け加える </summary>
        /// <param name="reqMsgPack"> 基板性能診断コマンドリクエストメッセージパック </param>
        /// <returns> メッセージパックにパケットサイズを付加したもの </returns>
        protected byte[] AddPacketLength(byte[] reqMsgPack)
        {
            // GetBytes gives the Int32 length in host byte order, and reversing it puts the most
            // significant byte first on a little-endian host. Example: a 300-byte body gives 2C 01
            // 00 00, reversed to 00 00 01 2C. The frame is then the marker, those 4 bytes and the
            // 300 body bytes, which is PacketLength.Length + 304 bytes in total.
            byte[] size = BitConverter.GetBytes(reqMsgPack.Length);
            byte[] reqPacket = PacketLength.Concat(size.Reverse()).ToArray();
            // The buffer is sized exactly to the header plus the body; the two copies fill it with
            // no gap.
            byte[] reqMsgPackPacket = new byte[reqPacket.Length + reqMsgPack.Length];
            Array.Copy(reqPacket, 0, reqMsgPackPacket, 0, reqPacket.Length);
            Array.Copy(reqMsgPack, 0, reqMsgPackPacket, reqPacket.Length, reqMsgPack.Length);

            return reqMsgPackPacket;
        }

        /// <summary>基板性能診断リクエストパケットメッセージパック作成（コマンドタイプ使用）</summary>
        /// <typeparam name="T">RequestCommandBlockの子クラス</typeparam>
        /// <param name="reqCmdBlock">コマンドブロック</param>
        /// <returns>基板性能診断リクエストパケットメッセージパッククラス</returns>
        protected RequestMessagePackData<T> CreateMessagePack<T>(T reqCmdBlock) where T : RequestCommandBlock
        {
            String className = this.GetType().Name;
            String funcName = "CreateMessagePack";

            // This variant is called with a subclass's own command block type and logs at debug
            // level, unlike the GetResult variant.
            JigLogManager.Instance.SetDebugAsync($"{className}.{funcName} Start");

            // The timestamp uses local time with no offset. In a .NET custom format string, "/"
            // and ":" are the culture's date and time separators, so the exact characters follow
            // the current culture.
            DateTime now = DateTime.Now;

            // Convert.ToUInt32 throws here if JigNumber cannot convert to a uint, so no request
            // can be built.
            RequestMessagePackData<T> reqPacketData = new RequestMessagePackData<T>
            {
                Header = new Header
                {
                    ClientId = Convert.ToUInt32(JigFactoryIni.LineSettings.JigNumber),
                    Timestamp = now.ToString("yyyy/MM/dd HH:mm:ss"),
                },
                CommandBlock = reqCmdBlock,
            };
            JigLogManager.Instance.SetDebugAsync($"{className}.{funcName} End");

            return reqPacketData;
        }

        /// <summary>基板性能診断GetResultリクエストパケットメッセージパック作成（コマンドタイプ未使用）</summary>
        /// <param name="reqCmdName">基板性能診断GetResultコマンドブロック</param>
        /// <returns>基板性能診断リクエストパケットメッセージパッククラス</returns>
        protected RequestGetResultData CreateGetResultMessagePack(RequestGetResult reqCmdName)
        {
            String className = this.GetType().Name;
            String funcName = "CreateGetResultMessagePack";

            // This runs once per poll, so its Start and End info lines repeat for every GetResult
            // request.
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            DateTime now = DateTime.Now;

            // The header is built the same way as in CreateMessagePack. It wraps the given
            // RequestGetResult block, whose command block carries a parameter instead of deriving
            // from RequestCommandBlock.
            RequestGetResultData reqPacketData = new RequestGetResultData
            {
                Header = new Header
                {
                    ClientId = Convert.ToUInt32(JigFactoryIni.LineSettings.JigNumber),
                    Timestamp = now.ToString("yyyy/MM/dd HH:mm:ss"),
                },
                CommandBlock = reqCmdName,
            };
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");

            return reqPacketData;
        }

        #region 基板性能診断レスポンス結果判定
        /// <summary>基板性能診断Response判定処理</summary>
        /// <param name="resData">レスポンス結果の値</param>
        /// <param name="pattern">判定に使用する正規表現やXPATH式が記入されている文字、またMACアドレスなど</param>
        protected void IsMatch(string resData, string pattern)
        {
            string comparisonCondition = $"Judge match : {resData} / judge string : {pattern}";
            // Regex.IsMatch searches anywhere in resData, so an unanchored pattern like "OK" also
            // matches "NOK"; ^ and $ are needed to require the whole value. A null resData or
            // pattern throws ArgumentNullException, and an invalid pattern throws
            // ArgumentException, neither of them caught here.
            if (!Regex.IsMatch(resData, pattern))
            {
                JigLogManager.Instance.SetErrorAsync($"NG {comparisonCondition}");
                // This overload throws a plain ArgumentException with no NG dialog details; the
                // named overload below attaches them.
                throw new ArgumentException($"Judgement is false.");
            }
            JigLogManager.Instance.SetInfoAsync($"OK {comparisonCondition}");
        }
        /// <summary>基板性能診断Response判定処理 (データ名付き)</summary>
        /// <param name="resData">レスポンス結果の値</param>
        /// <param name="pattern">判定に使用する正規表現やXPATH式が記入されている文字、またMACアドレスなど</param>
        /// <param name="name">データ名</param>
        protected void IsMatch(string name, string resData, string pattern)
        {
            string comparisonCondition = $"{name} Judge match : {resData} / judge string : {pattern}";
            if (!Regex.IsMatch(resData, pattern))
            {
                JigLogManager.Instance.SetErrorAsync($"NG {comparisonCondition}");
                // Throwing and catching at once gives the ArgumentException a populated stack
                // trace before it becomes the inner exception of the SpecNg JigCustomException.
                try
                {
                    throw new ArgumentException($"Judgement is false.");
                }
                catch (Exception ex)
                {
                    //Ngメッセージ生成/セット
                    JigCustomException ngEx = new JigCustomException(
                            ex,
                            JigCustomException.CommandType.KernelDiag,
                            JigCustomException.NgTypeIndex.SpecNg
                        );
                    // The command name comes from the concrete runtime type. SpecJudge builds a
                    // pair from the data name, received value and pattern, and its two items are
                    // passed on as the dialog message.
                    ngEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(GetType()));
                    var message = JigNgDialogMsgMaker.Common.SpecJudge(name, resData, pattern);
                    ngEx.AddNgDialogIndividualMessage(message.Item1, message.Item2, true);
                    throw ngEx;
                }
            }
            JigLogManager.Instance.SetInfoAsync($"OK {comparisonCondition}");
        }
        /// <summary>基板性能診断Response遅延処理結果判定処理</summary>
        /// <param name="resCmdBlock">コマンドレスポンス</param>
        /// <param name="pattern">判定に使用する正規表現が記入されている文字</param>
        protected void JudgeDiagCommandResponseStatus(ResponseCommandBlock resCmdBlock, string pattern)
        {
            // Status is tested with the same unanchored search as IsMatch. On a mismatch, the
            // error is classified as CommandResponseStatusNg rather than SpecNg.
            string comparisonCondition = $"{GetType().Name} Judge match : {resCmdBlock.Status} / judge string : {pattern}";
            if (!Regex.IsMatch(resCmdBlock.Status, pattern))
            {
                JigLogManager.Instance.SetErrorAsync($"NG {comparisonCondition}");
                //Ngメッセージ生成/セット
                try
                {
                    throw new ArgumentException($"Judgement is false.");
                }
                catch (Exception ex)
                {
                    JigCustomException ngEx = new JigCustomException(
                        ex,
                        JigCustomException.CommandType.KernelDiag,
                        JigCustomException.NgTypeIndex.CommandResponseStatusNg
                    );
                    ngEx.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(GetType()));
                    // The dialog text is built from the block's CommandVersion, Status and
                    // ErrorCode; ErrorCode is nullable, so null is passed when the reply has none.
                    var message = JigNgDialogMsgMaker.Diag.GetDiagCommandResponse(resCmdBlock.CommandVersion, resCmdBlock.Status, resCmdBlock.ErrorCode);
                    ngEx.AddNgDialogIndividualMessage(message, true);
                    throw ngEx;
                }

            }
            JigLogManager.Instance.SetInfoAsync($"OK {comparisonCondition}");
        }
        #endregion

        /// <summary>リクエストパラメタのログ出力</summary>
        /// <param name="reqParam">リクエストパラメータ</param>
        protected void ParameterLogOutput(Object reqParam)
        {
            // Null properties are left out and no indentation is used. For example, a
            // CommandTypeParameter with GetCommandType "X" logs as {"GetCommandType":"X"}, while
            // one with null logs as {}. The JSON names are the C# property names, not the
            // MessagePack keys.
            var reqData = JsonConvert.SerializeObject(reqParam, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            JigLogManager.Instance.SetInfoAsync($"Request data: {reqData}");
        }

        #region Connect/Disconnect
        /// <summary>基板性能診断コマンド Connectメソッド</summary>
        protected async Task Connect()
        {
            try
            {
                // The host comes from the factory ini network settings and the port from
                // application settings; failures reading either are wrapped by the outer catch.
                string host = JigFactoryIni.NetworkSettings.Target.Ip;
                int port = Properties.Settings.Default.PortKernelDiag;

                try
                {
                    // Any connect failure is classified here as LanConnectNg.
                    await KernelDiagCommand.Connect(host, port, true);

                }
                catch (Exception ex)
                {
                    throw new JigCustomException(
                        ex,
                        JigCustomException.CommandType.KernelDiag,
                        JigCustomException.NgTypeIndex.LanConnectNg
                    );
                }
            }
            catch (JigCustomException)
            {
                // Rethrowing unchanged keeps the LanConnectNg classification set by the inner
                // catch.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>基板性能診断コマンド LoopConnectメソッド</summary>
        protected async Task LoopConnect()
        {
            try
            {
                string host = JigFactoryIni.NetworkSettings.Target.Ip;
                int port = Properties.Settings.Default.PortKernelDiag;

                // The same Connect call is repeated through JigRetryExecutor, with null and 90000L
                // passed as its last two arguments. The error callback turns the failure into a
                // LanConnectNg JigCustomException, as Connect does.
                await JigRetryExecutor.RetryTimeDesignationErrorAsync(
                    async () => await KernelDiagCommand.Connect(host, port, true),
                    ex =>
                    {
                        throw new JigCustomException(
                            ex,
                            JigCustomException.CommandType.KernelDiag,
                            JigCustomException.NgTypeIndex.LanConnectNg
                        );
                    }
                    , null
                    , 90000L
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

        /// <summary>基板性能診断コマンド Disconnectメソッド</summary>
        protected async Task Disconnect()
        {
            try
            {
                // Task.Delay(0) returns an already completed task, so execution continues at once
                // into the synchronous Disconnect call.
                await Task.Delay(0);
                KernelDiagCommand.Disconnect();

            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any disconnect failure leaves as a JigCustomException, matching the other
                // connection methods.
                throw new JigCustomException(ex);
            }
        }
        #endregion
    }
}
