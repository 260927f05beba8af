/*
 * Runs the kernel message diagnostic as a background polling loop. PollingRequestAndResponse
 * starts GetOsLog without waiting for it, and GetOsLog repeats a base-class request/response
 * exchange on a worker task whenever more than PollingTime milliseconds have passed.
 * StopRequestAndResponse clears IsLogGet, waits for that loop to end, then sends one final
 * exchange. Each exchange uses CreateRequestData and JudgeResponseData, supplied through the
 * RequestDataSet and ResponseDataSet overrides, and each response that passes the status check has
 * its data block saved to DiagOsLog. The loop and the stop path hold the same semaphore around
 * each exchange.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using LanteVo.Common;
using static LanteVo.Common.JigJsonSmallDiag;
using LanteVo.Common.Log;

namespace LanteVo.Command.SmallDiag
{
    /// <summary>
    /// [C]Get Kernel Message
    /// </summary>
    internal class GetKernelMessage : SmallDiagBase
    {
        /// <summary>
        /// Task returned by GetOsLog. It completes only after the polling loop exits, so
        /// StopRequestAndResponse awaits it before its final exchange; it stays null until polling
        /// has started.
        /// </summary>
        private Task logGet_;

        /// <summary>
        /// [C]Get Kernel Message
        /// </summary>
        /// <param name="smallDiagCommand"></param>
        public GetKernelMessage(SmallDiagCommand smallDiagCommand)
            : base(smallDiagCommand)
        {
            // Polling has not started yet, so a stop request made now only logs a warning.
            this.IsLogGet = false;
        }

        /// <summary>
        /// ログを取得中かどうか
        /// </summary>
        public bool IsLogGet { get; private set; }

        /// <summary>
        /// 要求電文作成処理を返却します
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet
        {
            get
            {
                // Supplies CreateRequestData as this command's request builder for both polled and
                // final exchanges.
                return CreateRequestData;
            }
        }

        /// <summary>
        /// 電文判定処理を返却します
        /// </summary>
        protected override ResponseDataSetDelegate ResponseDataSet
        {
            get
            {
                // Supplies JudgeResponseData as this command's response handler, so every polled
                // and final response is checked and saved there.
                return JudgeResponseData;
            }
        }

        /// <summary>
        /// ポーリング処理
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        /// <returns></returns>
        public async Task PollingRequestAndResponse(RequestData reqData, ResponseData resData)
        {
            try
            {
                // GetOsLog sets IsLogGet before its first await, so the flag is already true when
                // this assignment completes. The task is stored but not awaited, which leaves the
                // loop running after this method returns.
                this.logGet_ = this.GetOsLog(reqData, resData);

                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

        }
        /// <summary>
        /// 停止処理
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        /// <returns></returns>
        public async Task StopRequestAndResponse(RequestData reqData, ResponseData resData)
        {
            try
            {
                // IsLogGet is true only from the start of GetOsLog until a stop request clears it,
                // so a second stop, or a stop with no polling, takes the warning branch.
                if (this.IsLogGet)
                {
                    // Clearing the flag makes the loop leave at its next condition check. Awaiting
                    // logGet_ then waits for any exchange in progress to finish, and it rethrows a
                    // failure the loop raised.
                    this.IsLogGet = false;
                    await logGet_;

                    // ロック
                    try
                    {
                        await semaphore.WaitAsync();

                        // One last exchange after the loop has ended, made under the same lock the
                        // loop uses.
                        await base.RequestAndResponse(reqData, resData);
                    }
                    finally
                    {
                        // ちゃんと解放する
                        semaphore.Release();
                    }
                }
                else
                {
                    JigLogManager.Instance.SetWarnAsync("Kernel Message has already stopped.");
                }
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Get Kernel Message.
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        /// <returns></returns>
        private async Task GetOsLog(RequestData reqData, ResponseData resData)
        {
            // These names identify the worker task when it is registered with JigTaskMonitor.
            string class_name = this.GetType().FullName;
            string method_name = "GetOsLog";

            try
            {
                CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
                cancelTokenSource.Token.ThrowIfCancellationRequested();

                // ログ取得中にする
                this.IsLogGet = true;
                // Measures the gap since the last exchange. The loop restarts it after each
                // exchange, so each interval runs from the end of one exchange.
                Stopwatch timer = new Stopwatch();
                timer = Stopwatch.StartNew();

                // スレッド作成のためにタスクを作成.
                Task task = Task.Run(async () =>
                {
                    // ログ取得
                    while (this.IsLogGet)
                    {
                        var elapsedMilliseconds = timer.ElapsedMilliseconds;

                        // Example: with PollingTime 500, the loop passes in 1 ms steps until more
                        // than 500 ms have elapsed, then performs one exchange.
                        if (elapsedMilliseconds > reqData.PollingTime)
                        {
                            // ロック
                            try
                            {
                                await semaphore.WaitAsync();

                                await base.RequestAndResponse(reqData, resData);
                            }
                            finally
                            {
                                // ちゃんと解放する
                                semaphore.Release();
                            }
                            // Restarting after the exchange keeps the exchange's own duration out
                            // of the next interval.
                            timer.Restart();
                        }

                        // The token source is also registered with JigTaskMonitor below, and a
                        // cancel of that source ends the loop here with an
                        // OperationCanceledException.
                        cancelTokenSource.Token.ThrowIfCancellationRequested();

                        //　1msだけ間を空ける
                        await Task.Delay(1);
                    }
                }, cancelTokenSource.Token);

                // タスク監視用辞書にタスクを追加
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, class_name, method_name, false);

                // タスクが完了るまで待つ.
                await task;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }

        }
        /// <summary>
        /// 要求電文を作成します
        /// </summary>
        /// <param name="requestData"></param>
        /// <returns></returns>
        private byte[] CreateRequestData(RequestData requestData)
        {
            string cmdName = this.GetType().Name;

            // The command name sent is the runtime type name of this object. Convert.ToUInt32
            // throws if CommandVersion is negative or cannot be converted.
            var requestMessagePackData = new RequestMsgPackCmdBlock()
            {
                Command = cmdName,
                CommandVersion = Convert.ToUInt32(requestData.CommandVersion),
            };

            // MessagePackにシリアライズ.
            return MessagePack.MessagePackSerializer.Serialize<RequestMessagePackData<RequestMsgPackCmdBlock>>(CreateMessagePack(requestMessagePackData), MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// 電文受信判定を行います
        /// </summary>
        /// <param name="msgPack"></param>
        /// <param name="responseData"></param>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            // Created before the try so ErrorCodeOutput has an object to inspect even if
            // deserialization throws.
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                // MessagePackからコマンド部をデシリアライズ.
                resultMsgPack = MessagePack.MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                // Checks the response status against responseData.Judge; a failure here skips the
                // save below.
                this.JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                // The data block is stored as received and is not decoded here.
                DiagOsLog.Instance.Save(resultMsgPack.CommandBlock.Parameter.EncryptedData);
            }
            catch (JigCustomException)
            {
                this.ErrorCodeOutput(resultMsgPack);
                // Already the project's exception type, so it is rethrown unchanged after any
                // error code is logged.
                throw;
            }
            catch (Exception ex)
            {
                this.ErrorCodeOutput(resultMsgPack);
                JigLogManager.Instance.SetErrorAsync(ex + " / Can not parse.");
                // Any other failure, such as a response without a parameter block, is logged and
                // then wrapped.
                throw new JigCustomException(ex);
            }
        }

        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            // The null-conditional compared with true skips logging when there is no command block
            // or no error code. Example: code 0x1F is logged as Diag Error Code:0x0000001f.
            if (resultMsgPack.CommandBlock?.ErrorCode.HasValue == true)
            {
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
        }

        /// <summary>
        /// MessagePackパケットパラメータクラス
        /// </summary>
        [MessagePack.MessagePackObjectAttribute]
        public sealed class ResponseParameter
        {
            /// <summary>
            /// カーネルメッセージログデータ
            /// </summary>
            [MessagePack.KeyAttribute("encryptedData")]
            public byte[] EncryptedData { get; set; }
        }

        /// <summary>
        /// MessagePackパケット要求コマンドブロッククラス
        /// </summary>
        [MessagePack.MessagePackObjectAttribute]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock
        {
        }

        /// <summary>
        /// MessagePackパケット応答コマンドブロッククラス
        /// </summary>
        [MessagePack.MessagePackObjectAttribute]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [MessagePack.KeyAttribute("parameter")]
            public ResponseParameter Parameter { get; set; }
        }
    }
}
