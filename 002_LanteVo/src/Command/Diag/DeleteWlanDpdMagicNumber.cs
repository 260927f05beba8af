using System;
using MessagePack;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// For Delete the wireless LAN dpd magic number.
    /// </summary>
    /// <remarks>
    /// M2000, M3000, M4000, M5000, M7000, M8000, M9000, NVT-2, NVT-3
    /// </remarks>
    internal class DeleteWlanDpdMagicNumber : DiagBase
    {
        public DeleteWlanDpdMagicNumber(DiagCommand diagCommand) : base(diagCommand) { }
        /// <summary>
        /// The base class sends the request from CreateRequestData and checks the reply with
        /// JudgeResponseData.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => CreateRequestData;

        protected override ResponseDataSetDelegate ResponseDataSet => JudgeResponseData;

        /// <summary>
        /// for create diag request data.
        /// </summary>
        /// <param name="requestData">Detail request data.</param>
        /// <returns>Create diag request data.</returns>
        private byte[] CreateRequestData(RequestData requestData)
        {
            // Since the class name and method name change the output message, they are kept in the variable though the cost increases.
            string funcName = GetType().Name;

            // The command has no parameters, so only the name and version are sent.
            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = funcName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
            };

            // Convert message pack.
            return MessagePackSerializer.Serialize(CreateMessagePack(requestMsgPackCmdBlock), MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// Judge Response data.
        /// </summary>
        /// <param name="msgPack">Response message pack.</param>
        /// <param name="responseData">Receive response data.</param>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // Result gathering variable.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                // Only the status is judged; the reply carries no data to store.
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // Judge the result.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);
            }
            catch (JigCustomException)
            {
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Only the error code is filled in; the factory error code is always passed on empty.
        /// </summary>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string errorCode = string.Empty;       // For print command.
            string factoryErrorCode = string.Empty; // For print command.

            // Set print data to store.
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                errorCode = $"0x{resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8")}";
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            // Set output log.
            JigExtensions.SetErrorPrintDetail(errorCode, factoryErrorCode);
        }

        #region For MessaggePack

        /// <summary>
        /// Kept empty: this command sends no parameter fields.
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestParameter
        {
            // Do not use private set and "get".
        }

        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            // Do not use private set and "get".
        }

        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            // Do not use private set and "get".
        }
        #endregion

    }
}
