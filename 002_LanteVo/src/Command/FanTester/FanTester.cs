/*
 * Reads a fan tester's ADC over FanTesterCommand by sending "adc read <channel>" and parsing the
 * last line of each reply as an integer. AdcRead takes a fixed number of readings, checks each
 * against the Min/Max limits and the allowed drift from the previous run, and retries within a
 * shared budget. AdcReadStart instead runs an unchecked logging loop in the background until
 * AdcReadStop clears IsStartAdcReadTask and awaits AdcReadTask. Both readers stop any running loop
 * first, and PrevAd carries the final AdcRead value into the next AdcRead's drift check.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonFanTester;

namespace LanteVo.Command.FanTester
{
    /// <summary>
    /// Fan tester.
    /// </summary>
    internal class FanTester
    {
        /// <summary>
        /// Adc read command.
        /// </summary>
        private const string AdcReadCommand = "adc read ";

        /// <summary>
        /// Constructor.
        /// </summary>
        public FanTester(FanTesterCommand fanTester)
        {
            FanTesterCommand = fanTester;
        }

        /// <summary>
        /// Fan tester command.
        /// </summary>
        private FanTesterCommand FanTesterCommand { get; set; }

        /// <summary>
        /// Adc read loop task.
        /// </summary>
        private Task AdcReadTask { get; set; }

        /// <summary>
        /// Is start adc read loop task flag.
        /// </summary>
        private bool IsStartAdcReadTask { get; set; }

        /// <summary>
        /// Last adc value of the previous execution.
        /// </summary>
        private int? PrevAd { get; set; }

        /// <summary>
        /// Connect
        /// </summary>
        public async Task Connect(NonRequestData req, NonResponseData res)
        {
            try { await FanTesterCommand.Connect(); }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        /// <summary>
        /// Disconnect
        /// </summary>
        public async Task Disconnect(NonRequestData req, NonResponseData res)
        {
            try { await FanTesterCommand.Disconnect(); }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }

        /// <summary>
        /// Adc read command.
        /// </summary>
        public async Task AdcRead(AdcReadRequestData req, AdcReadResponseData res)
        {
            try
            {
                // The command text comes from Channel. Reading Channel or ExecuteNum through
                // .Value throws when they are absent, and that exception is wrapped at the end.
                string command = AdcReadCommand + req.Channel;
                int loopTimeMs = 1000;
                int executeNum = req.ExecuteNum.Value;
                int channel = req.Channel.Value;
                int maxRetry = (Int32)req.RetryNum;
                int retryWaitMs = (Int32)req.RetryWaitMs;
                int retryCount = 0;
                string message = string.Empty;

                // The retry budget is counted across all executeNum readings, not per reading.
                // With maxRetry 2, the first two failed reads wait and retry, and the third
                // failure throws with an "NG" message.
                Func<Task> retryOrThrow = async () =>
                {
                    if (retryCount >= maxRetry)
                    {
                        message = "NG " + message;
                        JigLogManager.Instance.SetErrorAsync(message);
                        throw new ArgumentException(message);
                    }
                    message = $"Retry {++retryCount} " + message;
                    JigLogManager.Instance.SetWarnAsync(message);
                    await Task.Delay(retryWaitMs);
                };

                FanTesterCommand.ThrowIfSerialNotOpened();

                // A running background loop is stopped before this method sends its own commands
                // over the same FanTesterCommand.
                if (AdcReadTask != null || IsStartAdcReadTask)
                {
                    JigLogManager.Instance.SetWarnAsync("Adc read loop task has already started. Force stop.");
                    await AdcReadStop(new NonRequestData(), new NonResponseData());
                }

                JigLogManager.Instance.SetInfoAsync("adc channel : " + channel + " / ExecuteNum : " + executeNum + " / Loop Time : " + loopTimeMs + " ms / RetryNum : " + maxRetry + " / Retry Time : " + retryWaitMs);

                // Judge invalid settings.
                if ((res.PrevMinDiff.HasValue || res.PrevMaxDiff.HasValue) && !PrevAd.HasValue)
                {
                    message = "PrevAd is not set. Please execute as usual at first.";
                    JigLogManager.Instance.SetErrorAsync(message);
                    throw new ArgumentException(message);
                }

                for (int i = 0; i < executeNum; i++) // Execute number of times.
                {
                    int judgeAd;
                    while (true)
                    {
                        FanTesterCommand.Write(command); // Write Now.
                        var commandResult = await FanTesterCommand.Read(".*");
                        // Only the last non-empty line of the reply is used. A reply that is not
                        // numeric makes int.Parse throw, which ends the run without a retry.
                        string latestString = commandResult.Split(new string[] { "\r", "\n" }, System.StringSplitOptions.RemoveEmptyEntries).Last();

                        judgeAd = int.Parse(latestString);

                        string maxAd = res.Max.HasValue ? res.Max.ToString() : "-";
                        string minAd = res.Min.HasValue ? res.Min.ToString() : "-";

                        message = $"[FAN AD] {judgeAd} [Min:{minAd} Max:{maxAd}]";

                        // execute a re-test when a value is out from the allowable value.
                        if ((res.Min.HasValue && judgeAd < res.Min) || (res.Max.HasValue && judgeAd > res.Max))
                        {
                            await retryOrThrow();
                            continue;
                        }

                        if (res.PrevMinDiff.HasValue || res.PrevMaxDiff.HasValue)
                        {
                            message += $" [PrevAdDiff:{PrevAd.Value - judgeAd} PrevMinDiff:{res.PrevMinDiff} PrevMaxDiff:{res.PrevMaxDiff}]";
                        }

                        // execute a re-test when a value is out from the allowable previous diff.
                        if ((res.PrevMinDiff.HasValue && PrevAd.Value - judgeAd < res.PrevMinDiff)
                            || (res.PrevMaxDiff.HasValue && PrevAd.Value - judgeAd > res.PrevMaxDiff))
                        {
                            await retryOrThrow();
                            continue;
                        }
                        break;
                    }

                    JigLogManager.Instance.SetInfoAsync("OK " + message);
                    // The pause follows every accepted reading, including the last one.
                    await Task.Delay(loopTimeMs);

                    // PrevAd is updated only from the final accepted reading, so a run that throws
                    // leaves the earlier value in place.
                    if (executeNum == i + 1) { PrevAd = judgeAd; }
                }
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Adc read start command.
        /// </summary>
        public async Task AdcReadStart(AdcReadRequestData req, NonResponseData res)
        {
            try
            {
                string command = AdcReadCommand + req.Channel;
                int loopTimeMs = 1000;
                int executeNum = req.ExecuteNum.Value;
                int channel = req.Channel.Value;

                FanTesterCommand.ThrowIfSerialNotOpened();

                if (AdcReadTask != null || IsStartAdcReadTask)
                {
                    JigLogManager.Instance.SetWarnAsync("Adc read loop task has already started. Force stop.");
                    await AdcReadStop(new NonRequestData(), res);
                }

                JigLogManager.Instance.SetInfoAsync("adc channel : " + channel + " / ExecuteNum : " + executeNum + " / Loop Time : " + loopTimeMs + " ms");

                // The flag is set before the task starts, so the loop condition is already true on
                // its first check.
                IsStartAdcReadTask = true;

                var cts = new CancellationTokenSource();
                AdcReadTask = Task.Run(async () =>
                {
                    try
                    {
                        // The flag is checked only between passes. After a stop, the current set
                        // of executeNum reads finishes and then the delay runs before the loop
                        // exits.
                        while (IsStartAdcReadTask)
                        {
                            for (int i = 0; i < executeNum; i++) // Execute number of times.
                            {
                                FanTesterCommand.Write(command); // Write Now.
                                var commandResult = await FanTesterCommand.Read(".*");
                                var commandResultArray = commandResult.Split(new string[] { "\r", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);

                                JigLogManager.Instance.SetInfoAsync("[FAN AD] " + commandResultArray.Last());
                            }
                            // The delay can also end through the token, which is registered with
                            // JigTaskMonitor below.
                            await Task.Delay(loopTimeMs, cts.Token);
                        }
                        JigLogManager.Instance.SetDebugAsync("Adc read task finished.");
                    }
                    catch
                    {
                        JigLogManager.Instance.SetErrorAsync("Adc read task error finished.");
                    }
                }, cts.Token);

                // The task and its CancellationTokenSource are handed to JigTaskMonitor under this
                // class and method name.
                await JigTaskMonitor.AddTaskCancelToken(AdcReadTask, cts, GetType().FullName, nameof(AdcReadStart));
            }
            catch (Exception ex) { throw new JigCustomException(ex); }
        }
        /// <summary>
        /// Adc read stop command.
        /// </summary>
        /// <param name="req"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public async Task AdcReadStop(NonRequestData req, NonResponseData res)
        {
            try
            {
                // A stop with nothing running only logs a warning and still runs the steps below.
                if (AdcReadTask == null || !IsStartAdcReadTask)
                {
                    JigLogManager.Instance.SetWarnAsync("Adc read loop task has not started.");
                }
                IsStartAdcReadTask = false;
                // Awaiting lets the loop finish its current pass before this method returns.
                if (AdcReadTask != null) { await AdcReadTask; }
            }
            catch
            {
                JigLogManager.Instance.SetErrorAsync("Adc read Command End Error.");
            }
            finally
            {
                // The task is cleared even after an error, so the next start does not see a stale
                // task.
                AdcReadTask = null;
            }
        }
    }
}
