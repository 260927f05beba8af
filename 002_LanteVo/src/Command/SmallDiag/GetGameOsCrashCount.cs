/*
 * Asks the device for the game OS crash count. It logs the count, if present, before judging the
 * reply status, so the value is recorded even when the status check then fails. A parse or judge
 * failure logs the device error code, if one exists. JigCustomException passes through unchanged,
 * and any other exception is wrapped in one.
 */
using System;

using LanteVo.Common;
using static LanteVo.Common.JigJsonSmallDiag;
using LanteVo.Common.Log;
using MessagePack;
using Resolvers = MessagePack.Resolvers;

namespace LanteVo.Command.SmallDiag
{
    /// <summary>
    /// Get GameOsCrashCount.
    /// </summary>
    internal class GetGameOsCrashCount : SmallDiagBase
    {
        public GetGameOsCrashCount(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand)
        {
        }

        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return CreateRequestData;
            }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return JudgeResponseData;
            }
        }

        /// <summary>
        /// Create request data.
        /// </summary>
        /// <param name="requestData">Request Data.</param>
        private byte[] CreateRequestData(RequestData requestData)
        {
            // The command name sent is the class name, so renaming the class changes the request.
            string commandName = GetType().Name;

            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };
            var requestMsgPack = CreateMessagePack(requestMsgPackCmdBlock);

            return MessagePackSerializer.Serialize(requestMsgPack, Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// Judge response data.
        /// </summary>
        /// <param name="msgPack">Msgpack.</param>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // Starts as an empty object so ErrorCodeOutput has a non-null argument when
            // deserialization throws.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, Resolvers.StandardResolverAllowPrivate.Instance);

                // Parameter Values Output.
                ParameterOutput(resultMsgPack);

                // Runs after ParameterOutput, so a reply whose status fails still has its crash
                // count logged first.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);
            }
            catch (JigCustomException)
            {
                ErrorCodeOutput(resultMsgPack);
                // A JigCustomException from the status judgement is rethrown unchanged after the
                // error code is recorded.
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                // Parse errors and other exceptions are wrapped so callers only see
                // JigCustomException.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Parameter Values Output.
        /// </summary>
        /// <param name="resultMsgPack">Result msgpack.</param>
        private void ParameterOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // CommandBlock itself is not checked here; if it is null, the NullReferenceException
            // reaches the generic catch in JudgeResponseData. A missing Parameter just logs
            // nothing.
            if (resultMsgPack.CommandBlock.Parameter != null)
            {
                // Output data that are processed.
                if (resultMsgPack.CommandBlock.Parameter.CrashCount != null)
                {
                    // A count of 0 is still logged; only a missing count is skipped.
                    JigLogManager.Instance.SetInfoAsync(string.Format("Detail Info(CrashCount):{0}", resultMsgPack.CommandBlock.Parameter.CrashCount));
                }
            }
        }

        /// <summary>
        /// Error Output.(Response ErrorCode)
        /// </summary>
        /// <param name="resultMsgPack">Result msgpack.</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string hexCode = string.Empty;
            string note = string.Empty;

            // An ErrorCode of 10 gives "0x0000000a". Without a parsed CommandBlock, empty strings
            // are passed on.
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                hexCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("SmallDiag Error Code:" + hexCode);
            }

            JigExtensions.SetErrorPrintDetail(hexCode, note);
        }

        #region msgpack class

        /// <summary>
        /// The count is nullable, so a reply without "crashCount" leaves it null and can be told
        /// apart from a count of zero.
        /// </summary>
        [MessagePackObject(keyAsPropertyName: false)]
        public sealed class ResponseParameter
        {
            /// <summary>
            /// Crash Count.
            /// </summary>
            [Key("crashCount")]
            public int? CrashCount { get; set; }
        }

        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>
            /// The reply's "parameter" map is read into ResponseParameter.
            /// </summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }

        #endregion
    }
}
