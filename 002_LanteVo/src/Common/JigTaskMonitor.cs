/*
 * Keeps a watch list of running tasks, each with the CancellationTokenSource that stops it. Setup
 * must create the dictionary before AddTaskCancelToken or Run is used. Run is one long-lived loop
 * that wakes about once a second, adds elapsed time to each unfinished task, drops finished ones
 * and cancels those over the limit. ForceEnd and ForceExit only set flags that Run's next pass
 * acts on. All access to the dictionary and flags goes through one SemaphoreSlim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Threading;
using LanteVo.Common;
using System.Diagnostics;

namespace LanteVo.Common
{
    internal class JigTaskMonitor : IDisposable
    {
        private const int LoopTimeMilliseconds = 1000;
        private const int MaxLoopTimeMilliseconds = 72000000; // 20시간.

        /// <summary>
        /// Keyed by Task.Id. The tuple holds the task, its token source, the class and method names
        /// used in log lines, and whether the timeout applies.
        /// </summary>
        private static Dictionary<int, Tuple<Task, CancellationTokenSource, string, string, bool>> taskDic;
        private static SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        private static bool forceEnd = false;
        private static bool forceExit = false;

        public static async Task AddTaskCancelToken(Task task, CancellationTokenSource tokenSource, string baseClassName, string baseTaskName, bool isTimeout = true)
        {
            JigLogManager.Instance.SetTraceAsync("It was added to the watch list. / id : " + task.Id + " / base : " + baseClassName + "." + baseTaskName + "()");
            try
            {
                await semaphoreSlim.WaitAsync();

                // Registering the same task Id again replaces its entry instead of throwing.
                if (taskDic.ContainsKey(task.Id))
                {
                    taskDic[task.Id] = new Tuple<Task, CancellationTokenSource, string, string, bool>(task, tokenSource, baseClassName, baseTaskName, isTimeout);
                }
                else
                {
                    taskDic.Add(task.Id, new Tuple<Task, CancellationTokenSource, string, string, bool>(task, tokenSource, baseClassName, baseTaskName, isTimeout));
                }
            }
            catch (Exception ex)
            {
                JigCustomException customEx = new JigCustomException(ex);
                customEx.AddMessage("Failed to add cancel token.");
                throw customEx;
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        public static void Setup()
        {
            taskDic = new Dictionary<int, Tuple<Task, CancellationTokenSource, string, string, bool>>();
        }

        public static async Task Run()
        {
            List<int> removeId = new List<int>();
            // Accumulated running milliseconds per task Id; it lives only inside this call of Run.
            Dictionary<int, long> timeDic = new Dictionary<int, long>();
            Stopwatch stopwatch = new Stopwatch();

            int diffTime = 0;

            while (true)
            {
                removeId.Clear();
                stopwatch.Restart();
                // diffTime corrects drift: if a pass took 1015 ms, diffTime becomes -15 and the
                // next delay is 985 ms. Math.Max prevents a negative delay, which Task.Delay
                // rejects, or waits on forever for -1.
                await Task.Delay(Math.Max(0, LoopTimeMilliseconds + diffTime));
                diffTime += LoopTimeMilliseconds - (int)stopwatch.ElapsedMilliseconds;

                try
                {
                    await semaphoreSlim.WaitAsync();

                    foreach (var item in taskDic.Values)
                    {
                        var task = item.Item1;

                        // Each unfinished task gets this pass's elapsed time, about one second,
                        // added regardless of when it started; finished tasks are queued for
                        // removal.
                        if (task.IsCompleted == false)
                        {
                            if (timeDic.ContainsKey(task.Id))
                            {
                                timeDic[task.Id] += stopwatch.ElapsedMilliseconds;
                            }
                            else
                            {
                                timeDic.Add(task.Id, stopwatch.ElapsedMilliseconds);
                            }
                        }
                        else
                        {
                            removeId.Add(task.Id);
                        }
                    }

                    foreach (var time in timeDic)
                    {
                        var key = time.Key;
                        var value = time.Value;

                        if (taskDic.ContainsKey(key))
                        {
                            // The loop above put every unfinished task in timeDic and queued every
                            // finished one, so a forced end cancels the whole watch list.
                            if (forceEnd)
                            {
                                removeId.Add(key);
                                JigLogManager.Instance.SetWarnAsync("Application exit. Force termination of thread.");
                            }
                            else if (taskDic[key].Item5 && value > MaxLoopTimeMilliseconds)
                            {
                                // Reached only for entries registered with isTimeout true whose
                                // accumulated time exceeds the limit; the others run unbounded.
                                removeId.Add(key);
                                JigLogManager.Instance.SetWarnAsync($"Thread time out. Force termination of thread. Timeout : {value} ms");
                            }
                        }
                        else
                        {
                            JigLogManager.Instance.SetWarnAsync("Attempted to cancel, but the ID of the task could not be found.");
                        }
                    }

                    foreach (var id in removeId)
                    {
                        var source = taskDic[id].Item2;
                        var className = taskDic[id].Item3;
                        var taskName = taskDic[id].Item4;

                        // Cancel only signals the token, so the task stops only if its own code
                        // observes it. It leaves the watch list either way.
                        source.Cancel();

                        taskDic.Remove(id);
                        timeDic.Remove(id);

                        JigLogManager.Instance.SetTraceAsync("It was deleted from the watch list. / id : " + id + " / base : " + className + "." + taskName + "()");
                    }

                    // Clearing the flag makes ForceEnd act for one pass only. ForceExit also ends
                    // the loop, with the finally still releasing the semaphore.
                    if (forceEnd)
                    {
                        forceEnd = false;

                        if (forceExit)
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged, and the loop carries on with its next pass.
                    JigLogManager.Instance.SetErrorAsync("Task Monitor Error : " + ex.Message);
                }
                finally
                {
                    semaphoreSlim.Release();
                }
            }
        }

        /// <summary>
        /// Takes effect on Run's next pass rather than immediately, and the loop keeps running
        /// afterwards.
        /// </summary>
        public static async Task ForceEnd()
        {
            await semaphoreSlim.WaitAsync();
            forceEnd = true;
            semaphoreSlim.Release();
        }

        /// <summary>
        /// Same as ForceEnd, but Run also leaves its loop after that cancelling pass.
        /// </summary>
        public static async Task ForceExit()
        {
            await semaphoreSlim.WaitAsync();
            forceEnd = true;
            forceExit = true;
            semaphoreSlim.Release();
        }

        public void Dispose()
        {
            semaphoreSlim.Dispose();
        }
    }
}
