/*
 * Sends a hardware-settings command (fan mode and duty, three LED levels, display pattern, buzzer)
 * to a diagnostic device and checks the reply. The request is a length-framed MessagePack packet.
 * ChangeHardwareSettingsRequestAndResponse connects and writes the request. It then reads a
 * header, a size field and the payload, follows up with ResponseGetResult while the device reports
 * the running status, judges the final reply and disconnects. RestoreFanSettings rebuilds a
 * request from fan values held in JigStoreCmdResponse.Diag and sends it through the same path. On
 * a failed reply, ErrorCodeOutput turns the device's error code and per-part detail codes into log
 * lines, print detail and dialog messages on the exception.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MessagePack;
using LanteVo.Common;

namespace LanteVo.Command.Diag
{
    class ChangeHardwareSettings : DiagBase
    {
        private RequestParameter fanBackupData;

        public ChangeHardwareSettings(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// This command builds its request in RequestChangeHardwareSettingsDataSet, called from
        /// ChangeHardwareSettingsRequestAndResponse, so no delegate is returned here.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Likewise the reply is parsed by ResponseChangeHardwareSettingsDataSet inside
        /// ChangeHardwareSettingsRequestAndResponse, so no delegate is returned.
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Resends the fan state read from JigStoreCmdResponse.Diag, taking only CommandVersion and
        /// Buzzer from reqData. The LED and display fields stay null, so they are sent unset. Any
        /// failure, including the missing-data case, leaves as a JigCustomException.
        /// </summary>
        public async Task RestoreFanSettings(JigJsonDiag.ChangeHardwareSettingsRequestData reqData, JigJsonDiag.ResponseData resData)
        {
            string className = GetType().Name;
            string funcName = "RestoreFanSettings";

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            try
            {
                string mode = JigStoreCmdResponse.Diag.FanControlMode.Data;
                // In "Auto" mode the duty is forced to null so only the mode is sent; any other
                // mode takes the stored current duty, which may itself be null.
                uint? duty = (mode == "Auto") ? (uint?)null : JigStoreCmdResponse.Diag.CurrentFanDuty.Data;
                // Only "Auto", or "Manual" with a known duty, can be restored; an unknown mode
                // string or "Manual" without a duty falls to the error branch.
                if (mode == "Auto" || (mode == "Manual" && duty != null))
                {
                    var jsonSettings = new JigJsonDiag.ChangeHardwareSettingsRequestData
                    {
                        CommandVersion = reqData.CommandVersion,
                        FanControlMode = mode,
                        FanDuty = duty,
                        Buzzer = reqData.Buzzer,
                    };
                    JigLogManager.Instance.SetInfoAsync($"Restore FAN settings, \"fanControlMode\": {jsonSettings.FanControlMode} \"fanDuty\": {jsonSettings.FanDuty}");
                    await ChangeHardwareSettingsRequestAndResponse(jsonSettings, resData);
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync($"No FAN backup data.");
                    // Thrown inside the try, so the catch below wraps it in JigCustomException
                    // before it reaches the caller.
                    throw new ArgumentNullException($"No FAN backup data.");
                }
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                this.fanBackupData = null;
            }
        }

        /// <summary>
        /// Runs one full exchange: connect, send, read header and size, read payload, poll for the
        /// final result if still running, judge into resData, then disconnect. Connect failures are
        /// wrapped and thrown before anything is sent; later failures first call ShutdownOnError
        /// with resData.
        /// </summary>
        public async Task ChangeHardwareSettingsRequestAndResponse(JigJsonDiag.ChangeHardwareSettingsRequestData reqData, JigJsonDiag.ResponseData resData)
        {

            string className = GetType().Name;
            string funcName = "ChangeHardwareSettingsRequestAndResponse";

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            // Diag接続処理
            try
            {
                // This sits outside the main try, so a connect failure skips both ShutdownOnError
                // and the finally block's Disconnect.
                await LoopConnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

            try
            {
                //　テストリクエスト送信（デバイスからテスト結果返却）
                byte[] req = RequestChangeHardwareSettingsDataSet(reqData);
                byte[] reqPlus = AddPacketLength(req);
                await this.DiagCommand.DataWriteAsync(reqPlus);

                // データを読み込む　ステータス確認
                byte[] readByte = await this.DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                // データサイズの確認
                if (!PacketLength.SequenceEqual(readByte.Take(PacketLength.Length)))
                {
                    // The first PacketLength.Length bytes of the reply must match PacketLength
                    // exactly; any difference aborts the exchange here.
                    JigLogManager.Instance.SetErrorAsync($"Response header data was wrong.");
                    throw new ArgumentException($"Response header data was wrong.");
                }

                // レスポンスからデシリアライズするByte[]の抽出  ステータス読み込んだらデータサイズを読み込む
                int reqMessagePackSize = BitConverter.ToInt32((Enumerable.Reverse(Enumerable.Skip(readByte, PacketLength.Length).Take(PacketDataLength)).ToArray()), 0);
                // The size above comes from the PacketDataLength bytes after the header, reversed
                // before BitConverter.ToInt32. On a little-endian host a four-byte field 00 00 01
                // 2C becomes 2C 01 00 00 and reads as 300.
                JigLogManager.Instance.SetDebugAsync($"Receive MessagePacket Size:{reqMessagePackSize}");

                // Reads exactly the announced number of payload bytes.
                byte[] payloadData = await this.DiagCommand.DataReadBinaryAsync(reqMessagePackSize);

                // Decoded first with the base ResponseCommandBlock only to check the status; the
                // full parse with detail codes happens in ResponseChangeHardwareSettingsDataSet.
                var responseMsgPackData = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(payloadData, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                // statusがRunningの場合後続のログを取得しに行く
                if (responseMsgPackData.CommandBlock.Status.Equals(RunningStatus))
                {
                    // While running, the first payload is replaced by the one ResponseGetResult
                    // returns for the echoed command name, so only the final result is judged.
                    payloadData = await ResponseGetResult(responseMsgPackData.CommandBlock.Command);
                }
                ResponseChangeHardwareSettingsDataSet(payloadData, resData);
            }
            catch (Exception ex)
            {
                // ShutdownOnError receives resData before the exception is wrapped; a
                // JigCustomException coming from parsing is wrapped again here.
                await ShutdownOnError(resData);
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
                // テスト結果返却後はデバイスからのデータの読み取りは無く、プロトコル終了なので切断する
                try
                {
                    // Runs after both success and failure; an exception from Disconnect is wrapped
                    // and thrown from the finally, which replaces any exception already
                    // propagating.
                    await Disconnect();
                }
                catch (Exception ex)
                {
                    throw new JigCustomException(ex);
                }
            }
        }

        /// <summary>
        /// Copies the seven JSON fields into the wire parameter unchanged and names the command
        /// after the runtime class name. It serializes with the contractless resolver and logs the
        /// parameter after serializing.
        /// </summary>
        private byte[] RequestChangeHardwareSettingsDataSet(JigJsonDiag.ChangeHardwareSettingsRequestData requestData)
        {
            string commandName = GetType().Name;

            var parameter = new RequestParameter
            {
                FanControlMode = requestData.FanControlMode,
                FanDuty = requestData.FanDuty,
                LedBlue = requestData.LedBlue,
                LedWhite = requestData.LedWhite,
                LedAmber = requestData.LedAmber,
                FpdPattern = requestData.FpdPattern,
                Buzzer = requestData.Buzzer,
            };

            var requestMsgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = parameter,
            };

            var resultMsgPack = MessagePackSerializer.Serialize(CreateMessagePack(requestMsgPackCmdBlock), MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
            ParameterLogOutput(parameter);

            return resultMsgPack;
        }

        /// <summary>
        /// Parses the final payload with detail codes, then JudgeDiagCommandResponseStatus checks
        /// the status against resData.Judge. A JigCustomException from judging is rethrown as is,
        /// other errors are wrapped; both get error codes attached first.
        /// </summary>
        private void ResponseChangeHardwareSettingsDataSet(byte[] msgPack, JigJsonDiag.ResponseData resData)
        {
            // Created up front so ErrorCodeOutput has an object even when deserialization itself
            // fails; if its CommandBlock is null, the null-conditional checks there skip both code
            // blocks.
            var responseMsgPackData = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                // メモリ体の配列からデシリアライズ
                responseMsgPackData = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                // ResponseStatusのjudgeにResultStatusを経由して確認

                JudgeDiagCommandResponseStatus(responseMsgPackData.CommandBlock, resData.Judge);
            }
            catch (JigCustomException ex)
            {
                ErrorCodeOutput(responseMsgPackData, ref ex);
                throw;
            }
            catch (Exception ex)
            {
                JigCustomException cex = new JigCustomException(ex);
                ErrorCodeOutput(responseMsgPackData, ref cex);
                JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");
                throw cex;
            }
        }

        /// <summary>
        /// Formats each code as "0x" plus eight lowercase hex digits, e.g. 255 becomes 0x000000ff
        /// and -1 becomes 0xffffffff. SetErrorPrintDetail is called even when both strings stay
        /// empty.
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

            if (resultMsgPack.CommandBlock?.DetailError != null)
            {
                // The local function appends to the captured errorDetail and adds one dialog
                // message per present code, so fan, LED and buzzer each contribute a line only
                // when non-null.
                SetDetailErrorCode("Fan", resultMsgPack.CommandBlock.DetailError.Fan, ref cex);
                SetDetailErrorCode("Led", resultMsgPack.CommandBlock.DetailError.Led, ref cex);
                SetDetailErrorCode("Buzzer", resultMsgPack.CommandBlock.DetailError.Buzzer, ref cex);
            }

            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);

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
        /// Per-part detail codes in a failed reply; a null member means the device sent no code for
        /// that part.
        /// </summary>
        [MessagePackObject]
        public sealed class DetailErrorCode
        {
            [Key("fan")]
            public int? Fan { get; set; }

            [Key("led")]
            public int? Led { get; set; }

            [Key("buzzer")]
            public int? Buzzer { get; set; }
        }

        /// <summary>
        /// Wire form of the request parameter; each Key is the MessagePack map name the device
        /// reads.
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestParameter
        {
            [Key("fanControlMode")]
            public string FanControlMode { get; set; }

            [Key("fanDuty")]
            public uint? FanDuty { get; set; }

            [Key("ledBlue")]
            public uint? LedBlue { get; set; }

            [Key("ledWhite")]
            public uint? LedWhite { get; set; }

            [Key("ledAmber")]
            public uint? LedAmber { get; set; }

            [Key("fpdPattern")]
            public uint? FpdPattern { get; set; }

            [Key("buzzer")]
            public uint? Buzzer { get; set; }
        }

        /// <summary>
        /// Adds the parameter map to the base command block fields set in
        /// RequestChangeHardwareSettingsDataSet.
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// Extends the base reply block with the detailErrorCode map read by ErrorCodeOutput.
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [Key("detailErrorCode")]
            public DetailErrorCode DetailError { get; set; }
        }
    }
}
