/*
 * Sends one Abort diagnostic command over the DiagCommand link and records the outcome in the
 * caller's ResponseData. AbortRequestAndResponse connects first. It then builds the request with
 * AbortRequestDataSet, prefixes it with the packet marker and size, and writes it. Next it reads a
 * fixed-size header followed by a MessagePack body of the announced size. If that reply reports
 * RunningStatus, the final bytes are fetched with ResponseGetResult before AbortResponseDataSet
 * parses them, and ErrorCodeOutput logs any device error code on failure. Once connecting has
 * succeeded, a finally block closes the connection.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using log4net;
using MessagePack;
using static LanteVo.Common.JigJsonDiag;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// 診断処理中断クラス
    /// </summary>
    class Abort : DiagBase
    {
        public Abort(DiagCommand diagCommand) : base(diagCommand) { }

        /// <summary>
        /// Returns no request-builder delegate, because this class assembles, sends and parses
        /// everything itself in AbortRequestAndResponse.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get { return null; }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get { return null; }
        }
        
        /// <summary>
        /// AbortRequestコマンドリクエスト・レスポンス処理
        /// </summary>
        /// <param name="reqData">リクエストデータ</param>
        /// <param name="resData">レスポンスデータ</param>
        public async Task AbortRequestAndResponse(AbortRequestData reqData, ResponseData resData)
        {
            string className = this.GetType().Name;
            string funcName = "AbortRequestAndResponse";

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            // ループ接続
            try
            {
                // A connect failure is wrapped and thrown from here, outside the try below. For
                // that failure neither ShutdownOnError nor the Disconnect in the finally block
                // runs, and no End log line is written.
                await this.LoopConnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

            // Every failure from here to the end of parsing lands in the catch below. That
            // includes a CommandVersion that Convert.ToUInt32 rejects, such as a negative number,
            // and the JigCustomException from AbortResponseDataSet, which is wrapped once more.
            try
            {
                // リクエストデータセット
                byte[] responseData = AbortRequestDataSet(reqData);

                // データの先頭にメッセージパケットサイズを付加する
                byte[] sendData = AddPacketLength(responseData);

                // リクエスト送信
                await this.DiagCommand.DataWriteAsync(sendData);

                // レスポンス待受
                byte[] streamDataHeader = await this.DiagCommand.DataReadBinaryAsync((PacketLength.Length + PacketDataLength));
                // The header must open with the exact PacketLength bytes. The PacketDataLength
                // bytes after them give the body size, most significant byte first. Reversing them
                // suits BitConverter.ToInt32 on a little-endian host: a four-byte field 00 00 01
                // 2C becomes 2C 01 00 00 and yields 300.
                if (!PacketLength.SequenceEqual(streamDataHeader.Take(PacketLength.Length)))
                {
                    throw new ArgumentException("Response header data was wrong.");
                }

                // レスポンスデータサイズ取得・レスポンスデータ待受
                int streamdDataSize = BitConverter.ToInt32(streamDataHeader.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + streamdDataSize);

                // レスポンスデータ待受
                var resBytes = await this.DiagCommand.DataReadBinaryAsync(streamdDataSize);
                // This first parse uses the base ResponseCommandBlock only to read Status and
                // Command. When the status is not RunningStatus, AbortResponseDataSet parses the
                // same bytes again with the full type.
                var msgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resBytes, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // コマンドステータス確認
                if (msgPack.CommandBlock.Status.Equals(RunningStatus))
                {
                    // ステータス確認
                    resBytes = await ResponseGetResult(msgPack.CommandBlock.Command);
                }

                // レスポンスデータデシリアライズ
                AbortResponseDataSet(resBytes, resData);

            }
            catch (Exception ex)
            {
                await this.ShutdownOnError(resData);
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
                // 接続オブジェクトをクローズする。
                try
                {
                    // Disconnect runs after success and after the catch above. An exception thrown
                    // here replaces any exception already leaving that catch block.
                    await this.Disconnect();
                }
                catch (Exception ex)
                {
                    throw new JigCustomException(ex);
                }
            }


        }

        /// <summary>
        ///リクエストデータセット
        /// </summary>
        /// <param name="requestData">リクエストデータ</param>
        /// <returns></returns>
        private byte[] AbortRequestDataSet(AbortRequestData requestData)
        {
            // The runtime type name, Abort, is sent as the command name, so renaming the class
            // changes the command the device is asked to run.
            string className = this.GetType().Name;

            // コマンドブロック作成
            var cmd = new RequestMsgPackCmdBlock
            {
                Command = className,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = new RequestParameter
                {
                    CommandType = requestData.CommandType
                }
            };


            // メッセージパック作成
            var msgPackData = CreateMessagePack<Abort.RequestMsgPackCmdBlock>(cmd);
            // Requests use the contractless resolver, which also serializes types without
            // MessagePackObject attributes. Replies are read with the standard resolver, which
            // relies on the Key attributes below.
            var msgPack = MessagePackSerializer.Serialize(msgPackData, MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);

            // パラメータログ出力
            ParameterLogOutput(cmd.Parameter);

            return msgPack;
        }


        /// <summary>
        /// レスポンスデータデシリアライズ
        /// </summary>
        /// <param name="msgPack">シリアライズしたレスポンスデータ</param>
        /// <param name="resData">データ設定用レスポンスデータ</param>
        private void AbortResponseDataSet(byte[] msgPack, ResponseData resData)
        {
            var deseriarizeData = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            // レスポンスデータDeserialize
            try
            {
                // deseriarizeData starts as an empty instance, so ErrorCodeOutput in the catch
                // blocks still gets an object if Deserialize itself throws. Its CommandBlock is
                // then null and no code is logged.
                deseriarizeData = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // コマンド結果ステータス確認
                JudgeDiagCommandResponseStatus(deseriarizeData.CommandBlock, resData.Judge);
            }
            catch (JigCustomException)
            {
                // A JigCustomException is logged and rethrown unchanged. Any other exception, such
                // as a parse failure, is logged with the Can not parse suffix and wrapped.
                ErrorCodeOutput(deseriarizeData);
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(deseriarizeData);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// エラーコード出力
        /// </summary>
        /// <param name="resultMsgPack">デシリアライズ結果</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // エラーコード出力
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // x8 gives eight zero-padded lowercase hex digits, so an error code of 255 is
                // logged as Diag Error Code:000000ff, without a 0x prefix.
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            return;
        }

        /// <summary>
        /// AbortRequestのリクエスト電文パラメータ
        /// </summary>
        [MessagePackObject]
        public sealed class RequestParameter
        {
            /// <summary>
            /// Copied unchanged from AbortRequestData; a null value is written as nil under the
            /// commandType key.
            /// </summary>
            [Key("commandType")]
            public string CommandType { get; set; }
        }

        /// <summary>
        /// AbortRequestのリクエスト電文コマンドブロック
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>
            /// CommandBlockパラメータ
            /// </summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// AbortResponseのレスポンス電文コマンドブロック
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
        }
    }
}
