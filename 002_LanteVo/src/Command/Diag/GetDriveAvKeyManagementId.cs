/*
 * Fetches the Drive AV key management ID from the device. It runs either through DiagBase, via the
 * two delegate properties, or through its own connect-send-receive-disconnect sequence. That
 * sequence sends the framed request, checks that the reply header starts with PacketLength, reads
 * the body length from the following bytes and then reads the body; if the device reports the
 * running status, the final result is fetched first. JudgeResponseData treats one specific error
 * code as the key being absent and fails on any other code. Otherwise it marks the sequence to be
 * skipped and stores the ID as a byte string.
 */
using LanteVo.Common;
using log4net;
using MessagePack;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// GetDriveAvKeyManagementIdコマンド実行クラス
    /// </summary>
    internal class GetDriveAvKeyManagementId : DiagBase
    {

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="diagCommand">DiagCommandオブジェクト</param>
        public GetDriveAvKeyManagementId(DiagCommand diagCommand) : base(diagCommand)
        { }
        /// <summary>
        /// Supplies CreateRequestData as the request builder declared by DiagBase.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                return CreateRequestData;
            }
        }
        /// <summary>
        /// Supplies JudgeResponseData as the response handler declared by DiagBase.
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                return JudgeResponseData;
            }
        }

        /// <summary>
        /// Public entry point that only awaits the private request-response sequence.
        /// </summary>
        public async Task GetDriveAvKeyManagementIdRequestAndResponse(LanteVo.Common.JigJsonDiag.RequestData reqData, LanteVo.Common.JigJsonDiag.ResponseData resData)
        {
            await RequestAndResponse(reqData, resData);
        }

        private async Task RequestAndResponse(LanteVo.Common.JigJsonDiag.RequestData reqData, LanteVo.Common.JigJsonDiag.ResponseData resData)
        {
            string className = GetType().Name;
            string funcName = "RequestAndResponse";

            LanteVo.Common.JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
            try
            {
                // A connect failure is wrapped and thrown here, before the try/finally below, so
                // no disconnect is attempted for it.
                await LoopConnect();
            }
            catch (Exception ex)
            {
                throw new LanteVo.Common.JigCustomException(ex);
            }
            try
            {
                // リクエストデータのMessagePack化
                var dataMsgPack = CreateRequestData(reqData);
                // The MessagePack body is framed by AddPacketLength before sending; the reply is
                // checked against the same header layout.
                var requestMsgPack = AddPacketLength(dataMsgPack);

                await this.DiagCommand.DataWriteAsync(requestMsgPack);

                // レスポンスパケットのヘッダ受信
                byte[] respHeader = await this.DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
                // レスポンスパケットのヘッダ部解析
                if (!PacketLength.SequenceEqual(respHeader.Take(PacketLength.Length)))
                {
                    // A reply whose leading bytes differ from PacketLength aborts here and goes
                    // through ShutdownOnError.
                    throw new ArgumentException("Response header data was wrong.");
                }
                // レスポンスパケットのメッセージパック長取得
                int respMessagePacketLength = BitConverter.ToInt32(respHeader.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);
                // The length field was reversed before BitConverter read it, so it is big-endian
                // on a little-endian host. For a four-byte field, 00 00 01 2C gives 300.
                Common.JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + respMessagePacketLength);
                // メッセージパック長分受信
                byte[] bufferResponse = await this.DiagCommand.DataReadBinaryAsync(respMessagePacketLength);
                //　バイナリデータの脱シリアライズ処理
                var parsedResult = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(bufferResponse,
                    MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                // Parsed with the base command block only to read Status and Command. If the
                // command is still running, the buffer is replaced by ResponseGetResult's reply
                // before the typed parse in JudgeResponseData.
                if (parsedResult.CommandBlock.Status.Equals(RunningStatus))
                {
                    // 実行中ならば結果取得
                    bufferResponse = await ResponseGetResult(parsedResult.CommandBlock.Command);
                }
                //レスポンスパケットのメッセージパックのデータ部を解析処理へと移動
                JudgeResponseData(bufferResponse, resData);
            }
            catch (Exception ex)
            {
                // ShutdownOnError runs before wrapping. A JigCustomException from
                // JudgeResponseData is wrapped again here.
                await ShutdownOnError(resData);
                throw new LanteVo.Common.JigCustomException(ex);
            }
            finally
            {
                // Logged after success and failure alike.
                LanteVo.Common.JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
                try
                {
                    // Disconnect runs on both paths. An exception from it is wrapped, and because
                    // it is thrown from finally, it replaces any exception already propagating.
                    await Disconnect();
                }
                catch (Exception ex)
                {
                    throw new LanteVo.Common.JigCustomException(ex);
                }
            }
        }
        #region 独自定義
        #region Requestのmessag pack
        /// <summary>
        /// UIなどに送付するときに付加する情報を作成
        /// </summary>
        /// <param name="requestData">JSONのRequestData</param>
        /// <returns>MessagePack化したリクエストデータ</returns>
        private byte[] CreateRequestData(LanteVo.Common.JigJsonDiag.RequestData requestData)
        {
            // The class name is sent as the command string.
            string func = GetType().Name;
            // No parameter block is sent for this command.
            var msgPackCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = func,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };
            var sendData = CreateMessagePack(msgPackCmdBlock);
            var sendMsgPack = MessagePackSerializer.Serialize(sendData, MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
            return sendMsgPack;
        }
        #endregion
        #region Responseのmessag pack
        /// <summary>
        /// DriveAVのKeyIDをグローバルへ設定
        /// </summary>
        /// <param name="msgPack">受領データ</param>
        /// <param name="responseData">JSONのResponseData</param>
        private void JudgeResponseData(byte[] msgPack, LanteVo.Common.JigJsonDiag.ResponseData responseData)
        {
            // An empty instance lets ErrorCodeOutput run even when deserialization fails; its
            // CommandBlock is reached there only through ?.
            ResponseMessagePackData<ResponseMsgPackCmdBlock> parsedResult = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                // バイナリデータの脱シリアライズ処理
                parsedResult = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack,
                    MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                if (parsedResult.CommandBlock.ErrorCode != null)
                {
                    // The unchecked cast reinterprets the signed code's bits as unsigned, so the
                    // code can match the case label, which lies above the int range.
                    switch (unchecked((uint)parsedResult.CommandBlock.ErrorCode.Value))
                    {
                        // This code is an expected outcome: it is logged and the method returns
                        // normally, without judging status or setting IsSeqSkip.
                        case 0x9EBA0CCB:
                            {
                                LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Drive AV Key is not exist");
                            }
                            break;
                        default:
                            // The status is judged first. If that does not throw, the
                            // InvalidOperationException below does, and the outer catch logs and
                            // wraps it.
                            JudgeDiagCommandResponseStatus(parsedResult.CommandBlock, responseData.Judge);
                            throw new InvalidOperationException("Diag command returned an error code.");
                    }
                }
                else
                {
                    // Status is judged here when no error code is present. Other error codes are
                    // judged and thrown in the switch.
                    JudgeDiagCommandResponseStatus(parsedResult.CommandBlock, responseData.Judge);

                    //--------------------------------------------------

                    LanteVo.Common.JigLogManager.Instance.SetInfoAsync("Drive AV Key is already exist");
                    // Set to true only on this path; nothing here resets it to false when the key
                    // is absent.
                    LanteVo.Common.JigStoreCmdResponse.Common.IsSeqSkip.Data = true;

                    // Stored only when both the parameter block and the ID are present; otherwise
                    // the store keeps its previous value.
                    if (parsedResult.CommandBlock.Parameter != null
                        && parsedResult.CommandBlock.Parameter.ManagementID != null)
                    {
                        LanteVo.Common.JigStoreCmdResponse.Diag.DriveAVKeyManagementIDCS.Data =
                            parsedResult.CommandBlock.Parameter.ManagementID?.ToByteString();
                    }
                }
            }
            catch (Common.JigCustomException)
            {
                // The error code is logged, then the original JigCustomException is rethrown
                // unchanged.
                ErrorCodeOutput(parsedResult);
                throw;
            }
            catch (Exception ex)
            {
                // Other failures, including the InvalidOperationException above, are logged and
                // wrapped so callers see one exception type.
                ErrorCodeOutput(parsedResult);

                LanteVo.Common.JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw new LanteVo.Common.JigCustomException(ex);
            }
        }
        /// <summary>
        /// 受領データのエラーコードをエラーファイル出力用に取得生成
        /// </summary>
        /// <param name="resultMsgPack">受領データ</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            var errCode = string.Empty;
            var detailMsg = string.Empty;
            // Without a parsed command block or an error code, empty strings are still passed to
            // SetErrorPrintDetail.
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                errCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                // Uses the same eight lowercase hex digits as errCode, so 0x9EBA0CCB is logged as
                // 0x9eba0ccb.
                LanteVo.Common.JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
            JigExtensions.SetErrorPrintDetail(errCode, detailMsg);
        }
        #region MessagePackClass
        /// <summary>
        /// 受領データのパラメータ部
        /// </summary>
        [MessagePackObject]
        public sealed class ResponseParameter
        {
            /// <summary>
            /// Raw ID bytes; JudgeResponseData stores them through ToByteString.
            /// </summary>
            [Key("managementId")]
            public byte[] ManagementID { set; get; }
        }
        /// <summary>
        /// コマンドブロック部(送付データ用)
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }
        /// <summary>
        /// コマンドブロック部(受領データ用)
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>
            /// Read from the "parameter" key. JudgeResponseData checks it for null before reading
            /// the ID.
            /// </summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }
        #endregion
        #endregion
        #endregion
    }
}
