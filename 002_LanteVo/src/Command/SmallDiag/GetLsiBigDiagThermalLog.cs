/*
 * Asks the device for a thermal log and checks the reply status first. It then logs the returned
 * file name at info level and the full log text at debug level. Both are passed to the Save method
 * of the singleton logger in LanteVo.Common.Log. Any failure logs the device error code, if one
 * exists, and reaches the caller as a JigCustomException.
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
    /// Get LsiBigDiagThermalLog.
    /// </summary>
    internal class GetLsiBigDiagThermalLog : SmallDiagBase
    {
        public GetLsiBigDiagThermalLog(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand)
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
            // The command name sent is the class name, so renaming this class also changes the
            // request.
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

                // The status is judged before the parameters are read, so a failing status stops
                // the save.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                // A reply with no Parameter throws a NullReferenceException here, which the
                // generic catch wraps as a JigCustomException.
                JigLogManager.Instance.SetInfoAsync("Get LogFilename:" + resultMsgPack.CommandBlock.Parameter.LogFilename);
                // The next call uses the full namespace because the short name
                // GetLsiBigDiagThermalLog would resolve to this command class, not to the log
                // class.
                JigLogManager.Instance.SetDebugAsync("Get Log:" + resultMsgPack.CommandBlock.Parameter.Log);

                // Save the logs on PC
                LanteVo.Common.Log.GetLsiBigDiagThermalLog.Instance.Save(
                    resultMsgPack.CommandBlock.Parameter.LogFilename,
                    resultMsgPack.CommandBlock.Parameter.Log);
            }
            catch (JigCustomException)
            {
                ErrorCodeOutput(resultMsgPack);
                // A JigCustomException is rethrown unchanged after the error code is recorded.
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                // Any other failure, including one from Save, is logged and wrapped.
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

            // A null CommandBlock skips the code. An ErrorCode of 1 gives hexCode "0x00000001",
            // while the log line prints it without the prefix.
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                hexCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("SmallDiag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            JigExtensions.SetErrorPrintDetail(hexCode, note);
        }

        #region msgpack class

        /// <summary>
        /// Both values arrive as strings inside the reply's "parameter" map, under "logFilename"
        /// and "log".
        /// </summary>
        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class ResponseParameter
        {
            /// <summary>
            /// LogFilename
            /// </summary>
            [Key("logFilename")]
            public string LogFilename { get; set; }

            /// <summary>
            /// Log
            /// </summary>
            [Key("log")]
            public string Log { get; set; }
        }

        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        [MessagePackObject(keyAsPropertyName: false)]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }

        #endregion
    }
}
