/*
 * Builds the request for this diag command and judges the reply. CreateRequestData, handed to the
 * base class through RequestDataSet, calls GetContentsIdList to read content IDs from
 * preinstall_crc.txt in the image package folder, and sends them as one comma-separated string.
 * JudgeResponseData, handed over through ResponseDataSet, deserializes the reply and checks its
 * status against the expected judge value. On any failure ErrorCodeOutput logs the error code and
 * the returned title ID list and records them for printing, and then the exception is passed on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using MessagePack;
using LanteVo.Properties;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// Check preinstall image.
    /// </summary>
    /// <remarks>
    /// M300J,M400B,M500A
    /// </remarks>
    internal class CheckPreinstallImage : DiagBase
    {
        public CheckPreinstallImage(DiagCommand diagCommand) : base(diagCommand) { }
        protected override RequestDataSetDelegate RequestDataSet => CreateRequestData;

        protected override ResponseDataSetDelegate ResponseDataSet => JudgeResponseData;

        // File name.
        private const string PreInstallCrcText = "preinstall_crc.txt";

        /// <summary>
        /// for create diag request data.
        /// </summary>
        /// <param name="requestData">Detail request data.</param>
        /// <returns>Create diag request data.</returns>
        private byte[] CreateRequestData(RequestData requestData)
        {
            // Since the class name and method name change the output message, they are kept in the variable though the cost increases.
            string funcName = GetType().Name;

            // ContentIdList is an empty string, not null, when the CRC file is missing, preinstall
            // checking is off or no line parses.
            var parameter = new RequestParameter
            {
                ContentIdList = GetContentsIdList()

            };

            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = funcName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = parameter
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
                // resultMsgPack is created before the try, so the catch blocks can pass it to
                // ErrorCodeOutput even when this deserialization throws. ErrorCodeOutput reads
                // CommandBlock only through ?. checks.
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // Judge the result.
                IsMatch(resultMsgPack.CommandBlock.Status, responseData.Judge);
            }
            catch (JigCustomException)
            {
                // A JigCustomException raised by the judge keeps its own type and is rethrown
                // unchanged once the error code is recorded.
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                // Any other failure, such as malformed MessagePack, is logged as a parse failure
                // and wrapped, so callers receive a JigCustomException here too.
                throw new JigCustomException(ex);
            }

        }

        /// <summary>
        /// Formats ErrorCode as eight lower-case hex digits, so 255 becomes 0x000000ff.
        /// factoryErrorCode stays empty. SetErrorPrintDetail is called even when no error code came
        /// back, and then it gets empty strings.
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
            // Output title id list to log.
            if ((resultMsgPack.CommandBlock?.ErrorCode != null) && (resultMsgPack.CommandBlock.Parameter?.TitleIdList != null))
            {
                // The title ID list is logged only together with an error code, because both
                // conditions must hold.
                string titleIDList = resultMsgPack.CommandBlock.Parameter.TitleIdList;
                JigLogManager.Instance.SetErrorAsync("Error TitleIDList Value:" + titleIDList);
            }

            // Set output log.
            JigExtensions.SetErrorPrintDetail(errorCode, factoryErrorCode);
        }

        /// <summary>
        /// Get the content IDs registered in image package.
        /// </summary>
        /// <returns>Comma separated content IDs.</returns>
        private string GetContentsIdList()
        {
            var contentsIdList = new List<string>();

            // The package ID is checked first because it names the folder, so an empty ID throws
            // before any disk access.
            if (string.IsNullOrEmpty(JigStoreCmdResponse.Common.ImagePackageId.Data))
            {
                JigLogManager.Instance.SetErrorAsync("ImagePackageID has not set.");
                throw new ArgumentException("ImagePackageID has not set.");
            }

            // Target directory.
            string sourcePath = Path.Combine(Settings.Default.FirmPath, JigStoreCmdResponse.Common.ImagePackageId.Data);

            // The folder under FirmPath named by the package ID must exist. Its absence is an
            // error even when preinstall checking is off, because that check comes later.
            if (!Directory.Exists(sourcePath))
            {
                string strMessage = "Can not find directory. / " + sourcePath;
                JigLogManager.Instance.SetErrorAsync(strMessage);
                throw new FileNotFoundException(strMessage);
            }

            string sourceFile = Path.Combine(sourcePath, PreInstallCrcText);

            if (!File.Exists(sourceFile))
            {
                JigLogManager.Instance.SetWarnAsync($"PreinstallImageCrcText does not exist.");
                // A missing CRC file is only a warning. The list is still empty at this point, so
                // this returns an empty string.
                return contentsIdList.Count <= 0 ? string.Empty : string.Join(",", contentsIdList);
            }

            // When CheckPreinstall returns false, the file is not read and an empty content ID
            // list is sent.
            if (!JigExtensions.CheckPreinstall())
            {
                JigLogManager.Instance.SetInfoAsync("Skip getting contentID.");
                return string.Empty;
            }

            JigLogManager.Instance.SetInfoAsync("Start read file. / " + sourceFile);

            using (StreamReader sr = new StreamReader(sourceFile))
            {
                // Peek returns -1 at the end of the stream, so the loop reads every line,
                // including a last line with no newline.
                while (sr.Peek() > -1)
                {
                    string line = sr.ReadLine();

                    // Lines are split on tabs and empty pieces are dropped, so a run of tabs
                    // counts as one. A line with one tab, such as A1<tab>ID01, gives two fields
                    // and ID01 is kept. A line with three non-empty fields is skipped with a
                    // warning.
                    string[] result = line.Split(new[] { "\t" }, StringSplitOptions.RemoveEmptyEntries);

                    if (result.Length == 2)
                    {
                        contentsIdList.Add(result[1]);
                        JigLogManager.Instance.SetInfoAsync("Contents ID :" + result[1]);
                    }
                    else
                    {
                        JigLogManager.Instance.SetWarnAsync("Can not split line. / " + line);
                    }
                }
            }

            // IDs are joined in file order, so ID01 and ID02 become "ID01,ID02".
            return contentsIdList.Count > 0 ? string.Join(",", contentsIdList) : string.Empty;
        }

        #region For MessagePack.

        /// <summary>
        /// Class operation parameter.
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestParameter
        {
            /// <summary>
            /// The Key strings are the MessagePack map keys that are written and read. Renaming the
            /// C# property leaves the wire format alone, but changing a key string changes it.
            /// </summary>
            [Key("contentIdList")]
            public string ContentIdList { get; set; }
        }

        /// <summary>
        /// Class for MessagePack operation.
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseParameter
        {
            /// <summary>
            /// TitleIdList is read only by ErrorCodeOutput, for logging.
            /// </summary>
            [Key("titleIdList")]
            public string TitleIdList { get; set; }
        }

        /// <summary>
        /// Class for MessagePack operation.
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// Class for MessagePack operation.
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }


        #endregion
    }
}
