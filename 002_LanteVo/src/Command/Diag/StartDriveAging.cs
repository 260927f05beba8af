/*
 * Runs the drive aging diagnostic as one request/response exchange over the DIAG channel and
 * stores the measured results. StartDriveAgingRequestAndResponse connects and builds a MessagePack
 * command block from the JSON request, named after the runtime class. It frames the block with the
 * packet header, sends it, and reads back a header, a length and the MessagePack body. If the
 * drive reports the command as still running, the final body is fetched through ResponseGetResult.
 * StartDriveAgingResponseDataSet then judges it, copies results into the shared Diag store and
 * keeps a copy in responseData for StartDriveAgingInternal. Once connected, any failure triggers
 * ShutdownOnError, exceptions are wrapped in JigCustomException, and Disconnect runs in a finally
 * block whatever the outcome.
 */
using MessagePack;
using MessagePack.Resolvers;
using System;
using System.Linq;
using System.Threading.Tasks;

using LanteVo.Common;
using static LanteVo.Common.JigJsonDiag;
using static LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Diag
{
    using Diag = LanteVo.Common.JigStoreCmdResponse.Diag;

    /// <summary>
    /// Command class for the aging diagnostic. It drives the exchange through its own public
    /// methods instead of the base class's request/response delegates, whose properties throw here.
    /// Between calls, an instance holds state only in responseData.
    /// </summary>
    class StartDriveAging : DiagBase
    {
        /// <summary>
        /// Result handed back by StartDriveAgingInternal. It starts as an empty block with a null
        /// Parameter and is replaced only after a response passes judgement and the store update. A
        /// failing call throws instead of returning it, and leaves the previous value in place.
        /// </summary>
        private ResponseMsgPackCmdBlockForInternalCommand responseData = new ResponseMsgPackCmdBlockForInternalCommand();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="diagCommand">Diagコマンド実行クラスのインスタンス</param>
        public StartDriveAging(DiagCommand diagCommand) : base(diagCommand)
        {
        }

        /// <summary>
        /// リクエストデータセット
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                // This command never supplies a request delegate; its request is built by
                // StartDriveAgingRequestDataSet, so any code that asks for this property gets
                // NotSupportedException.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// レスポンスデータセット
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                // Likewise, the response is parsed by StartDriveAgingResponseDataSet, so no
                // response delegate exists and reading this property throws.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// StartDriveAgingリクエストレスポンスメソッド
        /// </summary>
        /// <param name="reqData">JSONリクエストデータ</param>
        /// <param name="resData">JSONレスポンスデータ</param>
        public async Task StartDriveAgingRequestAndResponse(StartDriveAgingRequestData reqData, ResponseData resData)
        {
            // Class and method names only feed the Start and End log lines of this method.
            string className = this.GetType().Name;
            string funcName = nameof(this.StartDriveAgingRequestAndResponse);

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            // ドライブにDIAG通信チケットを発行させる。
            try
            {
                // Connecting happens outside the main try. If it fails, neither ShutdownOnError
                // nor Disconnect runs, and the error is only wrapped and rethrown.
                await LoopConnect();
            }
            catch (Exception ex)
            {
                // JigCustomExceptionにラップして上へ投げる。
                throw new JigCustomException(ex);
            }

            try
            {
                // データセット
                byte[] reqDataBytes = this.StartDriveAgingRequestDataSet(reqData);
                // AddPacketLength frames the MessagePack body with the header the drive expects;
                // the read below checks for the same PacketLength prefix on the reply.
                byte[] addedPacketDataBytes = this.AddPacketLength(reqDataBytes);

                // DIAGコマンド送信
                await this.DiagCommand.DataWriteAsync(addedPacketDataBytes);

                // パケットデータ読み込み
                byte[] readPacketData = await this.DiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                // ヘッダ確認
                if (!PacketLength.SequenceEqual(readPacketData.Take(PacketLength.Length)))
                {
                    // The reply must begin with exactly the PacketLength bytes. Anything else
                    // aborts the exchange through the catch below, which shuts down and wraps this
                    // error.
                    throw new ArgumentException("Response header data was wrong.");
                }

                // レスポンスデータ長取得
                int responseDataLength = BitConverter.ToInt32(readPacketData.Skip(PacketLength.Length).Take(PacketDataLength).Reverse().ToArray(), 0);

                // The length logged here comes from the PacketDataLength bytes after the header,
                // reversed before BitConverter, so on a little-endian host it is read big-endian.
                // For example, bytes 00 00 01 2C become 2C 01 00 00, which decode to 300, and 300
                // body bytes are then read.
                JigLogManager.Instance.SetDebugAsync("Receive MessagePacket Size:" + responseDataLength);

                // レスポンスデータ取得
                byte[] resultMsgPackByte = await this.DiagCommand.DataReadBinaryAsync(responseDataLength);

                // This first parse uses the generic ResponseCommandBlock only to look at Status
                // and Command; the full parameter block is decoded later from whichever bytes end
                // up in resultMsgPackByte.
                ResponseMessagePackData<ResponseCommandBlock> resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(resultMsgPackByte, StandardResolverAllowPrivate.Instance);

                // Status = RUNNINGの場合Abortを送って、Resultからレスポンスを取得する。
                if (resultMsgPack.CommandBlock.Status.Equals(this.RunningStatus))
                {
                    // Abortを送って、Resultからレスポンスを取得
                    resultMsgPackByte = await this.ResponseGetResult(resultMsgPack.CommandBlock.Command);
                }

                // レスポンスデータセット
                this.StartDriveAgingResponseDataSet(reqData, resultMsgPackByte, resData);
                // Returning here still runs the finally block, so the End log and Disconnect also
                // follow a successful exchange.
                return;
            }
            catch (Exception ex)
            {
                // Any failure after connecting comes here, including a judged NG that already
                // arrived as a JigCustomException. It runs ShutdownOnError with the same resData
                // and is then wrapped in a new JigCustomException.
                await ShutdownOnError(resData);

                // JigCustomExceptionにラップして上へ投げる。
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
                // By ordinary C# finally semantics, if Disconnect throws here, its wrapped
                // exception replaces whatever exception was already leaving the try or catch
                // block.
                try
                {
                    // ドライブからDIAG通信チケットを失わせる。
                    await Disconnect();
                }
                catch (Exception ex)
                {
                    // JigCustomExceptionにラップして上へ投げる。
                    throw new JigCustomException(ex);
                }
            }
        }

        /// <summary>
        /// For callers inside the program that need the decoded response object rather than only
        /// resData. It runs the full exchange, including connect, shutdown on error and disconnect.
        /// It then returns the responseData set by that call, and throws instead of returning when
        /// the call fails.
        /// </summary>
        public async Task<ResponseMsgPackCmdBlockForInternalCommand> StartDriveAgingInternal(StartDriveAgingRequestData reqData, ResponseData resData)
        {
            await StartDriveAgingRequestAndResponse(reqData, resData);

            return responseData;
        }

        /// <summary>
        /// リビエストデータのデータセット
        /// </summary>
        /// <param name="requestData">JSONリクエストデータ</param>
        /// <returns>Messagepackバイト配列</returns>
        private byte[] StartDriveAgingRequestDataSet(StartDriveAgingRequestData requestData)
        {
            // The runtime type name becomes the command name sent to the drive, so renaming or
            // deriving from this class changes the Command value on the wire. The Convert calls
            // below throw for values they cannot convert, such as a negative number for a uint
            // field, and the caller's catch then wraps that error.
            string className = this.GetType().Name;

            // Parameterクラスにデータセット
            RequestParameter parameter = new RequestParameter()
            {
                AgingType = Convert.ToInt32(requestData.AgingType),
                MediaType = Convert.ToInt32(requestData.MediaType),
                SpeedType = Convert.ToInt32(requestData.SpeedType),
                Speed = Convert.ToUInt32(requestData.Speed),
                LbaA = requestData.LbaA,
                LbaB = requestData.LbaB,
                StartLba = requestData.StartLba,
                LbaSpace = requestData.LbaSpace,
                NumberOfTrials = Convert.ToUInt32(requestData.NumberOfTrials),
                AgingTimeout = requestData.AgingTimeout,
                AccessLength = Convert.ToUInt32(requestData.AccessLength),
                MaxAccessTimeSpec = Convert.ToUInt32(requestData.MaxAccessTimeSpec),
                AverageAccessTimeSpec = Convert.ToUInt32(requestData.AverageAccessTimeSpec),
                Fua = Convert.ToInt32(requestData.Fua),
                RetryThresholdTime = requestData.RetryThresholdTime,
                SleepTimeBeforeRetry = requestData.SleepTimeBeforeRetry,
            };

            // CmdBlockにParameterクラスをアサイン
            RequestMsgPackCmdBlock cmdBlock = new RequestMsgPackCmdBlock()
            {
                Command = className,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = parameter,
            };

            // MsgPackへシリアライズ
            var serializedMsgPack = MessagePackSerializer.Serialize(this.CreateMessagePack(cmdBlock), ContractlessStandardResolverAllowPrivate.Instance);

            // Parameters are logged only after serialization has succeeded, so a request that
            // fails to serialize leaves no parameter log.
            ParameterLogOutput(parameter);

            // These are the unframed MessagePack bytes, serialized with
            // ContractlessStandardResolverAllowPrivate, whereas both response parses use
            // StandardResolverAllowPrivate; the header is added by the caller.
            return serializedMsgPack;
        }

        /// <summary>
        /// レスポンスデータのデータセット
        /// </summary>
        /// <param name="requestData">JSONリクエストデータ</param>
        /// <param name="msgPack">Messagepackバイト配列</param>
        /// <param name="resData">JSONレスポンスデータ</param>
        private void StartDriveAgingResponseDataSet(StartDriveAgingRequestData requestData, byte[] msgPack, ResponseData resData)
        {
            // MessagePackレスポンス
            ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();

            // resultMsgPack starts as an empty instance, so ErrorCodeOutput in the catch blocks
            // always has an object to read even when deserialization fails. Its CommandBlock may
            // then be null, which ErrorCodeOutput guards with null-conditional access.
            try
            {
                // Second parse of the same bytes, this time into the command-specific block that
                // carries ResponseParameter.
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, StandardResolverAllowPrivate.Instance);
                ResponseMsgPackCmdBlock cmdBlock = resultMsgPack.CommandBlock;

                // エラーのジャッジ
                try
                {
                    // Judgement signals NG by throwing JigCustomException, which the catch below
                    // enriches with drive details before rethrowing.
                    JudgeDiagCommandResponseStatus(cmdBlock, resData.Judge);
                }
                // NGだった時の処理
                catch (JigCustomException caughtEx)
                {
                    // A failed response with no parameter block gives empty sense data here.
                    var ngDialogMsgEachFault = JigNgDialogMsgMaker.Drive.SenseCode(
                        (cmdBlock.Parameter?.SenseKey, cmdBlock.Parameter?.Asc, cmdBlock.Parameter?.Ascq));

                    // The two items of the pair returned by the sense-code lookup are added as one
                    // dialog entry.
                    caughtEx.AddNgDialogIndividualMessage(ngDialogMsgEachFault.Item1, ngDialogMsgEachFault.Item2, true);
                    // The trial count shown is the requested one from the JSON request, not the
                    // count reported in the drive's response.
                    caughtEx.AddNgDialogIndividualMessage("number of trials", requestData.NumberOfTrials.ToString() ?? "", true);

                    // Last Access LBA and Is Retried are added only when the drive's response
                    // carries them, so an NG with no parameter block lists just the sense entry
                    // and the trial count.
                    if (cmdBlock.Parameter?.LastAccessLba != null && !string.IsNullOrEmpty(cmdBlock.Parameter.LastAccessLba.ToString()))
                    {
                        caughtEx.AddNgDialogIndividualMessage("Last Access LBA", cmdBlock.Parameter.LastAccessLba.ToString() ?? "", true);
                    }

                    if (cmdBlock.Parameter?.IsRetried.HasValue == true && !string.IsNullOrEmpty(cmdBlock.Parameter.IsRetried.ToString()))
                    {
                        caughtEx.AddNgDialogIndividualMessage("Is Retried", cmdBlock.Parameter.IsRetried.ToString() ?? "", true);
                    }

                    // The enriched exception goes to the outer catch for JigCustomException, which
                    // logs the error code and sense data and rethrows it.
                    throw caughtEx;
                }

                // Judge後にデータセット
                this.SetResultToJigStore(resultMsgPack);

                // responseData is rebuilt only after judgement and the store update succeed. When
                // the drive sent a parameter block, that object itself is reused; otherwise a
                // fresh empty ResponseParameter stands in, so Status can still be set.
                this.responseData = new ResponseMsgPackCmdBlockForInternalCommand()
                {
                    Parameter = new ResponseParameter(),
                };

                if (resultMsgPack.CommandBlock.Parameter != null)
                {
                    this.responseData.Parameter = resultMsgPack.CommandBlock.Parameter;
                }

                // Status and ErrorCode from the command block are copied into the parameter so
                // internal callers find them in one object. Since the parameter may be the
                // deserialized instance, this changes that instance in place.
                this.responseData.Parameter.Status = resultMsgPack.CommandBlock.Status;

                if (resultMsgPack.CommandBlock.ErrorCode.HasValue)
                {
                    // Without a block-level error code, ErrorCode keeps whatever the parameter
                    // block held under its own errorCode key, or null.
                    this.responseData.Parameter.ErrorCode = resultMsgPack.CommandBlock.ErrorCode;
                }


                return;
            }
            catch (JigCustomException)
            {
                // ErrorCode/Senseのアウトプット
                ErrorCodeOutput(resultMsgPack);
                // The bare throw passes the judged exception on unchanged as a JigCustomException;
                // it is wrapped again only by the caller's catch.
                throw;
            }
            catch (Exception ex)
            {
                // ErrorCode/Senseのアウトプット
                ErrorCodeOutput(resultMsgPack);

                // Reached for parse failures and other errors that are not JigCustomException.
                // SetResultToJigStore wraps its own errors in JigCustomException, so those take
                // the branch above and skip this log.
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");

                // JigCustomExceptionにラップして上へ投げる。
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Setting result data to JigStore
        /// </summary>
        /// <param name="resultMsgPack"></param>
        private void SetResultToJigStore(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            string className = this.GetType().Name;
            string funcName = nameof(this.SetResultToJigStore);

            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                // Only values present in the response are written. A missing value leaves its Diag
                // store entry holding whatever it held before.
                if (resultMsgPack.CommandBlock.Parameter != null)
                {
                    // Each block below follows the same pattern: copy the value into the matching
                    // static Diag store entry, then log it. The A set, the B set and the overall
                    // set are stored independently of each other.
                    if (resultMsgPack.CommandBlock.Parameter.AverageAccessTimeA.HasValue)
                    {
                        Diag.AverageAccessTimeA.Data = resultMsgPack.CommandBlock.Parameter.AverageAccessTimeA.Value;
                        JigLogManager.Instance.SetInfoAsync("AverageAccessTimeA:" + Diag.AverageAccessTimeA.Data.ToString());
                    }

                    if (resultMsgPack.CommandBlock.Parameter.MaxAccessTimeA.HasValue)
                    {
                        Diag.MaxAccessTimeA.Data = resultMsgPack.CommandBlock.Parameter.MaxAccessTimeA.Value;
                        JigLogManager.Instance.SetInfoAsync("MaxAccessTimeA:" + Diag.MaxAccessTimeA.Data.ToString());
                    }

                    if (resultMsgPack.CommandBlock.Parameter.MinAccessTimeA.HasValue)
                    {
                        Diag.MinAccessTimeA.Data = resultMsgPack.CommandBlock.Parameter.MinAccessTimeA.Value;
                        JigLogManager.Instance.SetInfoAsync("MinAccessTimeA:" + Diag.MinAccessTimeA.Data.ToString());
                    }

                    if (resultMsgPack.CommandBlock.Parameter.AverageAccessTimeB.HasValue)
                    {
                        Diag.AverageAccessTimeB.Data = resultMsgPack.CommandBlock.Parameter.AverageAccessTimeB.Value;
                        JigLogManager.Instance.SetInfoAsync("AverageAccessTimeB:" + Diag.AverageAccessTimeB.Data.ToString());
                    }

                    if (resultMsgPack.CommandBlock.Parameter.MaxAccessTimeB.HasValue)
                    {
                        Diag.MaxAccessTimeB.Data = resultMsgPack.CommandBlock.Parameter.MaxAccessTimeB.Value;
                        JigLogManager.Instance.SetInfoAsync("MaxAccessTimeB:" + Diag.MaxAccessTimeB.Data.ToString());
                    }

                    if (resultMsgPack.CommandBlock.Parameter.MinAccessTimeB.HasValue)
                    {
                        Diag.MinAccessTimeB.Data = resultMsgPack.CommandBlock.Parameter.MinAccessTimeB.Value;
                        JigLogManager.Instance.SetInfoAsync("MinAccessTimeB:" + Diag.MinAccessTimeB.Data.ToString());
                    }

                    if (resultMsgPack.CommandBlock.Parameter.AverageAccessTime.HasValue)
                    {
                        Diag.AverageAccessTime.Data = resultMsgPack.CommandBlock.Parameter.AverageAccessTime.Value;
                        JigLogManager.Instance.SetInfoAsync("AverageAccessTime:" + Diag.AverageAccessTime.Data.ToString());
                    }

                    if (resultMsgPack.CommandBlock.Parameter.MaxAccessTime.HasValue)
                    {
                        Diag.MaxAccessTime.Data = resultMsgPack.CommandBlock.Parameter.MaxAccessTime.Value;
                        JigLogManager.Instance.SetInfoAsync("MaxAccessTime:" + Diag.MaxAccessTime.Data.ToString());
                    }

                    if (resultMsgPack.CommandBlock.Parameter.MinAccessTime.HasValue)
                    {
                        Diag.MinAccessTime.Data = resultMsgPack.CommandBlock.Parameter.MinAccessTime.Value;
                        JigLogManager.Instance.SetInfoAsync("MinAccessTime:" + Diag.MinAccessTime.Data.ToString());
                    }

                    if (resultMsgPack.CommandBlock.Parameter.NumberOfTrials.HasValue)
                    {
                        Diag.NumberOfTrials.Data = resultMsgPack.CommandBlock.Parameter.NumberOfTrials.Value;
                        JigLogManager.Instance.SetInfoAsync("NumberOfTrials:" + Diag.NumberOfTrials.Data.ToString());
                    }

                    if (resultMsgPack.CommandBlock.Parameter.LastAccessLba.HasValue)
                    {
                        Diag.LastAccessLba.Data = resultMsgPack.CommandBlock.Parameter.LastAccessLba.Value;
                        // LastAccessLba is logged as its bytes in hex with an h suffix, unlike the
                        // other values, which are logged with ToString.
                        JigLogManager.Instance.SetInfoAsync("LastAccessLba: " + Diag.LastAccessLba.Data.ToBytes().ToByteString() + "h");
                    }

                    if (resultMsgPack.CommandBlock.Parameter.MaxSlowDownCount.HasValue)
                    {
                        Diag.MaxSlowDownCount.Data = resultMsgPack.CommandBlock.Parameter.MaxSlowDownCount.Value;
                        JigLogManager.Instance.SetInfoAsync("MaxSlowDownCount:" + Diag.MaxSlowDownCount.Data.ToString());
                    }

                    if (resultMsgPack.CommandBlock.Parameter.IsRetried.HasValue)
                    {
                        Diag.IsRetried.Data = resultMsgPack.CommandBlock.Parameter.IsRetried.Value;
                        JigLogManager.Instance.SetInfoAsync("IsRetried:" + Diag.IsRetried.Data.ToString());
                    }

                    // The two byte arrays are checked against null rather than HasValue; an empty
                    // array still counts as present and is stored.
                    if (resultMsgPack.CommandBlock.Parameter.SenseLogBeforeRetry != null)
                    {
                        Diag.SenseLogBeforeRetry.Data = resultMsgPack.CommandBlock.Parameter.SenseLogBeforeRetry;
                        JigLogManager.Instance.SetInfoAsync("SenseLogBeforeRetry:" + Diag.SenseLogBeforeRetry.Data.ToByteString());
                    }

                    if (resultMsgPack.CommandBlock.Parameter.SeekTimeLog != null)
                    {
                        Diag.SeekTimeLog.Data = resultMsgPack.CommandBlock.Parameter.SeekTimeLog;
                        JigLogManager.Instance.SetInfoAsync("SeekTimeLog:" + Diag.SeekTimeLog.Data.ToByteString());
                    }

                }
            }
            catch (Exception etx)
            {
                // JigCustomExceptionにラップして上へ投げる。
                throw new JigCustomException(etx);
            }

            finally
            {
                // The End log line is written even when a store update throws.
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }

        }

        /// <summary>
        /// ResultMessagePackからerrorCodeを取り出して、Error出力する。
        /// </summary>
        /// <param name="resultMsgPack">ResultMessagePack</param>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // Both strings stay empty when nothing is present, and SetErrorPrintDetail is still
            // called with them.
            string errorCode = string.Empty;
            string errorCodeDetail = string.Empty;

            // ErrorCode
            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                // Error codes print as eight hex digits: 255 gives 0x000000ff, and a negative code
                // such as -1 shows its two's-complement form 0xffffffff.
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }

            // Sense [SenseKey / ASC / ASCQ]
            if (resultMsgPack.CommandBlock?.Parameter != null)
            {
                if (resultMsgPack.CommandBlock.Parameter.SenseKey.HasValue)
                {
                    // Sense fields are cast to int and padded the same way, so SenseKey 3 adds
                    // SenseKey:0x00000003 and a newline; each present field adds one line to the
                    // detail text.
                    errorCodeDetail += "SenseKey:0x" + ((int)resultMsgPack.CommandBlock.Parameter.SenseKey.Value).ToString("x8") + "\n";
                    JigLogManager.Instance.SetErrorAsync("SenseKey:0x" + ((int)resultMsgPack.CommandBlock.Parameter.SenseKey.Value).ToString("x8"));
                }

                if (resultMsgPack.CommandBlock.Parameter.Asc.HasValue)
                {
                    errorCodeDetail += "ASC:0x" + ((int)resultMsgPack.CommandBlock.Parameter.Asc.Value).ToString("x8") + "\n";
                    JigLogManager.Instance.SetErrorAsync("ASC:0x" + ((int)resultMsgPack.CommandBlock.Parameter.Asc.Value).ToString("x8"));
                }

                if (resultMsgPack.CommandBlock.Parameter.Ascq.HasValue)
                {
                    errorCodeDetail += "ASCQ:0x" + ((int)resultMsgPack.CommandBlock.Parameter.Ascq.Value).ToString("x8") + "\n";
                    JigLogManager.Instance.SetErrorAsync("ASCQ:0x" + ((int)resultMsgPack.CommandBlock.Parameter.Ascq.Value).ToString("x8"));
                }
            }

            // errorCode ErrCodeを画面表示する
            JigExtensions.SetErrorPrintDetail(errorCode, errorCodeDetail);
        }

        // Parameterクラス
        [MessagePackObject(false)]
        public sealed class RequestParameter
        {
            /// <summary>
            /// The Key strings are the field names in the MessagePack map sent to the drive, so
            /// changing one changes what the drive receives.
            /// </summary>
            [Key("agingType")]
            public int AgingType { get; set; }

            [Key("mediaType")]
            public int MediaType { get; set; }

            [Key("speedType")]
            public int SpeedType { get; set; }

            [Key("speed")]
            public uint Speed { get; set; }

            /// <summary>
            /// LbaA, LbaB, StartLba and LbaSpace are copied from the request without conversion and
            /// keep their nullability.
            /// </summary>
            [Key("lbaA")]
            public uint? LbaA { get; set; }

            [Key("lbaB")]
            public uint? LbaB { get; set; }

            [Key("startLba")]
            public uint? StartLba { get; set; }

            [Key("lbaSpace")]
            public uint? LbaSpace { get; set; }

            /// <summary>
            /// NumberOfTrials is always sent as a uint here, while ResponseParameter reports it as
            /// uint?.
            /// </summary>
            [Key("numberOfTrials")]
            public uint NumberOfTrials { get; set; }

            /// <summary>
            /// AgingTimeout, RetryThresholdTime and SleepTimeBeforeRetry are likewise passed
            /// through from the request unconverted.
            /// </summary>
            [Key("agingTimeout")]
            public uint? AgingTimeout { get; set; }

            [Key("accessLength")]
            public uint AccessLength { get; set; }

            [Key("maxAccessTimeSpec")]
            public uint MaxAccessTimeSpec { get; set; }

            [Key("averageAccessTimeSpec")]
            public uint AverageAccessTimeSpec { get; set; }

            [Key("fua")]
            public int Fua { get; set; }

            [Key("retryThresholdTime")]
            public uint? RetryThresholdTime { get; set; }

            [Key("sleepTimeBeforeRetry")]
            public uint? SleepTimeBeforeRetry { get; set; }
        }

        // Parameterクラス
        [MessagePackObject(false)]
        public sealed class ResponseParameter
        {
            // senseKey
            [Key("senseKey")]
            public uint? SenseKey { get; set; }

            // asc
            [Key("asc")]
            public uint? Asc { get; set; }

            // ascq
            [Key("ascq")]
            public uint? Ascq { get; set; }

            // averageAccessTimeA
            [Key("averageAccessTimeA")]
            public uint? AverageAccessTimeA { get; set; }

            // maxAccessTimeA
            [Key("maxAccessTimeA")]
            public uint? MaxAccessTimeA { get; set; }

            // minAccessTimeA
            [Key("minAccessTimeA")]
            public uint? MinAccessTimeA { get; set; }

            // averageAccessTimeB
            [Key("averageAccessTimeB")]
            public uint? AverageAccessTimeB { get; set; }

            // maxAccessTimeB
            [Key("maxAccessTimeB")]
            public uint? MaxAccessTimeB { get; set; }

            // minAccessTimeB
            [Key("minAccessTimeB")]
            public uint? MinAccessTimeB { get; set; }

            // averageAccessTime
            [Key("averageAccessTime")]
            public uint? AverageAccessTime { get; set; }

            // maxAccessTime
            [Key("maxAccessTime")]
            public uint? MaxAccessTime { get; set; }

            // minAccessTime
            [Key("minAccessTime")]
            public uint? MinAccessTime { get; set; }

            // numberOfTrials
            [Key("numberOfTrials")]
            public uint? NumberOfTrials { get; set; }

            // lastAccessLba
            [Key("lastAccessLba")]
            public uint? LastAccessLba { get; set; }

            // maxSlowDownCount
            [Key("maxSlowDownCount")]
            public int? MaxSlowDownCount { get; set; }

            // isRetried
            [Key("isRetried")]
            public int? IsRetried { get; set; }

            // senseLogBeforeRetry
            [Key("senseLogBeforeRetry")]
            public byte[] SenseLogBeforeRetry { get; set; }

            // seekTimeLog
            [Key("seekTimeLog")]
            public byte[] SeekTimeLog { get; set; }

            // agingTimeout
            [Key("agingTimeout")]
            public uint? AgingTimeout { get; set; }

            // status
            [Key("status")]
            public string Status { get; set; }

            // errorCode
            [Key("errorCode")]
            public int? ErrorCode { get; set; }
        }

        // DetailErrorCodeクラス
        [MessagePackObject(false)]
        public sealed class DetailErrorCode
        {
        }

        // レスポンスデータクラス
        [MessagePackObject(false)]
        public sealed class ResponseMsgPackCmdBlockForInternalCommand
        {
            // コマンドレスポンスパラメータ
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }

            // 詳細エラーコード
            [Key("detailErrorCode")]
            public DetailErrorCode DetailErrorCode { get; set; }
        }

        /// <summary>
        /// リクエストデータクラス
        /// </summary>
        [MessagePackObject(false)]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// <summary>
            /// The parameter block travels under the parameter key next to the fields inherited
            /// from RequestCommandBlock, such as the Command and CommandVersion set in
            /// StartDriveAgingRequestDataSet.
            /// </summary>
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }

        /// <summary>
        /// レスポンスデータクラス
        /// </summary>
        [MessagePackObject(false)]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            // コマンドレスポンスパラメータ
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }

            // 詳細エラーコード
            [Key("detailErrorCode")]
            public DetailErrorCode DetailErrorCode { get; set; }
        }
    }
}
