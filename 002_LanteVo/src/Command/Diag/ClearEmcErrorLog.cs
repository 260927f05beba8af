/*
 * Builds the diagnostic request that clears the EMC error log and checks the device's reply.
 * DiagBase reaches the two private methods through the overridden delegate properties.
 * CreateRequestData turns the command version into a MessagePack request. JudgeResponseData
 * decodes the reply and has the base class judge its status. On any failure it logs the device
 * error code before rethrowing.
 */
namespace LanteVo.Command.Diag
{
    using System;
    using LanteVo.Common;
    using static LanteVo.Common.JigJsonDiag;
    using MessagePack;
    using MessagePack.Resolvers;

    internal class ClearEmcErrorLog : DiagBase
    {
        public ClearEmcErrorLog(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return new RequestDataSetDelegate(this.CreateRequestData);
            }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return new ResponseDataSetDelegate(this.JudgeResponseData);
            }
        }

        private byte[] CreateRequestData(RequestData requestData)
        {
            // base.GetType() still yields the runtime type, so the command name sent is the class
            // name, and renaming the class changes what the device receives.
            string name = base.GetType().Name;
            // Convert.ToUInt32 throws for a negative or out-of-range version, so a bad version
            // fails before anything is serialized.
            RequestMsgPackCmdBlock request = new RequestMsgPackCmdBlock
            {
                Command = name,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };
            return MessagePackSerializer.Serialize<RequestMessagePackData<RequestMsgPackCmdBlock>>(base.CreateMessagePack<RequestMsgPackCmdBlock>(request), ContractlessStandardResolverAllowPrivate.Instance);
        }

        private string ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string errorMessage = string.Empty;
            string errorCode = string.Empty;
            string errorDetail = string.Empty;
            if (resultMsgPack.CommandBlock.ErrorCode.HasValue)
            {
                // The x8 format gives eight zero-padded lowercase hex digits, so an error code of
                // 255 becomes 0x000000ff.
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                errorMessage = "Diag Error Code:" + errorCode;
                JigLogManager.Instance.SetErrorAsync(errorMessage);
            }
            // This is called whether or not a code was present; with no code both arguments are
            // empty strings.
            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
            return errorMessage;
        }

        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // This starts as an empty instance so the catch blocks still have an object to hand to
            // ErrorCodeOutput when deserialization itself throws.
            ResponseMessagePackData<ResponseMsgPackCmdBlock> data = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                data = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                base.JudgeDiagCommandResponseStatus(data.CommandBlock, responseData.Judge);
            }
            catch (JigCustomException)
            {
                this.ErrorCodeOutput(data);
                throw;
            }
            catch (Exception exception)
            {
                string errorMessage = this.ErrorCodeOutput(data);
                JigLogManager.Instance.SetErrorAsync(exception.Message);
                JigCustomException customException = new JigCustomException(exception);
                // The message from ErrorCodeOutput is an empty string when the reply carried no
                // error code, and it is added as such.
                customException.AddMessage(new string[] { errorMessage });
                throw customException;
            }
        }

        [MessagePackObject(false)]
        protected sealed class RequestMsgPackCmdBlock : DiagBase.RequestCommandBlock
        {
        }

        [MessagePackObject(false)]
        protected sealed class ResponseMsgPackCmdBlock : DiagBase.ResponseCommandBlock
        {
        }
    }
}
