/*
 * Polls the device for kernel log data and saves the encrypted payload of each reply through
 * DiagOsLog. PollingRequestAndResponse starts GetOsLog, which sets IsLogGet and runs a background
 * loop that calls RequestAndResponse whenever PollingTime milliseconds have passed; each reply
 * goes through CreateRequestData and JudgeResponseData. StopRequestAndResponse clears IsLogGet,
 * waits for the loop to end and makes one last request so data produced after the final poll is
 * still saved.
 */
using MessagePack;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

using LanteVo.Common;
using static LanteVo.Common.JigJsonKernelDiag;
using LanteVo.Common.Log;
using System.Threading;


namespace LanteVo.Command.KernelDiag
{
    /// <summary>
    /// Kernel Message
    /// </summary>
    internal class GetKernelMessage : KernelDiagBase
    {
        /// <summary>
        /// Task of the running GetOsLog call; StopRequestAndResponse awaits it, so an error from
        /// the loop surfaces there.
        /// </summary>
        private Task logGet;

        public GetKernelMessage(KernelDiagCommand kernelDiagCommand) : base(kernelDiagCommand) => IsLogGet = false;

        /// <summary>
        /// Set by GetOsLog and cleared by StopRequestAndResponse while the polling loop reads it on
        /// another thread; clearing it is how the loop is told to finish.
        /// </summary>
        public bool IsLogGet { get; private set; }

        protected override RequestDataSetDelegate RequestDataSet => CreateRequestData;

        protected override ResponseDataSetDelegate ResponseDataSet => JudgeResponseData;

        /// <summary>
        /// KibanLog取得処理開始
        /// 非同期で呼ばれる
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        /// <returns></returns>
        public async Task PollingRequestAndResponse(RequestData reqData, ResponseData resData)
        {
            try
            {
                // Not awaited: GetOsLog runs synchronously up to its first await, by which point
                // IsLogGet is already true, and the returned task is kept for
                // StopRequestAndResponse. Exceptions raised later inside it are stored in that
                // task, not caught here.
                this.logGet = this.GetOsLog(reqData, resData);
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }


        /// <summary>
        /// KibanLog取得停止
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        /// <returns></returns>
        public async Task StopRequestAndResponse(RequestData reqData, ResponseData resData)
        {
            try
            {
                // If polling was never started or was already stopped, only a warning is logged
                // and no final request is sent.
                if (this.IsLogGet)
                {
                    this.IsLogGet = false;
                    // Waits until the loop has seen the cleared flag, including any request it has
                    // in flight, so the final request below does not overlap a polled one.
                    await this.logGet;

                    //最後に一回ログ取得
                    await this.RequestAndResponse(reqData, resData);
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
        /// OSログ取得
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="resData"></param>
        private async Task GetOsLog(RequestData reqData, ResponseData resData)
        {
            string taskName = this.GetType().FullName;
            string methodName = nameof(GetOsLog);

            try
            {
                CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
                // If this token is cancelled, the check inside the loop throws, and the await of
                // the task below rethrows, which is wrapped into a JigCustomException.
                cancelTokenSource.Token.ThrowIfCancellationRequested();

                this.IsLogGet = true;

                Stopwatch timer = new Stopwatch();
                timer = Stopwatch.StartNew();

                var task = Task.Run(async () =>
                {
                    while (this.IsLogGet)
                    {
                        // A null PollingTime makes the lifted comparison false, so no request is
                        // sent and the loop only idles. With PollingTime 500, a request goes out
                        // once more than 500 ms have passed since the timer last restarted.
                        if ((timer.ElapsedMilliseconds > reqData.PollingTime) && (reqData.PollingTime != null))
                        {
                            await this.RequestAndResponse(reqData, resData);
                            // Restarting after the request means each interval is measured from
                            // when the previous reply was handled, not from when it was sent.
                            timer.Restart();
                        }

                        cancelTokenSource.Token.ThrowIfCancellationRequested();
                        // A short yield between flag checks; its length bounds how quickly a stop
                        // is noticed.
                        await Task.Delay(1);
                    }
                }, cancelTokenSource.Token);

                // Registers the task and its token source under this class's full name and the
                // method name.
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, taskName, methodName);
                await task;
            }
            catch (Exception e)
            {
                throw new JigCustomException(e);
            }
        }

        /// <summary>
        /// 送信データパケット作成
        /// </summary>
        /// <param name="requestData"></param>
        /// <returns></returns>
        private byte[] CreateRequestData(RequestData requestData)
        {
            // The class name is sent as the command string, and CommandVersion must fit a uint or
            // Convert throws.
            string command = this.GetType().Name;
            var msgpackCmdBlock = new RequestMsgPackCmdBlock { Command = command, CommandVersion = Convert.ToUInt32(requestData.CommandVersion) };
            var msgPackData = CreateMessagePack(msgpackCmdBlock);

            return MessagePackSerializer.Serialize(msgPackData, MessagePack.Resolvers.ContractlessStandardResolverAllowPrivate.Instance);
        }

        /// <summary>
        /// 応答データ判定
        /// エラーの場合は、ErrorCode出力後、例外発生
        /// </summary>
        /// <param name="msgPack"></param>
        private void JudgeResponseData(byte[] msgPack, ResponseData responseData)
        {
            var resultMsgPack = new ResponseMessagePackData<ResponseMsgPackCmdBlock>();
            try
            {
                resultMsgPack = MessagePackSerializer.Deserialize<ResponseMessagePackData<ResponseMsgPackCmdBlock>>(msgPack, MessagePack.Resolvers.StandardResolverAllowPrivate.Instance);
                // コマンドブロック判定
                // エラーの場合は例外Throw
                JudgeDiagCommandResponseStatus(resultMsgPack.CommandBlock, responseData.Judge);

                // KibanLog吐き出し処理
                DiagOsLog.Instance.Save(resultMsgPack.CommandBlock.Parameter.EncryptedData);

            }
            catch (JigCustomException)
            {
                ErrorCodeOutput(resultMsgPack);

                // 判定処理は個別に記載
                throw;
            }
            catch (Exception ex)
            {
                ErrorCodeOutput(resultMsgPack);

                JigLogManager.Instance.SetErrorAsync($"{ex} / Can not parse.");

                // 判定処理は個別に記載
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Only the top-level code is logged here; no detail codes or dialog messages are added to
        /// the exception.
        /// </summary>
        private void ErrorCodeOutput(ResponseMessagePackData<ResponseMsgPackCmdBlock> resultMsgPack)
        {
            if (resultMsgPack.CommandBlock?.ErrorCode != null)
            {
                JigLogManager.Instance.SetErrorAsync("Diag Error Code:0x" + resultMsgPack.CommandBlock.ErrorCode.Value.ToString("x8"));
            }
        }

        #region private class / struct

        /// <summary>
        /// Parameter
        /// </summary>
        [MessagePackObject]
        public sealed class ResponseParameter
        {
            /// <summary>
            /// Passed to DiagOsLog as received; it is not decoded here.
            /// </summary>
            [Key("encryptedData")]
            public byte[] EncryptedData { get; set; }
        }

        [MessagePackObject]
        protected sealed class RequestMsgPackCmdBlock : RequestCommandBlock { }

        /// <summary>
        /// コマンドブロック
        /// </summary>
        [MessagePackObject]
        protected sealed class ResponseMsgPackCmdBlock : ResponseCommandBlock
        {
            [Key("parameter")]
            public ResponseParameter Parameter { get; set; }
        }

        #endregion private class / struct
    }
}
