/*
 * Handles the command that fetches board and version information from the SmallDiag side before
 * the rest of the run, and publishes what comes back into the shared JigStoreCmdResponse stores.
 * CreateRequestData builds a MessagePack request whose command string is this class's type name,
 * and JudgeResponseData decodes the reply, judges its status, and then copies each non-empty field
 * into the stores and the log. When anything in the response handling throws, ErrorCodeOutput and
 * DetailErrorCodeOutput log the top-level and per-item error codes and attach NG dialog messages
 * to the JigCustomException that is finally thrown.
 */
using LanteVo.Common;
using MessagePack;
using System;

namespace LanteVo.Command.SmallDiag
{
    /// <summary>
    /// 事前情報取得コマンド
    /// </summary>
    class GetInformationInAdvance : SmallDiagBase
    {
        /// <summary>
        /// 事前情報取得コマンドのレスポンスパラメータ
        /// </summary>
        [MessagePackObject]
        public sealed class ResponseParameter
        {
            /// <summary>
            /// Each Key string must match the map key in the response payload exactly; a key
            /// missing from the payload leaves its property null, and JudgeResponseData treats null
            /// or empty as "not reported" and skips it.
            /// </summary>
            [Key("diagVersion")]
            public string DiagVersion { get; set; }

            [Key("boardId")]
            public string BoardId { get; set; }

            [Key("imageId")]
            public string ImageId { get; set; }

            /// <summary>
            /// Raw bytes rather than text; JudgeResponseData turns them into an undelimited
            /// upper-case hex string before storing.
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

            [Key("chassis")]
            public string Chassis { get; set; }

            /// <summary>
            /// Nullable so a missing value can be told apart from zero; it is only logged, never
            /// stored.
            /// </summary>
            [Key("osBootMode")]
            public uint? OsBootMode { get; set; }

            [Key("etherLink")]
            public string EtherLink { get; set; }

            [Key("productSerial")]
            public string ProductSerial { get; set; }
        }

        /// <summary>
        /// Diagエラーコード
        /// </summary>
        [MessagePackObject]
        public sealed class DetailErrorCode
        {
            /// <summary>
            /// Per-item error codes that mirror ResponseParameter's keys, though there is no entry
            /// for kicho; a null entry means nothing is reported for that item and
            /// DetailErrorCodeOutput skips it.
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

            [Key("chassis")]
            public int? Chassis { get; set; }

            [Key("osBootMode")]
            public int? OsBootMode { get; set; }
            
            [Key("etherLink")]
            public int? EtherLink { get; set; }

            [Key("productSerial")]
            public int? ProductSerial { get; set; }
        }

        public GetInformationInAdvance(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand) { }

        /// <summary>
        /// These two overrides hand the base class this command's request builder and response
        /// parser; each get creates a new delegate bound to this instance.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get { return new RequestDataSetDelegate(CreateRequestData); }
        }

        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get { return new ResponseDataSetDelegate(JudgeResponseData); }
        }

        [MessagePackObject]
        sealed protected class RequestMsgPackCmdBlock : RequestCommandBlock { }

        /// <summary>
        /// Deserialized with StandardResolverAllowPrivate, so these members are read by their Key
        /// attributes.
        /// </summary>
        [MessagePackObject]
        sealed protected class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            // Parameterは、正常時に設定されます。
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }

            [Key("detailErrorCode")]
            public DetailErrorCode DetailErrorCode { get; set; }
        }

        /// <summary>
        /// Builds the whole request body; the command name sent on the wire comes from
        /// GetType().Name, so renaming this class changes the command string the other side
        /// receives.
        /// </summary>
        byte[] CreateRequestData(LanteVo.Common.JigJsonSmallDiag.RequestData requestData)
        {
            // コマンドブロックの設定
            string commandName = this.GetType().Name;

            // Convert.ToUInt32 throws if CommandVersion cannot be represented as a 32-bit unsigned
            // number, for example a negative value.
            var commandBlock = new RequestMsgPackCmdBlock()
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };

            // リクエストのデータを作成
            var requestMsgPack = CreateMessagePack(commandBlock);

            // The contractless resolver is used here, so the request block is serialized without
            // needing Key attributes on its members.
            return MessagePackSerializer.Serialize(requestMsgPack, MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// Holds the last decoded parameter block, or null if the reply had none.
        /// </summary>
        private ResponseParameter informationInAdvanceResponseData;

        /// <summary>
        /// SmallDiagコマンド事前情報取得のレスポンスの解析を行う。
        /// </summary>
        void JudgeResponseData(byte[] msgPack, JigJsonSmallDiag.ResponseData responseData)
        {
            // Starts as an empty object rather than null so the catch blocks can pass it to
            // ErrorCodeOutput even when Deserialize itself fails.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // Saved before the status judgement so the parameter block is kept even if the
                // status check throws.
                this.informationInAdvanceResponseData = resultMsgPack.CommandBlock.Parameter;
                // 事前情報を取得する
                this.JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                // Every store update below is skipped when the reply carries no parameter block;
                // each field is also only written when present, so an absent field leaves the
                // previously stored value untouched.
                if (resultMsgPack.CommandBlock.Parameter != null)
                {
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.BoardId))
                    {
                        // Upper-cased before storing, e.g. "ab12cd" becomes "AB12CD", and the same
                        // value is then copied to the Nvs KibanId so the two always match after
                        // this step.
                        LanteVo.Common.JigStoreCmdResponse.Common.KibanId.Data = resultMsgPack.CommandBlock.Parameter.BoardId.ToUpper();
                        LanteVo.Common.JigStoreCmdResponse.Nvs.KibanId.Data = LanteVo.Common.JigStoreCmdResponse.Common.KibanId.Data;

                        LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"Kiban ID:{LanteVo.Common.JigStoreCmdResponse.Common.KibanId.Data}");
                    }

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.DiagVersion))
                    {
                        LanteVo.Common.JigStoreCmdResponse.Diag.DiagVersion.Data = resultMsgPack.CommandBlock.Parameter.DiagVersion;

                        LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"DiagVersion:{LanteVo.Common.JigStoreCmdResponse.Diag.DiagVersion.Data}");
                    }

                    // ImageId is only logged, not stored.
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ImageId))
                    {
                        LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"ImageId(NVS):{resultMsgPack.CommandBlock.Parameter.ImageId}");
                    }

                    if (resultMsgPack.CommandBlock.Parameter.SocCuid != null)
                    {
                        // BitConverter gives "0A-1B-FF" for bytes {0x0A, 0x1B, 0xFF}; removing the
                        // dashes stores "0A1BFF"; an empty array stores an empty string.
                        LanteVo.Common.JigStoreCmdResponse.Common.SocCuid.Data = BitConverter.ToString(resultMsgPack.CommandBlock.Parameter.SocCuid).Replace("-", string.Empty);

                        LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"SocCuid:{LanteVo.Common.JigStoreCmdResponse.Common.SocCuid.Data}");
                    }

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.SdkVersion))
                    {
                        LanteVo.Common.JigStoreCmdResponse.Diag.SdkVersion.Data = resultMsgPack.CommandBlock.Parameter.SdkVersion;

                        LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"SdkVersion:{LanteVo.Common.JigStoreCmdResponse.Diag.SdkVersion.Data}");
                    }

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.EmcVersion))
                    {
                        LanteVo.Common.JigStoreCmdResponse.Diag.EmcVersion.Data = resultMsgPack.CommandBlock.Parameter.EmcVersion;

                        LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"EmcVersion:{LanteVo.Common.JigStoreCmdResponse.Diag.EmcVersion.Data}");
                    }

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.SysconVersion))
                    {
                        LanteVo.Common.JigStoreCmdResponse.Diag.SysconVersion.Data = resultMsgPack.CommandBlock.Parameter.SysconVersion;

                        LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"SysconVersion:{LanteVo.Common.JigStoreCmdResponse.Diag.SysconVersion.Data}");
                    }

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.Kicho))
                    {
                        LanteVo.Common.JigStoreCmdResponse.Diag.Kicho.Data = resultMsgPack.CommandBlock.Parameter.Kicho;

                        LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"Kicho:{LanteVo.Common.JigStoreCmdResponse.Diag.Kicho.Data}");
                    }

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ModelType))
                    {
                        // TryParse is case-sensitive here (ignoreCase false), so the text must
                        // match an enum member name exactly; it also accepts a numeric string such
                        // as "3" even if no member has that value.
                        if (Enum.TryParse(resultMsgPack.CommandBlock.Parameter.ModelType, false, out LanteVo.Common.JigStoreCmdResponse.Diag.ModelTypeEnum result))
                        {
                            LanteVo.Common.JigStoreCmdResponse.Diag.ModelType.Data = result;

                            LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"ModelType:{LanteVo.Common.JigStoreCmdResponse.Diag.ModelType.Data}");
                        }
                        else
                        {
                            var errMsg = $"ModelType is unknown. / ModelType:{resultMsgPack.CommandBlock.Parameter.ModelType}";

                            LanteVo.Common.JigLogManager.Instance.SetErrorAsync(errMsg);
                            // This ArgumentException is caught by the general catch below and
                            // rethrown wrapped in a JigCustomException, so the caller never sees
                            // it directly.
                            throw new ArgumentException(errMsg);
                        }
                    }

                    // Same parsing rule as ModelType, except that an absent HwType is not an
                    // error: it falls to the else branch and is stored as None.
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.HwType))
                    {
                        if (Enum.TryParse(resultMsgPack.CommandBlock.Parameter.HwType, false, out LanteVo.Common.JigStoreCmdResponse.Diag.HwTypeEnum result))
                        {
                            LanteVo.Common.JigStoreCmdResponse.Diag.HwType.Data = result;

                            LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"HwType:{LanteVo.Common.JigStoreCmdResponse.Diag.HwType.Data}");
                        }
                        else
                        {
                            var errMsg = $"HwType is unknown. / HwType:{resultMsgPack.CommandBlock.Parameter.HwType}";

                            LanteVo.Common.JigLogManager.Instance.SetErrorAsync(errMsg);
                            throw new ArgumentException(errMsg);
                        }
                    }
                    else
                    {
                        LanteVo.Common.JigStoreCmdResponse.Diag.HwType.Data = LanteVo.Common.JigStoreCmdResponse.Diag.HwTypeEnum.None;

                        LanteVo.Common.JigLogManager.Instance.SetWarnAsync("HW Type is none.");
                    }

                    // Reads the value just stored, so an absent HwType (None) reaches default;
                    // only the three listed types change the drive flag, and every other type
                    // leaves IsDriveExist as it was.
                    switch (LanteVo.Common.JigStoreCmdResponse.Diag.HwType.Data)
                    {
                        case LanteVo.Common.JigStoreCmdResponse.Diag.HwTypeEnum.PS5:
                        case LanteVo.Common.JigStoreCmdResponse.Diag.HwTypeEnum.Devkit:
                            LanteVo.Common.JigStoreCmdResponse.Common.IsDriveExist.Data = true;
                            LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Set Drive on");
                            break;
                        case LanteVo.Common.JigStoreCmdResponse.Diag.HwTypeEnum.PS5DE:
                            LanteVo.Common.JigStoreCmdResponse.Common.IsDriveExist.Data = false;
                            LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Set Drive off");
                            break;
                        default:
                            break;
                    }

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.Chassis))
                    {
                        LanteVo.Common.JigStoreCmdResponse.Common.Chassis.Data = resultMsgPack.CommandBlock.Parameter.Chassis;

                        LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"Chassis(from SmallDiag):{LanteVo.Common.JigStoreCmdResponse.Common.Chassis.Data}");
                    }

                    // Always logged when a parameter block exists; 10 prints "0x0A", 0x1F5 prints
                    // "0x1F5", and a null value prints just "0x".
                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"osBootMode:0x{resultMsgPack.CommandBlock.Parameter.OsBootMode?.ToString("X2")}");

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.EtherLink))
                    {
                        // The comparison below runs only when both the reported EtherLink is
                        // non-empty and an expected value was supplied; an empty report skips the
                        // check even if an expectation is set.
                        LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"EtherLink:{resultMsgPack.CommandBlock.Parameter.EtherLink}");

                        // EtherLinkの期待値が指定されている場合は、比較チェックを行うものとする
                        if (responseData.EtherLinkStatus != null)
                        {
                            // チェックを行う
                            this.IsMatch(nameof(ResponseParameter.EtherLink), resultMsgPack.CommandBlock.Parameter.EtherLink, responseData.EtherLinkStatus);
                        }
                    }

                    // Stored in the Diag store.
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ProductSerial))
                    {
                        LanteVo.Common.JigStoreCmdResponse.Diag.ProductSerial.Data = resultMsgPack.CommandBlock.Parameter.ProductSerial;
                        LanteVo.Common.JigLogManager.Instance.SetInfoAsync($"ProductSerial:{LanteVo.Common.JigStoreCmdResponse.Diag.ProductSerial.Data}");
                    }
                }

            } catch(JigCustomException cex)
            {
                // ErrorCodeOutput adds the detail error messages to this same exception object,
                // and the bare throw then rethrows it with its original stack trace.
                this.ErrorCodeOutput(resultMsgPack, ref cex);
                throw;
            } catch(Exception ex)
            {
                // Any other failure (bad payload, unknown enum text, conversion error) is wrapped
                // so the caller always receives a JigCustomException from this method.
                var cex = new JigCustomException(ex);
                
                this.ErrorCodeOutput(resultMsgPack, ref cex);
                LanteVo.Common.JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");
                // Throwing the wrapper starts a new stack trace; the original exception is passed
                // to its constructor and is also written to the error log just above.
                throw cex;
            }
        }

        /// <summary>
        /// エラーコードを出力する処理
        /// </summary>
        /// <param name="resultMsgPack"></param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack, ref JigCustomException cex)
        {
            string err = string.Empty;
            string errDetail = string.Empty;

            // CommandBlock may be null when deserialization failed, hence the null-conditional;
            // the code is written as eight lower-case hex digits, e.g. 255 becomes "0x000000ff".
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                err = $"0x{resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8")}";
                LanteVo.Common.JigLogManager.Instance.SetErrorAsync($"SmallDiag Error Code:{err}");
            }

            // NULLの場合は出力しないようにする
            if (resultMsgPack.CommandBlock?.DetailErrorCode != null)
            {
                // Items are reported in this fixed order and the BoardId entry is labelled
                // "KibanId"; SetErrorPrintDetail runs only inside this branch, so when
                // DetailErrorCode is null the top-level code is logged but not passed to it.
                DetailErrorCodeOutput("KibanId", resultMsgPack.CommandBlock.DetailErrorCode.BoardId, ref cex, ref errDetail);
                DetailErrorCodeOutput("DiagVersion", resultMsgPack.CommandBlock.DetailErrorCode.DiagVersion, ref cex, ref errDetail);
                DetailErrorCodeOutput("ImageId", resultMsgPack.CommandBlock.DetailErrorCode.ImageId, ref cex, ref errDetail);
                DetailErrorCodeOutput("SocCuid", resultMsgPack.CommandBlock.DetailErrorCode.SocCuid, ref cex, ref errDetail);
                DetailErrorCodeOutput("SdkVersion", resultMsgPack.CommandBlock.DetailErrorCode.SdkVersion, ref cex, ref errDetail);
                DetailErrorCodeOutput("EmcVersion", resultMsgPack.CommandBlock.DetailErrorCode.EmcVersion, ref cex, ref errDetail);
                DetailErrorCodeOutput("SysconVersion", resultMsgPack.CommandBlock.DetailErrorCode.SysconVersion, ref cex, ref errDetail);
                DetailErrorCodeOutput("ModelType", resultMsgPack.CommandBlock.DetailErrorCode.ModelType, ref cex, ref errDetail);
                DetailErrorCodeOutput("HwType", resultMsgPack.CommandBlock.DetailErrorCode.HwType, ref cex,ref errDetail);
                DetailErrorCodeOutput("OsBootMode", resultMsgPack.CommandBlock.DetailErrorCode.OsBootMode, ref cex, ref errDetail);
                DetailErrorCodeOutput("EtherLink", resultMsgPack.CommandBlock.DetailErrorCode.EtherLink, ref cex, ref errDetail);
                DetailErrorCodeOutput("ProductSerial", resultMsgPack.CommandBlock.DetailErrorCode.ProductSerial, ref cex, ref errDetail);

                // エラーコードをログ出力
                JigExtensions.SetErrorPrintDetail(err, errDetail);
            }
        }

        /// <summary>
        /// エラーコードを出力する処理
        /// </summary>
        /// <param name="detailErrorCodeKey"></param>
        /// <param name="detailErrorCode"></param>
        /// <param name="ex"></param>
        /// <param name="errDetail"></param>
        private static void DetailErrorCodeOutput(string detailErrorCodeKey, int? detailErrorCode, ref JigCustomException ex, ref string errDetail)
        {
            // エラーコードがnullでない場合のみ出力する
            if (detailErrorCode != null)
            {
                // Negative codes print in two's-complement form, e.g. -1 becomes "0xffffffff" and
                // 3 becomes "0x00000003".
                var err = $"0x{detailErrorCode.Value.ToString("x8")}";
                // Each reported item appends one newline-terminated line to the shared errDetail
                // string, e.g. "Detail Error(KibanId):0x00000003\n".
                errDetail += $"Detail Error({detailErrorCodeKey}):{err}\n";
                LanteVo.Common.JigLogManager.Instance.SetErrorAsync($"Detail Error({detailErrorCodeKey}):{err}");

                // NGダイアログを作成するための情報を設定する
                var valueTuple = LanteVo.Common.JigNgDialogMsgMaker.Diag.DetailErrorCode(detailErrorCodeKey, err);

                // The key and formatted code go through JigNgDialogMsgMaker, and the two parts of
                // its result are attached to the exception that the caller later throws.
                ex.AddNgDialogIndividualMessage(valueTuple.Item1, valueTuple.Item2, true);
            }
        }
    }
}
