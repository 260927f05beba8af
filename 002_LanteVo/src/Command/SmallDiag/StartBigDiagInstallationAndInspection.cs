/*
 * Sends a command over the SmallDiagCommand link that installs and starts a big diagnostic package
 * on the connected unit and runs its automatic inspection, and can then keep fetching diagnostic
 * logs until stopped. The request is a MessagePack command block carrying a URL that points at
 * this machine's HTTP server plus mode and temperature settings. It is sent with a length prefix,
 * and the reply is read as a fixed header, a big-endian length and a MessagePack body. While the
 * reply status equals RunningStatus, a GetResult command is polled, and every decoded reply may
 * update GetRunningStatus, which the combined method watches before it starts a log loop. Link
 * traffic from the polling and log loops is taken one at a time through the inherited semaphore,
 * and StopDiagLog ends the log loop.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonSmallDiag;
using LanteVo.Properties;
using MessagePack;
using MessagePack.Resolvers;
using System.Threading;
using System.IO;

namespace LanteVo.Command.SmallDiag
{
    /// <summary>
    /// Overrides neither request nor response delegate of the base: both throw
    /// NotSupportedException, so callers must use the public methods below, which build and parse
    /// their own packets.
    /// </summary>
    internal class StartBigDiagInstallationAndInspection : SmallDiagBase
    {
        #region 定数

        /// <summary>
        /// RunningState values reported by the unit and copied into GetRunningStatus by
        /// ParameterOutput; the combined method keeps waiting while the state is Installation,
        /// Starting or still empty.
        /// </summary>
        private const string RunningStatusInstallation = "Running Installation";
        private const string StartingStatusBigDiag = "Starting Big Diag";

        private const string RunningStatusInspection = "Running Inspection";
        /// <summary>
        /// Also set locally by the request method's catch block, which is how the combined method
        /// learns that the install task failed.
        /// </summary>
        private const string RunningStatusError = "Error";
        /// <summary>
        /// Searched for under the firmware folder, then stripped from the found path so that only
        /// its folder ends up in the URL.
        /// </summary>
        private const string BigDiagPackageName = "big_diag.pkg";

        /// <summary>
        /// File name looked for inside the package's firmware folder; when it exists it is
        /// extracted from its zip before the URL is built.
        /// </summary>
        private const string Diag2nd = "GAME_OS_DIAG_2ND";

        #endregion

        #region 変数

        /// <summary>
        /// Log-polling task started by the combined method; StopDiagLog awaits it, so it stays null
        /// until that method gets past the installation wait.
        /// </summary>
        Task getDiagLogTask;
        /// <summary>
        /// Cleared by StopDiagLog; the loop reads it only once per cycle, after its full wait, so
        /// stopping can take up to that wait plus one request.
        /// </summary>
        bool isLoopGetDiagLog;

        #endregion

        #region 構築・破棄

        /// <summary>
        ///  コンストラクタ
        /// </summary>
        /// <param name="smallDiagCommand">小型診断ツールシリアルポートクラス</param>
        public StartBigDiagInstallationAndInspection(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand)
        {
        }

        #endregion

        #region プロパティ

        /// <summary>
        /// 取得結果の実行状態を返却する。
        /// </summary>
        public string GetRunningStatus { get; set; }

        /// <summary>
        /// RequestDelegate
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet => throw new NotSupportedException();

        /// <summary>
        /// ResponseDelegate
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet => throw new NotSupportedException();

        #endregion

        #region リクエスト
        /// <summary>
        /// Request (Big Diag 起動＆自動検査要求処理)
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        public async Task StartBigDiagInstallationAndInspectionRequestAndResponse(RequestData reqData, ResponseData resData)
        {
            string className = GetType().Name;
            string funcName = "StartBigDiagInstallationAndInspectionRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                // リクエスト
                byte[] requestData = RequestStartBigDiagInstallationAndInspectionDataSet(reqData);

                // AddPacketLength prepends the header and length, so the unit can tell where the
                // MessagePack body ends.
                byte[] requestLength = AddPacketLength(requestData);

                // パケット送信
                await SmallDiagCommand.DataWriteAsync(requestLength);

                // パケットデータ受信、データレングス取得
                byte[] resLengthRead = await SmallDiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);

                // パケットヘッダーデータ比較
                if (!resLengthRead.Take(PacketLength.Length).SequenceEqual(PacketLength))
                {
                    // The header must match PacketLength byte for byte; anything else means the
                    // stream is out of step and no length can be trusted.
                    JigLogManager.Instance.SetErrorAsync("Response header data was wrong.");
                    throw new ArgumentException("Response header data was wrong.");
                }
                // データ長を取得する
                var maxLength = BitConverter.ToInt32(resLengthRead.Skip(PacketLength.Length).Take(PacketDataLength)
                    .Reverse().ToArray(), 0);
                // The length bytes are reversed before BitConverter.ToInt32, so they are read as
                // big-endian on a little-endian host: for example 00 00 01 2C becomes 300, and
                // exactly 300 body bytes are then read.
                JigLogManager.Instance.SetDebugAsync($"Receive MessagePacket Size:{maxLength}");
                // パケットデータ受信、MessagePack取得
                byte[] msgPack = await SmallDiagCommand.DataReadBinaryAsync(maxLength);

                // レスポンスチェック
                ResponseMessagePackData<ResponseCommandBlock> resultMsgPack =
                    MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseCommandBlock>>(msgPack,
                        StandardResolverAllowPrivate.Instance);

                // ステータスによって分岐
                if (resultMsgPack.CommandBlock.Status.Equals(RunningStatus))
                {
                    // 実行中の場合、GetResultをリクエストし結果を取得する
                    msgPack = await StartBigDiagInstallationAndInspectionResponseGetResult(resultMsgPack.CommandBlock.Command);
                }

                // ここからのresが本来のレスポンスとなる。
                ResponseStartBigDiagInstallationAndInspectionDataSet(msgPack, resData);
            }
            catch (Exception ex)
            {
                // Error発生時のBigDiagStopが必要
                GetRunningStatus = RunningStatusError;
                // Runs after GetRunningStatus is set to Error, so the combined method's wait loop
                // sees Error and stops waiting.
                await ShutdownOnError(resData);
                // Every failure, including a bad header or a failed GetResult poll, leaves this
                // method as a JigCustomException.
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Starts the install/inspection request without awaiting it, waits until its reported
        /// state leaves the installation phase, and then starts a background loop that fetches
        /// diagnostic logs every ten seconds until StopDiagLog clears the flag or the task monitor
        /// cancels it.
        /// </summary>
        public async Task StartBigDiagInstallationAndInspectionAndDiagLogRequestAndResponse(RequestData reqData, ResponseData resData)
        {
            // 開始ログ出力
            string className = GetType().Name;
            string funcName = "StartBigDiagInstallationAndInspectionAndDiagLogRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            try
            {
                // Big Diag 起動＆自動検査開始
                GetRunningStatus = string.Empty;
                // Not awaited yet: the GetResult polling inside this task updates
                // GetRunningStatus, and the loop below reads that value while the task is still
                // running.
                var bigDiagTask = StartBigDiagInstallationAndInspectionRequestAndResponse(reqData, resData);
                // 終了ステータスが取れるまで0.5秒単位で待機
                while ((GetRunningStatus == RunningStatusInstallation ||
                  GetRunningStatus == StartingStatusBigDiag || string.IsNullOrEmpty(GetRunningStatus)) && !bigDiagTask.IsCompleted)
                {
                    // Exits on any other state, such as Running Inspection or Error, or when the
                    // task finishes, whether it succeeded or failed.
                    await Task.Delay(500);
                }

                // 終了ステータスがError
                if (GetRunningStatus == RunningStatusError)
                {
                    // Error can come from the unit's RunningState or from the request method's
                    // catch block, which also shuts the unit down.
                    string errorMsg = "Big Diag installation error occur.";
                    JigLogManager.Instance.SetErrorAsync(errorMsg);
                    throw new Exception(errorMsg);
                }

                // Separate response object so that log fetching does not overwrite resData, while
                // it shares the same Judge instance.
                var response = new ResponseData() { Judge = resData.Judge };
                // 正常に終了の場合、診断ツールログ取得する
                GetDiagLogMessage getDiagLog = new GetDiagLogMessage(SmallDiagCommand);
                var cts = new CancellationTokenSource();
                isLoopGetDiagLog = true;

                // Runs alongside the still-pending bigDiagTask; both use the same link, so every
                // request here is taken under the semaphore.
                getDiagLogTask = Task.Run(async () =>
                {
                    JigLogManager.Instance.SetInfoAsync("Start Loop GetDiagLogMessage.");
                    // 10000 / 500 gives 20 sleeps of 500 ms each, so cancellation is checked every
                    // half second instead of once every ten seconds.
                    int waitTimeMs = 10000; // 待ち時間
                    int intervalMs = 500; // サブスレッドの処理周期
                    while (isLoopGetDiagLog)
                    {
                        try
                        {
                            // The same semaphore is taken by the GetResult polling loop, so a log
                            // request and a result poll never interleave their writes and reads on
                            // the link.
                            await semaphore.WaitAsync();
                            await getDiagLog.RequestAndResponse(reqData, response);
                        }
                        finally
                        {
                            semaphore.Release();
                        }

                        // 周期待ちの間タスクキャンセルチェック
                        for (int i = 0; i < waitTimeMs / intervalMs; i++)
                        {
                            // Throws OperationCanceledException when the monitor cancels cts,
                            // which ends the task as cancelled instead of reaching the End log.
                            cts.Token.ThrowIfCancellationRequested();
                            await Task.Delay(intervalMs);
                        }
                    }
                    JigLogManager.Instance.SetInfoAsync("End Loop GetDiagLogMessage.");
                }, cts.Token);
                // Registering with the monitor lets this loop be cancelled from outside through
                // cts; isTimeout lets it also be cancelled after the monitor's time limit.
                await JigTaskMonitor.AddTaskCancelToken(getDiagLogTask, cts, className, funcName, isTimeout: true);
                // Awaited only after the log loop is registered, so this method returns when the
                // inspection result has been parsed, while log fetching keeps running.
                await bigDiagTask;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// 診断ツールログ取得停止
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        public async Task StopDiagLog(NonRequestData req, NonResponseData res)
        {
            // 開始ログ出力
            string className = GetType().Name;
            string funcName = "StopDiagLog";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");
            try
            {
                // ログ取得ループ停止
                isLoopGetDiagLog = false;
                try
                {
                    // Waits for the current cycle to finish. If the log loop was never started,
                    // the task is null and awaiting it throws, which the inner catch logs like any
                    // other task failure.
                    await getDiagLogTask;
                }
                catch (Exception ex)
                {
                    // Errors from the log task, including cancellation, are logged and not
                    // rethrown, so stopping the log loop does not fail the caller.
                    JigLogManager.Instance.SetErrorAsync("Diag Log Task Error.\n" + ex.Message);
                }
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// ダイアグ2ndファームの送信
        /// </summary>
        ///<param name = "requestData" > リクエストデータ</param>
        /// <returns>送信用データ</returns>
        private byte[] RequestStartBigDiagInstallationAndInspectionDataSet(RequestData requestData)
        {
            string className = GetType().Name;
            // 設定ファイルにに何かしらの記載がなければ、自身のサーバーのパスを返却
            string packageId = JigStoreCmdResponse.Common.ImagePackageId.Data;

            // The base URL points at this machine's own HTTP server and is used unchanged when no
            // package ID is set.
            string url = $"http://{JigFactoryIni.NetworkSettings.Jig.Ip}:{Settings.Default.PortHttpServer}/";
            // Built from FirmPath, the package ID and Diag2nd, and used only to decide whether
            // extraction is needed; an empty package ID still gives a path, only with an empty
            // folder part.
            string path = Settings.Default.FirmPath + "/" + packageId + "/" + Diag2nd;
            if (File.Exists(path))
            {
                // Called with the bare file name, not the path just tested.
                JigExtensions.ExtractFileFromZip(Diag2nd);
            }
            // パッケージフォルダを指定している場合、BigDiag先のパスを作成
            if (!string.IsNullOrEmpty(packageId))
            {
                // BigDiagパッケージURLを作成
                var pkg = JigExtensions.FileExistenceCheck(BigDiagPackageName).
                     Replace(Path.GetFullPath(Settings.Default.FirmPath), string.Empty).Replace(@"\", "/").Replace(BigDiagPackageName, string.Empty);
                // The found path has the full FirmPath removed, backslashes turned into slashes
                // and the package file name dropped; for example <FirmPath>\pkg1\big_diag.pkg
                // becomes /pkg1/, which is appended to the base URL.
                url = $"{url}{ pkg }";
            }

            // Mode and the three temperature values are copied through unchanged from the request
            // data.
            RequestParameter param = new RequestParameter()
            {
                // BigDiagパッケージのURL
                Url = url,
                Mode = requestData.Mode,
                Temperature = requestData.Temperature,
                TemperatureTotalCount = requestData.TemperatureTotalCount,
                TemperatureContinuousCount = requestData.TemperatureContinuousCount
            };
            JigLogManager.Instance.SetInfoAsync($"Big Diag URL:{param.Url}");
            // BigDiag専用のMessagePack製作へ受け渡し、作成されたMessagePackをRequestとして渡す
            var cmdBlock = new RequestMsgPackCmdBlock()
            {
                Command = className,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
                Parameter = param
            };
            // The command name sent is this class's own type name, which is also what the unit
            // reports back and what GetResult later asks about.
            var logMessagePack = CreateMessagePack(cmdBlock);
            // Serialized with the contractless resolver, whereas every response in this class is
            // read with StandardResolverAllowPrivate.
            byte[] msgPack = MessagePackSerializer.Serialize(logMessagePack, ContractlessStandardResolverAllowPrivate.Instance);

            ParameterLogOutput(param);
            return msgPack;
        }

        #endregion

        #region レスポンス

        /// <summary>
        /// Response (Big Diag 起動＆自動検査応答処理)
        /// </summary>
        /// <param name="msgPack"></param>
        /// <param name="responseData"></param>
        private void ResponseStartBigDiagInstallationAndInspectionDataSet(byte[] msgPack, ResponseData responseData)
        {
            // 変数定義
            var resultCmdMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            // resultCmdMsgPack starts as an empty object so ErrorCodeOutput can still run when
            // deserialization throws; that method uses null-conditional access on CommandBlock.
            try
            {
                resultCmdMsgPack =
                    MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack,
                        StandardResolverAllowPrivate.Instance);
                // Logs details and may update GetRunningStatus before the judge step, so the final
                // RunningState is recorded even if the judge throws.
                ParameterOutput(resultCmdMsgPack);
                // jsonレスポンスJudge判断
                JudgeDiagCommandResponseStatus(resultCmdMsgPack.CommandBlock, responseData.Judge);

            }
            catch (JigCustomException jigException)
            {
                // ErrorCodeOutput内で抽出、表示を行う
                ErrorCodeOutput(resultCmdMsgPack, ref jigException);
                // A JigCustomException is rethrown as is after error details have been added to
                // it, which keeps its original stack.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a body that cannot be parsed, is wrapped first so the
                // detail codes can be attached to the new exception.
                var jigException = new JigCustomException(ex);
                ErrorCodeOutput(resultCmdMsgPack, ref jigException);
                JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");
                throw jigException;
            }
        }

        /// <summary>
        /// Polls GetResult for the given command until the unit reports a status other than
        /// RunningStatus, and returns the raw MessagePack body of that last reply for the caller to
        /// parse as the real response.
        /// </summary>
        private async Task<byte[]> StartBigDiagInstallationAndInspectionResponseGetResult(string commandName)
        {
            //  開始ログ出力
            string className = GetType().Name;
            string funcName = "ResponseGetResult";
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
                byte[] resMsgPack = null;
                // リクエスト
                var BigDiagCommandType = new CommandTypeParameter()
                {
                    GetCommandType = commandName
                };
                // Built once and serialized again on every poll, so each poll asks for the same
                // command name and version.
                var requestData = new RequestGetResult()
                {
                    Command = GetResult,
                    CommandVersion = GetResultVersion,
                    Parameter = BigDiagCommandType
                };
                // パラメータログ出力
                ParameterLogOutput(BigDiagCommandType);

                // 実行中以外のステータスになるまでGetResultをポーリングする
                var cancelTokenSource = new CancellationTokenSource();
                // キャンセルチェック
                cancelTokenSource.Token.ThrowIfCancellationRequested();

                // Set only inside the task after a non-running status arrives; it is the loop's
                // only normal exit.
                bool judge = false;
                var task = Task.Run(async () =>
                {
                    while (!judge)
                    {
                        // キャンセルチェック
                        cancelTokenSource.Token.ThrowIfCancellationRequested();
                        // The delay comes before the send, so even the first poll waits one
                        // PollingInterval.
                        await Task.Delay(PollingInterval);
                        
                        try
                        {
                            // The semaphore is held for one full write, header read and body read,
                            // so each poll's reply cannot be taken by the log loop.
                            await semaphore.WaitAsync();
                            byte[] reqMsgPack = MessagePackSerializer.Serialize(CreateGetResultMessagePack(requestData),
                                                                                StandardResolverAllowPrivate.Instance);

                            byte[] requestLength = AddPacketLength(reqMsgPack);

                            // パケット送信
                            await SmallDiagCommand.DataWriteAsync(requestLength);

                            // パケットデータ受信、データレングス取得
                            byte[] resLengthRead = await SmallDiagCommand.DataReadBinaryAsync(PacketLength.Length + PacketDataLength);
                            JigLogManager.Instance.SetDebugAsync($"Receive Packet Length:{BitConverter.ToString(resLengthRead).Replace("-", string.Empty)}");

                            // パケットヘッダーデータ比較
                            if (!resLengthRead.Take(PacketLength.Length).SequenceEqual(PacketLength))
                            {
                                // Thrown inside the task and surfaces through await task, where
                                // the outer catch wraps it into a JigCustomException.
                                throw new ArgumentException("Response header data was wrong.");
                            }
                            // データ長を取得する
                            var maxLength = BitConverter.ToInt32(resLengthRead.Skip(PacketLength.Length)
                                .Take(PacketDataLength).Reverse().ToArray(), 0);
                            // ログ出力
                            JigLogManager.Instance.SetDebugAsync($"Receive MessagePacket Size:{maxLength}");
                            // パケットデータ受信、MessagePack取得
                            byte[] msgPack = await SmallDiagCommand.DataReadBinaryAsync(maxLength);
                            // Kept outside the loop so that the body of the final, non-running
                            // reply can be returned after the task ends.
                            resMsgPack = msgPack;
                            JigLogManager.Instance.SetDebugAsync($"Receive MessagePack:{BitConverter.ToString(resMsgPack).Replace("-", string.Empty)}");

                            // レスポンスチェック
                            resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(resMsgPack, StandardResolverAllowPrivate.Instance);
                            // パラメータログ出力
                            ParameterOutput(resultMsgPack);

                            // ステータスによって分岐
                            if (!resultMsgPack.CommandBlock.Status.Equals(RunningStatus))
                            {
                                JigLogManager.Instance.SetInfoAsync($"GetResult Status:{resultMsgPack.CommandBlock.Status}");
                                // Each reply's ParameterOutput call above has already copied
                                // RunningState into GetRunningStatus, which is how the combined
                                // method follows progress while this loop runs.
                                judge = true;
                            }
                        }
                        finally
                        {
                            semaphore.Release();
                        }

                        // 複数回リクエスト発生の可能性があるためループ
                    }
                    return;
                }, cancelTokenSource.Token);
                // Registered with the monitor before being awaited, so the poll can be cancelled
                // from outside or after the monitor's timeout, which ends the await with an
                // exception.
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, GetType().FullName, "ResponseGetResult", isTimeout: true);
                await task;

                // Not null when reached: the loop only exits normally after a reply body has been
                // stored.
                return resMsgPack;
            }
            catch (JigCustomException)
            {
                // ネストした時の不要なエラースタックを防ぐタメ
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }

        /// <summary>
        /// Logs the optional detail fields of a reply and is the only place in this class that
        /// copies the unit's RunningState into GetRunningStatus.
        /// </summary>
        private void ParameterOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            if (resultMsgPack.CommandBlock.Parameter != null)
            {
                if (!String.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.RunningState))
                {
                    JigLogManager.Instance.SetInfoAsync($"Detail Info(RunningState):{resultMsgPack.CommandBlock.Parameter.RunningState}");
                    // Updated only when the reply has a non-empty RunningState; a reply without
                    // one leaves the previous value in place.
                    GetRunningStatus = resultMsgPack.CommandBlock.Parameter.RunningState;
                }
                if (resultMsgPack.CommandBlock.Parameter.InstallProgress != null)
                {
                    JigLogManager.Instance.SetInfoAsync($"Detail Info(InstallProgress):{resultMsgPack.CommandBlock.Parameter.InstallProgress}");
                }
                if (!String.IsNullOrEmpty(resultMsgPack.CommandBlock.Parameter.ChangedBg))
                {
                    JigLogManager.Instance.SetInfoAsync($"Detail Info(ChangedBg):{resultMsgPack.CommandBlock.Parameter.ChangedBg}");
                }
                if (resultMsgPack.CommandBlock.Parameter.CrashCount != null)
                {
                    JigLogManager.Instance.SetInfoAsync($"Detail Info(CrashCount):{resultMsgPack.CommandBlock.Parameter.CrashCount}");
                }
            }
        }

        /// <summary>
        /// Collects the main error code and any detailed codes into the shared error store, the
        /// printed error detail and the exception's NG dialog messages; a null CommandBlock, as
        /// after a failed parse, adds nothing.
        /// </summary>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack, ref JigCustomException cex)
        {
            string errorCode = String.Empty;
            string errorDetail = String.Empty;
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                // Formatted as eight lowercase hex digits, so an error code of 255 becomes
                // 0x000000ff.
                errorCode = "0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8");
                // Written to the shared response store so code outside this class can read the
                // unit's last error code.
                JigStoreCmdResponse.Diag.ErrorCode.Data = resultMsgPack.CommandBlock.ErrorCode.Value;
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + JigStoreCmdResponse.Diag.ErrorCode.Data.ToString("x8"));
            }

            if (resultMsgPack.CommandBlock?.DetailError != null)
            {
                // The three kinds are checked in a fixed order, LsiBigDiag, Crash and Temperature,
                // so the detail text always lists them in that order, one line each.
                GetDetailErrorCode("LsiBigDiag", resultMsgPack.CommandBlock.DetailError.LsiBigDiag, ref cex, ref errorDetail);
                GetDetailErrorCode("Crash", resultMsgPack.CommandBlock.DetailError.Crash, ref cex, ref errorDetail);
                GetDetailErrorCode("Temperature", resultMsgPack.CommandBlock.DetailError.Temperature, ref cex, ref errorDetail);
            }
            // Called even when both strings are empty, so the printed detail is always replaced by
            // this reply's codes.
            JigExtensions.SetErrorPrintDetail(errorCode, errorDetail);
        }

        /// <summary>
        /// Does nothing for a null code; otherwise it appends one line to errorDetail, logs it, and
        /// adds the NG dialog category that matches this key and code to the exception.
        /// </summary>
        private static void GetDetailErrorCode(string detailErrorCodeKey, int? detailErrorCode, ref JigCustomException cex, ref string errorDetail)
        {
            if (detailErrorCode != null)
            {
                // Negative values print as their two's-complement bits, so -1 becomes 0xffffffff.
                var detailErrorCodeStr = "0x" + detailErrorCode.Value.ToString("x8");
                errorDetail += "Detail Error(" + detailErrorCodeKey + "):" + detailErrorCodeStr + "\n";
                JigLogManager.Instance.SetErrorAsync($"Detail Error({detailErrorCodeKey}):{detailErrorCodeStr}");

                // The lookup is keyed by the same hex text that is logged, so both must use the
                // same eight-digit format.
                var (errCategory, errSubCategory) = JigNgDialogMsgMaker.Diag.DetailErrorCode(detailErrorCodeKey, detailErrorCodeStr);
                cex.AddNgDialogIndividualMessage(errCategory, errSubCategory, true);
            }
        }
        #endregion

        #region 戻り値としてのみ使用したいクラス

        /// クラス(構造)
        [MessagePackObject]
        public sealed class ResponseParameter
        {
            /// ランニング状態
            [Key("runningState")]
            public string RunningState { get; set; }

            /// インストール進捗
            [Key("installProgress")]
            public uint? InstallProgress { get; set; }

            /// LsiBigDiag変更済Bg
            [Key("changedBg")]
            public string ChangedBg { get; set; }

            /// クラッシュ回数
            [Key("crashCount")]
            public int? CrashCount { get; set; }
        }
        /// クラス(構造)
        [MessagePackObject]
        public sealed class DetailErrorCode
        {
            /// エラーコード
            [Key("lsiBigDiag")]
            public int? LsiBigDiag { get; set; }

            /// エラーコード
            [Key("crash")]
            public int? Crash { get; set; }

            /// エラーコード
            [Key("temperature")]
            public int? Temperature { get; set; }
        }

        #endregion

        #region リクエスト用シリアライズクラス

        /// <summary>
        /// リクエスト用シリアライズクラス
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestParameter
        {
            /// URL
            [Key("url")]
            public string Url { get; set; }

            /// モード
            [Key("mode")]
            public uint? Mode { get; set; }

            /// 温度
            [Key("temperature")]
            public uint? Temperature { get; set; }

            /// 温度検出トータル回数
            [Key("temperatureTotalCount")]
            public uint? TemperatureTotalCount { get; set; }

            /// 温度検出連続回数
            [Key("temperatureContinuousCount")]
            public uint? TemperatureContinuousCount { get; set; }
        }

        /// <summary>
        /// リクエスト用シリアライズクラス
        /// </summary>
        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
            /// パラメータ
            [Key("parameter")]
            public RequestParameter Parameter { get; set; }
        }
        #endregion

        #region レスポンス用シリアライズクラス

        /// <summary>
        /// レスポンス用シリアライズクラス
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            /// 詳細情報
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }

            /// 詳細エラーコード
            [Key("detailErrorCode")]
            public DetailErrorCode DetailError { get; set; }
        }
        #endregion
    }
}
