/*
 * Sends a GetLog diagnostic command to the device over the DIAG interface and saves the log file
 * the device returns, but only when the stored diagnostic error code matches the pattern given in
 * the request. The public method connects, writes a MessagePack request prefixed with a length
 * header, reads a fixed-size header to learn the body length, then reads and decodes the body,
 * fetching the final result while the device reports it is still running. The decoded reply is
 * status-checked and its log bytes are written through the shared log store. Any failure after
 * connecting runs the error shutdown, and once connected the finally block disconnects.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MessagePack;
using MessagePack.Resolvers;
using LanteVo.Common;
using JigJson = LanteVo.Common.JigJsonDiag;

namespace LanteVo.Command.Diag
{
    internal class GetLog : DiagBase
    {
        #region コンストラクタ
        /// <summary>
        /// GetLog クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="diagCommand">DiagCommand インスタンス</param>
        public GetLog(DiagCommand diagCommand) : base(diagCommand)
        {
        }
        #endregion
        /// <summary>request Data set</summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                // Reading this delegate property throws NotSupportedException, so this command is
                // driven only through GetLogRequestAndResponse and not through a delegate-based
                // path.
                throw new NotSupportedException();
            }
        }

        /// <summary>response Data set</summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                // Same as the request delegate: reading it throws.
                throw new NotSupportedException();
            }
        }

        #region パブリックメソッド

        /// <summary>
        /// GetLogのリクエストとレスポンスメソッドをします。
        /// </summary>
        /// <param name="reqData">JSONリクエスト情報</param>
        /// <param name="resData">JSONレスポンス情報</param>
        public async Task GetLogRequestAndResponse(JigJson.GetLogRequestData reqData, JigJson.ResponseData resData)
        {
            string className = GetType().Name;
            string funcName = "GetLogRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            // The stored code, formatted as eight lowercase hex digits, is the input and
            // reqData.ErrorCode is the regex pattern; a stored 0x1A gives "0000001a", which "1a"
            // or ".*" matches because the pattern is not anchored. On no match nothing is sent and
            // no End line is logged.
            if (Regex.IsMatch(JigStoreCmdResponse.Diag.ErrorCode.Data.ToString("x8"), reqData.ErrorCode))
            {
                try
                {
                    // DIAG-I/F接続処理を実行
                    await LoopConnect();
                }
                catch (Exception ex)
                {
                    // A failed connect is wrapped and rethrown before the try below starts, so
                    // neither the error shutdown nor the disconnect runs for it.
                    throw new JigCustomException(ex);
                }

                try
                {
                    // リクエスト側のデータを作成
                    var reqMsgPack = GetLogRequestDataSet(reqData);

                    // The body is prefixed with the header the device expects; the reply carries
                    // the same header, checked below.
                    var reqMsgPackWithLength = AddPacketLength(reqMsgPack);

                    // 送るデータ数を書き出し
                    await DiagCommand.DataWriteAsync(reqMsgPackWithLength);

                    //まずは送られてくるデータ数を確認する
                    byte[] b = await DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                    //先頭のヘッダーを確認して残りのデータ数を計算
                    if (!PacketLength.SequenceEqual(b.Take(PacketLength.Length)))
                    {
                        throw new ArgumentException("Response header data was wrong.");
                    }
                    // The length field after the header is byte-reversed before BitConverter reads
                    // it, so on a little-endian host the wire order is big-endian: bytes 00 00 01
                    // 2C give 300, the body size read next.
                    var resultLength = BitConverter.ToInt32(b.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                    JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + resultLength);

                    //先ほど求めた残りのデータ数を送ってもらう
                    byte[] resultMsgPack = await DiagCommand.DataReadBinaryAsync(resultLength);
                    // Decoded with the plain ResponseCommandBlock only to read Status and Command;
                    // the GetLog fields are decoded later from whichever bytes end up final.
                    var resultMsgPackData = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resultMsgPack, StandardResolverAllowPrivate.Instance);

                    if (resultMsgPackData.CommandBlock.Status.Equals(RunningStatus))
                    {
                        // While the device reports the running status, ResponseGetResult fetches
                        // the finished reply for the same command, and its bytes replace the first
                        // reply.
                        resultMsgPack = await ResponseGetResult(resultMsgPackData.CommandBlock.Command);
                    }

                    // JSONをそれに合わせて置き換える処理を記載
                    GetLogResponseDataSet(resultMsgPack, resData);
                }
                catch (Exception ex)
                {
                    // The error shutdown fills resData before the wrapped exception leaves; the
                    // finally block still disconnects afterwards.
                    await ShutdownOnError(resData);
                    throw new JigCustomException(ex);
                }
                finally
                {
                    // Logged before the disconnect so the End line appears even when disconnecting
                    // fails; an exception thrown from this finally block replaces any exception
                    // already propagating.
                    JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
                    try
                    {
                        //Diag通信終了
                        await Disconnect();
                    }
                    catch (Exception ex)
                    {
                        throw new JigCustomException(ex);
                    }
                }
            }
            else
            {
                JigLogManager.Instance.SetInfoAsync("Error code is not matched.");
            }
        }
        #endregion

        #region プライベートメソッド
        /// <summary>
        /// GetLogのリクエストメソッドを作成します。
        /// </summary>
        /// <param name="requestData">JSONのリクエスト</param>
        /// <returns>バイト配列（Diagのリクエスト）</returns>
        private byte[] GetLogRequestDataSet(JigJson.GetLogRequestData requestData)
        {
            var className = GetType().Name;
            // The command name sent is the runtime class name, "GetLog" here; Convert.ToUInt32
            // throws if CommandVersion can't become an unsigned 32-bit value, which the caller
            // turns into the error shutdown.
            var newReqCommandBlock = new RequestMsgPackCmdBlock
            {
                Command = className,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };

            // Requests are serialized with the contractless resolver, while replies are read with
            // StandardResolverAllowPrivate.
            return MessagePackSerializer.Serialize(CreateMessagePack(newReqCommandBlock), ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// JSONのレスポンスを作成します。
        /// </summary>
        /// <param name="msgPack">バイト配列（Diagのレスポンス）</param>
        /// <param name="responseData">JSONのレスポンス</param>
        private void GetLogResponseDataSet(byte[] msgPack, JigJson.ResponseData responseData)
        {
            // Starts as an empty instance so the catch blocks can pass it to ErrorCodeOutput even
            // when deserialization fails; its CommandBlock is then null and the null-conditional
            // check there skips the code.
            ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                // The status check runs before OutputFile, so a log file is saved only after the
                // check returns without throwing.
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);

                // Status 判定処理
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                // ファイルに解凍した内容を出力
                OutputFile(resultMsgPack);
            }
            catch (JigCustomException)
            {
                // Error Code 判定処理
                ErrorCodeOutput(resultMsgPack);
                // A JigCustomException from the status check or file output is rethrown unchanged
                // after the error code is reported.
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(resultMsgPack);
                // Any other exception is treated as a parse failure: reported, logged with its
                // text, then wrapped.
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
		/// エラーコードのアウトプットメソッドです。
		/// </summary>
		/// <param name="resultMsgPack">結果のmsgpack</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // errorDetail stays empty because this reply has no detail codes; num stays empty when
            // the device sent no code, and SetErrorPrintDetail is still called.
            var num = string.Empty;
            string errorDetail = string.Empty;
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // For example a code of 31 becomes "0x0000001f"; the log line below writes the
                // digits without the prefix.
                num = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            JigExtensions.SetErrorPrintDetail(num, errorDetail);
        }

        /// <summary>
        /// レスポンス解析後のファイル出力処理
        /// </summary>
        /// <param name="resultMsgPack">レスポンス解析結果</param>
        private void OutputFile(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // ファイル出力
            string file = string.Empty;
            byte[] bytes = null;

            // The file is saved only when both the name and the bytes are present; otherwise
            // nothing is written and no error is raised.
            if (resultMsgPack.CommandBlock.Parameter.LsiDiagLogFilename != null && resultMsgPack.CommandBlock.Parameter.LsiDiagLog != null)
            {
                // Path.GetFileName drops any directory part the device sent, so "logs/lsi.bin" is
                // passed to Save as "lsi.bin".
                file = Path.GetFileName(resultMsgPack.CommandBlock.Parameter.LsiDiagLogFilename);
                bytes = resultMsgPack.CommandBlock.Parameter.LsiDiagLog;
                JigLogManager.Instance.SetInfoAsync("LogFile:" + file);
                // Fully qualified because the enclosing class is also named GetLog; the short name
                // would resolve to this command class.
                LanteVo.Common.Log.GetLog.Instance.Save(file, bytes);
            }
        }
        #endregion

        #region メッセージパック クラス
        /// <summary>パラメーターのパック</summary>
        [MessagePackObject]
        public sealed class ResponseParameter
        {
            /// <summary>パック情報「LsiDiagLogFilename」</summary>
            [Key("lsiDiagLogFilename")]
            public string LsiDiagLogFilename { get; set; }
            /// <summary>パック情報「LsiDiagLog」</summary>
            [Key("lsiDiagLog")]
            public byte[] LsiDiagLog { get; set; }
        }
        /// <summary>リクエストコマンドブロックのパック</summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        /// <summary>レスポンスコマンドブロックのパック</summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>パック情報「Parameter」</summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }

        #endregion
    }
}
