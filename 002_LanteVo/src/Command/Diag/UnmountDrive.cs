/*
 * Sends an UnmountDrive Diag command with no parameters and judges the reply. CreateRequestData
 * and JudgeResponseData are handed to DiagBase through the two delegate properties. The first
 * serializes a command block named after this class. The second deserializes the reply and checks
 * its status, and on failure it logs the Diag error code before rethrowing.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using System;
using MessagePack;
using MessagePack.Resolvers;

namespace LanteVo.Command.Diag
{
    internal class UnmountDrive : DiagBase
    {
        /// <summary>
        /// Both blocks are empty subclasses because the command has no parameter section, so only
        /// the common command block fields are sent and read.
        /// </summary>
        [MessagePackObject(false)]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        [MessagePackObject(false)]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
        }

        public UnmountDrive(DiagCommand diagCommand) : base(diagCommand) { }

        protected override RequestDataSetDelegate RequestDataSet { get { return CreateRequestData; } }
        protected override ResponseDataSetDelegate ResponseDataSet { get { return JudgeResponseData; } }

        private byte[] CreateRequestData(RequestData requestData)
        {
            // The command name is the runtime type name, so renaming the class changes the command
            // that is sent.
            string commandName = this.GetType().Name;

            var msgPackCommandBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
            };

            return MessagePackSerializer.Serialize(CreateMessagePack(msgPackCommandBlock), ContractlessStandardResolverAllowPrivate.Instance);

        }

        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            //MessagePackObjectを取得
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);
            }
            catch (JigCustomException)
            {
                // A JigCustomException from the status judgment is rethrown unchanged after the
                // error code is logged. Any other exception is logged and wrapped, with the error
                // code text appended.
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception e)
            {
                var message = ErrorCodeOutput(resultMsgPack);


                JigLogManager.Instance.SetErrorAsync(e.Message);
                var ex = new JigCustomException(e);
                ex.AddMessage(message);
                throw ex;
            }
        }
        /// <summary>
        /// Formats ErrorCode as "0x" plus eight lowercase hex digits and returns it in a message.
        /// For example, 255 becomes "0x000000ff" and the method returns "Diag Error
        /// Code:0x000000ff". Without an ErrorCode it returns an empty string. SetErrorPrintDetail
        /// is called in either case, always with an empty detail.
        /// </summary>
        private string ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string errorOutput = string.Empty;
            var errorCode = string.Empty;
            var errorCodeDetail = string.Empty;
            if (resultMsgPack.CommandBlock.ErrorCode.HasValue)
            {
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                errorOutput = $"Diag Error Code:{errorCode}";
                JigLogManager.Instance.SetErrorAsync(errorOutput);
            }

            JigExtensions.SetErrorPrintDetail(errorCode, errorCodeDetail);
            return errorOutput;
        }

    }
}
