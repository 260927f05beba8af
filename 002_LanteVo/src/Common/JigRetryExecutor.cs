/*
 * Runs a caller's action and, when it throws, runs it again while a predicate accepts the
 * exception and a budget of retries or elapsed milliseconds remains. Otherwise the last exception
 * goes to an error callback and the method returns normally. A null budget retries without limit,
 * attempts follow one another with no wait, and null callbacks default to ignoring the error and
 * to retrying every exception. The synchronous method loops on the caller's thread. Each async
 * method runs its loop in Task.Run under a new CancellationTokenSource, registers the task and
 * source with JigTaskMonitor under a label naming the action's class and method, then awaits the
 * task.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LanteVo.Common
{
    /// <summary>
    /// 例外が発生した場合に指定回数リトライする
    /// </summary>
    internal static class JigRetryExecutor
    {

        /// <summary>
        /// リトライ回数で指定する同期Method<br/>
        /// retryCount で指定した回数までリトライする。<br/>
        /// </summary>
        /// <param name="onAction">実行メソッド</param>
        /// <param name="onError">例外発生時メソッド</param>
        /// <param name="exception">リトライさせたい特定のExceptionを指定する</param>
        /// <param name="retryCount">リトライ回数指定</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static void RetryCountDesignationError(Action onAction,
                                                      Action<Exception> onError,
                                                      Func<Exception, bool> exception,
                                                      uint? retryCount)
        {
            // Used only to build the Start and End log lines, which are written on each failure.
            const string className = nameof(JigRetryExecutor);
            const string funcName = nameof(RetryCountDesignationError);

            // With the default callback, a final failure becomes a silent return.
            if (onError == null)
            {
                onError = (ex) => { return; };
            }
            // The default predicate treats every exception as retryable, so with a budget every
            // failure uses up one retry.
            if (exception == null)
            {
                exception = (ex) => { return true; };
            }

            // Counts failures so far, which allows retryCount plus one attempts. Example with
            // retryCount 2: failures that see count 0 and 1 retry, and the third sees 2 and goes
            // to onError. With retryCount 0 the first failure goes straight to onError.
            uint count = 0;

            while (true)
            {
                try
                {
                    onAction.Invoke();
                    break;
                }
                catch (Exception ex)
                {
                    // This runs inside the catch, so Start is logged once per failed attempt, not
                    // once per call.
                    JigLogManager.Instance.SetInfoAsync(className + '.' + funcName + " Start");
                    if (exception(ex))
                    {
                        if (!retryCount.HasValue)
                        {
                            // With no limit, an exception that keeps matching loops forever on the
                            // calling thread.
                            JigLogManager.Instance.SetErrorAsync("Infinite Retry Execute.");
                            continue;
                        }
                        if (count++ < retryCount.Value)
                        {
                            JigLogManager.Instance.SetErrorAsync($"{count} Retry Execute now. Max retry is : {retryCount}");
                            continue;
                        }
                    }
                    // Reached when the predicate rejects the exception or the budget is spent; the
                    // exception is handed over, not rethrown.
                    onError(ex);
                    JigLogManager.Instance.SetInfoAsync(className + '.' + funcName + " End");
                    break;
                }
            }
        }

        /// <summary>
        /// リトライ回数で指定する非同期Method<br/>
        /// retryCount で指定した回数までリトライする。<br/>
        /// </summary>
        /// <param name="onAction">実行メソッド</param>
        /// <param name="onError">例外発生時メソッド</param>
        /// <param name="exception">リトライさせたい特定のExceptionを指定する</param>
        /// <param name="retryCount">リトライ回数指定</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static async Task RetryCountDesignationErrorAsync(Func<Task> onAction,
                                                                 Action<Exception> onError,
                                                                 Func<Exception, bool> exception,
                                                                 uint? retryCount)
        {
            const string className = nameof(JigRetryExecutor);
            const string funcName = nameof(RetryCountDesignationErrorAsync);

            if (onError == null)
            {
                onError = (ex) => { return; };
            }
            if (exception == null)
            {
                exception = (ex) => { return true; };
            }

            uint count = 0;

            //Add TaskMoniter
            var cancelTokenSource = new CancellationTokenSource();
            cancelTokenSource.Token.ThrowIfCancellationRequested();
            // A closure's class is nested in the caller's class; a static method or a lambda of a
            // top-level class has no such outer class, so its declaring class is named.
            var sourceClass = (onAction.Target?.GetType().ReflectedType ?? onAction.Method.DeclaringType).Name;
            // Takes the text between the first '<' and the next '>' of the delegate's method name.
            // For a lambda, this text is the name of the method that wrote the lambda; a plain
            // method name yields an empty string.
            var sourceMethod = Regex.Match(onAction.Method.Name, @"(?<=\<).*?(?=\>)").Value; //リフレクションで元メソッド名を取得

            // Because the token is passed to Task.Run, a source cancelled before the task starts
            // leaves the task cancelled without any attempt.
            var task = Task.Run(async () =>
            {
                while (true)
                {
                    // Checked before each attempt. Once the source is cancelled, the next
                    // iteration throws OperationCanceledException out of the task: a running
                    // attempt finishes, but no further retry starts, and awaiting the task raises
                    // the cancellation.
                    cancelTokenSource.Token.ThrowIfCancellationRequested();
                    try
                    {
                        await onAction.Invoke();
                        break;
                    }
                    catch (Exception ex)
                    {
                        JigLogManager.Instance.SetInfoAsync(className + '.' + funcName + " Start");
                        if (exception(ex))
                        {
                            if (!retryCount.HasValue)
                            {
                                JigLogManager.Instance.SetErrorAsync("Infinite Retry Execute.");
                                continue;
                            }
                            if (count++ < retryCount.Value)
                            {
                                JigLogManager.Instance.SetErrorAsync($"{count} Retry Execute now. Max retry is : {retryCount}");
                                // Unlike the synchronous form, this also logs the failing
                                // exception's message at debug level on each retry.
                                JigLogManager.Instance.SetDebugAsync($"Exception message \"{ex.Message}\"");
                                continue;
                            }
                        }
                        onError(ex);
                        JigLogManager.Instance.SetInfoAsync(className + '.' + funcName + " End");
                        break;
                    }
                }
            }, cancelTokenSource.Token);
            // Registration happens after the task has started, so the action may already be
            // running or finished. The label pairs the executor's full type name with the action's
            // class, and this method's name with the extracted caller name.
            await JigTaskMonitor.AddTaskCancelToken(
                task,
                cancelTokenSource,
                typeof(JigRetryExecutor).FullName + "(" + sourceClass + ")",
                nameof(RetryCountDesignationErrorAsync) + "(" + sourceMethod + ")",
                false
                );
            // Anything the predicate or onError throws, or a cancellation, surfaces here;
            // exceptions from the action itself do not.
            await task;
        }

        /// <summary>
        /// リトライ回数で指定する非同期(Exception拡張版)Method<br/>
        /// retryCount で指定した回数までリトライする。<br/>
        /// </summary>
        /// <param name="onAction">実行メソッド</param>
        /// <param name="onError">例外発生時メソッド</param>
        /// <param name="exception">リトライさせたい特定のExceptionを指定する</param>
        /// <param name="retryCount">リトライ回数指定</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static async Task RetryCountDesignationErrorExAsync(
            Func<Task> onAction,
            Action<Exception> onError,
            Func<Exception, Task<bool>> exception,
            uint? retryCount)
        {
            const string className = nameof(JigRetryExecutor);
            const string funcName = nameof(RetryCountDesignationErrorExAsync);

            if (onError == null)
            {
                onError = (ex) => { return; };
            }
            if (exception == null)
            {
                // The default predicate completes at once with true, so every exception is
                // retried.
                exception = async (ex) => { await Task.Delay(0); return true; };
            }

            uint count = 0;

            //Add TaskMoniter
            var cancelTokenSource = new CancellationTokenSource();
            cancelTokenSource.Token.ThrowIfCancellationRequested();
            var sourceClass = (onAction.Target?.GetType().ReflectedType ?? onAction.Method.DeclaringType).Name;
            var sourceMethod = Regex.Match(onAction.Method.Name, @"(?<=\<).*?(?=\>)").Value; //リフレクションで元メソッド名を取得

            var task = Task.Run(async () =>
            {
                // Holds the last failure. The loop is left by break only after the catch has run,
                // so this is assigned when onError reads it.
                Exception excepts;
                while (true)
                {
                    cancelTokenSource.Token.ThrowIfCancellationRequested();
                    try
                    {
                        await onAction.Invoke();
                        // Returning here skips the onError call after the loop.
                        return;
                    }
                    catch (Exception ex)
                    {
                        excepts = ex;
                    }
                    var excepttion = excepts;
                    JigLogManager.Instance.SetInfoAsync(className + '.' + funcName + " Start");
                    // The predicate is awaited after the catch block has ended, using the captured
                    // exception.
                    if (await exception(excepttion))
                    {
                        if (!retryCount.HasValue)
                        {
                            JigLogManager.Instance.SetErrorAsync("Infinite Retry Execute.");
                            continue;
                        }
                        // Same limit as the other count-based forms, written the other way round.
                        // With retryCount 1, the first failure sees 0 and retries, and the second
                        // sees 1 and breaks to onError.
                        if (count++ >= retryCount.Value)
                        {
                            break;
                        }
                        JigLogManager.Instance.SetErrorAsync($"{count} Retry Execute now. Max retry is : {retryCount}");
                        JigLogManager.Instance.SetDebugAsync($"Exception message \"{excepttion.Message}\"");
                        continue;
                    }
                    else
                    {
                        // A rejected exception skips retrying and goes straight to onError.
                        break;
                    }
                }
                // Runs after the loop both for a spent budget and for a rejected exception.
                onError(excepts);
                JigLogManager.Instance.SetInfoAsync(className + '.' + funcName + " End");
            }, cancelTokenSource.Token);
            await JigTaskMonitor.AddTaskCancelToken(
                task,
                cancelTokenSource,
                typeof(JigRetryExecutor).FullName + "(" + sourceClass + ")",
                nameof(RetryCountDesignationErrorExAsync) + "(" + sourceMethod + ")",
                false
                );
            await task;
        }

        /// <summary>
        /// 時間で指定する非同期Method<br/>
        /// retryTime で指定したms時間でリトライが終了する。<br/>
        /// ※ retryTimeの時間よりonAction処理時間がかかる時も想定しておく
        /// </summary>
        /// <param name="onAction">実行メソッド</param>
        /// <param name="onError">例外発生時メソッド</param>
        /// <param name="exception">リトライさせたい特定のExceptionを指定する</param>
        /// <param name="retryTime">リトライ時間指定(msec)</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static async Task RetryTimeDesignationErrorAsync(
            Func<Task> onAction,
            Action<Exception> onError,
            Func<Exception, bool> exception,
            long? retryTime)
        {
            const string className = nameof(JigRetryExecutor);
            const string funcName = nameof(RetryTimeDesignationErrorAsync);

            if (onError == null)
            {
                onError = (ex) => { return; };
            }
            if (exception == null)
            {
                exception = (ex) => { return true; };
            }

            // The timer starts before the task is queued, so scheduling time and each attempt's
            // duration count against retryTime.
            var timer = Stopwatch.StartNew();

            //Add TaskMoniter
            var cancelTokenSource = new CancellationTokenSource();
            cancelTokenSource.Token.ThrowIfCancellationRequested();
            var sourceClass = (onAction.Target?.GetType().ReflectedType ?? onAction.Method.DeclaringType).Name;
            var sourceMethod = Regex.Match(onAction.Method.Name, @"(?<=\<).*?(?=\>)").Value; //リフレクションで元メソッド名を取得

            //ログの重複を防ぐ為のチェッカー
            var writeLog = true;

            var task = Task.Run(async () =>
            {
                while (true)
                {
                    cancelTokenSource.Token.ThrowIfCancellationRequested();
                    try
                    {
                        await onAction.Invoke();
                        break;
                    }
                    catch (Exception ex)
                    {
                        // writeLog changes only in the unlimited case. There Start is logged for
                        // the first failure only; in the timed case it is logged for every
                        // failure.
                        if (writeLog)
                        {
                            JigLogManager.Instance.SetInfoAsync(className + '.' + funcName + " Start");
                        }

                        if (exception(ex))
                        {
                            if (!retryTime.HasValue)
                            {
                                if (writeLog)
                                {
                                    JigLogManager.Instance.SetErrorAsync("Infinite Time Retry Execute.");
                                }
                                writeLog = false;
                                continue;
                            }
                            // The deadline is checked only when a failure arrives, and an attempt
                            // is never cut short. Example with retryTime 1000: failures at 200 ms
                            // and 600 ms retry, while one at 1100 ms goes to onError, even if that
                            // attempt began before 1000 ms. A retryTime of zero or less sends the
                            // first failure to onError.
                            if (timer.ElapsedMilliseconds < retryTime.Value)
                            {
                                JigLogManager.Instance.SetErrorAsync($"{timer.ElapsedMilliseconds} ms Time Retry Execute now. Max time retry is : {retryTime} ms");
                                JigLogManager.Instance.SetDebugAsync($"Exception message \"{ex.Message}\"");
                                continue;
                            }
                        }
                        onError(ex);
                        JigLogManager.Instance.SetInfoAsync(className + '.' + funcName + " End");
                        break;
                    }
                }
            }, cancelTokenSource.Token);
            await JigTaskMonitor.AddTaskCancelToken(
                task,
                cancelTokenSource,
                typeof(JigRetryExecutor).FullName + "(" + sourceClass + ")",
                nameof(RetryTimeDesignationErrorAsync) + "(" + sourceMethod + ")",
                false
                );
            await task;
        }
    }
}
