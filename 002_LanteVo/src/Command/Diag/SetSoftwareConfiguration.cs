/*
 * Runs the SetSoftwareConfiguration diag command: it checks that the selected host key is stored,
 * connects, and sends a MessagePack request built from stored values and the caller's data. The
 * request goes out as a length-framed packet. The reply is read as a fixed header and then a body
 * of the size that header gives. If the first reply reports Running, the final result is fetched
 * before the status is judged. Error and detail codes from the reply are formatted into log lines
 * and dialog messages, and the session is disconnected once the send phase ends.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Command.Picsy.Interface;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using MessagePack;
using MessagePack.Resolvers;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// Callers go through SetSoftwareConfigurationRequestAndResponse. The request and response are
    /// built by the private methods below, not through the base delegates.
    /// </summary>
    internal class SetSoftwareConfiguration: DiagBase
    {
        /// <summary>
        /// Used only to fetch server time when an RTC write is requested.
        /// </summary>
        private PicsyIf picsyif = new PicsyIf();
        #region Constants
        /// <summary>
        /// Compared with reqData.KeyData to pick which stored host key is checked and sent. The
        /// strings match the MessagePack key names of the parameter fields.
        /// </summary>
        private const string DriveHostKey = "driveHostKey";
        private const string AvHostKey = "avHostKey";
        #endregion
        public SetSoftwareConfiguration(DiagCommand diagCommand)
            : base(diagCommand)
        {
        }

        /// <summary>
        /// Reading either property throws, so nothing in this class reads them.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => throw new NotImplementedException();

        protected override ResponseDataSetDelegate ResponseDataSet => throw new NotImplementedException();

        /// <summary>
        /// Has three phases in a fixed order: key validation, connect, then send and receive. Each
        /// phase wraps failures in JigCustomException. Only the last phase has the finally that
        /// logs End and disconnects, so a failure in validation or connect leaves without either.
        /// </summary>
        public async Task SetSoftwareConfigurationRequestAndResponse(SetSoftwareConfigurationRequestData reqData, ResponseData resData)
        {
            string className = GetType().Name;
            string funcName = nameof(SetSoftwareConfigurationRequestAndResponse);

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                // An unknown or null KeyData is not an error. It is logged, and the request is
                // sent with both host key fields null.
                if (reqData.KeyData == DriveHostKey)
                {
                    // The key must be stored before anything is sent, because the request builder
                    // converts this same string to bytes without a null check.
                    if (string.IsNullOrEmpty(JigStoreCmdResponse.Picsy.AuthHostKey.Data))
                    {
                        const string ErrorMessage = "DriveHostKey is not set.";
                        JigLogManager.Instance.SetErrorAsync(ErrorMessage);
                        throw new ArgumentException(ErrorMessage);
                    }
                    JigLogManager.Instance.SetInfoAsync("DriveHostkey is set.");
                }
                else if (reqData.KeyData == AvHostKey)
                {
                    if (string.IsNullOrEmpty(JigStoreCmdResponse.Picsy.AuthAvHostKey.Data))
                    {
                        const string ErrorMessage = "AVHostKey is not set.";
                        JigLogManager.Instance.SetErrorAsync(ErrorMessage);
                        throw new ArgumentException(ErrorMessage);
                    }
                    JigLogManager.Instance.SetInfoAsync("AVHostkey is set.");
                }
                else
                {
                    JigLogManager.Instance.SetInfoAsync("Keydata is no data.");
                }
            }
            catch (Exception ex)
            {
                // Validation runs before connecting, so no session exists yet when this throws.
                throw new JigCustomException(ex);
            }

            try
            {
                // ディアグ接続
                await LoopConnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

            try
            {
                // 送信電文の作成
                var sendMsgPack = await SetSoftwareConfigurationRequestDataSet(reqData);

                // The framed packet is what goes on the wire. The reply is expected to use the
                // same framing: the PacketLength marker, then a size field of PacketDataLength
                // bytes.
                byte[] sendPacket = AddPacketLength(sendMsgPack);

                // パケットを送信
                await DiagCommand.DataWriteAsync(sendPacket);

                // 受信電文のヘッダー読み込み
                byte[] receiveHeaderPacket = await DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                // 電文ヘッダーチェック
                if (!PacketLength.SequenceEqual(receiveHeaderPacket.Take(PacketLength.Length)))
                {
                    JigLogManager.Instance.SetErrorAsync("Response header data was wrong.");
                    throw new ArgumentException("Response header data was wrong.");
                }

                // The size bytes are reversed before BitConverter.ToInt32, which reads them as
                // big-endian on a little-endian host. For example, bytes 00 00 01 2C reverse to 2C
                // 01 00 00, giving 300.
                int msgPackSize = BitConverter.ToInt32(receiveHeaderPacket.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);

                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + msgPackSize);

                // 受信電文
                var receiveMsgPack = await DiagCommand.DataReadBinaryAsync(msgPackSize);

                // デシリアライズ
                var result = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(receiveMsgPack, StandardResolverAllowPrivate.Instance);

                // Runningが返ってきたら結果取得
                if (result.CommandBlock.Status.Equals(RunningStatus))
                {
                    // The Running reply carries no final result. The buffer is replaced by the
                    // result fetched for the same command, so the response parser sees only the
                    // final reply.
                    receiveMsgPack = await ResponseGetResult(result.CommandBlock.Command);
                }

                SetSoftwareConfigurationResponseDataSet(reqData, receiveMsgPack, resData);
            }
            catch (Exception ex)
            {
                // ShutdownOnError records the failure into resData before the exception is wrapped
                // and rethrown.
                await ShutdownOnError(resData);
                throw new JigCustomException(ex);
            }
            finally
            {
                // Logged whether the send phase succeeds or fails.
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
                try
                {
                    // If Disconnect fails, its wrapped exception replaces any exception already
                    // leaving the try block.
                    await Disconnect();
                }
                catch (Exception ex)
                {
                    throw new JigCustomException(ex);
                }
            }
        }

        /// <summary>
        /// Each field is one parameter's detail code from the reply. Null means the reply gave no
        /// code for it, and only non-null codes produce detail lines and dialog messages.
        /// </summary>
        [MessagePackObject]
        public sealed class DetailErrorCode
        {
            [Key("idps")]
            public int? Idps { get; set; }

            [Key("rtc")]
            public int? Rtc { get; set; }

            [Key("rtcCorrection")]
            public int? RtcCorrection { get; set; }

            [Key("driveHostKey")]
            public int? DriveHostKey { get; set; }

            [Key("avHostKey")]
            public int? AvHostKey { get; set; }

            [Key("wireless")]
            public int? Wireless { get; set; }

            [Key("revocationList")]
            public int? RevocationList { get; set; }
        }

        /// <summary>
        /// Fields that do not apply stay null. At most one of DriveHostKey and AvHostKey is filled,
        /// depending on KeyData.
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestParameter
        {
            /// <summary>
            /// 必須
            /// 取得したIdentifierをHEX文字列に16進数変換
            /// 詳細設計書No.1.2.3.b)
            /// </summary>
            [Key("idps")]
            public byte[] Idps { get; set; }

            /// <summary>
            /// 必須
            /// JSONで受け取った暗号RTCをvalueとする
            /// 詳細設計書No.1.2.3.b）
            /// </summary>
            [Key("rtc")]
            public string Rtc { get; set; }

            /// <summary>
            /// 必須
            /// JSONで受け取ったRTC補正値をvalueとする
            /// 詳細設計書No.1.2.3.b）
            /// </summary>
            [Key("rtcCorrection")]
            public uint? RtcCorrection { get; set; }

            /// <summary>
            /// driveHostKey時は必須
            /// Inspectorからタクトプレスへ書き込んだ認証用ホストキーをHEX文字列に16進数変換
            /// 詳細設計書No.1.2.3.b)
            /// </summary>
            [Key("driveHostKey")]
            public byte[] DriveHostKey { get; set; }

            /// <summary>
            /// avHostKey時は必須
            /// Inspectorからタクトプレスへ書き込んだ認証用ホストキーをHEX文字列に16進数変換
            /// 詳細設計書No.1.2.3.b)
            /// </summary>
            [Key("avHostKey")]
            public byte[] AvHostKey { get; set; }

            /// <summary>
            /// 必須
            /// 詳細設計書No.1.2.3.b）
            /// </summary>
            [Key("productName")]
            public string ProductName { get; set; }
        }

        /// <summary>
        /// Adds the parameter map to the shared command block sent to the device.
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// Extends the response block with per-parameter detail codes, which ErrorCodeOutput reads.
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [Key("detailErrorCode")]
            public DetailErrorCode DetailError { get; set; }
        }

        /// <summary>
        /// The returned bytes are serialized before the log truncation below. Shortening reqParam
        /// afterward changes only what ParameterLogOutput writes, not what is sent.
        /// </summary>
        private async Task<byte[]> SetSoftwareConfigurationRequestDataSet(SetSoftwareConfigurationRequestData requestData)
        {
            // リクエスト電文作成
            string command = GetType().Name;

            var reqParam = new RequestParameter
            {
                Idps = string.IsNullOrEmpty(JigStoreCmdResponse.Picsy.Idps.Data) ? null : JigStoreCmdResponse.Picsy.Idps.Data.HexChange2Byte(),
                RtcCorrection = requestData.RtcCorrection,
                DriveHostKey = requestData.KeyData == DriveHostKey ? JigStoreCmdResponse.Picsy.AuthHostKey.Data.HexChange2Byte() : null,
                AvHostKey = requestData.KeyData == AvHostKey ? JigStoreCmdResponse.Picsy.AuthAvHostKey.Data.HexChange2Byte() : null,
                ProductName = JigStoreCmdResponse.Common.ModelName.Data
            };

            // Rtc is filled only when IsWriteRtc is true. A null or false value leaves Rtc null.
            if (requestData.IsWriteRtc.HasValue)
            {
                if (requestData.IsWriteRtc.Value)
                {
                    var reqRtc = new PicsyIf.RequestTimeRequestData
                    {
                        FactoryCodeNumber = requestData.FactoryCodeNumber,
                    };

                    // Must finish before the next line, which reads the server time that this call
                    // stores.
                    await this.picsyif.RequestTime(reqRtc);
                    reqParam.Rtc = JigStoreCmdResponse.Picsy.ServerTime.Data.ChangePicsyTime();
                }
            }

            // The command name is the class name, so renaming the class changes the command sent.
            var cmdBlock = new RequestMsgPackCmdBlock
            {
                Command = command,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = reqParam
            };
            var requestMsgPack = MessagePackSerializer.Serialize(CreateMessagePack(cmdBlock), ContractlessStandardResolverAllowPrivate.Instance);

            // Hex strings use two characters per byte, so ParameterLogMax * 2 characters keep
            // ParameterLogMax bytes. For example, with a value of 16, a 64-character Idps is cut
            // to its first 32 characters, which become 16 bytes in the log.
            if (!string.IsNullOrEmpty(JigStoreCmdResponse.Picsy.Idps.Data) && JigStoreCmdResponse.Picsy.Idps.Data.Length > ParameterLogMax * 2)
            {
                var idps = JigStoreCmdResponse.Picsy.Idps.Data.Substring(0, (ParameterLogMax * 2));
                reqParam.Idps = idps.HexChange2Byte();
            }
            // Truncated only when this key was selected, matching which key field was filled
            // above.
            if (requestData.KeyData == DriveHostKey && !string.IsNullOrEmpty(JigStoreCmdResponse.Picsy.AuthHostKey.Data) && JigStoreCmdResponse.Picsy.AuthHostKey.Data.Length > ParameterLogMax * 2)
            {
                var driveHostKey = JigStoreCmdResponse.Picsy.AuthHostKey.Data.Substring(0, (ParameterLogMax * 2));
                reqParam.DriveHostKey = driveHostKey.HexChange2Byte();
            }
            if (requestData.KeyData == AvHostKey && !string.IsNullOrEmpty(JigStoreCmdResponse.Picsy.AuthAvHostKey.Data) && JigStoreCmdResponse.Picsy.AuthAvHostKey.Data.Length > ParameterLogMax * 2)
            {
                var avHostKey = JigStoreCmdResponse.Picsy.AuthAvHostKey.Data.Substring(0, (ParameterLogMax * 2));
                reqParam.AvHostKey = avHostKey.HexChange2Byte();
            }
            ParameterLogOutput(reqParam);
            return requestMsgPack;
        }

        /// <summary>
        /// Parses the final reply, judges its status, and attaches error codes to any failure
        /// before rethrowing it.
        /// </summary>
        private void SetSoftwareConfigurationResponseDataSet(SetSoftwareConfigurationRequestData requestData,
            byte[] msgPack, ResponseData resData)
        {
            // Starts as an empty instance so that ErrorCodeOutput has an object to read even when
            // deserialization throws. In that case CommandBlock is null and no codes are printed.
            ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);

                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, resData.Judge);
            }
            catch (JigCustomException jcex)
            {
                // A plain throw keeps the original JigCustomException and its stack. Only dialog
                // messages and print details are added.
                ErrorCodeOutput(resultMsgPack, ref jcex);
                throw;
            }
            catch (Exception ex)
            {
                // Other failures, such as an unparsable buffer, are wrapped first so that detail
                // messages can be attached to the new exception.
                var jcex = new JigCustomException(ex);
                ErrorCodeOutput(resultMsgPack, ref jcex);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw jcex;
            }
        }

        /// <summary>
        /// Formats the top-level error code and every detail code, then stores both strings through
        /// SetErrorPrintDetail.
        /// </summary>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack, ref JigCustomException cex)
        {
            string errorPrint = string.Empty;
            string errorDetail = string.Empty;

            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                // Eight lowercase hex digits are used. For example, an error code of 26 prints as
                // 0x0000001a.
                errorPrint = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:" + "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            // The checks run in a fixed order, which becomes the line order of errorDetail.
            if (resultMsgPack.CommandBlock?.DetailError != null)
            {
                DetailErrorChecker("IDps", resultMsgPack.CommandBlock.DetailError.Idps, ref cex, ref errorDetail);
                DetailErrorChecker("RTC", resultMsgPack.CommandBlock.DetailError.Rtc, ref cex, ref errorDetail);
                DetailErrorChecker("RTC Correction", resultMsgPack.CommandBlock.DetailError.RtcCorrection, ref cex,
                    ref errorDetail);
                DetailErrorChecker("Drive Host Key", resultMsgPack.CommandBlock.DetailError.DriveHostKey, ref cex,
                ref errorDetail);
                DetailErrorChecker("AV Host Key", resultMsgPack.CommandBlock.DetailError.AvHostKey, ref cex,
                    ref errorDetail);                                
                DetailErrorChecker("Wireless", resultMsgPack.CommandBlock.DetailError.Wireless, ref cex,
                    ref errorDetail);
                DetailErrorChecker("RevocationList", resultMsgPack.CommandBlock.DetailError.RevocationList, ref cex,
                    ref errorDetail);
            }

            // Called even when both strings are still empty.
            JigExtensions.SetErrorPrintDetail(errorPrint, errorDetail);
        }

        /// <summary>
        /// Appends one line per non-null code, logs it, and adds a dialog message to the exception.
        /// A null code does nothing.
        /// </summary>
        private static void DetailErrorChecker(string detailErrorCodeKey, int? detailErrorCode, ref JigCustomException ex, ref string errorDetail)
        {
            if (detailErrorCode.HasValue)
            {
                // A negative code prints as its two's-complement bits. For example, -1 prints as
                // 0xffffffff.
                var detailErrorStr = "0x" + detailErrorCode.Value.ToString("x8");
                // For example, Rtc = 5 appends "Detail Error(RTC):0x00000005" followed by a
                // newline.
                errorDetail += "Detail Error(" + detailErrorCodeKey + "):" + detailErrorStr + "\n";
                JigLogManager.Instance.SetErrorAsync("Detail Error(" + detailErrorCodeKey + "):" + detailErrorStr);

                // The display label and the hex string are passed together to build the dialog
                // code and its text.
                var (JigCode, displayMessage) = LanteVo.Common.JigNgDialogMsgMaker.Diag.DetailErrorCode(detailErrorCodeKey, detailErrorStr);
                ex.AddNgDialogIndividualMessage(JigCode, displayMessage, true);
            }
        }
    }
}
