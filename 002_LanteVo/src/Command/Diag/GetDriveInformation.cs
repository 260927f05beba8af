/*
 * Asks a diagnostic device for drive identification data and publishes it.
 * GetDriveInformationInternal runs the base RequestAndResponse with two delegates.
 * CreateRequestData builds a command with no parameters. JudgeResponseData parses the reply and
 * checks its status. It then copies each non-empty field into JigStoreCmdResponse and keeps the
 * parameter and detail codes in the responseData field. The caller gets that field back, so the
 * field carries state from the delegate to the returning method. Failed replies pass through
 * ErrorCodeOutput, which logs the codes and attaches dialog messages to the exception.
 */
using MessagePack;
using System;
using System.Threading.Tasks;
using LanteVo.Common;

namespace LanteVo.Command.Diag
{
    class GetDriveInformation : DiagBase
    {
        /// <summary>
        /// Rebuilt by JudgeResponseData each time a status check passes and returned by
        /// GetDriveInformationInternal; it is shared by all calls on the same instance.
        /// </summary>
        private ResponseMsgPackCmdBlockForInternalCommand responseData;

        public GetDriveInformation(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// Handed to the base class as the request builder.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return CreateRequestData;
            }
        }

        /// <summary>
        /// Handed to the base class as the reply parser.
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return JudgeResponseData;
            }
        }


        /// <summary>
        /// The result is whatever JudgeResponseData stored in responseData during this exchange, so
        /// it is read only after RequestAndResponse has been awaited.
        /// </summary>
        public async Task<ResponseMsgPackCmdBlockForInternalCommand> GetDriveInformationInternal(JigJsonDiag.RequestData reqData, JigJsonDiag.ResponseData resData)
        {
            await RequestAndResponse(reqData, resData);
            return responseData;
        }

        /// <summary>
        /// Sends only the command name, taken from the runtime class name, and the version; there
        /// is no parameter map.
        /// </summary>
        private byte[] CreateRequestData(JigJsonDiag.RequestData requestData)
        {
            string commandName = GetType().Name;

            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
            };

            // Messagepackにシリアライズ（メモリ体の配列にする）
            return MessagePackSerializer.Serialize(CreateMessagePack(requestMsgPackCmdBlock), MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// Deserializes the reply, lets JudgeDiagCommandResponseStatus check it against
        /// responseData.Judge, then copies fields. The parameter name shadows the responseData
        /// field, hence this.responseData below.
        /// </summary>
        private void JudgeResponseData(byte[] msgPack, JigJsonDiag.ResponseData responseData)
        {
            var responseMsgPackData = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                // メモリ体の配列からデシリアライズ
                responseMsgPackData = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // ResponseStatusのjudgeにResultStatusを経由して確認
                JudgeDiagCommandResponseStatus(responseMsgPackData.CommandBlock, responseData.Judge);


                //------------------ここからは固有処理

                this.responseData = new ResponseMsgPackCmdBlockForInternalCommand();

                // The fresh result object is built only after the status check returns; a reply
                // without a parameter map leaves its Parameter null.
                if (responseMsgPackData.CommandBlock.Parameter != null)
                {
                    this.responseData.Parameter = responseMsgPackData.CommandBlock.Parameter;

                    //FW Version
                    if (!string.IsNullOrEmpty(responseMsgPackData.CommandBlock.Parameter.FwVersion))
                    {
                        // Each field is stored and logged only when non-empty, so an empty or
                        // missing value leaves whatever the store already held.
                        JigStoreCmdResponse.Diag.DriveFwVersion.Data = responseMsgPackData.CommandBlock.Parameter.FwVersion;
                        JigLogManager.Instance.SetInfoAsync($"FW Version:{JigStoreCmdResponse.Diag.DriveFwVersion.Data}");
                    }

                    //Generation
                    if (!string.IsNullOrEmpty(responseMsgPackData.CommandBlock.Parameter.Generation))
                    {
                        JigStoreCmdResponse.Diag.DriveGeneration.Data = responseMsgPackData.CommandBlock.Parameter.Generation;
                        JigLogManager.Instance.SetInfoAsync($"Generation:{JigStoreCmdResponse.Diag.DriveGeneration.Data}");
                    }

                    //DriveSerial
                    if (!string.IsNullOrEmpty(responseMsgPackData.CommandBlock.Parameter.DriveSerial))
                    {
                        //Spec上21bit目以降にもデータ入っていると誤認識するのでデータ入るとエラーになる為、20bitでデータ保存。
                        if (JigConfigSetting.IsDriveSoloInspection)
                        {
                            // PadRight(20, '0') fills to 20 characters, e.g. "ABC123" gains
                            // fourteen trailing zeros; values of 20 or more characters stay
                            // unchanged.
                            JigStoreCmdResponse.Diag.DriveSerial.Data = responseMsgPackData.CommandBlock.Parameter.DriveSerial.PadRight(20, '0');
                            JigLogManager.Instance.SetInfoAsync($"DriveSerial:{JigStoreCmdResponse.Diag.DriveSerial.Data}");
                        }
                        else
                        {
                            // Outside solo drive inspection the padded serial is only logged, not
                            // stored.
                            JigLogManager.Instance.SetInfoAsync($"DriveSerial(DisplayOnly):{responseMsgPackData.CommandBlock.Parameter.DriveSerial.PadRight(20, '0')}");
                        }
                    }

                    //Op ID
                    if (!string.IsNullOrEmpty(responseMsgPackData.CommandBlock.Parameter.Opid))
                    {
                        JigStoreCmdResponse.Diag.DriveOpId.Data = responseMsgPackData.CommandBlock.Parameter.Opid;
                        JigLogManager.Instance.SetInfoAsync($"OP ID:{JigStoreCmdResponse.Diag.DriveOpId.Data}");
                    }

                    //Op Serial
                    if (!string.IsNullOrEmpty(responseMsgPackData.CommandBlock.Parameter.OpSerial))
                    {
                        JigStoreCmdResponse.Diag.DriveOpSerial.Data = responseMsgPackData.CommandBlock.Parameter.OpSerial;
                        JigLogManager.Instance.SetInfoAsync($"OP Serial:{JigStoreCmdResponse.Diag.DriveOpSerial.Data}");

                        // Takes the three characters at indexes 5 to 7, e.g. "AB12345678" gives
                        // "456". A serial shorter than eight characters makes Substring throw, and
                        // the generic catch below wraps that.
                        JigStoreCmdResponse.Drive.BuModelCode.Data = responseMsgPackData.CommandBlock.Parameter.OpSerial.Substring(5, 3);
                        JigLogManager.Instance.SetInfoAsync($"BU Code:{JigStoreCmdResponse.Drive.BuModelCode.Data}");
                    }
                }

                // Detail codes are copied even when the status passed, so callers can inspect them
                // in the returned object.
                if (responseMsgPackData.CommandBlock.DetailErrorCode != null)
                {
                    this.responseData.DetailErrorCode = responseMsgPackData.CommandBlock.DetailErrorCode;
                }
            }
            catch (JigCustomException ex)
            {
                // A JigCustomException from the status check is rethrown unchanged after the codes
                // are attached.
                ErrorCodeOutput(responseMsgPackData, ref ex);
                throw;
            }
            catch (Exception ex)
            {
                // Any other error, including deserialization or Substring failures, is wrapped so
                // the codes and dialog messages can be attached.
                JigCustomException cex = new JigCustomException(ex);
                ErrorCodeOutput(responseMsgPackData, ref cex);
                JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");
                throw cex;
            }
        }

        /// <summary>
        /// Formats codes as "0x" plus eight lowercase hex digits, e.g. 4096 gives 0x00001000. Five
        /// detail keys are checked, including DSP type, which has no matching response parameter.
        /// </summary>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack, ref JigCustomException cex)
        {
            string errorCode = string.Empty;
            string errorDetail = string.Empty;

            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            if (resultMsgPack.CommandBlock?.DetailErrorCode != null)
            {
                SetDetailErrorCode("Generation", resultMsgPack.CommandBlock.DetailErrorCode.Generation, ref cex);
                SetDetailErrorCode("DriveSerial", resultMsgPack.CommandBlock.DetailErrorCode.DriveSerial, ref cex);
                SetDetailErrorCode("OP ID", resultMsgPack.CommandBlock.DetailErrorCode.Opid, ref cex);
                SetDetailErrorCode("OP Serial", resultMsgPack.CommandBlock.DetailErrorCode.OpSerial, ref cex);
                SetDetailErrorCode("DSP Type", resultMsgPack.CommandBlock.DetailErrorCode.DspType, ref cex);
            }

            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);

            // Appends one line per present code to the captured errorDetail and adds a dialog
            // message to the exception; absent codes add nothing.
            void SetDetailErrorCode(string detailErrorCodeKey, int? detailErrorCode, ref JigCustomException ex)
            {
                if (detailErrorCode.HasValue)
                {
                    string code = "0x" + detailErrorCode.Value.ToString("x8");
                    errorDetail = errorDetail + $"Detail Error({detailErrorCodeKey}):{code}\n";
                    JigLogManager.Instance.SetErrorAsync($"Detail Error({detailErrorCodeKey}):{code}");

                    var (title, message) = JigNgDialogMsgMaker.Diag.DetailErrorCode(detailErrorCodeKey, code);
                    ex.AddNgDialogIndividualMessage(title, message, true);
                }
            }
        }

        /// <summary>
        /// Identification fields under the device's map keys; any of them may arrive null or empty.
        /// </summary>
        [MessagePackObject]
        public sealed class ResponseParameter
        {
            // fw partition
            [Key("fwVersion")]
            public string FwVersion { get; set; }

            // pod partition
            [Key("generation")]
            public string Generation { get; set; }

            [Key("driveSerial")]
            public string DriveSerial { get; set; }

            [Key("opid")]
            public string Opid { get; set; }

            [Key("opSerial")]
            public string OpSerial { get; set; }
        }

        /// <summary>
        /// Per-field error codes from the device; null means no code was sent for that field.
        /// </summary>
        [MessagePackObject]
        public sealed class DetailErrorCode
        {
            [Key("generation")]
            public int? Generation { get; set; }

            [Key("driveSerial")]
            public int? DriveSerial { get; set; }

            [Key("opid")]
            public int? Opid { get; set; }

            [Key("opSerial")]
            public int? OpSerial { get; set; }

            [Key("dspType")]
            public int? DspType { get; set; }
        }

        /// <summary>
        /// View returned to callers, holding just the parameter and detail codes; it does not
        /// derive from ResponseCommandBlock, so the reply's status fields are not carried over.
        /// </summary>
        [MessagePackObject]
        public sealed class ResponseMsgPackCmdBlockForInternalCommand
        {
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }

            [Key("detailErrorCode")]
            public DetailErrorCode DetailErrorCode { get; set; }
        }

        /// <summary>
        /// Adds nothing to the base command block, so only the command and version are serialized.
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        /// <summary>
        /// Reply shape parsed by JudgeResponseData and read by ErrorCodeOutput.
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }

            [Key("detailErrorCode")]
            public DetailErrorCode DetailErrorCode { get; set; }
        }
    }
}
