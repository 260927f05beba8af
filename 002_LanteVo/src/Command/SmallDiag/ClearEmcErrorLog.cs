/*
 * Builds a clear request for the device that carries only a command name and version, and checks
 * the reply's status. The base class gets the request builder and the reply checker through the
 * two delegate properties. Any failure while reading or judging the reply logs the device's error
 * code, if one arrived, and reaches the caller as a JigCustomException.
 */
using System;

using LanteVo.Common;
using static LanteVo.Common.JigJsonSmallDiag;
using MessagePack;
using Resolvers = MessagePack.Resolvers;

namespace LanteVo.Command.SmallDiag
{
    /// <summary>
    /// Clear EmcErrorLog.
    /// </summary>
    internal class ClearEmcErrorLog : SmallDiagBase
    {
        public ClearEmcErrorLog(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand)
        {
        }

        /// <summary>
        /// The base class reads this property to get the method that turns RequestData into the
        /// MessagePack bytes it sends.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return CreateRequestData;
            }
        }

        /// <summary>
        /// The base class reads this property to get the method that handles the raw reply bytes
        /// together with the ResponseData that holds the judge settings.
        /// </summary>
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
            // The command name sent is the class name, so renaming this class changes the command
            // the device receives.
            string commandName = GetType().Name;

            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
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
            // Starts as an empty object so the catch blocks always have a non-null value for
            // ErrorCodeOutput, even when deserialization throws before assigning it; its
            // CommandBlock may then be null.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, Resolvers.StandardResolverAllowPrivate.Instance);

                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);
            }
            catch (JigCustomException)
            {
                ErrorCodeOutput(resultMsgPack);
                // A JigCustomException is rethrown unchanged so its classification survives, while
                // any other exception is logged and wrapped below.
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
        /// Error Output.(Response ErrorCode)
        /// </summary>
        /// <param name="resultMsgPack">Result msgpack.</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string hexCode = string.Empty;
            string note = string.Empty;

            // The null-conditional check covers a reply that failed to parse. A code of 255 gives
            // hexCode "0x000000ff", while the log line here has no "0x" prefix.
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                hexCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            // Called even with no error code, in which case both strings are empty.
            JigExtensions.SetErrorPrintDetail(hexCode, note);
        }

        #region msgpack class

        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
        }

        #endregion
    }
}
