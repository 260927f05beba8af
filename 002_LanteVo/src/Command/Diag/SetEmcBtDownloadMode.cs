/*
 * Switches the device into a download mode chosen by the caller and drives the whole exchange
 * itself, because the base-class delegates throw NotSupportedException when read.
 * SetEmcBtDownloadModeRequestAndResponse connects and sends a packet-length-wrapped MessagePack
 * request carrying Mode. It then reads a fixed header followed by the body that header announces,
 * fetches the final result if the device reports it is still running, and judges that result.
 * Errors after connecting call ShutdownOnError before being wrapped. Disconnect is called on every
 * path once connecting has succeeded.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using MessagePack;
using MessagePack.Resolvers;

namespace LanteVo.Command.Diag
{
    internal class SetEmcBtDownloadMode : DiagBase
    {
        public SetEmcBtDownloadMode(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        protected override RequestDataSetDelegate RequestDataSet => throw new NotSupportedException();
        protected override ResponseDataSetDelegate ResponseDataSet => throw new NotSupportedException();

        /// <summary>
        /// 要求データ項目をセットして送信し、応答データをもとに応答指定データに応じた状態を判定
        /// </summary>
        /// <param name="reqData">要求指定データ</param>
        /// <param name="resData">応答指定データ</param>
        public async Task SetEmcBtDownloadModeRequestAndResponse(SetEmcBtDownloadModeRequestData reqData, ResponseData resData)
        {
            var className = GetType().Name;
            var funcName = nameof(SetEmcBtDownloadModeRequestAndResponse);

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            // A connect failure is wrapped and thrown here, before the try/finally below, so
            // neither ShutdownOnError nor Disconnect runs for it.
            try
            {
                await LoopConnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

            try
            {
                #region データ送信

                var msgPack = SetEmcBtDownloadModeRequestDataSet(reqData); // データセット(コマンド指定)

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
                    // catch below, which calls ShutdownOnError.
                    throw new ArgumentException("Response header data was wrong.");
                }

                // データ長取得
                var dataLength =
                    BitConverter.ToInt32(resultHeader.Skip(PacketLength.Length)
                                                     .Take(PacketDataLength)
                                                     .Reverse()
                                                     .ToArray(), 0); // リトルエンディアン

                // The length field is reversed before BitConverter.ToInt32. Length bytes 00 00 01
                // 00 become 00 01 00 00, which reads as 256 on a little-endian host, so the field
                // arrives most significant byte first and that many body bytes are read next.
                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + dataLength);

                // データ受信(MsgPackデータ)
                var recvMsgPack = await DiagCommand.DataReadBinaryAsync(dataLength);

                #endregion データ受信

                // 応答パケット判定
                var parsedDataMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(recvMsgPack, StandardResolverAllowPrivate.Instance);
                // The reply is first decoded only as the shared ResponseCommandBlock in order to
                // read Status. If Status equals RunningStatus, ResponseGetResult is asked once for
                // the final reply under the same command name, and its bytes replace the received
                // ones.
                if (parsedDataMsgPack.CommandBlock.Status.Equals(RunningStatus))
                {
                    recvMsgPack = await ResponseGetResult(parsedDataMsgPack.CommandBlock.Command);
                }

                // 応答データ判定
                ResponseSetEmcBtDownloadModeDataSet(recvMsgPack, resData);
            }

            // エラー発生時
            catch (Exception ex)
            {
                // Every failure after connecting, including a JigCustomException from the
                // judgement, runs ShutdownOnError and is wrapped in a new JigCustomException.
                await ShutdownOnError(resData);
                throw new JigCustomException(ex);
            }

            // 切断処理
            finally
            {
                // An exception from Disconnect is wrapped and thrown from this finally block,
                // replacing any exception already on its way out.
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");

                try
                {
                    await Disconnect();
                }
                catch (Exception ex)
                {
                    throw new JigCustomException(ex);
                }
            }
        }

        /// <summary>
        /// データセット(BT DL移行指示)
        /// </summary>
        /// <param name="requestData">要求指定データ</param>
        private byte[] SetEmcBtDownloadModeRequestDataSet(SetEmcBtDownloadModeRequestData requestData)
        {
            // The class name is the command string sent to the device.
            var commandName = GetType().Name;

            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = new RequestParameter
                {
                    Mode = requestData.Mode
                }
            };

            var messagePackData = CreateMessagePack(requestMsgPackCmdBlock);

            var messagePacker = MessagePackSerializer.Serialize(messagePackData, ContractlessStandardResolverAllowPrivate.Instance);

            // The parameters are logged only after serialization succeeds, so a serialization
            // failure leaves no parameter log line.
            ParameterLogOutput(requestMsgPackCmdBlock.Parameter);

            return messagePacker;
        }

        /// <summary>
        /// 応答指定データの判定処理
        /// </summary>
        /// <param name="msgPack">受信したデータ</param>
        /// <param name="resData">判定指定データ</param>
        private void ResponseSetEmcBtDownloadModeDataSet(byte[] msgPack, ResponseData resData)
        {
            // Pre-built so that the catch blocks always have an object to pass to ErrorCodeOutput
            // when decoding throws.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack =
                    MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(
                        msgPack, StandardResolverAllowPrivate.Instance);
                JudgeDiagCommandResponseStatus(
                    resultMsgPack.CommandBlock, resData.Judge);
            }
            catch (JigCustomException)
            {
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                // Failures other than JigCustomException, such as undecodable bytes, are logged as
                // parse errors and wrapped. The caller then shuts down and wraps the exception
                // again.
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// エラーコード情報の出力指示
        /// </summary>
        /// <param name="resultMsgPack">エラーコード情報</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            var errorCode = string.Empty;
            var errorDetail = string.Empty; // エラーの詳細(現報無し)

            // The null-conditional covers a null CommandBlock. An error code of 16 is recorded as
            // "0x00000010".
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" +
                                                     resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
        }

        /// <summary>
        /// 要求データパラメータ
        /// </summary>
        [MessagePackObject]
        public sealed class RequestParameter
        {
            [Key("mode")]
            public uint? Mode { get; set; }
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
