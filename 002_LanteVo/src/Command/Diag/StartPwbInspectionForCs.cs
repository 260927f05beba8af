/*
 * Sends the start-temperature-inspection command to the diagnostic target and turns its reply into
 * a verdict in the caller's ResponseData. The public method first checks TestMode, then connects.
 * It builds a MessagePack request whose command name is this class's name and sends it with a
 * length prefix. It reads a fixed header and a length field, then the body; if the status says the
 * command is still running, it fetches the final result. JudgeResponseData decodes that result,
 * and on failure ErrorCodeOutput attaches error and detail codes to the exception and stores them
 * in shared JigStoreCmdResponse and JigExtensions state. Disconnect runs in a finally after every
 * attempt that got past connecting.
 */
using MessagePack;
using System;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using static LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Diag
{
    /// <summary>
    /// 温度検査を開始するを実行するクラスです。
    /// </summary>
    class StartPwbInspectionForCs : DiagBase
    {
        /// <summary>
        /// コンストラクタです。
        /// </summary>
        /// <param name="diagCommand"></param>
        public StartPwbInspectionForCs(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// Reading either delegate property throws; for this command the request and response are
        /// built and parsed by the methods below instead.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => throw new NotSupportedException();

        /// <summary>
        /// Same as RequestDataSet: any access throws NotSupportedException.
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet => throw new NotSupportedException();

        /// <summary>
        /// 温度検査を開始するのリクエストを行い、レスポンスの受信と解析を行います。
        /// </summary>
        /// <param name="reqData">リクエストデータ</param>
        /// <param name="resData">レスポンスデータ</param>
        /// <returns>処理状態</returns>
        public async Task StartPwbInspectionForCsRequestAndResponse(StartPwbInspectionForCsRequestData reqData, ResponseData resData)
        {
            // GetType().Name gives the runtime class name, which is used only for the Start and
            // End log lines here.
            var className = GetType().Name;
            const string funcName = nameof(StartPwbInspectionForCsRequestAndResponse);
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            try
            {
                // TestMode is the only parameter that is checked; Temperature and the two counts
                // may be null and pass through to the request unchanged.
                if (reqData.TestMode != null)
                {
                    JigLogManager.Instance.SetInfoAsync("TestMode is set.");
                    JigLogManager.Instance.SetInfoAsync($"TestMode:{reqData.TestMode}");
                }
                else
                {
                    const string msg = "testMode is no data.";
                    JigLogManager.Instance.SetErrorAsync(msg);
                    throw new ArgumentException(msg);
                }
            }
            catch (Exception e1)
            {
                // The ArgumentException for a missing TestMode is caught here and wrapped, so
                // callers only ever see JigCustomException; this happens before any connection is
                // opened.
                throw new JigCustomException(e1);
            }
            try
            {
                // LoopConnect sits in its own try outside the later finally, so a failed connect
                // is wrapped and thrown without Disconnect being called.
                await LoopConnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

            // Any failure from here on runs ShutdownOnError before wrapping, and the finally
            // disconnects on success and failure alike.
            try
            {
                // リクエトデータを取得
                var requestData = CreateRequestData(reqData);

                // リクエストデータ送信サイズを取得
                var requestPacketLength = AddPacketLength(requestData);

                // リクエストデータ送信
                await DiagCommand.DataWriteAsync(requestPacketLength);

                // リクエストステータスデータ受信
                var requestDataReceive =
                    await DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                // ヘッダの確認
                if (!PacketLength.SequenceEqual(requestDataReceive.Take(PacketLength.Length)))
                {
                    // The reply must begin with exactly the bytes of PacketLength; any difference
                    // aborts the exchange through the catch below.
                    JigLogManager.Instance.SetErrorAsync($"Response header data was wrong.");
                    throw new ArgumentException($"Response header data was wrong.");
                }

                // レスポンスデータ受信サイズを取得
                var responseRequestPacketSize = BitConverter.ToInt32(requestDataReceive.Skip(PacketLength.Length)
                    .Take(PacketDataLength).Reverse().ToArray(), 0);
                // Body size is logged before the read, so a short or failed read can still be
                // matched to the size that was expected.
                JigLogManager.Instance.SetInfoAsync($"Receive MessagePacket Size:{responseRequestPacketSize}");

                // レスポンスデータ受信
                var responseData = await DiagCommand.DataReadBinaryAsync(responseRequestPacketSize);

                // レスポンスのステータス確認
                var statusData = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(responseData, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                // Only the common command block is decoded at this point to read Status; the full,
                // command-specific decode happens in JudgeResponseData.
                if (statusData.CommandBlock.Status.Equals(RunningStatus))
                {
                    // While the target reports RunningStatus, ResponseGetResult is asked for the
                    // same command's result, and that reply replaces the first one as the data to
                    // judge.
                    responseData = await ResponseGetResult(statusData.CommandBlock.Command);
                }

                // 温度検査を開始するのレスポンスデータを判定
                JudgeResponseData(responseData, resData);
            }
            catch (Exception ex)
            {
                // ShutdownOnError gets resData before the original exception is wrapped; if it
                // throws, its exception escapes instead of the wrapped one.
                await ShutdownOnError(resData);
                throw new JigCustomException(ex);
            }
            finally
            {
                // The End log is written before Disconnect, so it appears even when disconnecting
                // fails.
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
                try
                {
                    await Disconnect();
                }
                catch (Exception e1)
                {
                    // An exception thrown from this finally replaces any exception already leaving
                    // the try block, so a Disconnect failure can hide the original error.
                    throw new JigCustomException(e1);
                }
            }
        }

        /// <summary>
        /// リクエストデータを作成します。
        /// </summary>
        /// <param name="requestData"></param>
        /// <returns></returns>
        private byte[] CreateRequestData(StartPwbInspectionForCsRequestData requestData)
        {
            // The command name sent to the target is the runtime class name, so renaming this
            // class changes the command string on the wire.
            var className = GetType().Name;
            // Field values are copied as they are, including nulls, into the string-keyed
            // parameter object.
            var parameter = new RequestParameter
            {
                TestMode = requestData.TestMode,//検査モード (ハードウェア全般の検査かどうか)
                Temperature = requestData.Temperature, //設定温度 
                TemperatureTotalCount = requestData.TemperatureTotalCount,//測定したい温度のサンプル数 
                TemperatureContinuousCount = requestData.TemperatureContinuousCount //検査中連続で検査する回数
            };
            // CommandVersion goes through Convert.ToUInt32, which throws for a value that does not
            // fit in a uint; the caller's catch then runs ShutdownOnError.
            var commandBlock = new RequestMsgPackCmdBlock
            {
                Command = className,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = parameter
            };
            // CreateMessagePack wraps the command block in the outer message, which is serialized
            // with the contractless resolver that allows private members.
            var requestDataMessagePack =
                MessagePackSerializer.Serialize(
                    CreateMessagePack(commandBlock),
                    MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
            // Parameters are logged only after serialization succeeds, so a serialization failure
            // leaves no parameter log.
            ParameterLogOutput(parameter);
            return requestDataMessagePack;
        }

        /// <summary>
        /// レスポンスデータを判定します。
        /// </summary>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // The empty instance gives ErrorCodeOutput a non-null object even when deserialization
            // fails; CommandBlock is then null and the ?. checks skip all codes.
            var msgPackData = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                msgPackData = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(
                    msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);

                // The verdict is written into responseData.Judge; a JigCustomException raised here
                // goes to the first catch with the codes still readable.
                JudgeDiagCommandResponseStatus(msgPackData.CommandBlock, responseData.Judge);
            }
            catch (JigCustomException cex)
            {
                // The codes are added to the caught exception object itself, and the bare throw
                // rethrows that same object with its original stack.
                ErrorCodeOutput(msgPackData, ref cex);
                throw;
            }
            catch (Exception e1)
            {
                // Other failures, such as a body that cannot be decoded, are wrapped first so the
                // codes can be attached to the new exception.
                var cex = new JigCustomException(e1);
                ErrorCodeOutput(msgPackData, ref cex);
                JigLogManager.Instance.SetErrorAsync($"{e1} / Can not parse.");
                throw cex;
            }
        }

        /// <summary>
        /// Builds the two strings passed to SetErrorPrintDetail, which is called even when no codes
        /// were found.
        /// </summary>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack,
            ref JigCustomException cex)
        {
            var errorResult = string.Empty;
            var errorDetail = string.Empty;
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // The main code is written as 0x plus eight lowercase hex digits, for example 4660
                // becomes 0x00001234.
                errorResult = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                // The code is also kept in the shared JigStoreCmdResponse.Diag store, where it
                // stays after this call returns.
                LanteVo.Common.JigStoreCmdResponse.Diag.ErrorCode.Data = resultMsgPack.CommandBlock.ErrorCode.Value;//エラーコードを保存
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + LanteVo.Common.JigStoreCmdResponse.Diag.ErrorCode.Data.ToString("x8"));
            }

            // The nine detail codes are checked in a fixed order, and that order decides the line
            // order in errorDetail and the order of dialog messages.
            if (resultMsgPack.CommandBlock?.DetailErrorCode != null)
            {
                //詳細エラーコードSetCPU
                DetailErrorCodeOutput("Set CPU Number",
                    resultMsgPack.CommandBlock.DetailErrorCode.SetCpuNumber, ref cex, ref errorDetail);

                //詳細エラーコードLSI診断機
                DetailErrorCodeOutput("LSI Diag",
                    resultMsgPack.CommandBlock.DetailErrorCode.LsiDiag, ref cex, ref errorDetail);

                //詳細エラーコード温度
                DetailErrorCodeOutput("Temperature",
                    resultMsgPack.CommandBlock.DetailErrorCode.Temperature, ref cex, ref errorDetail);

                //詳細エラーコード無線部PCIクロック要求
                DetailErrorCodeOutput("WirelessPciClkreqPin",
                    resultMsgPack.CommandBlock.DetailErrorCode.WirelessPciClkreqPin, ref cex, ref errorDetail);

                //詳細エラーコード無線部WAKE UP
                DetailErrorCodeOutput("WirelessWakeupPin",
                    resultMsgPack.CommandBlock.DetailErrorCode.WirelessWakeupPin, ref cex, ref errorDetail);

                //詳細エラーコード無線部USBイネーブル
                DetailErrorCodeOutput("WirelessUsbEnPin",
                    resultMsgPack.CommandBlock.DetailErrorCode.WirelessUsbEnPin, ref cex, ref errorDetail);

                //詳細エラーコード無線部電源制御
                DetailErrorCodeOutput("WirelessPdnPin",
                    resultMsgPack.CommandBlock.DetailErrorCode.WirelessPdnPin, ref cex, ref errorDetail);

                //詳細エラーコード無線部ファームダウンロード
                DetailErrorCodeOutput("WirelessDownloadFirm",
                    resultMsgPack.CommandBlock.DetailErrorCode.WirelessDownloadFirm, ref cex, ref errorDetail);

                //詳細エラーコード2ndImage書き込み
                DetailErrorCodeOutput("Update2ndImage",
                    resultMsgPack.CommandBlock.DetailErrorCode.Update2ndImage, ref cex, ref errorDetail);
            }

            //エラーコードと詳細エラーコードのデータを保存
            JigExtensions.SetErrorPrintDetail(errorResult, errorDetail);
        }

        /// <summary>
        /// Does nothing for a null code; otherwise it adds one line to errorDetail, logs the code
        /// and attaches a dialog message to the exception.
        /// </summary>
        private static void DetailErrorCodeOutput(string detailErrorCodeKey, int? detailErrorCode,
            ref JigCustomException ex,ref string errorDetail)
        {
            if (detailErrorCode != null)
            {
                // For an int, x8 gives the two's-complement form, so -1 becomes 0xffffffff and 5
                // becomes 0x00000005.
                var detailErrorCodeVal = "0x" + detailErrorCode.Value.ToString("x8");
                // Each line ends with a newline, for example Detail Error(Temperature):0x00000005
                // followed by a line break.
                errorDetail += "Detail Error(" + detailErrorCodeKey + "):" + detailErrorCodeVal + "\n";
                JigLogManager.Instance.SetErrorAsync("Detail Error(" + detailErrorCodeKey + "):" + detailErrorCodeVal);
                (string dialogMsg, string dialogDetailMsg) =
                    JigNgDialogMsgMaker.Diag.DetailErrorCode(detailErrorCodeKey, detailErrorCodeVal);
                // The messages go onto the same exception object the callers rethrow, so they
                // reach whoever catches that exception.
                ex.AddNgDialogIndividualMessage(dialogMsg, dialogDetailMsg, true);
            }
        }

        #region コマンドブロック

        /// <summary>
        /// パラメータクラスです。
        /// </summary>
        [MessagePackObject]
        sealed protected class RequestParameter
        {
            /// <summary>検査モード (ハードウェア全般の検査かどうか)</summary>
            [Key("testMode")]
            public uint? TestMode { get; set; }

            /// <summary>設定温度</summary>
            [Key("temperature")]
            public uint? Temperature { get; set; }

            /// <summary>測定したい温度のサンプル数</summary>
            [Key("temperatureTotalCount")]
            public uint? TemperatureTotalCount { get; set; }

            /// <summary>検査中連続で検査する回数</summary>
            [Key("temperatureContinuousCount")]
            public uint? TemperatureContinuousCount { get; set; }
        }

        /// <summary>
        /// リクエストコマンドブロッククラスです。
        /// </summary>
        [MessagePackObject]
        sealed protected class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>パラメータ</summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// 詳細エラーコードクラスです。
        /// </summary>
        [MessagePackObject]
        public sealed class DetailErrorCode
        {
            /// <summary>
            /// 詳細エラーコードSetCPU
            /// </summary>
            [Key("setCpuNumber")]
            public int? SetCpuNumber { get; set; }

            /// <summary>
            /// 詳細エラーコードLSI診断機
            /// </summary>
            [Key("lsiDiag")]
            public int? LsiDiag { get; set; }

            /// <summary>
            /// 詳細エラーコード温度
            /// </summary>
            [Key("temperature")]
            public int? Temperature { get; set; }

            /// <summary>
            /// 詳細エラーコード無線部PCIクロック要求
            /// </summary>
            [Key("wirelessPciClkreqPin")]
            public int? WirelessPciClkreqPin { get; set; }

            /// <summary>
            /// 詳細エラーコード無線部WAKE UP
            /// </summary>
            [Key("wirelessWakeupPin")]
            public int? WirelessWakeupPin { get; set; }

            /// <summary>
            /// 詳細エラーコード無線部USBイネーブル
            /// </summary>
            [Key("wirelessUsbEnPin")]
            public int? WirelessUsbEnPin { get; set; }

            /// <summary>
            /// 詳細エラーコード無線部電源制御
            /// </summary>
            [Key("wirelessPdnPin")]
            public int? WirelessPdnPin { get; set; }

            /// <summary>
            /// 詳細エラーコード無線部ファームダウンロード
            /// </summary>
            [Key("wirelessDownloadFirm")]
            public int? WirelessDownloadFirm { get; set; }

            /// <summary>
            /// 詳細エラーコード2ndImage書き込み
            /// </summary>
            [Key("update2ndImage")]
            public int? Update2ndImage { get; set; }
        }

        /// <summary>
        /// レスポンスコマンドブロッククラスです。
        /// </summary>
        [MessagePackObject]
        sealed protected class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>詳細エラーコード</summary>
            [Key("detailErrorCode")]
            public DetailErrorCode DetailErrorCode { get; set; }
        }

        #endregion
    }
}
