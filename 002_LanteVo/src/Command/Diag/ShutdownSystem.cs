/*
 * Implements the ShutdownSystem diagnostic command on top of DiagBase, which
 * DiagBase.ShutdownOnError also runs after a failed command. CreateRequestData copies the optional
 * Depth and Mode into a parameter block, serializes it in the shared envelope and logs the
 * parameter as JSON. JudgeResponseData deserializes the final reply and checks its status against
 * the Judge pattern. On failure, the reply's error code is logged and passed to JigExtensions
 * before the exception is rethrown or wrapped.
 */
using System;
using LanteVo.Common;
using MessagePack;
using MessagePack.Resolvers;
using static LanteVo.Common.JigCustomException;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// Shutdown System.
    /// </summary>
    internal class ShutdownSystem : DiagBase
    {
        /// <summary>
        /// DiagCommand.
        /// </summary>
        public ShutdownSystem(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// Gets the GetResultの生成元データ転送関数.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => this.CreateRequestData;

        /// <summary>
        /// Gets the データ検証関数.
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet => this.JudgeResponseData;

        /// <summary>
        /// Gets the GetResultの生成元データ転送関数.
        /// </summary>
        /// <param name="requestData">リクエスト情報.</param>
        private byte[] CreateRequestData(JigJsonDiag.RequestData requestData)
        {
            // The command name sent is the class name, "ShutdownSystem".
            var command = GetType().Name;

            // Depth and Mode stay nullable, and a null value is left out of the logged JSON.
            var reqParam = new RequestParameter()
            {
                Depth = requestData.Depth,
                Mode = requestData.Mode,
            };

            var reqCmdBlock = new RequestMsgPackCmdBlock()
            {
                Command = command,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = reqParam,
            };

            var sendReq = this.CreateMessagePack(reqCmdBlock);
            var returnReq = MessagePackSerializer.Serialize<RequestMessagePackData<RequestMsgPackCmdBlock>>(sendReq, ContractlessStandardResolverAllowPrivate.Instance);

            // Logging happens after serialization, so a serialization failure leaves no parameter
            // log.
            this.ParameterLogOutput(reqParam);

            return returnReq;
        }

        /// <summary>
        /// Diag用データ検証関数.
        /// </summary>
        /// <param name="msgPack">MsgPack.</param>
        /// <param name="responseData">Response Info.</param>
        private void JudgeResponseData(byte[] msgPack, JigJsonDiag.ResponseData responseData)
        {
            // Starts as an empty envelope so ErrorCodeOutput still runs when deserialization
            // fails. The block is then null and no code is printed.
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
                this.ErrorCodeOutput(data);
                // Unlike MountDrive, no code text is attached to the wrapping exception. The
                // exception is logged with a parse-failure note instead.
                JigLogManager.Instance.SetErrorAsync($"{e} / Can not parse.");
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// エラーコードを出力する.
        /// </summary>
        /// <param name="resultMsgPack">Result MessagePack Data.</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            var message = string.Empty;
            var detailCode = string.Empty;
            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                // The detail string carries a 0x prefix, for example 0x00000010 for code 16. The
                // log line prints the same eight hex digits without the prefix.
                message = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync($"Diag Error Code:{resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8")}");
            }
            JigExtensions.SetErrorPrintDetail(message, detailCode);
        }

        /// <summary>
        /// ShutdownSystem Request Parameter.
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestParameter
        {
            /// <summary>
            /// Gets or sets the Depth.
            /// </summary>
            [Key("depth")]
            public uint? Depth { get; set; }

            /// <summary>
            /// Gets or sets the Mode.
            /// </summary>
            [Key("mode")]
            public uint? Mode { get; set; }
        }

        /// <summary>
        /// ShutdownSystem request Parameter.
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>
            /// Gets or sets the Parameter.
            /// </summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// ShutdownSystem Response Parameter.
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
        }
    }
}
