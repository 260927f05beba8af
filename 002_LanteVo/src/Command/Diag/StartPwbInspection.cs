/*
 * Runs the PWB inspection start command through its own connect, send, receive and disconnect
 * sequence, because the base class's delegate properties throw here. The request carries three
 * optional temperature settings. The reply is framed by a header marker and a length field and is
 * first decoded as a generic command block. If that block reports the running status, the final
 * result is fetched with ResponseGetResult. JudgeResponseData then checks the status; a failure
 * triggers ShutdownOnError before the wrapped error is rethrown.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using MessagePack;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// StartPwbInspection
    /// </summary>
    internal class StartPwbInspection :
        DiagBase
    {
        public StartPwbInspection(DiagCommand diagCommand) : base(diagCommand) { }

        /// <summary>
        /// Both delegate properties throw, so this command has to be run through
        /// StartPwbInspectionRequestAndResponse rather than any path that reads them.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// PWB検査開始をdiagに送信し，ackを受ける
        /// result_dataを処理する
        /// エラー時はshutdown
        /// </summary>
        /// <param name="reqData">request送信情報</param>
        /// <param name="resData">ack正否判定係数</param>
        /// <returns></returns>
        public async Task StartPwbInspectionRequestAndResponse(StartPwbInspectionRequestData reqData, ResponseData resData)
        {
            var className = GetType().Name;
            var funcName = nameof(StartPwbInspectionRequestAndResponse);
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            // レスポンスが帰ってくるまで無限ループするので起動時はconnectできない
            try
            {
                // A connection failure is wrapped and thrown before anything is sent. The finally
                // that disconnects belongs to the next try, so it does not run in this case.
                await this.LoopConnect();
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }

            // ここからConnect済み
            try
            {
                // Create Request send data. (Add packet size 4byte)
                var sendData = this.CreateRequestData(reqData);
                sendData = AddPacketLength(sendData);

                await this.DiagCommand.DataWriteAsync(sendData);
                // Reads exactly the header marker plus the length field. The marker must match
                // PacketLength byte for byte or the reply is rejected.
                var readResultData = await this.DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
                if (!PacketLength.SequenceEqual(readResultData.Take(PacketLength.Length)))
                {
                    JigLogManager.Instance.SetErrorAsync($"Response header data was wrong.");
                    throw new ArgumentException($"Response header data was wrong.");
                }
                // The length bytes are reversed before BitConverter.ToInt32, so they are read as
                // big-endian on a little-endian host. For example, 00 00 01 00 becomes 256.
                var getDataSize = BitConverter.ToInt32(readResultData.Skip(PacketLength.Length)
                                                                     .Take(PacketDataLength)
                                                                     .Reverse()
                                                                     .ToArray(),
                                                       0);
                JigLogManager.Instance.SetInfoAsync($"Receive MessagePacket Size:{getDataSize}");

                // Reads the announced number of body bytes. They are first decoded with the plain
                // ResponseCommandBlock, because only the status and command name are needed at
                // this stage.
                readResultData = await this.DiagCommand.DataReadBinaryAsync(getDataSize);
                var md = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(readResultData,
                                     MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                // When the first reply reports RunningStatus, its bytes are replaced by the result
                // that ResponseGetResult fetches for the same command, and only that later result
                // is judged. Otherwise the first reply itself is judged.
                if (md.CommandBlock.Status.Equals(RunningStatus))
                {
                    readResultData = await this.ResponseGetResult(md.CommandBlock.Command);
                }
                this.JudgeResponseData(readResultData, resData);
            }
            catch (Exception e)
            {
                // Any failure after connecting, such as a wrong header, a decode error or a failed
                // judgement, first runs ShutdownOnError with the caller's response data and is
                // then wrapped. A JigCustomException from JudgeResponseData therefore ends up
                // inside another one.
                await this.ShutdownOnError(resData);
                throw new JigCustomException(e);
            }
            finally
            {
                // Runs after both success and failure. If Disconnect throws, its wrapped exception
                // replaces any exception already leaving the catch above.
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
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

        private byte[] CreateRequestData(StartPwbInspectionRequestData requestData)
        {
            var commandName = GetType().Name;
            // The three temperature values are copied unchanged, nulls included, into the
            // parameter block.
            var send_param = new RequestParameter()
            {
                Temperature = requestData.Temperature,
                TemperatureTotalCount = requestData.TemperatureTotalCount,
                TemperatureContinuousCount = requestData.TemperatureContinuousCount
            };
            // The command name is the class name, the same pattern as the other diag commands.
            var send_cmd = new RequestMsgPackCmdBlock()
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = send_param
            };
            var sendData = MessagePackSerializer.Serialize(CreateMessagePack(send_cmd),
                                                           MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
            return sendData;
        }
        /// <summary>
        /// Only the reply status is judged. This reply type has no parameter set, just an optional
        /// detail block used for error reporting.
        /// </summary>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // Starts empty so ErrorCodeOutput has an object to inspect even when deserialization
            // fails.
            var recCommand = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                recCommand = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack,
                                     MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                JudgeDiagCommandResponseStatus(recCommand.CommandBlock, responseData.Judge);

            }
            catch (JigCustomException cex)
            {
                // Adds the codes and dialog messages to the thrown exception and rethrows it
                // unchanged.
                this.ErrorCodeOutput(recCommand, ref cex);
                throw;
            }
            catch (Exception e)
            {
                // detailErrorCodeは無い場合があるためそれを除く
                JigCustomException jigEx = new JigCustomException(e);
                // Wraps any non-custom failure so it can carry dialog messages before being
                // thrown.
                ErrorCodeOutput(recCommand, ref jigEx);
                JigLogManager.Instance.SetErrorAsync($"{e} / Can not parse.");
                throw jigEx;
            }
        }

        #region MessagePack Class
        /// <summary>
        /// Adds the temperature parameter set under the key "parameter" to the common request
        /// block.
        /// </summary>
        [MessagePackObject()]
        protected sealed class RequestMsgPackCmdBlock :
            RequestCommandBlock
        {
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        [MessagePackObject()]
        protected sealed class RequestParameter
        {
            [Key("temperature")]
            public uint? Temperature { get; set; }
            [Key("temperatureTotalCount")]
            public uint? TemperatureTotalCount { get; set; }
            [Key("temperatureContinuousCount")]
            public uint? TemperatureContinuousCount { get; set; }
        }

        [MessagePackObject()]
        protected sealed class ResponseMsgPackCmdBlock :
            ResponseCommandBlock
        {
            [Key("detailErrorCode")]
            public DetailErrorCode DetailErrorCode { get; set; }
        }

        /// <summary>
        /// Nullable codes, one per inspection step. SetDetailErrorCodeHex skips any that are null.
        /// </summary>
        [MessagePackObject()]
        public sealed class DetailErrorCode
        {
            [Key("setCpuNumber")]
            public int? SetCpuNumber { get; set; }
            [Key("lsiDiag")]
            public int? LsiDiag { get; set; }
            [Key("temperature")]
            public int? Temperature { get; set; }
            [Key("wirelessPciClkreqPin")]
            public int? WirelessPciClkreqPin { get; set; }
            [Key("wirelessWakeupPin")]
            public int? WirelessWakeupPin { get; set; }
            [Key("wirelessUsbEnPin")]
            public int? WirelessUsbEnPin { get; set; }
            [Key("wirelessPdnPin")]
            public int? WirelessPdnPin { get; set; }
            [Key("wirelessDownloadFirm")]
            public int? WirelessDownloadFirm { get; set; }
            [Key("update2ndImage")]
            public int? Update2ndImage { get; set; }
        }
        #endregion

        /// <summary>
        /// エラーコード出力
        /// </summary>
        /// <param name="resultMsgPack">Response MessagePack Data</param>
        /// <param name="cex">エラー時の出力(エラーダイアログの構成などに使用する)Exception</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack, ref JigCustomException cex)
        {
            var errorCode = string.Empty;
            var errorDetail = string.Empty;
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                // The raw top-level code is also kept in the shared store, and the log line is
                // formatted from that stored value with the same x8 pattern.
                JigStoreCmdResponse.Diag.ErrorCode.Data = resultMsgPack.CommandBlock.ErrorCode.Value;
                JigLogManager.Instance.SetErrorAsync($"Diag Error Code:0x{JigStoreCmdResponse.Diag.ErrorCode.Data:x8}");
            }
            if (resultMsgPack.CommandBlock?.DetailErrorCode != null)
            {
                //--------------------------------------------------------
                // StartPwbInspection
                //--------------------------------------------------------
                SetDetailErrorCodeHex("Set CPU Number", resultMsgPack.CommandBlock.DetailErrorCode.SetCpuNumber, ref cex, ref errorDetail);
                // Each present code appends one line to errorDetail, so the failing steps are
                // listed in this fixed order.
                SetDetailErrorCodeHex("LSI Diag", resultMsgPack.CommandBlock.DetailErrorCode.LsiDiag, ref cex, ref errorDetail);
                SetDetailErrorCodeHex("Temperature", resultMsgPack.CommandBlock.DetailErrorCode.Temperature, ref cex, ref errorDetail);
                SetDetailErrorCodeHex("WirelessPciClkreqPin", resultMsgPack.CommandBlock.DetailErrorCode.WirelessPciClkreqPin, ref cex, ref errorDetail);
                SetDetailErrorCodeHex("WirelessWakeupPin", resultMsgPack.CommandBlock.DetailErrorCode.WirelessWakeupPin, ref cex, ref errorDetail);
                SetDetailErrorCodeHex("WirelessUsbEnPin", resultMsgPack.CommandBlock.DetailErrorCode.WirelessUsbEnPin, ref cex, ref errorDetail);
                SetDetailErrorCodeHex("WirelessPdnPin", resultMsgPack.CommandBlock.DetailErrorCode.WirelessPdnPin, ref cex, ref errorDetail);
                SetDetailErrorCodeHex("WirelessDownloadFirm", resultMsgPack.CommandBlock.DetailErrorCode.WirelessDownloadFirm, ref cex, ref errorDetail);
                SetDetailErrorCodeHex("Update2ndImage", resultMsgPack.CommandBlock.DetailErrorCode.Update2ndImage, ref cex, ref errorDetail);
                //--------------------------------------------------------
            }
            // Called whether or not any code was present. With neither code, the print detail
            // receives two empty strings.
            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
        }

        /// <summary>
        /// 詳細エラーコード出力
        /// </summary>
        /// <param name="detailErrorCodeKey">詳細エラーコード名</param>
        /// <param name="detailErrorCode">詳細エラーコード</param>
        /// <param name="ex">エラー時の出力Exception</param>
        /// <param name="errorDetail">詳細エラー文字列</param>
        private static void SetDetailErrorCodeHex(string detailErrorCodeKey, int? detailErrorCode, ref JigCustomException ex, ref string errorDetail)
        {
            if (detailErrorCode != null)
            {
                // x8 pads to eight lower-case hex digits, so 4096 becomes "0x00001000".
                var errorCodeHex = "0x" + detailErrorCode.Value.ToString("x8");
                errorDetail += $"Detail Error({detailErrorCodeKey}):{errorCodeHex}\n";
                JigLogManager.Instance.SetErrorAsync($"Detail Error({detailErrorCodeKey}):{errorCodeHex}");
                var (title, message) = JigNgDialogMsgMaker.Diag.DetailErrorCode(detailErrorCodeKey, errorCodeHex);
                // Each code adds its own dialog entry to the exception passed by ref, so one
                // failure can show several messages.
                ex.AddNgDialogIndividualMessage(title, message, true);
            }
        }
    }
}
