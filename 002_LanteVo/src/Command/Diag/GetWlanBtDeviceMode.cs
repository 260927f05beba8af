/*
 * Reads the device's current WLAN/BT mode and compares it with an expected value.
 * CreateRequestData sends a parameterless MessagePack request named after the class.
 * JudgeResponseData judges the reply's status, logs the mode and, on a mismatch, sets the shared
 * sequence-skip flag instead of failing. Both methods reach the base class through the delegate
 * properties. Failures pass through ErrorCodeOutput, which logs the diag error code before the
 * exception is rethrown.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using MessagePack;
using MessagePack.Resolvers;
using System;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// Class for GetWlanBtDeviceMode command
    /// </summary>
    internal class GetWlanBtDeviceMode : DiagBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="diagCommand"></param>
        public GetWlanBtDeviceMode(DiagCommand diagCommand)
            : base(diagCommand)
        {
        }

        /// <summary>
        /// RequestDataSetDelegate
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            // Hands CreateRequestData to the base class as this command's request builder.
            get { return CreateRequestData; }
        }

        /// <summary>
        /// ResponseDataSetDelegate
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            // Hands JudgeResponseData to the base class as this command's response handler.
            get { return JudgeResponseData; }
        }

        /// <summary>
        /// RequestParameter
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestParameter
        {
        }

        /// <summary>
        /// RequestCommandBlock with MessagePack
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        /// <summary>
        /// ResponseParameter
        /// </summary>
        [MessagePackObject]
        public sealed class ResponseParameter
        {
            /// <summary>
            /// mode
            /// </summary>
            [Key("mode")]
            public uint? Mode { get; set; }
        }

        /// <summary>
        /// ResponseCommandBlock with MessagePack
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>
            /// ResponseParameter
            /// </summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }

        /// <summary>
        /// CreateRequestData
        /// </summary>
        /// <returns></returns>
        private byte[] CreateRequestData(RequestData requestData)
        {
            // The command name on the wire is the class name, "GetWlanBtDeviceMode".
            // Convert.ToUInt32 below throws if the version is not a valid unsigned 32-bit value.
            string command = GetType().Name;

            var msgPackCmd = new RequestMsgPackCmdBlock
            {
                Command = command,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };

            var obj = CreateMessagePack(msgPackCmd);
            // Serialized with the contractless resolver that allows private members; the reply is
            // read with the attribute-based standard resolver.
            var msgPack = MessagePackSerializer.Serialize(obj, ContractlessStandardResolverAllowPrivate.Instance);

            return msgPack;
        }

        /// <summary>
        /// JudgeResponseData
        /// </summary>
        /// <param name="msgPack"></param>
        /// <param name="responseData"></param>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // default value
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(
                    msgPack, StandardResolverAllowPrivate.Instance);

                // The status is judged before the mode is read. An exception raised here goes to
                // the handlers below, and the mode is never compared.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                // Mode is a nullable uint, so a mode of 1 becomes "1", and an absent mode value
                // becomes an empty string.
                string Mode = resultMsgPack.CommandBlock.Parameter.Mode.ToString();
                JigLogManager.Instance.SetInfoAsync("Mode Result : " + Mode);

                // compare receive data and set data
                if (!Mode.ToLower().Equals(responseData.Data.ToLower()))
                {
                    // turn Skip ON flag invalid value
                    JigStoreCmdResponse.Common.IsSeqSkip.Data = true;
                    // A mismatch is not an error: the command still completes, but the shared
                    // IsSeqSkip flag is set to true. Example: device mode "1" against expected
                    // Data "2" sets the flag; against "1" nothing changes. Both sides are
                    // lowercased before the comparison. This method only ever sets the flag and
                    // never clears it.
                    JigLogManager.Instance.SetInfoAsync("Skip ON(not Special Mode) Mode Result : " + Mode);
                }
            }
            catch (JigCustomException)
            {
                // Exceptions already of the project's own type are rethrown unchanged once the
                // error code is recorded.
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(resultMsgPack);
                // Other exceptions, such as deserialization failures, are logged with a "Can not
                // parse." suffix and wrapped in JigCustomException.
                JigLogManager.Instance.SetErrorAsync(string.Format("{0}", ex) + " / Can not parse.");
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// ErrorCodeOutput
        /// </summary>
        /// <param name="resultMsgPack"></param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // default value
            string diagResponse = string.Empty;
            // No device-side detail is produced by this command, so this value stays empty.
            string deviceResponse = string.Empty;

            // diag error code number
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // The code is written as eight zero-padded lowercase hex digits, so 255 becomes
                // "0x000000ff". The null-conditional covers a null CommandBlock, for example when
                // deserialization failed and the default object is still held.
                diagResponse = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));    // add for only error code number
            }

            // Runs whether or not an error code was found, so the error detail is always reset or
            // filled in.
            JigExtensions.SetErrorPrintDetail(diagResponse, deviceResponse);
        }
    }
}
