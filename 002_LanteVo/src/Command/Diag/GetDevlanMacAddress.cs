/*
 * Reads the development LAN MAC address from the device and stores it in the shared
 * JigStoreCmdResponse state. Through the overridden delegate properties, DiagBase gets
 * CreateRequestData, which serializes a request named after the class. It also gets
 * JudgeResponseData, which decodes the reply and has the base class judge its status. That method
 * then copies the address, as a byte string, into JigStoreCmdResponse.Diag.DevLanMacAddress. On
 * failure the device error code is logged before a JigCustomException is rethrown or created.
 */
namespace LanteVo.Command.Diag
{
    using System;
    using LanteVo.Common;
    using static LanteVo.Common.JigJsonDiag;
    using static LanteVo.Common.JigStoreCmdResponse;
    using MessagePack;
    using MessagePack.Resolvers;

    internal class GetDevlanMacAddress : DiagBase
    {
        public GetDevlanMacAddress(DiagCommand diagCommand) : base(diagCommand)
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
            string name = base.GetType().Name;
            RequestMsgPackCmdBlock request = new RequestMsgPackCmdBlock
            {
                Command = name,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };
            // The request goes through the contractless resolver, which needs no [Key] attributes
            // on the request block. The reply is read with the standard resolver, keyed by the
            // attributes on the response types.
            return MessagePackSerializer.Serialize<RequestMessagePackData<RequestMsgPackCmdBlock>>(base.CreateMessagePack<RequestMsgPackCmdBlock>(request), ContractlessStandardResolverAllowPrivate.Instance);
        }

        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string errorCode = string.Empty;
            string errorDetail = string.Empty;
            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
        }

        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // This is initialized so ErrorCodeOutput gets a non-null object when Deserialize
            // throws; its CommandBlock may then be null, which the null-conditional in
            // ErrorCodeOutput handles.
            ResponseMessagePackData<ResponseMsgPackCmdBlock> result = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                result = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                base.JudgeDiagCommandResponseStatus(result.CommandBlock, responseData.Judge);
                // When the reply has no parameter or no macAddress, the store is not written and
                // keeps whatever value it held before this command.
                if ((result.CommandBlock.Parameter != null) && (result.CommandBlock.Parameter.MacAddress != null))
                {
                    // JigStoreCmdResponse is reached through its type name, so this value is
                    // static shared state that persists after the command returns; ToByteString
                    // supplies the text form that is stored and logged.
                    JigStoreCmdResponse.Diag.DevLanMacAddress.Data = (result.CommandBlock.Parameter.MacAddress != null) ? result.CommandBlock.Parameter.MacAddress.ToByteString() : null;
                    JigLogManager.Instance.SetInfoAsync("MacAddress:" + JigStoreCmdResponse.Diag.DevLanMacAddress.Data);
                }
            }
            catch (JigCustomException)
            {
                this.ErrorCodeOutput(result);
                throw;
            }
            catch (Exception exception)
            {
                this.ErrorCodeOutput(result);
                JigLogManager.Instance.SetErrorAsync(exception.ToString() + " / Can not parse.");
                throw new JigCustomException(exception);
            }
        }

        [MessagePackObject(false)]
        public sealed class ResponseParameter
        {
            [Key("macAddress")]
            public byte[] MacAddress { get; set; }
        }

        [MessagePackObject(false)]
        protected sealed class RequestMsgPackCmdBlock : DiagBase.RequestCommandBlock
        {
        }

        [MessagePackObject(false)]
        protected sealed class ResponseMsgPackCmdBlock : DiagBase.ResponseCommandBlock
        {
            [Key("parameter")]
            public GetDevlanMacAddress.ResponseParameter Parameter { get; set; }
        }
    }
}
