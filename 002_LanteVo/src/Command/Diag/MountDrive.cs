/*
 * Implements the MountDrive diagnostic command on top of DiagBase. CreateRequestData builds a
 * parameterless command block named after the class and serializes it in the shared envelope.
 * JudgeResponseData deserializes the final reply and checks its status against the Judge pattern.
 * On failure, ErrorCodeOutput logs the reply's error code in hex and passes it to JigExtensions
 * before the exception is rethrown or wrapped.
 */
using System;
using MessagePack;
using MessagePack.Resolvers;
using LanteVo.Common;
using static LanteVo.Common.JigCustomException;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// Execute Mount.
    /// </summary>
    internal class MountDrive : DiagBase
    {
        /// <summary>
        /// DiagCommand.
        /// </summary>
        public MountDrive(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// Get the GetResultの生成元データ転送関数.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => this.CreateRequestData;

        /// <summary>
        /// Get the データ検証関数.
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet => this.JudgeResponseData;

        /// <summary>
        /// Get the GetResultの生成元データ転送関数.
        /// </summary>
        /// <param name="requestData">リクエスト情報.</param>
        private byte[] CreateRequestData(JigJsonDiag.RequestData requestData)
        {
            // The command name sent is the class name, "MountDrive".
            var command = GetType().Name;
            var reqCmdBlock = new RequestMsgPackCmdBlock()
            {
                Command = command,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
            };
            var sendReq = this.CreateMessagePack(reqCmdBlock);
            var returnReq = MessagePackSerializer.Serialize<RequestMessagePackData<RequestMsgPackCmdBlock>>(sendReq, ContractlessStandardResolverAllowPrivate.Instance);

            return returnReq;
        }

        /// <summary>
        /// Diag用データ検証関数.
        /// </summary>
        /// <param name="msgPack">MsgPack.</param>
        /// <param name="responseData">Response Info.</param>
        private void JudgeResponseData(byte[] msgPack, JigJsonDiag.ResponseData responseData)
        {
            // Starts as an empty envelope so ErrorCodeOutput can run even when deserialization
            // fails. Its CommandBlock is then null, so no error code is printed.
            var data = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                data = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                this.JudgeDiagCommandResponseStatus(data.CommandBlock, responseData.Judge);
            }
            catch (JigCustomException)
            {
                this.ErrorCodeOutput(data);
                throw;
            }
            catch (Exception e)
            {
                // In this path the formatted error code text is attached to the wrapping
                // exception. In the path above it is only logged.
                var message = ErrorCodeOutput(data);
                JigLogManager.Instance.SetErrorAsync(e.Message);
                var customException = new JigCustomException(e);
                customException.AddMessage(message);
                throw customException;
            }
        }

        /// <summary>
        /// エラーコードを出力する.
        /// </summary>
        /// <param name="resultMsgPack">Result MessagePack Data.</param>
        private string ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            var message = string.Empty;
            var messageHex = string.Empty;
            var detailCode = string.Empty;
            // The null-conditional operator and the == true test skip both a missing block and a
            // missing code. A code of 255 formats as 0x000000ff and -1 as 0xffffffff.
            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                messageHex = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                message = "Diag Error Code:" + messageHex;
                JigLogManager.Instance.SetErrorAsync(message);
            }
            // Called even when no code is present, in which case it receives empty strings.
            JigExtensions.SetErrorPrintDetail(messageHex, detailCode);
            return message;
        }

        /// <summary>
        /// MountDrive Request Parameter.
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        /// <summary>
        /// MountDrive Response Parameter.
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
        }
    }
}
