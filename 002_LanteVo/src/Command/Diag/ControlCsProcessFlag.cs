/*
 * Sends an offset and a hex flag to the device and keeps the flag the device returns.
 * CreateRequestData turns requestData.Flag into bytes and serializes them with the offset. The
 * special value FF is first swapped for the hex form of the chassis string. JudgeResponseData
 * checks the reply status and stores the returned flag as hex text in KouteiFlag. Failures go
 * through ErrorCodeOutput and leave as JigCustomException.
 */
using System;
using static LanteVo.Common.JigJsonDiag;
using LanteVo.Common;
using MessagePack;
using System.Text;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// Control CS process flag class.
    /// </summary>
    /// <remarks>
    /// Support:
    ///  M1000B, M2400A,RM681,M300J,M400B,M500A
    /// </remarks>
    internal class ControlCsProcessFlag : DiagBase
    {
        public ControlCsProcessFlag(DiagCommand diagCommand) : base(diagCommand) { }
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

            // FF is treated as a marker, not a literal flag. It is replaced by the chassis
            // string's ASCII bytes in BitConverter form, so chassis AB gives "41-42". This
            // overwrites the caller's RequestData.Flag.
            if (requestData.Flag == "FF")
            {
                // An empty chassis value cannot build the flag, so it throws before anything is
                // sent.
                if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.Chassis.Data))
                {
                    string strMessage = "Chassis Data is invalid.";
                    JigLogManager.Instance.SetErrorAsync(strMessage);
                    throw new ArgumentException(strMessage);
                }
                string chassisKSM = BitConverter.ToString(Encoding.ASCII.GetBytes(JigStoreCmdResponse.Common.Chassis.Data));
                requestData.Flag = chassisKSM;

                JigLogManager.Instance.SetInfoAsync("requestData.Flag(for Chassis):" + requestData.Flag);
            }

            // A null Flag is sent as null. Otherwise the hex text is converted with
            // HexChange2Byte.
            var parameter = new RequestParameter
            {
                Offset = requestData.Offset,
                Flag = requestData.Flag == null ? null : requestData.Flag.HexChange2Byte()
            };

            JigLogManager.Instance.SetInfoAsync("Offset:" + parameter.Offset);
            // When no flag is sent this logs an empty string, so nothing is called on null.
            string kouteiFlag = parameter.Flag == null ? string.Empty : parameter.Flag.ToByteString();
            JigLogManager.Instance.SetInfoAsync("Koutei Flag:" + kouteiFlag);

            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = funcName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = parameter
            };

            // Convert message pack.
            byte[] writeReqMsgPackCmdBlock = MessagePackSerializer.Serialize(CreateMessagePack(requestMsgPackCmdBlock), MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);

            // Parameters are logged after serialization, so a serialization failure leaves no
            // parameter log.
            ParameterLogOutput(parameter);

            return writeReqMsgPackCmdBlock;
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
                // The deserialized result replaces the pre-built object. If this line throws, the
                // pre-built object is what ErrorCodeOutput receives.
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                // Judge the result.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);
                // This runs only if JudgeDiagCommandResponseStatus returned without throwing. The
                // flag bytes are stored as upper-case hex without dashes, so {0x01, 0xAB} becomes
                // "01AB". A null Parameter or Flag throws here and is wrapped by the general
                // catch.
                JigStoreCmdResponse.Common.KouteiFlag.Data = BitConverter.ToString(resultMsgPack.CommandBlock.Parameter.Flag).Replace("-", string.Empty);
                JigLogManager.Instance.SetInfoAsync("Get Koutei Flag:" + JigStoreCmdResponse.Common.KouteiFlag.Data);
            }
            catch (JigCustomException)
            {
                // Judge failures are already JigCustomException and keep that type after the error
                // code is recorded.
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                // Any other exception, including a deserialization failure, is logged as a parse
                // failure and wrapped.
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Records the error code for printing as 0x plus eight hex digits. factoryErrorCode is
        /// always empty, and the print detail is set even when no code was returned.
        /// </summary>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string errorCode = string.Empty;       // For print command.
            string factoryErrorCode = string.Empty; // For print command.

            // Set print data to store.
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                errorCode = $"0x{resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8")}";
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            // Set output log.
            JigExtensions.SetErrorPrintDetail(errorCode, factoryErrorCode);
        }

        #region For MessaggePack

        [MessagePackObject]
        protected sealed class RequestParameter
        {
            /// <summary>
            /// Offset is nullable, so an absent offset is sent as nil instead of zero.
            /// </summary>
            [Key("offset")]
            public int? Offset { get; set; }

            [Key("flag")]
            public byte[] Flag { get; set; }
        }

        [MessagePackObject]
        protected sealed class ResponseParameter
        {
            /// <summary>
            /// Flag is the byte array read from the reply, which JudgeResponseData stores in hex
            /// form.
            /// </summary>
            [Key("flag")]
            public byte[] Flag { get; set; }
        }

        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }
        #endregion
    }
}
