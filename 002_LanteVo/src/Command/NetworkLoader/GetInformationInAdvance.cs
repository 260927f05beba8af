/*
 * Builds a MessagePack request that names this command and its version, then decodes the reply and
 * checks its status. Each non-empty board identity and version field in the reply is copied into
 * the shared JigStoreCmdResponse stores and written to the info log. The two overridden properties
 * hand CreateRequestData and JudgeResponseData to NetworkLoaderBase as delegates. On any failure,
 * the reply's error code and per-field detail error codes are logged and attached to a
 * JigCustomException, which is then rethrown. A field that is missing from a reply leaves that
 * store's earlier value in place.
 */
using System;
using LanteVo.Common;
using static LanteVo.Common.JigJsonNetworkLoader;
using static LanteVo.Common.JigStoreCmdResponse.Common;
using static LanteVo.Common.JigStoreCmdResponse.Nvs;
using static LanteVo.Common.JigStoreCmdResponse.Diag;
using static LanteVo.Common.JigStoreCmdResponse.NetworkLoader;
using MessagePack;
using MessagePack.Resolvers;

namespace LanteVo.Command.NetworkLoader {
    /// <summary>
    /// Get more status in advance.
    /// Output the log for debugging during production.
    /// </summary>
    internal class GetInformationInAdvance : NetworkLoaderBase {
        /// <summary>
        /// Only forwards the command to NetworkLoaderBase; the class keeps no instance state, and
        /// every result goes to static stores.
        /// </summary>
        public GetInformationInAdvance (NetworkLoaderCommand networkLoaderCommand) : base (networkLoaderCommand) {}

        /// <summary>
        /// Converts the private builder method into the delegate type; no request is built when
        /// this property is read.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet {
            get { return CreateRequestData; }
        }

        protected override ResponseDataSetDelegate ResponseDataSet {
            get { return JudgeResponseData; }
        }

        #region Process only inside this class.
        private byte [] CreateRequestData (RequestData requestData) {
            // The command name on the wire is the class name, so renaming the class changes the
            // command that is sent.
            var method = GetType ().Name;
            // Convert.ToUInt32 throws if the version cannot be represented as an unsigned 32-bit
            // value, for example a negative version.
            var commandVersion = Convert.ToUInt32 (requestData.CommandVersion);
            var requestCmdBlock = new RequestMsgPackCmdBlock { Command = method, CommandVersion = commandVersion };
            var requestMsgPack = CreateMessagePack (requestCmdBlock);
            // The request uses the contractless resolver, while the reply is read with the
            // attribute-based standard resolver, which relies on the Key attributes below.
            return MessagePackSerializer.Serialize (requestMsgPack, ContractlessStandardResolverAllowPrivate.Instance);
        }
        private void JudgeResponseData (byte [] msgPack, ResponseData responseData) {
            // Starting from an empty object instead of null keeps resultMsgPack non-null in the
            // catch blocks, so ErrorCodeOutput can still probe CommandBlock with ?. when
            // deserialization itself threw.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock> ();
            try {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>> (msgPack, StandardResolverAllowPrivate.Instance);
                // The status is judged before any field is copied, so if this throws, none of the
                // stores below are written.
                JudgeDiagCommandResponseStatus (resultMsgPack.CommandBlock, responseData.Judge);

                // Without a parameter block, nothing is stored or logged; not even the osBootMode
                // line is written.
                if (resultMsgPack.CommandBlock.Parameter != null) {
                    if (!string.IsNullOrEmpty (resultMsgPack.CommandBlock.Parameter.BoardId)) {
                        // The board ID is upper-cased, so "0a1b" becomes "0A1B", and the Nvs store
                        // then receives the identical string.
                        LanteVo.Common.JigStoreCmdResponse.Common.KibanId.Data = resultMsgPack.CommandBlock.Parameter.BoardId.ToUpper ();
                        LanteVo.Common.JigStoreCmdResponse.Nvs.KibanId.Data = LanteVo.Common.JigStoreCmdResponse.Common.KibanId.Data;
                        JigLogManager.Instance.SetInfoAsync ($"Kiban ID:{LanteVo.Common.JigStoreCmdResponse.Common.KibanId.Data}");
                    }
                    ;
                    if (!string.IsNullOrEmpty (resultMsgPack.CommandBlock.Parameter.DiagVersion)) {
                        LanteVo.Common.JigStoreCmdResponse.NetworkLoader.DiagVersion.Data = resultMsgPack.CommandBlock.Parameter.DiagVersion;
                        JigLogManager.Instance.SetInfoAsync ($"DiagVersion:{LanteVo.Common.JigStoreCmdResponse.NetworkLoader.DiagVersion.Data}");
                    }
                    ;
                    if (!string.IsNullOrEmpty (resultMsgPack.CommandBlock.Parameter.ImageId)) {
                        JigLogManager.Instance.SetInfoAsync ($"ImageId(NVS):{resultMsgPack.CommandBlock.Parameter.ImageId}");
                    }
                    ;
                    // Only null is rejected here, so an empty array stores an empty string.
                    // BitConverter gives "1A-2B" for bytes 0x1A and 0x2B, and removing the dashes
                    // stores "1A2B".
                    if (resultMsgPack.CommandBlock.Parameter.SocCuid != null) {
                        LanteVo.Common.JigStoreCmdResponse.Common.SocCuid.Data = BitConverter.ToString (resultMsgPack.CommandBlock.Parameter.SocCuid).Replace ("-", string.Empty);
                        JigLogManager.Instance.SetInfoAsync ($"SocCuid:{LanteVo.Common.JigStoreCmdResponse.Common.SocCuid.Data}");
                    }
                    ;
                    if (!string.IsNullOrEmpty (resultMsgPack.CommandBlock.Parameter.SdkVersion)) {
                        LanteVo.Common.JigStoreCmdResponse.Diag.SdkVersion.Data = resultMsgPack.CommandBlock.Parameter.SdkVersion;
                        JigLogManager.Instance.SetInfoAsync ($"SdkVersion:{LanteVo.Common.JigStoreCmdResponse.Diag.SdkVersion.Data}");
                    }
                    ;
                    if (!string.IsNullOrEmpty (resultMsgPack.CommandBlock.Parameter.EmcVersion)) {
                        LanteVo.Common.JigStoreCmdResponse.Diag.EmcVersion.Data = resultMsgPack.CommandBlock.Parameter.EmcVersion;
                        JigLogManager.Instance.SetInfoAsync ($"EmcVersion:{LanteVo.Common.JigStoreCmdResponse.Diag.EmcVersion.Data}");
                    }
                    ;
                    if (!string.IsNullOrEmpty (resultMsgPack.CommandBlock.Parameter.SysconVersion)) {
                        LanteVo.Common.JigStoreCmdResponse.Diag.SysconVersion.Data = resultMsgPack.CommandBlock.Parameter.SysconVersion;
                        JigLogManager.Instance.SetInfoAsync ($"SysconVersion:{LanteVo.Common.JigStoreCmdResponse.Diag.SysconVersion.Data}");
                    }
                    ;
                    if (!string.IsNullOrEmpty (resultMsgPack.CommandBlock.Parameter.ModelType)) {
                        JigLogManager.Instance.SetInfoAsync ($"ModelType:{resultMsgPack.CommandBlock.Parameter.ModelType}");
                        // The raw value is logged before parsing, so it appears even when parsing
                        // fails. Parsing is case-sensitive. A name that matches no enum member
                        // throws, and the generic catch below wraps and rethrows it. Fields
                        // already stored above stay set.
                        LanteVo.Common.JigStoreCmdResponse.Diag.ModelType.Data = (LanteVo.Common.JigStoreCmdResponse.Diag.ModelTypeEnum) Enum.Parse (typeof (LanteVo.Common.JigStoreCmdResponse.Diag.ModelTypeEnum), resultMsgPack.CommandBlock.Parameter.ModelType, false);
                    }
                    ;
                    // Logged without a null check. When OsBootMode is absent, the ?. yields null
                    // and the line reads "osBootMode:0x". X2 pads to at least two digits, so 5
                    // logs as 0x05 and 500 logs as 0x1F4.
                    JigLogManager.Instance.SetInfoAsync ($"osBootMode:0x{resultMsgPack.CommandBlock.Parameter.OsBootMode?.ToString ("X2")}");
                    if (!string.IsNullOrEmpty (resultMsgPack.CommandBlock.Parameter.EtherLink)) {
                        JigLogManager.Instance.SetInfoAsync ($"EtherLink:{resultMsgPack.CommandBlock.Parameter.EtherLink}");
                        // The reported link is compared only when the caller supplied an expected
                        // status. The field name "EtherLink" is passed as the label.
                        if (responseData.EtherLinkStatus != null) {
                            IsMatch (nameof (resultMsgPack.CommandBlock.Parameter.EtherLink), resultMsgPack.CommandBlock.Parameter.EtherLink, responseData.EtherLinkStatus);
                        }
                    }
                    ;
                    if (!string.IsNullOrEmpty (resultMsgPack.CommandBlock.Parameter.ProductSerial)) {
                        LanteVo.Common.JigStoreCmdResponse.Diag.ProductSerial.Data = resultMsgPack.CommandBlock.Parameter.ProductSerial;
                        JigLogManager.Instance.SetInfoAsync ($"ProductSerial:{LanteVo.Common.JigStoreCmdResponse.Diag.ProductSerial.Data}");
                    }
                    ;
                }
            } catch (JigCustomException cex) {
                // The same exception instance receives the detail messages and is rethrown with
                // its original stack.
                ErrorCodeOutput (resultMsgPack, ref cex);
                throw;
            } catch (Exception ex) {
                // Any other failure, such as a malformed reply or an enum parse error, is wrapped
                // so that detail messages can be attached. The log entry keeps the original
                // exception text.
                var cex = new JigCustomException (ex);
                ErrorCodeOutput (resultMsgPack, ref cex);
                JigLogManager.Instance.SetErrorAsync ($"{ex} / Can not parse.");
                throw cex;
            }
        }
        #endregion

        /// <summary>
        /// The top-level code is logged as eight lowercase hex digits, so 255 logs as 0x000000ff.
        /// Each detail code follows, and both steps are skipped when CommandBlock is null.
        /// </summary>
        private void ErrorCodeOutput (ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack, ref JigCustomException cex) {
            if (resultMsgPack.CommandBlock?.ErrorCode != null) {
                JigLogManager.Instance.SetErrorAsync ($"Diag Error Code:0x{resultMsgPack.CommandBlock.ErrorCode.Value.ToString ("x8")}");
            }
            if (resultMsgPack.CommandBlock?.DetailErrorCode != null) {
                // The board ID detail is reported under the key "KibanId". The other keys come
                // from nameof, so they equal the property names, for example "DiagVersion". The
                // calls run in this fixed order.
                DetailErrorCodeOutput ("KibanId", resultMsgPack.CommandBlock.DetailErrorCode.BoardId, ref cex);
                DetailErrorCodeOutput (nameof (resultMsgPack.CommandBlock.DetailErrorCode.DiagVersion), resultMsgPack.CommandBlock.DetailErrorCode.DiagVersion, ref cex);
                DetailErrorCodeOutput (nameof (resultMsgPack.CommandBlock.DetailErrorCode.ImageId), resultMsgPack.CommandBlock.DetailErrorCode.ImageId, ref cex);
                DetailErrorCodeOutput (nameof (resultMsgPack.CommandBlock.DetailErrorCode.SocCuid), resultMsgPack.CommandBlock.DetailErrorCode.SocCuid, ref cex);
                DetailErrorCodeOutput (nameof (resultMsgPack.CommandBlock.DetailErrorCode.SdkVersion), resultMsgPack.CommandBlock.DetailErrorCode.SdkVersion, ref cex);
                DetailErrorCodeOutput (nameof (resultMsgPack.CommandBlock.DetailErrorCode.EmcVersion), resultMsgPack.CommandBlock.DetailErrorCode.EmcVersion, ref cex);
                DetailErrorCodeOutput (nameof (resultMsgPack.CommandBlock.DetailErrorCode.SysconVersion), resultMsgPack.CommandBlock.DetailErrorCode.SysconVersion, ref cex);
                DetailErrorCodeOutput (nameof (resultMsgPack.CommandBlock.DetailErrorCode.ModelType), resultMsgPack.CommandBlock.DetailErrorCode.ModelType, ref cex);
                DetailErrorCodeOutput (nameof (resultMsgPack.CommandBlock.DetailErrorCode.OsBootMode), resultMsgPack.CommandBlock.DetailErrorCode.OsBootMode, ref cex);
                DetailErrorCodeOutput (nameof (resultMsgPack.CommandBlock.DetailErrorCode.EtherLink), resultMsgPack.CommandBlock.DetailErrorCode.EtherLink, ref cex);
                DetailErrorCodeOutput (nameof (resultMsgPack.CommandBlock.DetailErrorCode.ProductSerial), resultMsgPack.CommandBlock.DetailErrorCode.ProductSerial, ref cex);
            }
        }

        /// <summary>
        /// Internal and static, so it needs no instance. A null code is skipped. Negative codes
        /// print in two's complement, so -1 becomes 0xffffffff. The dialog title and message are
        /// built from the key and that hex text and added to the exception passed in.
        /// </summary>
        internal static void DetailErrorCodeOutput (string detailErrorCodeKey, int? detailErrorCode, ref JigCustomException ex) {
            if (detailErrorCode != null) {
                var detailErrorCodeHex = $"0x{detailErrorCode.Value.ToString("x8")}";
                JigLogManager.Instance.SetErrorAsync ($"Detail Error({detailErrorCodeKey}):{detailErrorCodeHex}");
                var (title, message) = JigNgDialogMsgMaker.Diag.DetailErrorCode (detailErrorCodeKey, detailErrorCodeHex);
                ex.AddNgDialogIndividualMessage (title, message, true);
            }
        }

        #region MessagePack Block.
        /// <summary>
        /// Properties are written as a map keyed by the strings in the Key attributes rather than
        /// by array position, so the names must match the device's keys exactly.
        /// </summary>
        [MessagePackObject (false)]
        public sealed class ResponseParameter {
            /// <summary>A character string (Zero-padded 8 bytes). (mandatory)</summary>
            [Key ("diagVersion")]
            public string DiagVersion { get; set; }

            /// <summary>Data length 16 byte.(Kiban ID)</summary>
            [Key ("boardId")]
            public string BoardId { get; set; }

            /// <summary>A character string (Zero-padded 32 bytes). (mandatory)</summary>
            [Key ("imageId")]
            public string ImageId { get; set; }

            /// <summary>Data length 8 byte.(SOC CUID)</summary>
            [Key ("socCuid")]
            public byte[] SocCuid { get; set; }

            /// <summary>A character string (Zero-padded 32 bytes). (mandatory)</summary>
            [Key ("sdkVersion")]
            public string SdkVersion { get; set; }

            /// <summary>A character string (Zero-padded 32 bytes). (mandatory)</summary>
            [Key ("emcVersion")]
            public string EmcVersion { get; set; }

            /// <summary>A character string (Zero-padded 32 bytes). (mandatory)</summary>
            [Key ("sysconVersion")]
            public string SysconVersion { get; set; }

            /// <summary>A character string (Zero-padded 8 bytes). (mandatory)</summary>
            [Key ("modelType")]
            public string ModelType { get; set; }

            /// <summary>
            /// Nullable, so a reply without this key leaves it null, which produces the bare "0x"
            /// log line.
            /// </summary>
            [Key ("osBootMode")]
            public uint? OsBootMode { get; set; }

            [Key ("etherLink")]
            public string EtherLink { get; set; }

            /// <summary>Production serial number (mandatory)</summary>
            [Key ("productSerial")]
            public string ProductSerial { get; set; }
        }

        /// <summary>
        /// Mirrors the ResponseParameter keys one-to-one, holding a nullable code per field. A null
        /// code is treated as nothing to report.
        /// </summary>
        [MessagePackObject (false)]
        public sealed class DetailErrorCode {
            [Key ("diagVersion")]
            public int? DiagVersion { get; set; }

            [Key ("boardId")]
            public int? BoardId { get; set; }

            [Key ("imageId")]
            public int? ImageId { get; set; }

            [Key ("socCuid")]
            public int? SocCuid { get; set; }

            [Key ("sdkVersion")]
            public int? SdkVersion { get; set; }

            [Key ("emcVersion")]
            public int? EmcVersion { get; set; }

            [Key ("sysconVersion")]
            public int? SysconVersion { get; set; }

            [Key ("modelType")]
            public int? ModelType { get; set; }

            [Key ("osBootMode")]
            public int? OsBootMode { get; set; }

            [Key ("etherLink")]
            public int? EtherLink { get; set; }

            [Key ("productSerial")]
            public int? ProductSerial { get; set; }
        }

        /// <summary>
        /// Adds no members, so the request carries only the fields of RequestCommandBlock.
        /// </summary>
        [MessagePackObject (false)]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock {

        }

        /// <summary>
        /// Extends the base reply block with the parameter and detail error blocks. Either may be
        /// missing from a reply, which is why both are null-checked before use.
        /// </summary>
        [MessagePackObject (false)]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock {
            /// <summary>Value of response parameter.</summary>
            [Key ("parameter")]
            public ResponseParameter Parameter { get; set; }

            /// <summary>Value of response error code (detail).</summary>
            [Key ("detailErrorCode")]
            public DetailErrorCode DetailErrorCode { get; set; }
        }
        #endregion
    }
}
