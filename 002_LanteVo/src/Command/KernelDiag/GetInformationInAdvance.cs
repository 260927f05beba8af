/*
 * Sends the GetInformationInAdvance diag command and copies the identity and version fields of its
 * MessagePack reply into shared data holders such as Common, Nvs, KernelDiag and Diag. The base
 * class calls CreateRequestData to build the request bytes and JudgeResponseData with the reply.
 * JudgeResponseData deserializes the reply, checks the command status, then stores and logs each
 * field that is present, in a fixed order. Any failure, whether a status error, an unknown enum
 * text or a parse error, leaves as a JigCustomException after ErrorCodeOutput logs the main error
 * code and attaches a dialog message for each per-field detail code.
 */
using MessagePack;
using System;

using LanteVo.Common;
using static LanteVo.Common.JigJsonKernelDiag;

namespace LanteVo.Command.KernelDiag
{
    using static LanteVo.Common.JigStoreCmdResponse;

    /// <summary>
    /// Get Information in Advance
    /// </summary>
    internal class GetInformationInAdvance : KernelDiagBase
    {
        public GetInformationInAdvance(KernelDiagCommand kernelDiagCommand) : base(kernelDiagCommand) { }

        /// <summary>
        /// These two delegates are what the base class invokes; this class adds only the request
        /// builder and the response judge.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => CreateRequestData;

        protected override ResponseDataSetDelegate ResponseDataSet => JudgeResponseData;

        private byte[] CreateRequestData(RequestData requestData)
        {
            // The class name itself is sent as the command string, so renaming the class changes
            // which command the device is asked to run.
            string command = this.GetType().Name;
            // Convert.ToUInt32 throws if CommandVersion cannot be held as a uint, for example a
            // negative value, and nothing is sent in that case.
            var msgpackCmdBlock = new RequestMsgPackCmdBlock { Command = command, CommandVersion = Convert.ToUInt32(requestData.CommandVersion) };
            var msgPackData = CreateMessagePack(msgpackCmdBlock);

            // Requests serialize with the contractless resolver, while JudgeResponseData reads
            // replies with the attribute-based standard resolver, so the response classes below
            // depend on their [Key] names.
            return MessagePackSerializer.Serialize(msgPackData, MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// Fields are handled one at a time: a null or empty field is skipped and leaves any
        /// earlier stored value in place, except HwType, which falls back to None.
        /// </summary>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // Starts as an empty object rather than null so the catch blocks can pass it to
            // ErrorCodeOutput even when deserialization fails; its CommandBlock is then null.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                // A truncated or malformed buffer throws here and is handled by the general catch,
                // which logs it as a parse failure.
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // コマンドブロック判定
                // エラーの場合は例外Throw
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                // Without a parameter block nothing is stored and the method returns normally once
                // the status check has passed.
                if (resultMsgPack.CommandBlock.Parameter != null)
                {
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.BoardId))
                    {
                        // Upper-cased with the current culture and written to both Common and Nvs
                        // so the two copies hold the same text.
                        Common.KibanId.Data = resultMsgPack.CommandBlock.Parameter.BoardId.ToUpper();
                        Nvs.KibanId.Data = Common.KibanId.Data;
                        JigLogManager.Instance.SetInfoAsync($"Kiban ID:{Common.KibanId.Data}");
                    }

                    // KernelDiag.DiagVersion is only overwritten when the reply carries a
                    // non-empty version.
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.DiagVersion))
                    {
                        KernelDiag.DiagVersion.Data = resultMsgPack.CommandBlock.Parameter.DiagVersion;
                        JigLogManager.Instance.SetInfoAsync($"DiagVersion:{KernelDiag.DiagVersion.Data}");
                    }

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ImageId))
                    {
                        // ImageId is only logged; no holder receives it.
                        JigLogManager.Instance.SetInfoAsync($"ImageId(NVS):{resultMsgPack.CommandBlock.Parameter.ImageId}");
                    }

                    if (resultMsgPack.CommandBlock.Parameter.SocCuid != null)
                    {
                        // BitConverter gives dash-separated upper-case hex pairs, so bytes 0x0A,
                        // 0x1B become "0A-1B" and then "0A1B"; an empty array gives an empty
                        // string.
                        Common.SocCuid.Data = BitConverter.ToString(resultMsgPack.CommandBlock.Parameter.SocCuid).Replace("-", string.Empty);
                        JigLogManager.Instance.SetInfoAsync($"SocCuid:{Common.SocCuid.Data}");
                    }

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.SdkVersion))
                    {
                        Diag.SdkVersion.Data = resultMsgPack.CommandBlock.Parameter.SdkVersion;
                        JigLogManager.Instance.SetInfoAsync($"SdkVersion:{Diag.SdkVersion.Data}");
                    }

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.EmcVersion))
                    {
                        Diag.EmcVersion.Data = resultMsgPack.CommandBlock.Parameter.EmcVersion;
                        JigLogManager.Instance.SetInfoAsync($"EmcVersion:{Diag.EmcVersion.Data}");
                    }

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.SysconVersion))
                    {
                        Diag.SysconVersion.Data = resultMsgPack.CommandBlock.Parameter.SysconVersion;
                        JigLogManager.Instance.SetInfoAsync($"SysconVersion:{Diag.SysconVersion.Data}");
                    }

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.Kicho))
                    {
                        Diag.Kicho.Data = resultMsgPack.CommandBlock.Parameter.Kicho;
                        JigLogManager.Instance.SetInfoAsync($"Kicho:{Diag.Kicho.Data}");
                    }

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ModelType))
                    {
                        // Matching is case-sensitive. Text that names no enum member is logged and
                        // thrown as ArgumentException, which the general catch wraps into a
                        // JigCustomException, so none of the later fields are stored.
                        if (Enum.TryParse(resultMsgPack.CommandBlock.Parameter.ModelType, false, out Diag.ModelTypeEnum modelTypeEnum))
                        {
                            Diag.ModelType.Data = modelTypeEnum;

                            JigLogManager.Instance.SetInfoAsync($"ModelType:{Diag.ModelType.Data}");
                        }
                        else
                        {
                            string err = $"ModelType is unknown. / ModelType:{resultMsgPack.CommandBlock.Parameter.ModelType}";

                            JigLogManager.Instance.SetErrorAsync(err);

                            throw new ArgumentException(err);
                        }
                    }

                    // Unlike ModelType, a missing HwType is not simply skipped: it resets HwType
                    // to None with a warning, and that value then decides the switch below.
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.HwType))
                    { 
                        if (Enum.TryParse(resultMsgPack.CommandBlock.Parameter.HwType, false, out Diag.HwTypeEnum hwTypeEnum))
                        {
                            Diag.HwType.Data = hwTypeEnum;

                            JigLogManager.Instance.SetInfoAsync($"HwType:{Diag.HwType.Data}");
                        }
                        else
                        {
                            string err = $"HwType is unknown. / HwType:{resultMsgPack.CommandBlock.Parameter.HwType}";

                            JigLogManager.Instance.SetErrorAsync(err);

                            throw new ArgumentException(err);
                        }
                    }
                    else
                    {
                        Diag.HwType.Data = Diag.HwTypeEnum.None;

                        JigLogManager.Instance.SetWarnAsync($"HW Type is none.");
                    }

                    // Only the listed hardware types touch IsDriveExist; None or any other value
                    // leaves the flag as it was, so a setting from an earlier reply can remain.
                    switch (Diag.HwType.Data)
                    {
                        case Diag.HwTypeEnum.PS5:
                        case Diag.HwTypeEnum.Devkit:
                            Common.IsDriveExist.Data = true;
                            JigLogManager.Instance.SetInfoAsync($"Set Drive on");
                            break;

                        case Diag.HwTypeEnum.PS5DE:
                            Common.IsDriveExist.Data = false;
                            JigLogManager.Instance.SetInfoAsync($"Set Drive off");
                            break;
                    }

                    // X2 pads to at least two upper-case hex digits, so 5 is logged as 05; when
                    // OsBootMode is absent the null-conditional yields null and the log reads just
                    // "osBootMode:0x".
                    JigLogManager.Instance.SetInfoAsync("osBootMode:0x" + resultMsgPack.CommandBlock.Parameter.OsBootMode?.ToString("X2"));
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.EtherLink))
                    {
                        JigLogManager.Instance.SetInfoAsync($"EtherLink:{resultMsgPack.CommandBlock.Parameter.EtherLink}");

                        // The comparison runs only when the caller supplied an expected status;
                        // IsMatch decides what a mismatch does.
                        if (responseData.EtherLinkStatus != null)
                        {
                            IsMatch("EtherLink", resultMsgPack.CommandBlock.Parameter.EtherLink, responseData.EtherLinkStatus);
                        }
                    }

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ProductSerial))
                    {
                        // Stored last, so any exception thrown earlier in this block leaves the
                        // previous ProductSerial untouched.
                        Diag.ProductSerial.Data = resultMsgPack.CommandBlock.Parameter.ProductSerial;
                        JigLogManager.Instance.SetInfoAsync($"ProductSerial:{Diag.ProductSerial.Data}");
                    }
                }
            }
            catch (JigCustomException ex)
            {
                // throw; rethrows the same exception with its original stack trace, after
                // ErrorCodeOutput has added the detail messages to it.
                ErrorCodeOutput(resultMsgPack, ref ex);

                // 判定処理は個別に記載
                throw;
            }
            catch (Exception ex)
            {
                // Every other exception, including the ArgumentException for an unknown enum and
                // MessagePack parse errors, is wrapped so callers only ever see
                // JigCustomException.
                JigCustomException e = new JigCustomException(ex);

                ErrorCodeOutput(resultMsgPack, ref e);

                JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");

                // 判定処理は個別に記載
                throw e;
            }
        }

        /// <summary>
        /// Logs the top-level error code and, when a detail block came back, adds one dialog
        /// message per field that carries a code; both checks tolerate the null CommandBlock left
        /// by a failed parse.
        /// </summary>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack,ref JigCustomException cex)
        {
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // x8 gives eight lower-case hex digits, so 255 is logged as 0x000000ff.
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            if (resultMsgPack.CommandBlock?.DetailErrorCode != null)
            {
                // The boardId detail code is reported under the label "KibanId", the same name
                // used when the value is logged on success.
                OutputDetailErrorCode("KibanId", resultMsgPack.CommandBlock.DetailErrorCode.BoardId, ref cex);
                OutputDetailErrorCode("DiagVersion", resultMsgPack.CommandBlock.DetailErrorCode.DiagVersion, ref cex);
                OutputDetailErrorCode("ImageId", resultMsgPack.CommandBlock.DetailErrorCode.ImageId, ref cex);
                OutputDetailErrorCode("SocCuid", resultMsgPack.CommandBlock.DetailErrorCode.SocCuid, ref cex);
                OutputDetailErrorCode("SdkVersion", resultMsgPack.CommandBlock.DetailErrorCode.SdkVersion, ref cex);
                OutputDetailErrorCode("EmcVersion", resultMsgPack.CommandBlock.DetailErrorCode.EmcVersion, ref cex);
                OutputDetailErrorCode("SysconVersion", resultMsgPack.CommandBlock.DetailErrorCode.SysconVersion, ref cex);
                OutputDetailErrorCode("ModelType", resultMsgPack.CommandBlock.DetailErrorCode.ModelType, ref cex);
                OutputDetailErrorCode("HwType", resultMsgPack.CommandBlock.DetailErrorCode.HwType, ref cex);
                OutputDetailErrorCode("OsBootMode", resultMsgPack.CommandBlock.DetailErrorCode.OsBootMode, ref cex);
                OutputDetailErrorCode("EtherLink", resultMsgPack.CommandBlock.DetailErrorCode.EtherLink, ref cex);
                OutputDetailErrorCode("ProductSerial", resultMsgPack.CommandBlock.DetailErrorCode.ProductSerial, ref cex);
            }
        }
        /// <summary>
        /// Does nothing for a null code; otherwise it formats the code as in the example above,
        /// logs it, and attaches the title and message built by JigNgDialogMsgMaker to the
        /// exception the caller will throw.
        /// </summary>
        internal static void OutputDetailErrorCode(string detailErrorCodeKey, int? detailErrorCode, ref JigCustomException ex)
        {
            if (null != detailErrorCode)
            {
                var strErrorCode = "0x" + detailErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Detail Error(" + detailErrorCodeKey + "):" + strErrorCode);
                var (title, msg) = JigNgDialogMsgMaker.Diag.DetailErrorCode(detailErrorCodeKey, strErrorCode);
                ex.AddNgDialogIndividualMessage(title, msg, true);
            }
        }

        #region private class / struct

        /// <summary>
        /// Parameter
        /// </summary>
        [MessagePackObject]
        public sealed class ResponseParameter
        {
            /// <summary>
            /// The [Key] strings are the map keys read from the reply; a key the reply lacks leaves
            /// its property at the default, which is null for every property here.
            /// </summary>
            [Key("diagVersion")]
            public string DiagVersion { get; set; }

            [Key("boardId")]
            public string BoardId { get; set; }

            [Key("imageId")]
            public string ImageId { get; set; }

            /// <summary>
            /// Raw bytes, turned into a hex string in JudgeResponseData.
            /// </summary>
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

            /// <summary>
            /// Nullable so an absent boot mode can be told apart from zero when it is logged.
            /// </summary>
            [Key("osBootMode")]
            public uint? OsBootMode { get; set; }

            [Key("etherLink")]
            public string EtherLink { get; set; }

            [Key("productSerial")]
            public string ProductSerial { get; set; }
        }

        /// <summary>
        /// detailErrorCode
        /// </summary>

        [MessagePackObject]
        public sealed class DetailErrorCode
        {

            /// <summary>
            /// Each property holds the detail error code for the same-named parameter field;
            /// ErrorCodeOutput reports every one that is non-null.
            /// </summary>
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

            [Key("osBootMode")]
            public int? OsBootMode { get; set; }

            [Key("etherLink")]
            public int? EtherLink { get; set; }

            [Key("productSerial")]
            public int? ProductSerial { get; set; }

        }

        /// <summary>
        /// Carries only the inherited Command and CommandVersion, which CreateRequestData fills.
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock { }

        /// <summary>
        /// コマンドブロック
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>
            /// Null when the reply has no parameter map, in which case JudgeResponseData stores
            /// nothing.
            /// </summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }

            /// <summary>
            /// Read only on failure, by ErrorCodeOutput.
            /// </summary>
            [Key("detailErrorCode")]
            public DetailErrorCode DetailErrorCode { get; set; }
        }

        #endregion private class / struct
    }
}
