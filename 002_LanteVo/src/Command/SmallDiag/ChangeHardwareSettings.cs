/*
 * Sends a hardware-settings request (fan control mode and duty, LED duties, buzzer) to the
 * diagnostics target and maps the reply into a ResponseData. Both base delegate properties throw
 * NotSupportedException, so the public ChangeHardwareSettingsRequestAndResponse runs the whole
 * exchange itself. It builds and serializes the request, prefixes it with AddPacketLength and
 * writes it. It then reads and checks the header, reads the body, fetches the final result while
 * the status is running, and judges it. Failures go through ErrorCodeOutput, which collects the
 * top-level and per-device detail codes into the error display and into the exception's dialog
 * messages.
 */
using System;
using System.Linq;
using MessagePack;
using MessagePack.Resolvers;
using LanteVo.Common;
using LanteVo.Common.Log;
using System.Threading.Tasks;
using static LanteVo.Common.JigJsonSmallDiag;

namespace LanteVo.Command.SmallDiag
{
    // ChangeHardwareSettingsコマンド
    internal class ChangeHardwareSettings : SmallDiagBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="smallDiagCommand">スモールダイアグコマンドのインスタンス</param>
        public ChangeHardwareSettings(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand) { }

        /// <summary>
        /// デリゲート
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet { get { throw new NotSupportedException(); } }

        /// <summary>
        /// デリゲート
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet { get { throw new NotSupportedException(); } }

        /// <summary>
        /// DetailErrorCode
        /// </summary>
        [MessagePackObject]
        public sealed class DetailErrorCode
        {
            /// <summary>
            /// DetailErrorCode
            /// </summary>
            [Key("fan")]
            public int? Fan { get; set; }

            /// <summary>
            /// DetailErrorCode
            /// </summary>
            [Key("led")]
            public int? Led { get; set; }

            /// <summary>
            /// 音声
            /// </summary>
            [Key("buzzer")]
            public int? Buzzer { get; set; }
        }

        /// <summary>
        /// RequestParameter
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestParameter
        {
            /// <summary>
            /// ファン駆動制御モード
            /// </summary>
            [Key("fanControlMode")]
            public string FanControlMode { get; set; }

            /// <summary>
            /// ファンDuty指示値[％]
            /// </summary>
            [Key("fanDuty")]
            public uint? FanDuty { get; set; }

            /// <summary>
            /// LED(青)駆動Duty指示値[%]
            /// </summary>
            [Key("ledBlue")]
            public uint? LedBlue { get; set; }

            /// <summary>
            /// LED(白)駆動Duty指示値[%]
            /// </summary>
            [Key("ledWhite")]
            public uint? LedWhite { get; set; }

            /// <summary>
            /// LED(黄)駆動Duty指示値[%]
            /// </summary>
            [Key("ledAmber")]
            public uint? LedAmber { get; set; }

            /// <summary>
            /// LEDパターン識別番号
            /// </summary>
            [Key("fpdPattern")]
            public uint? FpdPattern { get; set; }

            /// <summary>
            /// ブザー鳴動制御指示値
            /// </summary>
            [Key("buzzer")]
            public uint? Buzzer { get; set; }
        }

        /// <summary>
        /// RequestCmdBlock
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>
            /// RequestParameter
            /// </summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// ResponseMsgPackCmdBlock
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>
            /// DetailErrorCode
            /// </summary>
            [Key("detailErrorCode")]
            public DetailErrorCode DetailError { get; set; }
        }

        /// <summary>
        /// ChangeHardwareSettings要求応答処理
        /// </summary>
        /// <returns></returns>
        public async Task ChangeHardwareSettingsRequestAndResponse(
            ChangeHardwareSettingsRequestData reqData,
            ResponseData resData)
        {
            string className = GetType().Name;
            string funcName = nameof(ChangeHardwareSettingsRequestAndResponse);
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            JigLogManager.Instance.SetInfoAsync("Chassis :" + JigStoreCmdResponse.Common.Chassis.Data);
            JigLogManager.Instance.SetInfoAsync("Request Chassis :" + reqData.Chassis);
            // A request meant for another chassis is dropped. The method returns before the try
            // block, so resData is left untouched, no packet is sent and the End line in finally
            // is not logged.
            if (reqData.Chassis != JigStoreCmdResponse.Common.Chassis.Data)
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Skip");
                return;
            }
            try
            {
                // Serialization runs inside the try, so a version that cannot convert or a
                // serializer failure also goes through ShutdownOnError.
                byte[] requestData = RequestChangeHardwareSettingsDataSet(reqData);
                byte[] requestDataWithHeader = AddPacketLength(requestData);
                await SmallDiagCommand.DataWriteAsync(requestDataWithHeader);

                // response
                byte[] response = await SmallDiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
                // The reply must start with the same bytes as PacketLength. A mismatch is logged
                // and thrown, and the catch below turns it into a shutdown and a
                // JigCustomException.
                if (!PacketLength.SequenceEqual(response.Take(PacketLength.Length)))
                {
                    JigLogManager.Instance.SetErrorAsync("Response header data was wrong.");
                    throw new ArgumentException("Response header data was wrong.");
                }

                // The length field after the header is reversed before BitConverter reads it,
                // which treats the wire value as big-endian on a little-endian host. Bytes 00 00
                // 01 2C become 2C 01 00 00 and read as 300, and exactly that many body bytes are
                // read next.
                int resultLength = BitConverter.ToInt32(response.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);

                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + resultLength);
                byte[] resultMsgByte = await SmallDiagCommand.DataReadBinaryAsync(resultLength);

                // This first pass reads only the common ResponseCommandBlock fields, which is
                // enough to see Status and Command without the detail error layout.
                var resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resultMsgByte, StandardResolverAllowPrivate.Instance);

                // 実行中
                if (resultMsgPack.CommandBlock.Status.Equals(RunningStatus))
                {
                    // While the target reports the running status, ResponseGetResult is asked for
                    // the result of the same command, and its bytes replace the first reply for
                    // the mapping below.
                    resultMsgByte = await ResponseGetResult(resultMsgPack.CommandBlock.Command);
                }

                // レスポンスデータのマッピング処理
                ResponseChangeHardwareSettingsDataSet(resultMsgByte, resData);
            }
            catch (Exception ex)
            {
                // Every exception triggers ShutdownOnError with resData and is wrapped in a new
                // JigCustomException. This includes a JigCustomException already built by the
                // response mapping.
                await ShutdownOnError(resData);
                throw new JigCustomException(ex);
            }
            finally
            {
                // Runs on success and on failure, but not on the chassis skip, which returns
                // before the try.
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        /// <summary>
        /// ChangeHardwareSettings要求電文作成処理
        /// </summary>
        /// <param name="requestData">検査定義情報</param>
        /// <returns>メッセージパック</returns>
        private byte[] RequestChangeHardwareSettingsDataSet(ChangeHardwareSettingsRequestData requestData)
        {
            // The command name put on the wire is the runtime class name, so renaming this class
            // changes what is sent to the target.
            string srverCmdName = GetType().Name;

            // The nullable duty values are copied as they are, so a null in the request data stays
            // null in the packet.
            var parameter = new RequestParameter
            {
                FanControlMode = requestData.FanControlMode,
                FanDuty = requestData.FanDuty,
                LedBlue = requestData.LedBlue,
                LedWhite = requestData.LedWhite,
                LedAmber = requestData.LedAmber,
                Buzzer = requestData.Buzzer,
            };

            // Convert.ToUInt32 throws for a CommandVersion that cannot be represented as uint, and
            // the caller's catch then shuts down and wraps the error.
            var requestCmdBlock = new RequestMsgPackCmdBlock
            {
                Command = srverCmdName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = parameter,
            };

            // Requests are written with the contractless resolver, while replies are read with
            // StandardResolverAllowPrivate using the Key attributes.
            byte[] resultMsgPack =
                MessagePackSerializer.Serialize(
                    CreateMessagePack(requestCmdBlock), ContractlessStandardResolverAllowPrivate.Instance);

            // Parameters are logged only after serialization has succeeded.
            ParameterLogOutput(parameter);

            return resultMsgPack;
        }

        /// <summary>
        /// ChangeHardwareSettings応答MessagePack解析
        /// </summary>
        /// <param name="msgPack">MessagePack</param>
        /// <param name="resData">応答データ情報</param>
        private void ResponseChangeHardwareSettingsDataSet(byte[] msgPack, ResponseData resData)
        {
            // Created up front so ErrorCodeOutput receives a non-null object even when
            // deserialization throws before the assignment; the ?. checks there guard a missing
            // CommandBlock.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                // A JigCustomException from the status judgement keeps its identity. The same
                // instance is passed by ref, has the detail messages added, and is rethrown with
                // its original stack.
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, resData.Judge);
            }
            catch (JigCustomException ex)
            {
                ErrorCodeOutput(resultMsgPack, ref ex);
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a malformed packet, is wrapped first, so the detail
                // messages are attached to the exception that is actually thrown.
                var cex = new JigCustomException(ex);
                ErrorCodeOutput(resultMsgPack, ref cex);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                throw cex;
            }
        }

        // エラーコード出力
        private void ErrorCodeOutput(
            ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack,
            ref JigCustomException cex)
        {
            // Both strings stay empty when the reply carries no codes, and SetErrorPrintDetail is
            // still called with them.
            string featureCode = string.Empty;
            string errorDetail = string.Empty;

            // ResultCode
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // Formatted as eight lowercase hex digits, so an ErrorCode of 26 becomes
                // 0x0000001a.
                featureCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            // Detail Error
            if (resultMsgPack.CommandBlock?.DetailError != null)
            {
                // errorDetail is passed by ref, so the three calls append to one string in Fan,
                // Led, Buzzer order.
                DetailErrorMsgPackConverter("Fan", resultMsgPack.CommandBlock.DetailError.Fan, ref cex, ref errorDetail);
                DetailErrorMsgPackConverter("Led", resultMsgPack.CommandBlock.DetailError.Led, ref cex, ref errorDetail);
                DetailErrorMsgPackConverter("Buzzer", resultMsgPack.CommandBlock.DetailError.Buzzer, ref cex, ref errorDetail);
            }

            // 結果表示
            JigExtensions.SetErrorPrintDetail(featureCode, errorDetail);
        }

        // DetailError
        private static void DetailErrorMsgPackConverter(
            string detailErrorCodeKey,
            int? detailErrorCode,
            ref JigCustomException ex,
            ref string errorDetail)
        {
            // Only codes present in the reply add text. With Fan = 3, Led absent and Buzzer = -1,
            // errorDetail gets a Fan line with 0x00000003 and then a Buzzer line with 0xffffffff.
            // A negative value prints its two's-complement bits.
            if (detailErrorCode != null)
            {
                var code = "0x" + detailErrorCode.Value.ToString("x8");
                errorDetail += "Detail Error(" + detailErrorCodeKey + "):" + code + "\n";
                JigLogManager.Instance.SetErrorAsync("Detail Error(" + detailErrorCodeKey + "):" + code);

                // ログファイルに出力するエラーメッセージのフォーマット
                var (logMsg, logDialogMessage) = JigNgDialogMsgMaker.Diag.DetailErrorCode(detailErrorCodeKey, code);

                // エラーメッセージを格納
                ex.AddNgDialogIndividualMessage(logMsg, logDialogMessage);
            }
        }
    }
}
