/*
 * Sends an information query to the diag side and turns its reply into shared state. The request
 * is a MessagePack command block that carries only the command name and version. The reply is
 * decoded into a command block that holds a ResponseParameter and optional per-field detail error
 * codes. JudgeResponseData copies each present field into the static JigStoreCmdResponse store and
 * logs it, derives the drive flag from the hardware type, and compares the ether link against the
 * caller's expected status. On failure, ErrorCodeOutput logs the error codes and attaches dialog
 * messages to the exception before it is rethrown.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using MessagePack;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// GetInformationInAdvance
    /// </summary>
    internal class GetInformationInAdvance :
        DiagBase
    {
        /// <summary>
        /// Assigned in JudgeResponseData from the decoded reply and returned by
        /// InformationInAdvanceInternal. It is null until a reply has been decoded, and each new
        /// decode overwrites it.
        /// </summary>
        private ResponseParameter informationInAdvanceResponseData;

        public GetInformationInAdvance(DiagCommand diagCommand) : base(diagCommand) { }

        /// <summary>
        /// Hands CreateRequestData to the base class as the builder of this command's request
        /// bytes.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get { return this.CreateRequestData; }
        }

        /// <summary>
        /// Hands JudgeResponseData to the base class as the handler for this command's raw reply
        /// bytes.
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get { return this.JudgeResponseData; }
        }
        /// <summary>
        /// GetInformationInAdvanceコマンドを送信しACKを判定する処理
        /// </summary>
        /// <param name="reqData">request送信情報</param>
        /// <param name="resData">ack正否判定係数</param>
        /// <returns>GetInformationInAdvanceを戻り値として返す</returns>
        public async Task<ResponseParameter> InformationInAdvanceInternal(RequestData reqData, ResponseData resData)
        {
            // Nothing in this method assigns the returned field. Its value comes from
            // JudgeResponseData having decoded a reply during this exchange.
            await RequestAndResponse(reqData, resData);
            return informationInAdvanceResponseData;
        }
        /// <summary>
        /// GetInformationInAdvanceコマンドを送信する
        /// </summary>
        /// <param name="requestData">リクエストデータ</param>
        /// <returns>バイナリデータ</returns>
        private byte[] CreateRequestData(RequestData requestData)
        {
            // The command name sent on the wire is the class name, so renaming the class changes
            // the command the diag side receives.
            var commandName = GetType().Name;
            var send_cmd = new RequestMsgPackCmdBlock()
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };
            // The contractless resolver writes the block's members whether or not they carry Key
            // attributes.
            var sendData = MessagePackSerializer.Serialize(CreateMessagePack(send_cmd),
                                                           MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
            return sendData;
        }
        /// <summary>
        /// Result dataを解析し，キット情報保存をコールする
        /// </summary>
        /// <param name="msgPack">Result data全体</param>
        /// <param name="responseData">ack正否判定係数</param>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // Starts as an empty object so both catch blocks can pass it to ErrorCodeOutput even
            // when deserialization fails. ErrorCodeOutput reads CommandBlock through ?., so a
            // block that was never filled is tolerated.
            var recCommand = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                recCommand = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack,
                                     MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // Stored before the status check, so the decoded parameters stay available to
                // InformationInAdvanceInternal's caller even when JudgeDiagCommandResponseStatus
                // throws.
                this.informationInAdvanceResponseData = recCommand.CommandBlock.Parameter;

                // Checks the reply status against the caller's Judge value. A JigCustomException
                // thrown here goes to the first catch, which adds the error codes and rethrows the
                // same exception.
                JudgeDiagCommandResponseStatus(recCommand.CommandBlock, responseData.Judge);

                // Each field below is applied only when present: non-null, and non-empty for
                // strings. A missing field leaves the store's earlier value in place, except
                // HwType, which is reset to None.
                if (recCommand.CommandBlock.Parameter != null)
                {
                    // CPU_INFOはとれるのでDiag処理結果のデータを参照させる．
                    if (!string.IsNullOrEmpty(recCommand.CommandBlock.Parameter.BoardId))
                    {
                        // Upper-cased before storing, so "ab12cd" becomes "AB12CD". The same value
                        // is copied into the Nvs entry so both entries hold identical text.
                        JigStoreCmdResponse.Common.KibanId.Data = recCommand.CommandBlock.Parameter.BoardId.ToUpper();
                        JigStoreCmdResponse.Nvs.KibanId.Data = JigStoreCmdResponse.Common.KibanId.Data;
                        JigLogManager.Instance.SetInfoAsync($"Kiban ID:{JigStoreCmdResponse.Common.KibanId.Data}");
                    }

                    if (!string.IsNullOrEmpty(recCommand.CommandBlock.Parameter.DiagVersion))
                    {
                        JigStoreCmdResponse.Diag.DiagVersion.Data = recCommand.CommandBlock.Parameter.DiagVersion;
                        JigLogManager.Instance.SetInfoAsync($"DiagVersion:{JigStoreCmdResponse.Diag.DiagVersion.Data}");
                    }
                        

                    // CPU_INFOはとれるのでCPU(NVS)のバージョン情報参照
                    if (!string.IsNullOrEmpty(recCommand.CommandBlock.Parameter.ImageId))
                    {
                        // ImageId is only logged; nothing in the store receives it.
                        JigLogManager.Instance.SetInfoAsync($"ImageId(NVS):{recCommand.CommandBlock.Parameter.ImageId}");
                    }

                    if (recCommand.CommandBlock.Parameter.SocCuid != null)
                    {
                        // BitConverter.ToString gives upper-case hex bytes joined by hyphens, and
                        // Replace removes the hyphens. For example, bytes {0x0A, 0xB1, 0x3C} give
                        // "0A-B1-3C" and then "0AB13C". An empty array passes the null check and
                        // stores an empty string.
                        JigStoreCmdResponse.Common.SocCuid.Data = BitConverter.ToString(recCommand.CommandBlock.Parameter.SocCuid).Replace("-", string.Empty);
                        JigLogManager.Instance.SetInfoAsync($"SocCuid:{JigStoreCmdResponse.Common.SocCuid.Data}");
                    }

                    if (!string.IsNullOrEmpty(recCommand.CommandBlock.Parameter.SdkVersion))
                    {
                        JigStoreCmdResponse.Diag.SdkVersion.Data = recCommand.CommandBlock.Parameter.SdkVersion;
                        JigLogManager.Instance.SetInfoAsync($"SdkVersion:{JigStoreCmdResponse.Diag.SdkVersion.Data}");
                    }

                    if (!string.IsNullOrEmpty(recCommand.CommandBlock.Parameter.EmcVersion))
                    {
                        JigStoreCmdResponse.Diag.EmcVersion.Data = recCommand.CommandBlock.Parameter.EmcVersion;
                        JigLogManager.Instance.SetInfoAsync($"EmcVersion:{JigStoreCmdResponse.Diag.EmcVersion.Data}");
                    }

                    if (!string.IsNullOrEmpty(recCommand.CommandBlock.Parameter.SysconVersion))
                    {
                        JigStoreCmdResponse.Diag.SysconVersion.Data = recCommand.CommandBlock.Parameter.SysconVersion;
                        JigLogManager.Instance.SetInfoAsync($"SysconVersion:{JigStoreCmdResponse.Diag.SysconVersion.Data}");
                    }

                    if (!string.IsNullOrEmpty(recCommand.CommandBlock.Parameter.Kicho))
                    {
                        JigStoreCmdResponse.Diag.Kicho.Data = recCommand.CommandBlock.Parameter.Kicho;
                        JigLogManager.Instance.SetInfoAsync($"Kicho:{JigStoreCmdResponse.Diag.Kicho.Data}");
                    }

                    // TryParse with ignoreCase false accepts only an exact member name, or a
                    // numeric string. Any other text is logged and thrown as ArgumentException.
                    // The general catch wraps that exception, and the fields after this point are
                    // not applied. An empty ModelType skips this block entirely.
                    JigStoreCmdResponse.Diag.ModelTypeEnum mode;
                    if (!string.IsNullOrEmpty(recCommand.CommandBlock.Parameter.ModelType))
                    {
                        if (Enum.TryParse(recCommand.CommandBlock.Parameter.ModelType, false, out mode))
                        {
                            JigStoreCmdResponse.Diag.ModelType.Data = mode;
                            JigLogManager.Instance.SetInfoAsync($"ModelType:{JigStoreCmdResponse.Diag.ModelType.Data}");
                        }
                        else
                        {
                            var logData = $@"ModelType is unknown. / ModelType:{recCommand.CommandBlock.Parameter.ModelType}";
                            JigLogManager.Instance.SetErrorAsync(logData);
                            throw new ArgumentException(logData);
                        }
                    }

                    // Parsed with the same rule as ModelType. A missing HwType, however, stores
                    // None with a warning instead of keeping the old value, so the switch below
                    // falls through without touching the drive flag.
                    JigStoreCmdResponse.Diag.HwTypeEnum hwMode;
                    if (!string.IsNullOrEmpty(recCommand.CommandBlock.Parameter.HwType))
                    {
                        if (Enum.TryParse(recCommand.CommandBlock.Parameter.HwType, false, out hwMode))
                        {
                            JigStoreCmdResponse.Diag.HwType.Data = hwMode;
                            JigLogManager.Instance.SetInfoAsync($"HwType:{JigStoreCmdResponse.Diag.HwType.Data}");
                        }
                        else
                        {
                            var logData = $@"HwType is unknown. / HwType:{recCommand.CommandBlock.Parameter.HwType}";
                            JigLogManager.Instance.SetErrorAsync(logData);
                            throw new ArgumentException(logData);
                        }
                    }
                    else
                    {
                        JigStoreCmdResponse.Diag.HwType.Data = JigStoreCmdResponse.Diag.HwTypeEnum.None;
                        JigLogManager.Instance.SetWarnAsync($"HW Type is none.");
                    }

                    // ドライブの有無の判定はChassisContollerで判定した結果が望ましいが，処理的に難しいため
                    // ここでHWのドライブ有無を判定する．
                    switch (JigStoreCmdResponse.Diag.HwType.Data)
                    {
                        // The first two hardware types set the drive flag to true and the third
                        // sets it to false. None and any other enum value leave IsDriveExist as it
                        // was.
                        case JigStoreCmdResponse.Diag.HwTypeEnum.PS5:
                        case JigStoreCmdResponse.Diag.HwTypeEnum.Devkit:
                            JigStoreCmdResponse.Common.IsDriveExist.Data = true;
                            JigLogManager.Instance.SetInfoAsync($"Set Drive on");
                            break;
                        case JigStoreCmdResponse.Diag.HwTypeEnum.PS5DE:
                            JigStoreCmdResponse.Common.IsDriveExist.Data = false;
                            JigLogManager.Instance.SetInfoAsync($"Set Drive off");
                            break;
                    }

                    if (!string.IsNullOrEmpty(recCommand.CommandBlock.Parameter.Chassis))
                    {
                        // Stored exactly as received. The log tag marks this chassis value as
                        // coming from the diag reply.
                        JigStoreCmdResponse.Common.Chassis.Data = recCommand.CommandBlock.Parameter.Chassis;
                        JigLogManager.Instance.SetInfoAsync($"Chassis(from Diag):{JigStoreCmdResponse.Common.Chassis.Data}");
                    }

                    if (recCommand.CommandBlock.Parameter.OsBootMode != null)
                    {
                        // X2 pads to at least two upper-case hex digits, so 5 becomes "0x05" and
                        // 0x1A3 becomes "0x1A3".
                        JigStoreCmdResponse.Diag.OsBootMode.Data = "0x" + recCommand.CommandBlock.Parameter.OsBootMode?.ToString("X2");
                        JigLogManager.Instance.SetInfoAsync($"OS Boot Mode:{JigStoreCmdResponse.Diag.OsBootMode.Data}");
                    }

                    if (!string.IsNullOrEmpty(recCommand.CommandBlock.Parameter.EtherLink))
                    {
                        JigStoreCmdResponse.Diag.EtherLink.Data = recCommand.CommandBlock.Parameter.EtherLink;
                        JigLogManager.Instance.SetInfoAsync($"EtherLink:{JigStoreCmdResponse.Diag.EtherLink.Data}");
                        // The comparison runs only when the caller supplied an expected status,
                        // and JudgeDiagCommandResponseParameter performs it. Any exception it
                        // throws reaches the catch blocks below.
                        if (responseData.EtherLinkStatus != null)
                        {
                            JudgeDiagCommandResponseParameter("EtherLink", recCommand.CommandBlock.Parameter.EtherLink, responseData.EtherLinkStatus);
                        }
                    }

                    if (!string.IsNullOrEmpty(recCommand.CommandBlock.Parameter.ProductSerial))
                    {
                        // The serial is stored as-is and is the last field applied from the reply.
                        JigStoreCmdResponse.Diag.ProductSerial.Data = recCommand.CommandBlock.Parameter.ProductSerial;
                        JigLogManager.Instance.SetInfoAsync($"ProductSerial:{JigStoreCmdResponse.Diag.ProductSerial.Data}");
                    }
                }
            }
            catch (JigCustomException cex)
            {
                // Adds the error codes and dialog messages to the existing exception, then
                // rethrows it with its original stack trace.
                this.ErrorCodeOutput(recCommand, ref cex);
                throw;
            }
            catch (Exception e)
            {
                // detailErrorCodeは無い場合があるためそれを除く
                JigCustomException jigEx = new JigCustomException(e);
                // Any other failure, including a decode error or the ArgumentException for an
                // unknown ModelType or HwType, is wrapped so it can carry dialog messages. The log
                // line labels all of these "Can not parse".
                ErrorCodeOutput(recCommand, ref jigEx);
                JigLogManager.Instance.SetErrorAsync($"{e} / Can not parse.");
                throw jigEx;
            }
        }

        #region MessagePack Class

        /// <summary>
        /// Reply parameters keyed by name. Every member is nullable, so absent keys decode as null
        /// and JudgeResponseData skips them.
        /// </summary>
        [MessagePackObject()]
        public sealed class ResponseParameter
        {
            [Key("diagVersion")]
            public string DiagVersion { get; set; }
            [Key("boardId")]
            public string BoardId { get; set; }
            [Key("imageId")]
            public string ImageId { get; set; }
            [Key("socCuid")]
            public byte[] SocCuid { get; set; }
            [Key("sdkVersion")]
            public string SdkVersion { get; set; }
            [Key("emcVersion")]
            public string EmcVersion { get; set; }
            [Key("sysconVersion")]
            public string SysconVersion { get; set; }
            [Key("kicho")]
            public string Kicho { get; set; }
            [Key("modelType")]
            public string ModelType { get; set; }
            [Key("hwType")]
            public string HwType { get; set; }
            [Key("chassis")]
            public string Chassis { get; set; }
            [Key("osBootMode")]
            public uint? OsBootMode { get; set; }
            [Key("etherLink")]
            public string EtherLink { get; set; }
            [Key("productSerial")]
            public string ProductSerial { get; set; }
        }

        [MessagePackObject()]
        protected sealed class RequestMsgPackCmdBlock :
            RequestCommandBlock
        {
        }

        /// <summary>
        /// The reply command block: it inherits the status and error code from ResponseCommandBlock
        /// and adds the parameter set and the optional detail codes.
        /// </summary>
        [MessagePackObject()]
        protected sealed class ResponseMsgPackCmdBlock :
            ResponseCommandBlock
        {
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
            [Key("detailErrorCode")]
            public DetailErrorCode DetailErrorCode { get; set; }
        }
        /// <summary>
        /// Per-field codes that use the same keys as ResponseParameter except kicho.
        /// SetDetailErrorCodeHex skips any entry that is null.
        /// </summary>
        [MessagePackObject()]
        public sealed class DetailErrorCode
        {
            [Key("diagVersion")]
            public int? DiagVersion { get; set; }
            [Key("boardId")]
            public int? BoardId { get; set; }
            [Key("imageId")]
            public int? ImageId { get; set; }
            [Key("socCuid")]
            public int? SocCuid { get; set; }
            [Key("sdkVersion")]
            public int? SdkVersion { get; set; }
            [Key("emcVersion")]
            public int? EmcVersion { get; set; }
            [Key("sysconVersion")]
            public int? SysconVersion { get; set; }
            [Key("modelType")]
            public int? ModelType { get; set; }
            [Key("hwType")]
            public int? HwType { get; set; }
            [Key("chassis")]
            public int? Chassis { get; set; }
            [Key("osBootMode")]
            public int? OsBootMode { get; set; }
            [Key("etherLink")]
            public int? EtherLink { get; set; }
            [Key("productSerial")]
            public int? ProductSerial { get; set; }
        }
        #endregion

        /// <summary>
        /// エラーコード出力
        /// </summary>
        /// <param name="resultMsgPack">Response MessagePack Data</param>
        /// <param name="cex">エラー時の出力(エラーダイアログの構成などに使用する)Exception</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack, ref JigCustomException cex)
        {
            // Both strings start empty. errorCode becomes eight lower-case hex digits, so 255
            // gives "0x000000ff".
            var errorCode = string.Empty;
            var errorDetail = string.Empty;
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync($"Diag Error Code:{errorCode}");
            }
            // SetErrorPrintDetail is called only inside this block. When the reply has a top-level
            // code but no detail block, that code is only logged.
            if (resultMsgPack.CommandBlock?.DetailErrorCode != null)
            {
                //--------------------------------------------------------
                // GetInformationInAdvance
                //--------------------------------------------------------
                SetDetailErrorCodeHex("KibanId", resultMsgPack.CommandBlock.DetailErrorCode.BoardId, ref cex, ref errorDetail);
                // Together with the KibanId line above, each present code appends one line to
                // errorDetail. The failing fields are therefore listed in this fixed order.
                SetDetailErrorCodeHex("DiagVersion", resultMsgPack.CommandBlock.DetailErrorCode.DiagVersion, ref cex, ref errorDetail);
                SetDetailErrorCodeHex("ImageId", resultMsgPack.CommandBlock.DetailErrorCode.ImageId, ref cex, ref errorDetail);
                SetDetailErrorCodeHex("SocCuid", resultMsgPack.CommandBlock.DetailErrorCode.SocCuid, ref cex, ref errorDetail);
                SetDetailErrorCodeHex("SdkVersion", resultMsgPack.CommandBlock.DetailErrorCode.SdkVersion, ref cex, ref errorDetail);
                SetDetailErrorCodeHex("EmcVersion", resultMsgPack.CommandBlock.DetailErrorCode.EmcVersion, ref cex, ref errorDetail);
                SetDetailErrorCodeHex("SysconVersion", resultMsgPack.CommandBlock.DetailErrorCode.SysconVersion, ref cex, ref errorDetail);
                SetDetailErrorCodeHex("ModelType", resultMsgPack.CommandBlock.DetailErrorCode.ModelType, ref cex, ref errorDetail);
                SetDetailErrorCodeHex("HwType", resultMsgPack.CommandBlock.DetailErrorCode.HwType, ref cex, ref errorDetail);

                // For the boot mode, the reply's parameter value is logged beside its error code.
                // If the parameter or its value is absent, the ?. chain yields null and an empty
                // value is printed.
                if (resultMsgPack.CommandBlock.DetailErrorCode.OsBootMode != null)
                {
                    SetDetailErrorCodeHex("OsBootMode", resultMsgPack.CommandBlock.DetailErrorCode.OsBootMode, ref cex, ref errorDetail);
                    JigLogManager.Instance.SetInfoAsync($"osBootMode:{resultMsgPack.CommandBlock.Parameter?.OsBootMode?.ToString("X2")}");
                }

                SetDetailErrorCodeHex("EtherLink", resultMsgPack.CommandBlock.DetailErrorCode.EtherLink, ref cex, ref errorDetail);
                SetDetailErrorCodeHex("ProductSerial", resultMsgPack.CommandBlock.DetailErrorCode.ProductSerial, ref cex, ref errorDetail);
                //--------------------------------------------------------

                JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
            }
        }

        /// <summary>
        /// 詳細エラーコード出力
        /// </summary>
        /// <param name="detailErrorCodeKey">詳細エラーコード名</param>
        /// <param name="detailErrorCode">詳細エラーコード</param>
        /// <param name="ex">エラー時の出力Exception</param>
        /// <param name="errorDetail">詳細エラー文字列</param>
        private static void SetDetailErrorCodeHex(string detailErrorCodeKey, int? detailErrorCode, ref JigCustomException ex, ref string errorDetail)
        {
            // A null code adds nothing to the text, the log or the exception.
            if (detailErrorCode != null)
            {
                // x8 gives eight lower-case hex digits, so 18 becomes "0x00000012" and -1 becomes
                // "0xffffffff". Each line ends with "\n" so the accumulated codes stack one per
                // line.
                var errorCodeHex = "0x" + detailErrorCode.Value.ToString("x8");
                errorDetail += $"Detail Error({detailErrorCodeKey}):{errorCodeHex}\n";
                JigLogManager.Instance.SetErrorAsync($"Detail Error({detailErrorCodeKey}):{errorCodeHex}");
                // Each code becomes a separate dialog entry on the exception passed by ref, so one
                // failure can show several messages.
                var (title, message) = JigNgDialogMsgMaker.Diag.DetailErrorCode(detailErrorCodeKey, errorCodeHex);
                ex.AddNgDialogIndividualMessage(title, message, true);
            }
        }
    }
}
