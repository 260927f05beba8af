/*
 * Runs the DInfoCheck diagnostic command and, for internal callers, returns the DInfoResult bytes
 * and DInfoErrorCode from its reply. Both public entry points go through RequestAndResponse. That
 * method connects, sends the eight request values framed with the packet marker and size, and
 * reads the header and MessagePack body. When the first reply reports RunningStatus, it fetches
 * the final result through ResponseGetResult. ResponseDInfoCheckDataSet stores the reply
 * parameters in the dinfoCheckResponseData field before judging the status, and DInfoCheckInternal
 * returns that field once the exchange finishes. When parsing fails, the message from
 * ErrorCodeOutput is attached to the thrown exception.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using log4net;
using MessagePack;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// Passes results from the exchange to the caller through an instance field, so two concurrent
    /// exchanges on one instance would overwrite each other's result.
    /// </summary>
    class DInfoCheck : DiagBase
    {
        /// <summary>
        /// Null until a reply is parsed, then replaced by each parse. It is set before the status
        /// check, so it can hold parameters from a reply that then failed. Such a call throws, so
        /// DInfoCheckInternal does not return that value.
        /// </summary>
        private ResponseParameter dinfoCheckResponseData = null;

        public DInfoCheck(DiagCommand diagCommand) : base(diagCommand)
        { }

        protected override RequestDataSetDelegate RequestDataSet
        {
            get { return null; }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get { return null; }
        }

        /// <summary>
        /// Runs the exchange and discards the parsed parameters, so the outcome reaches the caller
        /// only through resData and exceptions.
        /// </summary>
        public async Task DInfoCheckRequestAndResponse(DInfoCheckRequestData reqData, ResponseData resData)
        {
            await this.RequestAndResponse(reqData, resData);
        }

        /// <summary>
        /// Runs the same exchange but returns the parsed parameters. DInfoResult and DInfoErrorCode
        /// are null when the reply had no parameter block.
        /// </summary>
        public async Task<ResponseParameter> DInfoCheckInternal(DInfoCheckRequestData reqData, ResponseData resData)
        {
            await this.RequestAndResponse(reqData, resData);

            return dinfoCheckResponseData;
        }

        /// <summary>
        /// DInfoCheckコマンドリクエスト・レスポンス処理
        /// </summary>
        /// <param name="reqData">リクエストデータ</param>
        /// <param name="resData">レスポンスデータ</param>
        private async Task RequestAndResponse(DInfoCheckRequestData reqData, ResponseData resData)
        {
            string className = this.GetType().Name;
            string funcName = "RequestAndResponse";

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            // ループ接続
            try
            {
                // A connect failure is wrapped and thrown before the exchange's try, so
                // ShutdownOnError and the Disconnect in its finally block do not run for it.
                await this.LoopConnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

            try
            {
                // リクエストデータセット
                var responseData = RequestDInfoCheckDataSet(reqData);

                // データの先頭にメッセージパケットサイズを付加する
                var sendData = AddPacketLength(responseData);

                // リクエスト送信
                await this.DiagCommand.DataWriteAsync(sendData);

                // レスポンス待受
                byte[] streamDataHeader = await this.DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
                // A reply that does not begin with the PacketLength marker bytes raises
                // ArgumentException, which the catch below shuts down and wraps.
                if (!PacketLength.SequenceEqual(streamDataHeader.Take(PacketLength.Length)))
                {
                    throw new ArgumentException("Response header data was wrong.");
                }

                // レスポンスデータサイズ取得・レスポンスデータ待受
                int streamdDataSize = BitConverter.ToInt32(streamDataHeader.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                // The size comes from the bytes after the marker, reversed for BitConverter on a
                // little-endian host: a four-byte field 00 00 02 00 reads as 512.
                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + streamdDataSize);

                // レスポンスデータ待受
                var resBytes = await this.DiagCommand.DataReadBinaryAsync(streamdDataSize);
                // Parsed with the base block only to read Status and Command. A non-running reply
                // is parsed again, in full, by ResponseDInfoCheckDataSet.
                var msgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resBytes, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // コマンドステータス確認
                if (msgPack.CommandBlock.Status.Equals(RunningStatus))
                {
                    // ステータス確認
                    resBytes = await ResponseGetResult(msgPack.CommandBlock.Command);
                }

                // レスポンスデータデシリアライズ
                ResponseDInfoCheckDataSet(resBytes, resData);
            }
            catch (Exception ex)
            {
                // Every exchange failure calls ShutdownOnError with resData and is wrapped again,
                // including exceptions that are already JigCustomException.
                await this.ShutdownOnError(resData);
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");

                // 接続オブジェクトをクローズする。
                try
                {
                    // Attempted after success and failure alike. An exception from Disconnect
                    // replaces one already leaving the catch block.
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
        private byte[] RequestDInfoCheckDataSet(DInfoCheckRequestData requestData)
        {
            // The runtime type name, DInfoCheck, is sent as the command name.
            string className = this.GetType().Name;

            // コマンドブロック作成
            var cmd = new RequestMsgPackCmdBlock
                {
                    Command = className,
                    CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                    Parameter = new RequestParameter
                    {
                    	Disc = requestData.Disc,
                    	TypeASpeed = requestData.TypeASpeed,
                    	TypeAAddress = requestData.TypeAAddress,
                    	TypeBSpeed = requestData.TypeBSpeed,
                    	TypeBAddress = requestData.TypeBAddress,
                    	TypeCandDSpeed = requestData.TypeCandDSpeed,
                    	TypeCandDAddress = requestData.TypeCandDAddress,
                    	Range = requestData.Range
                    }
                };

            // メッセージパック作成
            var req = CreateMessagePack(cmd);
            // Unset nullable values go out as nil under their keys, for example range when Range
            // is null.
            var msgPack = MessagePackSerializer.Serialize(req, MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);

            // パラメータログ出力
            ParameterLogOutput(cmd.Parameter);

            return msgPack;
        }

        /// <summary>
        /// レスポンスデータデシリアライズ
        /// </summary>
        /// <param name="msgPack">シリアライズしたレスポンスデータ</param>
        /// <param name="resData">データ設定用レスポンスデータ</param>
        private void ResponseDInfoCheckDataSet(byte[] msgPack, ResponseData resData)
        {
            var deseriarizeData = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            // レスポンスデータDeserialize
            try
            {
                // The empty starting value keeps ErrorCodeOutput's argument non-null if
                // Deserialize throws.
                deseriarizeData = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                // Parameter?. leaves both fields null when the reply has no parameter block. A
                // missing CommandBlock, by contrast, throws here and is wrapped below.
                this.dinfoCheckResponseData = new ResponseParameter() 
                {
                	DInfoResult = deseriarizeData.CommandBlock.Parameter?.DInfoResult,
                	DInfoErrorCode = deseriarizeData.CommandBlock.Parameter?.DInfoErrorCode
                };

                // コマンド結果ステータス確認
                JudgeDiagCommandResponseStatus(deseriarizeData.CommandBlock, resData.Judge);
            }
            catch (JigCustomException)
            {
                // A JigCustomException is rethrown as-is after the error code is logged.
                ErrorCodeOutput(deseriarizeData);
                throw;
            }
            catch (Exception ex)
            {
                // Other failures log only ex.Message. The Diag Error Code text returned by
                // ErrorCodeOutput, empty when there is no code, is appended to the new exception
                // with AddMessage.
                var errorMessage = ErrorCodeOutput(deseriarizeData);
                JigLogManager.Instance.SetErrorAsync(ex.Message);
                var newEx = new JigCustomException(ex);
                newEx.AddMessage(errorMessage);
                throw newEx;
            }
        }

        /// <summary>
        /// エラーコード出力
        /// </summary>
        /// <param name="resultMsgPack">デシリアライズ結果</param>
        private string ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // message stays empty when the reply has no error code. errorCode keeps a 0x prefix,
            // so 255 gives Diag Error Code:0x000000ff.
            string message = string.Empty;
            string errorCode = string.Empty;
            string printDetail = string.Empty;

            // エラーコード出力
            if (resultMsgPack.CommandBlock.ErrorCode != null)
            {
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                message = "Diag Error Code:" + errorCode;
                JigLogManager.Instance.SetErrorAsync(message);
            }

            // Called whether or not a code was found; printDetail is never filled here.
            JigExtensions.SetErrorPrintDetail(errorCode, printDetail);

            return message;
        }

        /// <summary>
        /// DInfoCheckのリクエスト電文パラメータ
        /// </summary>
        [MessagePackObject]
        public sealed class RequestParameter
        {
            /// <summary>
            /// All eight request values are nullable and copied unchanged from
            /// DInfoCheckRequestData; Range is a ushort and the others are uint.
            /// </summary>
            [Key("disc")]
            public uint? Disc { get; set; }
            [Key("typeASpeed")]
            public uint? TypeASpeed { get; set; }
            [Key("typeAAddress")]
            public uint? TypeAAddress { get; set; }
            [Key("typeBSpeed")]
            public uint? TypeBSpeed { get; set; }
            [Key("typeBAddress")]
            public uint? TypeBAddress { get; set; }
            [Key("typeCandDSpeed")]
            public uint? TypeCandDSpeed { get; set; }
            [Key("typeCandDAddress")]
            public uint? TypeCandDAddress { get; set; }
            [Key("range")]
            public ushort? Range { get; set; }
        }
        /// <summary>
        /// DInfoCheckのレスポンス電文パラメータ
        /// </summary>
        [MessagePackObject]
        public sealed class ResponseParameter
        {
            /// <summary>
            /// The raw result bytes, handed to DInfoCheckInternal callers as received.
            /// </summary>
            [Key("dInfoResult")]
            public byte[] DInfoResult { get; set; }
            
            [Key("dInfoErrorCode")]
            public uint? DInfoErrorCode { get; set; }
        }

        /// <summary>
        /// DInfoCheckのリクエスト電文コマンドブロック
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
        /// DInfoCheckのレスポンス電文コマンドブロック
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>
            /// CommandBlockパラメータ
            /// </summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }
    }
}
