/*
 * Sets the drive fan duty from the first request entry, then polls the hardware condition once a
 * second on a background task until the reported fan duty equals the requested value or ten
 * seconds have passed. The task and its CancellationTokenSource are registered with JigTaskMonitor
 * before being awaited, and cancelling that token ends the loop at either of its checkpoints. A
 * missing reading, a non-numeric requested value or the timeout each end the task with an
 * exception, which the outer handler wraps in JigCustomException. The end is logged in every case.
 */
using LanteVo.Command.Diag;
using LanteVo.Common;
using static LanteVo.Common.JigJsonDrive;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteVo.Command.Drive
{
    class FanDuty : DriveBase
    {
        private const int JudgeLoopTimeOut = 10 * 1000;

        public FanDuty(DiagCommand diagCommand) : base(diagCommand) { }

        public async Task RequestAndResponse(Dictionary<string, JigJsonDrive.RequestFanDuty> reqData, Dictionary<string, ResponseData> resData)
        {
            var className = this.GetType().Name;
            var funcName = nameof(RequestAndResponse);
            JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} Start");

            try
            {
                // Only the first dictionary entry is used, both for the change request and, inside
                // the task, for the judge value. An empty dictionary makes First throw, and that
                // exception is wrapped below.
                var requestFanDuty = reqData.First().Value;
                await DiagIf.ChangeHardwareConditionFanDuty(requestFanDuty);

                //----------------------------------------------------------------------
                Task task;
                {
                    CancellationTokenSource cts = new CancellationTokenSource();
                    task = Task.Run(async () =>
                    {
                        JigJsonDrive.RequestFanDuty judgeRes = reqData.First().Value;

                        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();

                        // data keeps the last fan duty read so the timeout message can show it; it
                        // stays null, shown as an empty string, if no reading arrived.
                        uint? data = default;
                        bool isError = false;

                        do
                        {
                            // isError is reset on each pass so only the latest reading decides
                            // whether to loop again.
                            isError = false;

                            cts.Token.ThrowIfCancellationRequested();

                            // The timeout is tested at the top of each pass, so a failing run
                            // stops only after somewhat more than ten seconds, adding the last
                            // delay and GetHardwareCondition call.
                            if (stopwatch.ElapsedMilliseconds > JudgeLoopTimeOut)
                            {
                                var errorMessage = $"FanDuty setting value checked, but timeout error. timeout : {JudgeLoopTimeOut} ms";
                                JigLogManager.Instance.SetErrorAsync(errorMessage);
                                try
                                {
                                    throw new TimeoutException(errorMessage);
                                }
                                catch(Exception exception)
                                {
                                    JigCustomException customException = new JigCustomException(exception, JigCustomException.CommandType.CDB, JigCustomException.NgTypeIndex.CommandRetryTimeoutNg);
                                    customException.AddCommandName(JigNgDialogMsgMaker.Diag.GetCommandName(typeof(TransportDriveAtapiCommand)));
                                    customException.AddNgDialogIndividualMessage(JigNgDialogMsgMaker.Drive.CdbCommandName.Item1, JigNgDialogMsgMaker.Drive.CdbCommandName.Item2, true);
                                    var retMsg = JigNgDialogMsgMaker.Common.Timeout.Milliseconds(JudgeLoopTimeOut.ToString());
                                    customException.AddNgDialogIndividualMessage(retMsg.Item1, retMsg.Item2, true);
                                    var spec = JigNgDialogMsgMaker.Common.SpecJudge("Fan Duty", (data == null) ? string.Empty : data.Value.ToString(), judgeRes.FanDuty);
                                    customException.AddNgDialogIndividualMessage(spec.Item1, spec.Item2, true);
                                    throw customException;
                                }
                            }

                            var getHardwareConditionResp = await DiagIf.GetHardwareCondition();

                            if (getHardwareConditionResp.CurrentFanDuty != null)
                            {
                                var logInfo = string.Format("Fan Duty : {0}", getHardwareConditionResp.CurrentFanDuty.Value);
                                data = getHardwareConditionResp.CurrentFanDuty;
                                // An empty FanDuty only logs the reading and leaves isError false,
                                // so the loop ends after one pass. A value that does not parse as
                                // uint ends the task at once with FormatException instead of
                                // retrying; e.g. "50" is compared with the reading, while "50%"
                                // throws.
                                if (!string.IsNullOrEmpty(judgeRes.FanDuty))
                                {
                                    logInfo = logInfo + " / Judge : " + judgeRes.FanDuty;
                                    if (uint.TryParse(judgeRes.FanDuty, out var fanDutyValue))
                                    {
                                        if (fanDutyValue == getHardwareConditionResp.CurrentFanDuty.Value)
                                        {
                                            JigLogManager.Instance.SetInfoAsync("OK " + logInfo);
                                        }
                                        else
                                        {
                                            JigLogManager.Instance.SetErrorAsync("NG " + logInfo);
                                            isError = true;
                                        }
                                    }
                                    else
                                    {
                                        logInfo = $"Fan Duty Settings format error. " + logInfo;
                                        JigLogManager.Instance.SetErrorAsync(logInfo);
                                        throw new FormatException(logInfo);
                                    }
                                }
                                else
                                {
                                    JigLogManager.Instance.SetInfoAsync(logInfo);
                                }
                            }
                            else
                            {
                                // A response without CurrentFanDuty also ends the task at once,
                                // without waiting for the timeout.
                                var errorMessage = $"Get Hardware Condition is not exist \"FanDuty\".";
                                JigLogManager.Instance.SetErrorAsync(errorMessage);
                                throw new FormatException(errorMessage);
                            }

                            cts.Token.ThrowIfCancellationRequested();

                            // The delay runs after every pass, including a matching one, so even a
                            // first-try match returns about one second after the reading.
                            await Task.Delay(1000);
                        } while (isError);

                        return;
                    }, cts.Token);

                    // The task is registered with its token source and the class and method names
                    // before the await below collects its result or exception.
                    await JigTaskMonitor.AddTaskCancelToken(task, cts, className, funcName, true);
                }
                // Awaiting the task rethrows the exception it ended with, so timeout, format and
                // cancellation errors all reach the catch below.
                await task;
            }
            catch(Exception exception)
            {
                throw new JigCustomException(exception);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync($"{className}.{funcName} End");
            }
        }
    }
}
