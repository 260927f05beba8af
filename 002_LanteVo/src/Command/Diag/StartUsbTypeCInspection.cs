/*
 * Runs the USB Type-C inspection diag command and judges its reply, through one of two public
 * entry points that share the same connect, send, two-step read and disconnect sequence. The
 * CRC-check entry point resends the command up to five more times while the reply carries one
 * specific error code, and otherwise judges the status. The other entry point checks the reported
 * plug orientation, either against a regex from the response data or against the orientation
 * stored by an earlier call. If that check fails it offers the operator one retry through a modal
 * dialog. Both entry points reset existsRetryError, let ErrorCodeOutput and DetailErrorCodeOutput
 * set it from codes listed in RetryErrorCode, and use it to set ForceRetryDisable on the exception
 * they throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using MessagePack;
using MessagePack.Resolvers;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;

namespace LanteVo.Command.Diag
{
    #region StartUsbTypeCInspectionクラス
    /// <summary>
    /// StartUsbTypeCInspection
    /// </summary>
    class StartUsbTypeCInspection : DiagBase
    {
        /// <summary>
        /// Becomes true once any main or detail error code in a parsed reply appears in the
        /// caller's RetryErrorCode list. It is only ever ORed in, so each entry point clears it
        /// first.
        /// </summary>
        private bool existsRetryError = false;

        #region "コンストラクタ"

        /// <summary>
        /// コンストラクタ
        /// </summary>
        ///<param name="diagCommand">DiagCommand</param>
        public StartUsbTypeCInspection(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// Reading either delegate property throws; this command builds and parses its messages
        /// through its own private methods.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => throw new NotSupportedException();

        protected override ResponseDataSetDelegate ResponseDataSet => throw new NotSupportedException();
        #endregion

        /// <summary>
        /// StartUsbTypeCInspection_CrcCheckリクエスト及びレスポンス
        /// </summary>
        /// <param name="reqData">リクエストデータ</param>
        /// <param name="resData">レスポンスデータ</param>
        /// <returns>なし</returns>
        public async Task StartUsbTypeCInspectionCrcCheckRequestAndResponse(RequestData reqData, StartUsbTypeCInspectionResponseData resData)
        {
            var className = GetType().Name;
            var funcName = nameof(StartUsbTypeCInspectionCrcCheckRequestAndResponse);

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            // Cleared per call so a match left by an earlier call cannot affect this call's
            // ForceRetryDisable.
            this.existsRetryError = false;

            try
            {
                await LoopConnect();
            }
            catch (Exception coex)
            {
                // A connection failure is wrapped and thrown before the retry loop, so
                // existsRetryError and ForceRetryDisable are not applied to it.
                throw new JigCustomException(coex);
            }

            // Declared outside the loop so the outer catch handlers can read the last parsed reply
            // for its error codes.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            try
            {
                // Each pass sends a fresh request. The loop ends by return on a passing reply, by
                // continue for a CRC retry, by break after a judged failure, or by an exception.
                int retryCount = 0;
                while (true)
                {
                    //------------------
                    // Request
                    //------------------

                    // リクエストデータを作成(Serialize)
                    var reqDataByte = StartUsbTypeCInspectionRequestDataSet(reqData);

                    // 電文にデータ長のヘッダを付ける
                    var sendByte = AddPacketLength(reqDataByte);

                    // 電文送信(リクエスト送信)
                    await DiagCommand.DataWriteAsync(sendByte);

                    //------------------
                    // Response
                    //------------------

                    // まずレスポンスを受信する前に、ヘッダの4byteを受信し、データのサイズを取得する。
                    var resDataByte = await DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                    // ヘッダー情報が合っているか確認
                    if (!PacketLength.SequenceEqual(resDataByte.Take(PacketLength.Length)))
                    {
                        // Thrown outside the inner try, so it skips the retry logic and goes
                        // straight to the outer catch.
                        throw new ArgumentException("Response header data was wrong.");
                    }

                    // 受信データサイズ取得
                    var size = BitConverter.ToInt32(resDataByte.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);

                    JigLogManager.Instance.SetDebugAsync($"Receive MessagePacket Size:{size}");

                    // ここで、取得したサイズ分だけ、実データを受信する。
                    resDataByte = await DiagCommand.DataReadBinaryAsync(size);

                    ResponseMessagePackData<ResponseCommandBlock> resCmdBlock;
                    resCmdBlock = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resDataByte, StandardResolverAllowPrivate.Instance);
                    if (resCmdBlock.CommandBlock.Status.Equals(RunningStatus))
                    {
                        // When the device answers with the running status, the bytes returned by
                        // ResponseGetResult replace the first reply.
                        resDataByte = await ResponseGetResult(resCmdBlock.CommandBlock.Command);
                    }

                    // Any exception from decoding, ResultLogOutput or IsMatch lands in the bare
                    // catch below, which decides between a retry and a final judgement.
                    try
                    {
                        // レスポンスデータセット(Deserialize)
                        resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(resDataByte, StandardResolverAllowPrivate.Instance);
                        // The return value is not used here. The call still logs the fields and
                        // may store the plug orientation in the shared store when resData has no
                        // expected pattern.
                        ResultLogOutput(resData, resultMsgPack);

                        // 自動判定
                        IsMatch(resultMsgPack.CommandBlock.Status, resData.Judge);

                        // Returning from inside the try still runs the finally below, so the
                        // connection is closed on success.
                        return;
                    }
                    catch
                    {
                        // Both sides are formatted as eight lowercase hex digits, so only the code
                        // 0x9ea00209, which this code logs as a CRC check error, is retried.
                        if (resultMsgPack.CommandBlock.ErrorCode.HasValue && resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8") == 0x9ea00209.ToString("x8"))
                        {
                            var crcCheckErrorLog = "DisplayPort output CRC check error.";
                            // Retries while the count is 0 through 4, so up to five resends after
                            // the first try. On the sixth failing reply the count is 5, and the
                            // message gets " Retry Max 5".
                            if (retryCount < 5)
                            {
                                JigCustomException cex = null;
                                // A null exception means no dialog messages are built. The empty
                                // list keeps existsRetryError unchanged during retries, while the
                                // codes are still logged and printed.
                                ErrorCodeOutput(resultMsgPack, ref cex, new List<string>());

                                JigLogManager.Instance.SetWarnAsync("Retry : " + crcCheckErrorLog);

                                retryCount++;
                                continue;
                            }
                            else
                            {
                                crcCheckErrorLog += $" Retry Max {retryCount}";

                                JigLogManager.Instance.SetErrorAsync("NG : " + crcCheckErrorLog);
                            }
                        }

                        // Reached for any other failure and once retries run out. If the judge
                        // throws, the outer catch handles it; if it returns, break ends the loop
                        // and the method completes without error.
                        JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, resData.Judge);

                        break;
                    }
                }
            }
            catch (JigCustomException cemex)
            {
                // Passing the caught exception by ref lets the detail codes be attached to it as
                // dialog messages, and sets existsRetryError from the caller's list.
                ErrorCodeOutput(resultMsgPack, ref cemex, resData.RetryErrorCode);
                // Retry is disabled when a retry list is given but no reported code is in it. With
                // a list holding "00000005", a reply code of 5 formats as "00000005" and matches,
                // which leaves ForceRetryDisable false. List entries must be eight lowercase hex
                // digits without "0x" to match.
                cemex.ForceRetryDisable = (resData.RetryErrorCode.Count > 0 && !this.existsRetryError);

                // A plain throw keeps the original stack trace.
                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions are wrapped first so ErrorCodeOutput has a JigCustomException
                // to attach detail messages to.
                var cex = new JigCustomException(ex);
                ErrorCodeOutput(resultMsgPack, ref cex, resData.RetryErrorCode);
                cex.ForceRetryDisable = (resData.RetryErrorCode.Count > 0 && !this.existsRetryError);
                JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");

                throw cex;
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");

                try
                {
                    // The connection is closed after success, after a judged failure and after
                    // exceptions from the loop.
                    await Disconnect();
                }
                catch (Exception dcx)
                {
                    // An exception thrown from this finally block replaces any exception already
                    // propagating from the try.
                    throw new JigCustomException(dcx);
                }
            }
        }

        /// <summary>
        /// StartUsbTypeCInspectionリクエスト及びレスポンス
        /// </summary>
        /// <param name="reqData">リクエストデータ</param>
        /// <param name="resData">レスポンスデータ</param>
        /// <returns>なし</returns>
        public async Task StartUsbTypeCInspectionRequestAndResponse(RequestData reqData, StartUsbTypeCInspectionResponseData resData)
        {
            var className = GetType().Name;
            var funcName = nameof(StartUsbTypeCInspectionRequestAndResponse);

            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            // Cleared per call so a match left by an earlier call cannot affect this call's
            // ForceRetryDisable.
            this.existsRetryError = false;

            try
            {
                await LoopConnect();
            }
            catch (Exception coex)
            {
                throw new JigCustomException(coex);
            }

            try
            {
                // Allows one operator-confirmed resend after a failed plug orientation check.
                int retryCount = 0;
                while (true)
                {
                    //------------------
                    // Request
                    //------------------

                    // リクエストデータを作成(Serialize)
                    var reqDataByte = StartUsbTypeCInspectionRequestDataSet(reqData);

                    // 電文にデータ長のヘッダを付ける
                    var sendByte = AddPacketLength(reqDataByte);

                    // 電文送信(リクエスト送信)
                    await DiagCommand.DataWriteAsync(sendByte);

                    //------------------
                    // Response
                    //------------------

                    // まずレスポンスを受信する前に、ヘッダの4byteを受信し、データのサイズを取得する。
                    var resDataByte = await DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                    // ヘッダー情報が合っているか確認
                    if (!PacketLength.SequenceEqual(resDataByte.Take(PacketLength.Length)))
                    {
                        throw new ArgumentException("Response header data was wrong.");
                    }

                    // 受信データサイズ取得
                    var size = BitConverter.ToInt32(resDataByte.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);

                    JigLogManager.Instance.SetDebugAsync($"Receive MessagePacket Size:{size}");

                    // ここで、取得したサイズ分だけ、実データを受信する。
                    resDataByte = await DiagCommand.DataReadBinaryAsync(size);

                    ResponseMessagePackData<ResponseCommandBlock> resCmdBlock;
                    resCmdBlock = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resDataByte, StandardResolverAllowPrivate.Instance);
                    if (resCmdBlock.CommandBlock.Status.Equals(RunningStatus))
                    {
                        resDataByte = await ResponseGetResult(resCmdBlock.CommandBlock.Command);
                    }

                    // Returns false only when the orientation check fails. A failed status
                    // judgement throws out of the call instead and ends the loop through the catch
                    // below.
                    if (ResponseStartUsbTypeCInspectionDataSet(reqData, resDataByte, resData))
                    {
                        break;
                    }
                    else
                    {
                        var message = "Plug Orientation Judge Error.";

                        // A second orientation failure throws without asking the operator again.
                        if (retryCount >= 1)
                        {
                            JigLogManager.Instance.SetErrorAsync(message);

                            throw new ArgumentException(message);
                        }
                        else
                        {
                            retryCount++;

                            var dialogText = "[Push Retry] : Play Retry.\n[Push Cancel] : Sequence Fail.";

                            JigLogManager.Instance.SetErrorAsync(message);

                            // Any result other than Retry, including closing the dialog, fails the
                            // sequence.
                            if (JigForm.Instance.ModalDialog($"{message}\n\n{dialogText}", "", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) != DialogResult.Retry)
                            {
                                // Cancel fails the sequence, and the exception is wrapped below.
                                throw new ArgumentException(message);
                            }
                            JigLogManager.Instance.SetInfoAsync("Plug Orientation Retry.");
                        }
                    }
                }
            }
            catch (Exception sex)
            {
                // Every exception here is wrapped again, even a JigCustomException from the
                // response parser. If the failure came before any reply was parsed, such as a bad
                // header, existsRetryError is still false, so retry is disabled whenever a retry
                // list is given.
                throw new JigCustomException(sex) { ForceRetryDisable = (resData.RetryErrorCode.Count > 0 && !this.existsRetryError) };
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");

                try
                {
                    // The connection is closed after success and after every exception from the
                    // loop.
                    await Disconnect();
                }
                catch (Exception dcx)
                {
                    // An exception thrown from this finally block replaces any exception already
                    // propagating from the try.
                    throw new JigCustomException(dcx);
                }
            }
        }

        /// <summary>
        /// リクエストデータセット
        /// </summary>
        /// <param name="requestData">リクエストデータ</param>
        /// <returns>リクエストデータ</returns>
        private byte[] StartUsbTypeCInspectionRequestDataSet(RequestData requestData)
        {
            // The runtime type name is sent as the command name. Both entry points send the same
            // command with no parameter block.
            var commandName = GetType().Name;

            var requestMsgPackCommandBlock = new RequestMsgPackCmdBlock
            {
                Command = commandName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion)
            };

            // Serialized with the contractless resolver; the request block adds no fields beyond
            // the base command block.
            var resByte = MessagePackSerializer.Serialize(CreateMessagePack(requestMsgPackCommandBlock), ContractlessStandardResolverAllowPrivate.Instance);

            return resByte;
        }

        /// <summary>
        /// レスポンスデータセット
        /// </summary>
        /// <param name="requestData">リクエストデータ</param>
        /// <param name="msgPack">MessagePack</param>
        /// <param name="resData">レスポンスデータ</param>
        private bool ResponseStartUsbTypeCInspectionDataSet(RequestData requestData, byte[] msgPack, StartUsbTypeCInspectionResponseData resData)
        {
            // Starts as an empty instance so ErrorCodeOutput has an object to read even when
            // Deserialize throws.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);

                // Runs before the status judgement, so fields are logged and the orientation may
                // be stored even when the judgement then throws.
                var plugOrientationCheck = ResultLogOutput(resData, resultMsgPack);

                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, resData.Judge);

                return plugOrientationCheck;
            }
            catch (JigCustomException ccex)
            {
                // Detail codes are attached to the caught exception and existsRetryError is
                // updated before the plain rethrow.
                ErrorCodeOutput(resultMsgPack, ref ccex, resData.RetryErrorCode);

                throw;
            }
            catch (Exception dcx)
            {
                var cex = new JigCustomException(dcx);
                ErrorCodeOutput(resultMsgPack, ref cex, resData.RetryErrorCode);
                // Decode and other failures are logged as parse errors and thrown as the wrapped
                // exception built above.
                JigLogManager.Instance.SetErrorAsync($"{dcx} / Can not parse.");

                throw cex;
            }
        }

        /// <summary>
        /// ResultLogOutput
        /// </summary>
        /// <param name="resData">resData</param>
        /// <param name="resultMsgPack">resultMsgPack</param>
        private bool ResultLogOutput(StartUsbTypeCInspectionResponseData resData, ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // Returns true unless the plug orientation check fails. Any exception inside,
            // including a null orientation passed to Regex.IsMatch or an invalid pattern, is
            // logged and wrapped.
            try
            {
                var plugOrientationCheck = true;
                // With no parameter block there is nothing to check or log, and the result is
                // true.
                if (resultMsgPack.CommandBlock.Parameter != null)
                {
                    // A non-empty expected value is used as a regex pattern.
                    if (!string.IsNullOrEmpty(resData.PlugOrientation))
                    {
                        JigLogManager.Instance.SetInfoAsync($"judge plugOrientation, res data : \"{resultMsgPack.CommandBlock.Parameter.PlugOrientation}\" / judge string : \"{resData.PlugOrientation}\"");

                        // 正規表現で判定
                        if (!Regex.IsMatch(resultMsgPack.CommandBlock.Parameter.PlugOrientation, resData.PlugOrientation))
                        {
                            plugOrientationCheck = false;
                        }
                    }
                    else
                    {
                        // With no expected pattern, the first call stores the reported
                        // orientation. A later call passes only if it reports a different value.
                        if (string.IsNullOrEmpty(JigStoreCmdResponse.Diag.PlugOrientation.Data))
                        {
                            // For example, a first run that stores "X" passes. A next run
                            // reporting "X" fails, while one reporting "Y" passes, and the store
                            // keeps "X" because it is only written when empty.
                            JigStoreCmdResponse.Diag.PlugOrientation.Data = resultMsgPack.CommandBlock.Parameter.PlugOrientation;
                        }
                        else if (JigStoreCmdResponse.Diag.PlugOrientation.Data == resultMsgPack.CommandBlock.Parameter.PlugOrientation)
                        {
                            plugOrientationCheck = false;
                        }
                    }

                    // These four fields are logged whenever a parameter block is present, even
                    // when empty.
                    JigLogManager.Instance.SetInfoAsync($"plugOrientation:{resultMsgPack.CommandBlock.Parameter.PlugOrientation}");
                    JigLogManager.Instance.SetInfoAsync($"devicePowerProfile:{resultMsgPack.CommandBlock.Parameter.DevicePowerProfile}");
                    JigLogManager.Instance.SetInfoAsync($"muxConnectMode:{resultMsgPack.CommandBlock.Parameter.MuxConnectMode}");
                    JigLogManager.Instance.SetInfoAsync($"dpHpdState:{resultMsgPack.CommandBlock.Parameter.DpHpdState}");

                    // The hub speed and link error count fields are logged only when the reply
                    // includes them.
                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub6Speed))
                    {
                        JigLogManager.Instance.SetInfoAsync($"externalHub6Speed:{resultMsgPack.CommandBlock.Parameter.ExternalHub6Speed}");
                    }

                    if (!string.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ExternalHub6UsbMassSpeed))
                    {
                        JigLogManager.Instance.SetInfoAsync($"externalHub6UsbMassSpeed:{resultMsgPack.CommandBlock.Parameter.ExternalHub6UsbMassSpeed}");
                    }

                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub6LinkErrorCount.HasValue)
                    {
                        JigLogManager.Instance.SetInfoAsync($"externalHub6LinkErrorCount:{resultMsgPack.CommandBlock.Parameter.ExternalHub6LinkErrorCount.ToString()}");
                    }

                    if (resultMsgPack.CommandBlock.Parameter.ExternalHub6UsbMassLinkErrorCount.HasValue)
                    {
                        JigLogManager.Instance.SetInfoAsync($"externalHub6UsbMassLinkErrorCount:{resultMsgPack.CommandBlock.Parameter.ExternalHub6UsbMassLinkErrorCount.ToString()}");
                    }
                }

                return plugOrientationCheck;
            }
            catch (Exception sex)
            {
                JigLogManager.Instance.SetErrorAsync($"{sex} / Can not parse.");

                throw new JigCustomException(sex);
            }
        }

        /// <summary>
        /// エラーコード出力
        /// </summary>
        /// <param name="resultMsgPack">resultMsgPack</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack, ref JigCustomException cex, IList<string> retryErrorCode)
        {
            // Builds the error strings for SetErrorPrintDetail. errorDetail collects one line per
            // detail code through the ref calls below.
            var errorCode = string.Empty;
            var errorDetail = string.Empty;

            try
            {
                // CommandBlock is read without a null check; if it is null, the catch below logs
                // the message and SetErrorPrintDetail is skipped.
                if (resultMsgPack.CommandBlock.ErrorCode.HasValue)
                {
                    // The list is compared against eight lowercase hex digits with no "0x" prefix.
                    this.existsRetryError |= retryErrorCode.Contains(resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));

                    errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");

                    JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
                }

                if (resultMsgPack.CommandBlock.DetailError != null)
                {
                    // The five detail categories are handled in this fixed order, which sets the
                    // order of the printed lines and dialog messages.
                    DetailErrorCodeOutput("dp", resultMsgPack.CommandBlock.DetailError.Dp, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("externalHub6Speed", resultMsgPack.CommandBlock.DetailError.ExternalHub6Speed, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("externalHub6UsbMassSs", resultMsgPack.CommandBlock.DetailError.ExternalHub6UsbMassSs, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("externalHub6UsbMassHs", resultMsgPack.CommandBlock.DetailError.ExternalHub6UsbMassHs, ref cex, ref errorDetail, retryErrorCode);
                    DetailErrorCodeOutput("deviceStatus", resultMsgPack.CommandBlock.DetailError.DeviceStatus, ref cex, ref errorDetail, retryErrorCode);
                }

                JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so the caller still throws its own exception.
                JigLogManager.Instance.SetErrorAsync(ex.Message);
            }
        }

        /// <summary>
        /// Formats one optional detail code, marks existsRetryError when it is in the retry list,
        /// and adds a dialog message to the exception when one is given.
        /// </summary>
        private void DetailErrorCodeOutput(string detailErrorCodeKey, int? detailErrorCode, ref JigCustomException ex, ref string errorDetail, IList<string> retryErrorCode)
        {
            if (detailErrorCode.HasValue)
            {
                // An int is formatted as its 32-bit two's complement, so -1 becomes "ffffffff".
                this.existsRetryError |= retryErrorCode.Contains(detailErrorCode.Value.ToString("x8"));

                var detailErrorCodeString = "0x" + detailErrorCode.Value.ToString("x8");
                // Each code adds a line such as "Detail Error(dp):0x0000000a" followed by a
                // newline.
                errorDetail += $"Detail Error({detailErrorCodeKey}):{detailErrorCodeString}\n";

                JigLogManager.Instance.SetErrorAsync($"Detail Error({detailErrorCodeKey}):{detailErrorCodeString}");

                // The CRC retry path passes a null exception, so only logging and the detail text
                // happen there.
                if (ex != null)
                {
                    var (ngDialogErrorCodeHeaderText, ngDialogErrorCodeText) = JigNgDialogMsgMaker.Diag.DetailErrorCode(detailErrorCodeKey, detailErrorCodeString);
                    ex.AddNgDialogIndividualMessage(ngDialogErrorCodeHeaderText, ngDialogErrorCodeText, true);
                }
            }
        }

        #region [MessagePackで用いるクラスに関する定義]
        //------------------
        // Response Message
        //------------------

        /// <summary>
        /// レスポンスパラメータ
        /// </summary>
        [MessagePackObject]
        public sealed class ResponseParameter
        {
            /// <summary>Plug方向</summary>
            [Key("plugOrientation")]
            public string PlugOrientation { get; set; }

            /// <summary>デバイスパワープロファイル</summary>
            [Key("devicePowerProfile")]
            public string DevicePowerProfile { get; set; }

            /// <summary>マルチプレクサモード</summary>
            [Key("muxConnectMode")]
            public string MuxConnectMode { get; set; }

            /// <summary>Displayport信号出力状態</summary>
            [Key("dpHpdState")]
            public string DpHpdState { get; set; }

            /// <summary>USB3 HUB通信速度</summary>
            [Key("externalHub6Speed")]
            public string ExternalHub6Speed { get; set; }

            /// <summary>USB3 HUB ストレージ通信速度</summary>
            [Key("externalHub6UsbMassSpeed")]
            public string ExternalHub6UsbMassSpeed { get; set; }

            /// <summary>USB3 HUB USB3.0用リンクエラーカウント</summary>
            [Key("externalHub6LinkErrorCount")]
            public uint? ExternalHub6LinkErrorCount { get; set; }

            /// <summary>USB3 HUB USB3.1用リンクエラーカウント</summary>
            [Key("externalHub6UsbMassLinkErrorCount")]
            public uint? ExternalHub6UsbMassLinkErrorCount { get; set; }
        }

        /// <summary>
        /// 詳細エラーコード
        /// </summary>
        [MessagePackObject]
        public sealed class DetailErrorCode
        {
            /// <summary>Displayport信号出力</summary>
            [Key("dp")]
            public int? Dp { get; set; }

            /// <summary>USB3 HUB通信速度</summary>
            [Key("externalHub6Speed")]
            public int? ExternalHub6Speed { get; set; }

            /// <summary>USB3 HUB ストレージ通信速度</summary>
            [Key("externalHub6UsbMassSs")]
            public int? ExternalHub6UsbMassSs { get; set; }

            /// <summary>USB3 HUB ストレージ通信速度</summary>
            [Key("externalHub6UsbMassHs")]
            public int? ExternalHub6UsbMassHs { get; set; }

            /// <summary>デバイス状態</summary>
            [Key("deviceStatus")]
            public int? DeviceStatus { get; set; }
        }

        //------------------
        // Request Message
        //------------------

        /// <summary>
        /// コマンドブロック
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        //------------------
        // Response Message
        //------------------

        /// <summary>
        /// コマンドブロック
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// <summary>パラメータ</summary>
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }

            /// <summary>詳細エラーコード</summary>
            [Key("detailErrorCode")]
            public DetailErrorCode DetailError { get; set; }
        }
        #endregion
    }
    #endregion
}
