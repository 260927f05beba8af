/*
 * Sends a configuration request carrying Cc and Flava to the device and judges the reply, driving
 * connect, send, receive and disconnect itself in the same order as the download-mode command. In
 * addition, the existsRetryError field tracks whether the device's error code appears in the
 * caller's RetryErrorCode list. The field is cleared at the start of each call and set by
 * ErrorCodeOutput while the reply is judged. It is then read when a failure is wrapped, to decide
 * ForceRetryDisable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using MessagePack;
using MessagePack.Resolvers;

namespace LanteVo.Command.Diag
{
    internal class SetUsbTypeCJigBoard : DiagBase
    {
        public SetUsbTypeCJigBoard(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        protected override RequestDataSetDelegate RequestDataSet => throw new NotSupportedException();
        protected override ResponseDataSetDelegate ResponseDataSet => throw new NotSupportedException();

        /// <summary>
        /// 一時退避条件
        /// </summary>
        private bool existsRetryError;

        /// <summary>
        /// 要求データ項目をセットして送信し、応答データをもとに応答指定データに応じた状態を判定
        /// </summary>
        /// <param name="reqData">要求指定データ</param>
        /// <param name="resData">応答指定データ</param>
        public async Task SetUsbTypeCJigBoardRequestAndResponse(SetUsbTypeCJigBoardRequestData reqData, ResponseData resData)
        {
            var className = GetType().Name;
            var funcName = nameof(SetUsbTypeCJigBoardRequestAndResponse);

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            // Reset on every call because the field is instance state. Otherwise a value left from
            // an earlier call would decide ForceRetryDisable for this one.
            existsRetryError = false;

            try
            {
                // Connection failures are wrapped here, outside the try/finally, so they skip
                // ShutdownOnError, Disconnect and the ForceRetryDisable decision.
                await LoopConnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

            try
            {
                #region データ送信

                var msgPack = SetUsbTypeCJigBoardRequestDataSet(reqData); // データセット(コマンド指定)

                var sendMsg = AddPacketLength(msgPack);

                //データ送信
                await DiagCommand.DataWriteAsync(sendMsg);

                #endregion データ送信

                #region データ受信

                // データ受信(ヘッダー)
                var resultHeader = await DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                // 応答データが正しくない場合は、EXCEPTION
                if (!PacketLength.SequenceEqual(resultHeader.Take(PacketLength.Length)))
                {
                    // Leading bytes that differ from PacketLength abort the exchange through the
                    // catch below.
                    throw new ArgumentException("Response header data was wrong.");
                }

                // データ長取得
                var dataLength =
                    BitConverter.ToInt32(resultHeader.Skip(PacketLength.Length)
                                                     .Take(PacketDataLength)
                                                     .Reverse()
                                                     .ToArray(), 0); // リトルエンディアン

                // The length bytes were reversed before conversion. For example, 00 00 00 20
                // becomes 20 00 00 00, which BitConverter reads as 32 on a little-endian host.
                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + dataLength);

                // データ受信(MsgPackデータ)
                var recvMsgPack = await DiagCommand.DataReadBinaryAsync(dataLength);

                #endregion データ受信

                // 応答パケット判定
                var parsedDataMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(recvMsgPack, StandardResolverAllowPrivate.Instance);
                // A RunningStatus reply is replaced once by the result ResponseGetResult fetches
                // for the same command name. Any other status is judged as received.
                if (parsedDataMsgPack.CommandBlock.Status.Equals(RunningStatus))
                {
                    recvMsgPack = await ResponseGetResult(parsedDataMsgPack.CommandBlock.Command);
                }

                // 応答データ判定
                ResponseSetUsbTypeCJigBoardDataSet(recvMsgPack, resData);
            }

            // エラー発生時
            catch (Exception ex)
            {
                await ShutdownOnError(resData);
                // ForceRetryDisable is true only when the caller listed retry codes and none
                // matched. With RetryErrorCode ["0000001f"], device code 0x1F sets
                // existsRetryError and leaves retries allowed, while code 0x20, no code, or a
                // header failure before judging sets ForceRetryDisable. An empty list always gives
                // false.
                throw new JigCustomException(ex)
                {
                    ForceRetryDisable = resData.RetryErrorCode.Count > 0 && !existsRetryError,
                };
            }

            // 切断処理
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");

                try
                {
                    await Disconnect();
                }
                catch (Exception ex)
                {
                    // Thrown from finally, this replaces any exception already leaving the method,
                    // including its ForceRetryDisable setting.
                    throw new JigCustomException(ex);
                }
            }
        }

        /// <summary>
        /// データセット(Typec変換Jigボード設定指示)
        /// </summary>
        /// <param name="requestData">要求指定データ</param>
        private byte[] SetUsbTypeCJigBoardRequestDataSet(SetUsbTypeCJigBoardRequestData requestData)
        {
            var commandName = GetType().Name;

            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = new RequestParameter
                {
                    Cc = requestData.Cc,
                    Flava = requestData.Flava
                }
            };

            var messagePackData = CreateMessagePack(requestMsgPackCmdBlock);

            var messagePacker = MessagePackSerializer.Serialize(messagePackData, ContractlessStandardResolverAllowPrivate.Instance);

            ParameterLogOutput(requestMsgPackCmdBlock.Parameter);

            return messagePacker;
        }

        /// <summary>
        /// 応答指定データの判定処理
        /// </summary>
        /// <param name="msgPack">受信したデータ</param>
        /// <param name="resData">判定指定データ</param>
        private void ResponseSetUsbTypeCJigBoardDataSet(byte[] msgPack, ResponseData resData)
        {
            // Pre-built so that ErrorCodeOutput gets an object even when Deserialize throws.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack =
                    MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(
                        msgPack, StandardResolverAllowPrivate.Instance);
                JudgeDiagCommandResponseStatus(
                    resultMsgPack.CommandBlock, resData.Judge);
            }
            catch (JigCustomException ex)
            {
                // After the retry code has been checked, throw; rethrows the original
                // JigCustomException with its stack trace.
                ErrorCodeOutput(resultMsgPack, ref ex, resData.RetryErrorCode);
                throw;
            }
            catch (Exception ex)
            {
                // The wrapper is created first because a ref argument needs a variable, and that
                // same object is then thrown.
                var cex = new JigCustomException(ex);
                ErrorCodeOutput(resultMsgPack, ref cex, resData.RetryErrorCode);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw cex;
            }
        }

        /// <summary>
        /// エラーコード情報の出力指示
        /// </summary>
        /// <param name="resultMsgPack">エラーコード情報</param>
        /// <param name="cex">JigCustomException</param>
        /// <param name="retryErrorCode">一時退避エラーコードリスト</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack, ref JigCustomException cex, IList<string> retryErrorCode)
        {
            var errorCode = string.Empty;
            var errorDetail = string.Empty; // エラーの詳細(現報無し)
            // Everything inside is guarded, so a null CommandBlock or a null retry list only logs
            // a message and the caller's throw still happens. In that case SetErrorPrintDetail is
            // skipped.
            try
            {
                if (resultMsgPack.CommandBlock.ErrorCode != null)
                {
                    // The list is matched against eight lowercase hex digits without a 0x prefix,
                    // so device code 31 matches only the entry "0000001f". The |= keeps the flag
                    // true once set, until the next call clears it.
                    existsRetryError |= retryErrorCode.Contains(resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
                    errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                    JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" +
                                                         resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
                }
                JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
            }
            catch (Exception ex)
            {
                JigLogManager.Instance.SetErrorAsync(ex.Message);
            }
        }

        /// <summary>
        /// 要求データパラメータ
        /// </summary>
        [MessagePackObject]
        public sealed class RequestParameter
        {
            [Key("cc")]
            public string Cc { get; set; }

            [Key("flava")]
            public uint? Flava { get; set; }
        }

        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>
            /// 要求データパラメータ
            /// </summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
        }
    }
}
