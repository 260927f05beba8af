/*
 * Asks the device for its SSD information and extracts two wear figures from the text it returns.
 * CreateRequestData builds a MessagePack request with no parameter, named after the class.
 * JudgeResponseData deserializes the reply, judges its status, logs the full text, then uses two
 * regular expressions to copy the "Percentage Used" and "Available spare" numbers into the shared
 * JigStoreCmdResponse.Diag store. Both methods are handed to the base class only through the
 * RequestDataSet and ResponseDataSet delegate properties. When the reply carries no information,
 * or a step throws, ErrorCodeOutput records any diag error code.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using MessagePack;
using MessagePack.Resolvers;
using System;
using System.Text.RegularExpressions;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// Class for GetSsdInformation command
    /// </summary>
    internal class GetSsdInformation : DiagBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="diagCommand"></param>
        public GetSsdInformation(DiagCommand diagCommand)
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
            /// SSD_Information
            /// </summary>
            [Key("information")]
            public string Information { get; set; }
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
            // The command string sent to the device is the class name itself, "GetSsdInformation",
            // so renaming the class changes which command is requested.
            string command = GetType().Name;

            // No parameter is attached: the request carries only the command name and version.
            // Convert.ToUInt32 throws if the version cannot be represented as an unsigned 32-bit
            // value.
            var msgPackCmd = new RequestMsgPackCmdBlock
            {
                Command = command,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };

            var obj = CreateMessagePack(msgPackCmd);
            // Requests are serialized with the contractless resolver, which also reaches private
            // members. Replies are read back with the standard attribute-based resolver, keyed by
            // the [Key] names.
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

            // The default object assigned above stays in place if deserialization throws, so the
            // handlers below still have an object to pass to ErrorCodeOutput.
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(
                    msgPack, StandardResolverAllowPrivate.Instance);

                // Status is judged before any text is parsed. An exception raised here skips the
                // extraction and goes to the handlers below, where a JigCustomException is
                // rethrown unchanged.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                // A missing parameter or information string is not treated as an exception. The
                // method logs "No Data", records any diag error code, and leaves both stored SSD
                // values as they were.
                if (resultMsgPack.CommandBlock.Parameter != null && resultMsgPack.CommandBlock.Parameter.Information != null)
                {
                    string SsdInformationDataFromDevice = resultMsgPack.CommandBlock.Parameter.Information;
                    // The whole information text is logged before extraction, so the log holds the
                    // raw data even when neither figure is found.
                    JigLogManager.Instance.SetInfoAsync("SSD Information : " + SsdInformationDataFromDevice);

                    //------------------------------------------------------------------------------
                    // Get "Percentage Used" with regular extraction
                    //------------------------------------------------------------------------------
                    Regex regex = new Regex(@"(Percentage\s*Used\s*:\s*)(?<percentageUsed>[0-9]*)\s*(%)");
                    // Example: text containing "Percentage Used: 3%" yields "3". With no match,
                    // the named group's Value is an empty string. Because [0-9]* may match zero
                    // digits, "Percentage Used: %" also yields an empty string. Both cases take
                    // the No Data branch.
                    string SsdPercentageUsed = regex.Match(SsdInformationDataFromDevice).Groups["percentageUsed"].Value;

                    if (string.IsNullOrEmpty(SsdPercentageUsed))
                    {
                        JigLogManager.Instance.SetInfoAsync("SSD Percentage Used : No Data");
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("SSD Percentage Used : " + SsdPercentageUsed + " %");
                        // Stored as the raw digit string, without the percent sign. It is written
                        // only when digits were found.
                        JigStoreCmdResponse.Diag.SsdPercentageUsed.Data = SsdPercentageUsed;
                    }

                    //------------------------------------------------------------------------------
                    // Get "Available spare" with regular extraction
                    //------------------------------------------------------------------------------
                    regex = new Regex(@"(Available\s*spare\s*:\s*)(?<availableSpare>[0-9]*)\s*(%)");
                    // Same extraction for the "Available spare" label: "Available spare : 100 %"
                    // yields "100". The regex is case-sensitive, so "Available Spare" would not
                    // match and would log No Data.
                    string SsdAvailableSpare = regex.Match(SsdInformationDataFromDevice).Groups["availableSpare"].Value;

                    if (string.IsNullOrEmpty(SsdAvailableSpare))
                    {
                        JigLogManager.Instance.SetInfoAsync("SSD Available spare : No Data");
                    }
                    else
                    {
                        JigLogManager.Instance.SetInfoAsync("SSD Available spare : " + SsdAvailableSpare + " %");
                        JigStoreCmdResponse.Diag.SsdAvailableSpare.Data = SsdAvailableSpare;
                    }
                }
                else
                {
                    // The error code is recorded even though no exception occurred, because the
                    // reply lacked the information field.
                    ErrorCodeOutput(resultMsgPack);
                    JigLogManager.Instance.SetInfoAsync("SSD Information : No Data");    // no return-data keyword
                }
            }
            catch (JigCustomException)
            {
                // Exceptions of the project's own type keep their identity after the diag error
                // code is recorded.
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(resultMsgPack);
                // Any other exception, such as bytes that do not deserialize into the expected
                // shape, is logged with its full text and rethrown wrapped in JigCustomException.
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
            // The device-side detail stays empty for this command; only the diag-side code is ever
            // filled in.
            string deviceResponse = string.Empty;

            // diag error code number
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // The "x8" format gives eight lowercase hex digits with zero padding, so an error
                // code of 255 becomes "0x000000ff". The null-conditional covers a CommandBlock
                // that is null, for example on the default object kept after a failed
                // deserialization.
                diagResponse = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));    // add for only error code number
            }

            // Called on every path, with two empty strings when no error code is present.
            JigExtensions.SetErrorPrintDetail(diagResponse, deviceResponse);
        }
    }
}
