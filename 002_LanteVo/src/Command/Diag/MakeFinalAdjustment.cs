/*
 * Sends a final-adjustment diag command and records what the device reports back.
 * CreateRequestData packs the product code, branch, model name and serial from JigStoreCmdResponse
 * and the settings into a MessagePack request, using the class name as the command name.
 * JudgeResponseData decodes the reply and checks its status. It then copies board IDs, MAC and
 * Bluetooth addresses and key IDs into JigStoreCmdResponse and logs them. On failure,
 * ErrorCodeOutput turns the top-level error code and each per-field detail code into log lines,
 * dialog messages on the exception and one combined detail string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MessagePack;
using LanteVo.Common;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// Request and response share state only through JigStoreCmdResponse and the settings: the
    /// product values read to build the request are logged again after the reply is handled.
    /// </summary>
    class MakeFinalAdjustment : DiagBase
    {
        /// <summary>
        /// 出力用コマンドパラメータ
        /// </summary>
        string outputPrint = string.Empty;


        public MakeFinalAdjustment(DiagCommand diagCommand)
            : base(diagCommand)
        {
        }


        /// <summary>
        /// Hands the base type CreateRequestData as the builder of the outgoing bytes.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get { return CreateRequestData; }
        }

        /// <summary>
        /// Hands the base type JudgeResponseData as the handler of the reply bytes.
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get { return JudgeResponseData; }
        }

        /// <summary>
        /// Reads the product fields at call time, so the barcode and model name must already be in
        /// JigStoreCmdResponse; requestData supplies only the command version.
        /// </summary>
        private byte[] CreateRequestData(JigJsonDiag.RequestData requestData)
        {
            // The runtime class name, here MakeFinalAdjustment, is sent as the command name, so
            // renaming the class changes the command sent to the device.
            string thisClass = GetType().Name;

            // Each value is copied as it stands in the store or settings, with no trimming or case
            // change.
            var param = new RequestParameter()
            {

                ProductCode = JigStoreCmdResponse.Barcode.ProductCode.Data,

                Branch = Properties.Settings.Default.ProductBranchCode,

                ProductName = JigStoreCmdResponse.Common.ModelName.Data,

                ProductSerial = JigStoreCmdResponse.Barcode.ProductSerial.Data

            };

            // Convert.ToUInt32 throws before anything is serialized if the configured version does
            // not fit an unsigned 32-bit value.
            var msgBlock = new RequestMsgPackCmdBlock()
            {
                Command = thisClass,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = param
            };

            // The block is wrapped by CreateMessagePack before serialization; the request uses
            // ContractlessStandardResolverAllowPrivate while the reply is read with
            // StandardResolverAllowPrivate.
            var msgPack = MessagePackSerializer.Serialize(this.CreateMessagePack(msgBlock), MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);

            //(***) Parameter log help.
            ParameterLogOutput(param);

            return msgPack;
        }


        /// <summary>
        /// Decodes the reply and stores the reported identifiers; every failure leaves this method
        /// as a JigCustomException that ErrorCodeOutput has filled with detail codes.
        /// </summary>
        private void JudgeResponseData(byte[] msgPack, JigJsonDiag.ResponseData responseData)
        {
            // Created before the try so that ErrorCodeOutput still receives an object when
            // deserialization itself throws; ErrorCodeOutput reads CommandBlock through ?., so a
            // null block there yields no codes.
            var result = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                //(***) Deserialize messagePack.
                result = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // The status check runs before any store is written, so if it throws, none of the
                // reported values reach JigStoreCmdResponse and the catch blocks report the detail
                // codes instead.
                JudgeDiagCommandResponseStatus(result.CommandBlock, responseData.Judge);
                // The two banner lines bracket every value logged for this commit.
                JigLogManager.Instance.SetInfoAsync("************** Commit Data  **************");
                // A reply without a parameter map stores nothing but still logs the product lines
                // below and returns normally.
                if (result.CommandBlock.Parameter != null)
                {
                    // Strings are skipped when null or empty, while the byte arrays below are
                    // checked only for null, so an empty array is still converted and stored.
                    if (!string.IsNullOrEmpty(result.CommandBlock.Parameter.DiagVersion))
                    {
                        JigLogManager.Instance.SetInfoAsync("DiagVersion:" + result.CommandBlock.Parameter.DiagVersion);
                    }
                    if (!string.IsNullOrEmpty(result.CommandBlock.Parameter.BoardId))
                    {
                        // The board ID is upper-cased, e.g. ab12 becomes AB12, and the same value
                        // is written to both the Common and Nvs stores.
                        JigStoreCmdResponse.Common.KibanId.Data = result.CommandBlock.Parameter.BoardId.ToUpper();
                        JigStoreCmdResponse.Nvs.KibanId.Data = JigStoreCmdResponse.Common.KibanId.Data;
                        JigLogManager.Instance.SetInfoAsync("KibanId:" + JigStoreCmdResponse.Common.KibanId.Data);
                    };
                    if (!string.IsNullOrEmpty(result.CommandBlock.Parameter.CarloBoardId))
                    {
                        // The second board ID is upper-cased as well but stored only in the Common
                        // store.
                        JigStoreCmdResponse.Common.SubKibanId.Data = result.CommandBlock.Parameter.CarloBoardId.ToUpper();
                        JigLogManager.Instance.SetInfoAsync("CarloKibanId:" + JigStoreCmdResponse.Common.SubKibanId.Data);
                    };
                    if (result.CommandBlock.Parameter.SocCuid != null)
                    {
                        // Fields absent from the reply leave the matching store value as it was;
                        // nothing here clears old values.
                        JigStoreCmdResponse.Common.SocCuid.Data = result.CommandBlock.Parameter.SocCuid?.ToByteString();
                        JigLogManager.Instance.SetInfoAsync("SocCuid:" + JigStoreCmdResponse.Common.SocCuid.Data);
                    };
                    if (result.CommandBlock.Parameter.LanMacAddress != null)
                    {
                        JigStoreCmdResponse.Diag.LanMacAddress.Data = result.CommandBlock.Parameter.LanMacAddress?.ToByteString();
                        JigLogManager.Instance.SetInfoAsync("LanMacAddress:" + JigStoreCmdResponse.Diag.LanMacAddress.Data);
                    };
                    if (result.CommandBlock.Parameter.DevLanMacAddress != null)
                    {
                        JigStoreCmdResponse.Diag.DevLanMacAddress.Data = result.CommandBlock.Parameter.DevLanMacAddress?.ToByteString();
                        JigLogManager.Instance.SetInfoAsync("DevLanMacAddress:" + JigStoreCmdResponse.Diag.DevLanMacAddress.Data);
                    };
                    if (result.CommandBlock.Parameter.WlanMacAddress != null)
                    {
                        // The WLAN address is stored as a one-element array, and the log line
                        // reads index 0 of that array.
                        JigStoreCmdResponse.Diag.WLanMacAddress.Data = new string[] { result.CommandBlock.Parameter.WlanMacAddress?.ToByteString() };
                        JigLogManager.Instance.SetInfoAsync("WLanMacAddress:" + JigStoreCmdResponse.Diag.WLanMacAddress.Data[0]);
                    };
                    // Bluetooth addresses are gathered first so the store is written once; with
                    // only BdAddress2 present, the array has one element and that address sits at
                    // index 0.
                    var bdMacAddress = new List<string>();
                    if (result.CommandBlock.Parameter.BdAddress1 != null)
                    {
                        bdMacAddress.Add(result.CommandBlock.Parameter.BdAddress1?.ToByteString());
                        JigLogManager.Instance.SetInfoAsync("BtMacAddress1:" + result.CommandBlock.Parameter.BdAddress1?.ToByteString());
                    };
                    if (result.CommandBlock.Parameter.BdAddress2 != null)
                    {
                        bdMacAddress.Add(result.CommandBlock.Parameter.BdAddress2?.ToByteString());
                        JigLogManager.Instance.SetInfoAsync("BtMacAddress2:" + result.CommandBlock.Parameter.BdAddress2?.ToByteString());
                    };
                    // With neither Bluetooth address present, the previous BdMacAddress value is
                    // left untouched.
                    if (bdMacAddress.Count > 0)
                    {
                        JigStoreCmdResponse.Diag.BdMacAddress.Data = bdMacAddress.ToArray();
                    };
                    if (result.CommandBlock.Parameter.OpenPsid != null)
                    {
                        JigStoreCmdResponse.Diag.OpenPsid.Data = result.CommandBlock.Parameter.OpenPsid?.ToByteString();
                        JigLogManager.Instance.SetInfoAsync("OpenPsid:" + JigStoreCmdResponse.Diag.OpenPsid.Data);
                    };
                    if (result.CommandBlock.Parameter.Idps != null)
                    {
                        JigStoreCmdResponse.Diag.Idps.Data = result.CommandBlock.Parameter.Idps?.ToByteString();
                        JigLogManager.Instance.SetInfoAsync("IDps:" + JigStoreCmdResponse.Diag.Idps.Data);
                    }
                    if (result.CommandBlock.Parameter.HdcpAksv != null)
                    {
                        JigStoreCmdResponse.Diag.HdcpKsv.Data = result.CommandBlock.Parameter.HdcpAksv?.ToByteString();
                        JigLogManager.Instance.SetInfoAsync("HdcpKsv:" + JigStoreCmdResponse.Diag.HdcpKsv.Data);
                    };
                    if (result.CommandBlock.Parameter.AvHostKeyManagementId != null)
                    {
                        // The AV host key management ID is stored under HostCkpIndex, and the
                        // drive one under DriveCkpIndex.
                        JigStoreCmdResponse.Diag.HostCkpIndex.Data = result.CommandBlock.Parameter.AvHostKeyManagementId?.ToByteString();
                        JigLogManager.Instance.SetInfoAsync("AvHostKeyManagementId:" + JigStoreCmdResponse.Diag.HostCkpIndex.Data);
                    }
                    if (result.CommandBlock.Parameter.DriveAvKeyManagementId != null)
                    {
                        JigStoreCmdResponse.Diag.DriveCkpIndex.Data = result.CommandBlock.Parameter.DriveAvKeyManagementId?.ToByteString();
                        JigLogManager.Instance.SetInfoAsync("DriveAvKeyManagementId:" + JigStoreCmdResponse.Diag.DriveCkpIndex.Data);
                    }
                }
                // These lines echo the request inputs from the store and settings, not values
                // taken from the reply.
                JigLogManager.Instance.SetInfoAsync("ProductCode:" + JigStoreCmdResponse.Barcode.ProductCode.Data);
                JigLogManager.Instance.SetInfoAsync("ProductCodeBrach:" + Properties.Settings.Default.ProductBranchCode);
                JigLogManager.Instance.SetInfoAsync("ProductName:" + JigStoreCmdResponse.Common.ModelName.Data);
                JigLogManager.Instance.SetInfoAsync("ProductSerial:" + JigStoreCmdResponse.Barcode.ProductSerial.Data);
                JigLogManager.Instance.SetInfoAsync("************** Commit Data  **************");
            }
            catch (JigCustomException cdex)
            {
                // Adds the detail codes to the caught exception; throw; then rethrows that same
                // object with its original stack trace.
                ErrorCodeOutput(result, ref cdex);
                throw;
            }
            catch (Exception ex)
            {
                // Any other error, including a MessagePack decode failure, is wrapped so callers
                // only see JigCustomException; the wrapper, not the original, is thrown.
                var e = new JigCustomException(ex);
                ErrorCodeOutput(result, ref e);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw e;
            }
        }

        /// <summary>
        /// Collects the top-level error code and the per-field codes; ref lets every call below
        /// work on the same exception, though none of them assigns a new one.
        /// </summary>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack ,ref JigCustomException cex)
        {
            var errorDetail = string.Empty;
            var detailErrorCode = string.Empty;
            // Comparing with true turns both a null CommandBlock and a missing code into the same
            // false case.
            if(resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                // Formatted as eight lowercase hex digits, e.g. 255 becomes 0x000000ff and -1
                // becomes 0xffffffff.
                detailErrorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
            // The labels passed below are not always the wire keys (boardId is reported as
            // KibanID), and each label is the key handed to the dialog message maker, so renaming
            // one changes what that lookup receives.
            if (resultMsgPack.CommandBlock?.DetailError != null)
            {
                // Call order fixes the line order in errorDetail and in the log; absent codes add
                // nothing.
                SetDetailErrorCodeParameter("DiagVersion", resultMsgPack.CommandBlock.DetailError.DiagVersion, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("KibanID", resultMsgPack.CommandBlock.DetailError.BoardId, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("CarloKibanId", resultMsgPack.CommandBlock.DetailError.CarloBoardId, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("SoCCUID", resultMsgPack.CommandBlock.DetailError.SocCuid, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("LanMacAddress", resultMsgPack.CommandBlock.DetailError.LanMacAddress, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("DevLanMacAddress", resultMsgPack.CommandBlock.DetailError.DevLanMacAddress, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("WlanMacAddress", resultMsgPack.CommandBlock.DetailError.WlanMacAddress, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("bdAddress1", resultMsgPack.CommandBlock.DetailError.BdAddress1, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("bdAddress2", resultMsgPack.CommandBlock.DetailError.BdAddress2, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("OpenPSID", resultMsgPack.CommandBlock.DetailError.OpenPsid, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("IDps", resultMsgPack.CommandBlock.DetailError.Idps, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("HdcpKsv", resultMsgPack.CommandBlock.DetailError.HdcpAksv, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("ProductCode", resultMsgPack.CommandBlock.DetailError.ProductCode, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("Branch", resultMsgPack.CommandBlock.DetailError.Branch, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("ProductName", resultMsgPack.CommandBlock.DetailError.ProductName, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("ProductSerial", resultMsgPack.CommandBlock.DetailError.ProductSerial, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("Wireless", resultMsgPack.CommandBlock.DetailError.Wireless, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("WakeOnBt", resultMsgPack.CommandBlock.DetailError.WakeOnBt, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("AvHostKeyManagementId", resultMsgPack.CommandBlock.DetailError.AvHostKeyManagementId, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("DriveAvKeyManagementId", resultMsgPack.CommandBlock.DetailError.DriveAvKeyManagementId, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("DvdRegion", resultMsgPack.CommandBlock.DetailError.DvdRegion, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("UserDirectory", resultMsgPack.CommandBlock.DetailError.UserDirectory, ref cex, ref errorDetail);
                SetDetailErrorCodeParameter("CrashReport", resultMsgPack.CommandBlock.DetailError.CrashReport, ref cex, ref errorDetail);
            }
            // Called even when both strings are still empty, as when the reply had no command
            // block.
            detailErrorCode.SetErrorPrintDetail(errorDetail);

        }

        /// <summary>
        /// Adds one entry per present code; a null code leaves the log, the exception and
        /// errorDetail unchanged.
        /// </summary>
        private static void SetDetailErrorCodeParameter(string detailErrorCodeKey, int? detailErrorCode, ref JigCustomException ex, ref string errorDetail)
        {
            if (detailErrorCode.HasValue)
            {
                var deviceErrorStr = "0x" + detailErrorCode.Value.ToString("x8");
                // With BoardId 1 and Idps 2 set, errorDetail gets "Detail
                // Error(KibanID):0x00000001" and then "Detail Error(IDps):0x00000002", each ended
                // by a newline.
                errorDetail += $"Detail Error({detailErrorCodeKey}):{deviceErrorStr}\n";
                JigLogManager.Instance.SetErrorAsync($"Detail Error({detailErrorCodeKey}):{deviceErrorStr}");
                // The key and formatted code go to the message maker, and the returned summary and
                // message are attached to the exception with the flag set to true.
                var (summary, message) = JigNgDialogMsgMaker.Diag.DetailErrorCode(detailErrorCodeKey, deviceErrorStr);
                ex.AddNgDialogIndividualMessage(summary, message, true);
            }
        }

        /// <summary>
        /// The Key strings, not the property names, are the map keys sent to the device, so they
        /// must stay as they are.
        /// </summary>
        [MessagePack.MessagePackObject(keyAsPropertyName: false)]
        public sealed class RequestParameter
        {
            [MessagePack.Key("productCode")]
            public string ProductCode { get; set; } = null;
            /// <summary>
            /// ブランチ
            /// </summary>
            [MessagePack.Key("branch")]
            public string Branch { get; set; } = null;
            [MessagePack.Key("productName")]
            public string ProductName { get; set; } = null;
            /// <summary>
            /// 管理No
            /// </summary>
            [MessagePack.Key("productSerial")]
            public string ProductSerial { get; set; } = null;
        }

        /// <summary>
        /// Every field defaults to null, so a key missing from the reply reads as null and
        /// JudgeResponseData skips it.
        /// </summary>
        [MessagePack.MessagePackObject(keyAsPropertyName: false)]
        public sealed class ResponseParameter
        {

            [MessagePack.Key("diagVersion")]
            public string DiagVersion { get; set; } = null;
            [MessagePack.Key("boardId")]
            public string BoardId { get; set; } = null;
            [MessagePack.Key("carloBoardId")]
            public string CarloBoardId { get; set; } = null;
            /// <summary>
            /// Binary identifiers arrive as raw bytes and are only turned into strings through
            /// ToByteString when stored.
            /// </summary>
            [MessagePack.Key("socCuid")]
            public byte[] SocCuid { get; set; } = null;
            [MessagePack.Key("lanMacAddress")]
            public byte[] LanMacAddress { get; set; } = null;
            /// <summary>
            /// The wire key is spelled devlanMacAddress, and the reply must use this exact spelling
            /// for the value to be read.
            /// </summary>
            [MessagePack.Key("devlanMacAddress")]
            public byte[] DevLanMacAddress { get; set; } = null;
            [MessagePack.Key("wlanMacAddress")]
            public byte[] WlanMacAddress { get; set; } = null;
            [MessagePack.Key("bdAddress1")]
            public byte[] BdAddress1 { get; set; } = null;
            [MessagePack.Key("bdAddress2")]
            public byte[] BdAddress2 { get; set; } = null;
            [MessagePack.Key("openPsid")]
            public byte[] OpenPsid { get; set; } = null;
            [MessagePack.Key("idps")]
            public byte[] Idps { get; set; } = null;
            [MessagePack.Key("hdcpAksv")]
            public byte[] HdcpAksv { get; set; } = null;
            [MessagePack.Key("avHostKeyManagementId")]
            public byte[] AvHostKeyManagementId { get; set; } = null;
            [MessagePack.Key("driveAvKeyManagementId")]
            public byte[] DriveAvKeyManagementId { get; set; } = null;
        }


        /// <summary>
        /// Per-field error codes, each null when the device reports none. It carries more keys than
        /// ResponseParameter, such as wireless, dvdRegion and crashReport, which ErrorCodeOutput
        /// reports although no matching value is stored on success.
        /// </summary>
        [MessagePack.MessagePackObject(keyAsPropertyName: false)]
        public sealed class DetailErrorCode
        {
            [MessagePack.Key("diagVersion")]
            public int? DiagVersion { get; set; } = null;
            [MessagePack.Key("boardId")]
            public int? BoardId { get; set; } = null;
            [MessagePack.Key("carloBoardId")]
            public int? CarloBoardId { get; set; } = null;
            [MessagePack.Key("socCuid")]
            public int? SocCuid { get; set; } = null;
            [MessagePack.Key("lanMacAddress")]
            public int? LanMacAddress { get; set; } = null;
            [MessagePack.Key("devlanMacAddress")]
            public int? DevLanMacAddress { get; set; } = null;
            [MessagePack.Key("wlanMacAddress")]
            public int? WlanMacAddress { get; set; } = null;
            [MessagePack.Key("bdAddress1")]
            public int? BdAddress1 { get; set; } = null;
            [MessagePack.Key("bdAddress2")]
            public int? BdAddress2 { get; set; } = null;
            [MessagePack.Key("openPsid")]
            public int? OpenPsid { get; set; } = null;
            [MessagePack.Key("idps")]
            public int? Idps { get; set; } = null;
            [MessagePack.Key("hdcpAksv")]
            public int? HdcpAksv { get; set; } = null;
            [MessagePack.Key("productCode")]
            public int? ProductCode { get; set; } = null;
            [MessagePack.Key("branch")]
            public int? Branch { get; set; } = null;
            [MessagePack.Key("productName")]
            public int? ProductName { get; set; } = null;
            [MessagePack.Key("productSerial")]
            public int? ProductSerial { get; set; } = null;
            [MessagePack.Key("wireless")]
            public int? Wireless { get; set; } = null;
            [MessagePack.Key("wakeOnBt")]
            public int? WakeOnBt { get; set; } = null;
            [MessagePack.Key("avHostKeyManagementId")]
            public int? AvHostKeyManagementId { get; set; } = null;
            [MessagePack.Key("driveAvKeyManagementId")]
            public int? DriveAvKeyManagementId { get; set; } = null;
            [MessagePack.Key("dvdRegion")]
            public int? DvdRegion { get; set; } = null;
            [MessagePack.Key("userDirectory")]
            public int? UserDirectory { get; set; } = null;
            [MessagePack.Key("crashReport")]
            public int? CrashReport { get; set; } = null;
        }

        /// <summary>
        /// Adds the parameter map to the base request block, which carries the command name and
        /// version set in CreateRequestData.
        /// </summary>
        [MessagePack.MessagePackObject(keyAsPropertyName: false)]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            [MessagePack.Key("parameter")]
            public RequestParameter Parameter { get; set; } = null;
        }

        /// <summary>
        /// Adds the parameter and detailErrorCode maps to the base response block, which carries
        /// the ErrorCode read in ErrorCodeOutput.
        /// </summary>
        [MessagePack.MessagePackObject(keyAsPropertyName: false)]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [MessagePack.Key("parameter")]
            public ResponseParameter Parameter { get; set; } = null;

            /// <summary>
            /// Read only by ErrorCodeOutput, on the failure path.
            /// </summary>
            [MessagePack.Key("detailErrorCode")]
            public DetailErrorCode DetailError { get; set; } = null;
        }
    }
}
