/*
 * Builds and sends an UpdateDriveFirmware Diag command that carries an EM boot firmware image, a
 * main firmware image or both, then judges the reply. CreateRequestData reads the images from file
 * paths into the parameter block and serializes it, then logs a copy in which each image is cut to
 * a short prefix. JudgeResponseData stores the reply status and checks it; on failure it attaches
 * a message derived from the sense key, ASC and ASCQ. A successful reply is copied into a field,
 * which RequestAndResponseInternal returns after the base round trip.
 */
using LanteVo.Common;
using MessagePack;
using MessagePack.Resolvers;
using System;
using System.Threading.Tasks;
using static LanteVo.Common.JigJsonDiag;

namespace LanteVo.Command.Diag
{
    internal class UpdateDriveFirmware : DiagBase
    {
        /// <summary>
        /// Assigned only at the end of a successful JudgeResponseData. It stays null until then,
        /// and it keeps its previous value when a later reply fails.
        /// </summary>
        private ResponseMsgPackCmdBlockForInternalCommand updateDriveFirmwareResponseData;

        /// <summary>
        /// A main firmware path equal to this marker is not read from disk; the single zero byte in
        /// SecondImageWriteData is sent instead.
        /// </summary>
        private string SecondImage { get; } = "2ND_IMAGE";

        private byte[] SecondImageWriteData { get; } = new byte[1];

        [MessagePackObject(false)]
        public sealed class RequestParameter
        {
            /// <summary>
            /// EM BOOT Firmware Binary
            /// </summary>
            [Key("emBootFirmware")]
            public byte[] EmBootFirmware { get; set; }

            /// <summary>
            /// Main Firmware Binary
            /// </summary>
            [Key("mainFirmware")]
            public byte[] MainFirmware { get; set; }

        }

        /// <summary>
        /// Every field is nullable or a reference type, so keys missing from the reply deserialize
        /// as null.
        /// </summary>
        [MessagePackObject(false)]
        public sealed class ResponseParameter
        {
            [Key("senseKey")]
            public uint? SenseKey { get; set; }

            [Key("asc")]
            public uint? Asc { get; set; }

            [Key("ascq")]
            public uint? Ascq { get; set; }

            [Key("status")]
            public string Status { get; set; }

        }

        [MessagePackObject(false)]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }

        }

        [MessagePackObject(false)]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }

        }

        /// <summary>
        /// A plain copy of the reply that is handed back to internal callers. It holds the sense
        /// fields, the status and the error code, without the rest of the command block.
        /// </summary>
        [MessagePackObject(false)]
        public sealed class ResponseMsgPackCmdBlockForInternalCommand
        {
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }

            /// <summary>
            /// Diagコマンドのエラーコード
            /// 省略可
            /// </summary>
            [Key("ErrorCode")]
            public int? ErrorCode { get; set; }
        }

        public UpdateDriveFirmware(DiagCommand diagCommand) : base(diagCommand) { }

        protected override RequestDataSetDelegate RequestDataSet { get { return CreateRequestData; } }
        protected override ResponseDataSetDelegate ResponseDataSet { get { return JudgeResponseData; } }

        /// <summary>
        /// UpdateDriveFirmwareを送信し、結果を返却する(内部コマンド用)
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        /// <returns></returns>
        public async Task<ResponseMsgPackCmdBlockForInternalCommand> RequestAndResponseInternal(RequestData reqData, ResponseData resData)
        {
            // Returns the field set by the last successful JudgeResponseData on this instance, or
            // null if it was never assigned.
            await RequestAndResponse(reqData, resData);

            return updateDriveFirmwareResponseData;
        }

        private byte[] CreateRequestData(RequestData requestData)
        {
            string commandName = this.GetType().Name;

            try
            {
                var msgPackCommandBlock = new RequestMsgPackCmdBlock
                {
                    Command = commandName,
                    CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                    Parameter = new RequestParameter()
                };

                // EM BOOT FWならびにMain FWのファイルパスがnullまたは空文字の場合
                if (string.IsNullOrEmpty(requestData.EmBootFirmwareFile) && string.IsNullOrEmpty(requestData.MainFirmwareFile))
                {
                    // Thrown inside the try, so the outer catch wraps it in a JigCustomException.
                    throw new ArgumentException("EM Boot FW and Main FW both not exist.");
                }

                // EM BOOT Firmware Fileが存在する
                if (!string.IsNullOrEmpty(requestData.EmBootFirmwareFile))
                {
                    // Each path that is present is read fully into memory, and its length is
                    // logged at debug level.
                    msgPackCommandBlock.Parameter.EmBootFirmware = JigExtensions.GetFileDataBinary(requestData.EmBootFirmwareFile);

                    JigLogManager.Instance.SetDebugAsync($"writeData length : {msgPackCommandBlock.Parameter.EmBootFirmware.Length}");
                }

                // Main Firmware Fileが存在する
                if (!string.IsNullOrEmpty(requestData.MainFirmwareFile))
                {
                    if (requestData.MainFirmwareFile == SecondImage)
                    {
                        msgPackCommandBlock.Parameter.MainFirmware = SecondImageWriteData;
                    }
                    else
                    {
                        msgPackCommandBlock.Parameter.MainFirmware = JigExtensions.GetFileDataBinary(requestData.MainFirmwareFile);
                    }

                    JigLogManager.Instance.SetDebugAsync($"writeData length : {msgPackCommandBlock.Parameter.MainFirmware.Length}");
                }

                byte[] requestArray = MessagePackSerializer.Serialize(CreateMessagePack(msgPackCommandBlock), ContractlessStandardResolverAllowPrivate.Instance);

                // The request bytes are already serialized, so truncating the arrays below only
                // shortens what ParameterLogOutput logs. An image longer than twice
                // ParameterLogMax keeps just its first 2 × ParameterLogMax bytes, and shorter
                // images are logged whole.
                if (!string.IsNullOrEmpty(requestData.EmBootFirmwareFile) && (msgPackCommandBlock.Parameter.EmBootFirmware.Length > ParameterLogMax * 2))
                {
                    byte[] parameterEMForLog = new byte[ParameterLogMax * 2];

                    Buffer.BlockCopy(msgPackCommandBlock.Parameter.EmBootFirmware, 0, parameterEMForLog, 0, ParameterLogMax * 2);

                    msgPackCommandBlock.Parameter.EmBootFirmware = parameterEMForLog;
                }

                if (!string.IsNullOrEmpty(requestData.MainFirmwareFile) && (msgPackCommandBlock.Parameter.MainFirmware.Length > ParameterLogMax * 2))
                {
                    byte[] parameterMainForLog = new byte[ParameterLogMax * 2];

                    Buffer.BlockCopy(msgPackCommandBlock.Parameter.MainFirmware, 0, parameterMainForLog, 0, ParameterLogMax * 2);

                    msgPackCommandBlock.Parameter.MainFirmware = parameterMainForLog;
                }

                ParameterLogOutput(msgPackCommandBlock.Parameter);

                return requestArray;

            }
            catch (JigCustomException)
            {
                // A JigCustomException passes through unchanged; any other failure is wrapped,
                // including the ArgumentException above.
                throw;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            //MessagePackObjectを取得
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                // The status is stored before judging, so it is recorded even when the judgment
                // throws.
                JigStoreCmdResponse.Diag.DriveFirmUpdateStatus.Data = resultMsgPack.CommandBlock.Status;

                ResponseMsgPackCmdBlock commandBlock = resultMsgPack.CommandBlock;

                try
                {
                    JudgeDiagCommandResponseStatus(commandBlock, responseData.Judge);
                }
                catch (JigCustomException jigCustomEx)
                {
                    (string mainMessage, string detailMessage) upperMessages = JigNgDialogMsgMaker.Drive.SenseCode((
                        commandBlock.Parameter?.SenseKey,
                        commandBlock.Parameter?.Asc,
                        commandBlock.Parameter?.Ascq
                    ));

                    // On a failed status, a main message and a detail message chosen from the
                    // sense key, ASC and ASCQ are attached to the exception. Null-conditional
                    // access passes nulls when the reply has no parameter block.
                    jigCustomEx.AddNgDialogIndividualMessage(upperMessages.mainMessage, upperMessages.detailMessage, true);
                    throw jigCustomEx;
                }

                // Built only after the status check passes. Because it starts from a fresh
                // ResponseParameter, the sense fields stay null when the reply omitted its
                // parameter block.
                updateDriveFirmwareResponseData = new ResponseMsgPackCmdBlockForInternalCommand()
                {
                    Parameter = new ResponseParameter(),
                };

                // JigからErrorが返却された時はParameterが省略される為、nullの時はスルー
                if (resultMsgPack.CommandBlock.Parameter != null)
                {
                    updateDriveFirmwareResponseData.Parameter.SenseKey = resultMsgPack.CommandBlock.Parameter.SenseKey;
                    updateDriveFirmwareResponseData.Parameter.Asc = resultMsgPack.CommandBlock.Parameter.Asc;
                    updateDriveFirmwareResponseData.Parameter.Ascq = resultMsgPack.CommandBlock.Parameter.Ascq;
                }

                // Status and ErrorCode are copied whether or not a parameter block was present.
                updateDriveFirmwareResponseData.Parameter.Status = resultMsgPack.CommandBlock.Status;
                updateDriveFirmwareResponseData.ErrorCode = resultMsgPack.CommandBlock.ErrorCode;
            }
            catch (JigCustomException)
            {
                // As in the request path, a JigCustomException is rethrown after the error code is
                // logged. Other exceptions are logged, wrapped and given the error code text.
                ErrorCodeOutput(resultMsgPack);
                throw;
            }
            catch (Exception e)
            {
                var message = ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(e.Message);
                var ex = new JigCustomException(e);
                ex.AddMessage(message);
                throw ex;
            }
        }

        /// <summary>
        /// DiagのERROR CODEを表示する
        /// </summary>
        /// <param name="resultMsgPack"></param>
        /// <returns></returns>
        private string ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // Builds "0x" plus eight lowercase hex digits from ErrorCode, so 4096 gives "Diag
            // Error Code:0x00001000", which is logged and returned. With no ErrorCode the result
            // is empty. SetErrorPrintDetail always receives an empty detail string.
            string errorOutput = string.Empty;
            var errorCode = string.Empty;
            var errorCodeDetail = string.Empty;
            if (resultMsgPack.CommandBlock.ErrorCode.HasValue)
            {
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                errorOutput = $"Diag Error Code:{errorCode}";
                JigLogManager.Instance.SetErrorAsync(errorOutput);
            }

            JigExtensions.SetErrorPrintDetail(errorCode, errorCodeDetail);
            return errorOutput;
        }

    }
}
