/*
 * Runs Big Diag installation and inspection in parallel with preinstall image installation on the
 * same connection. Big Diag starts first. Its running status is polled every 500 ms until it
 * leaves "Running Installation", and an "Error" status aborts the sequence. Preinstall then
 * starts, and the method waits for both. The second variant also waits for Big Diag to leave
 * "Starting Big Diag" and then starts a background loop that fetches diag log messages about every
 * 10 s under the shared semaphore until StopDiagLog clears the loop flag.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

using LanteVo.Common;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MessagePack;
using MessagePack.Resolvers;
using static LanteVo.Common.JigJsonSmallDiag;

namespace LanteVo.Command.SmallDiag
{
    /// <summary>
    /// StartBigDiagAndPreinstallImageコマンドのクラス
    /// </summary>
    internal class StartBigDiagAndPreinstallImage : SmallDiagBase
    {
        /// <summary>
        /// These strings are compared with the Big Diag command's GetRunningStatus using exact,
        /// case-sensitive equality.
        /// </summary>
        private const string RunningStatusInstallation = "Running Installation";
        private const string StartingStatusBigDiag = "Starting Big Diag";

        private const string RunningStatusInspection = "Running Inspection";
        private const string RunningStatusFinished = "Finished";
        private const string RunningStatusError = "Error";

        /// <summary>
        /// Holds the background diag-log loop.
        /// </summary>
        Task getDiagLogTask = null;
        /// <summary>
        /// The diag-log loop runs while this is true; StopDiagLog sets it to false.
        /// </summary>
        private bool isLoopGetDiagLog;


        /// <summary>
        /// This class runs other commands and never calls RequestAndResponse itself, so both
        /// getters throw.
        /// </summary>
        protected override RequestDataSetDelegate RequestDataSet { get { throw new NotSupportedException(); } }
        protected override ResponseDataSetDelegate ResponseDataSet { get { throw new NotSupportedException(); } }

        #region プロパティ
        /// <summary>
        /// SmallDiagCommand
        /// </summary>
        public StartBigDiagAndPreinstallImage(SmallDiagCommand smallDiagCommand) : base(smallDiagCommand) { }


        #endregion

        public async Task StartBigDiagAndPreinstallImageRequestAndResponse(RequestData reqData, ResponseData resData)
        {
            string className = GetType().Name;
            string funcName = "StartBigDiagAndPreinstallImageRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                StartBigDiagInstallationAndInspection startBigDiagCmd = new StartBigDiagInstallationAndInspection(SmallDiagCommand);
                StartPreinstallImageInstallation startPreinstallCmd = new StartPreinstallImageInstallation(SmallDiagCommand);

                // A separate response carrying only the caller's Judge is shared by both
                // subcommands; resData itself is used only for the shutdown decision.
                ResponseData response = new ResponseData
                {
                    Judge = resData.Judge
                };

                // Started but not awaited, so Big Diag runs while the loop below watches its
                // status.
                Task bigDiagTask = startBigDiagCmd.StartBigDiagInstallationAndInspectionRequestAndResponse(reqData, response);

                // GetResult がもらえれば RunningStatus を受け取れるが、await してしまう。

                // Running InstallationであればPreinstallを待たせる。（途中はError）
                // Running Installation の更新を確認するまで待つ
                while (startBigDiagCmd.GetRunningStatus == RunningStatusInstallation || string.IsNullOrEmpty(startBigDiagCmd.GetRunningStatus))
                {
                    // Loops while the status is still empty or "Running Installation". Any other
                    // value, such as "Starting Big Diag", ends the wait.
                    await Task.Delay(500);
                }

                // Only the exact status "Error" stops the sequence before preinstall starts.
                if (startBigDiagCmd.GetRunningStatus == RunningStatusError)
                {
                    var errorMsg = "Big Diag installation error occur. Stop parallel running with Preinstall.";
                    JigLogManager.Instance.SetErrorAsync(errorMsg);
                    throw new Exception(errorMsg);
                }

                JigLogManager.Instance.SetInfoAsync("Start Preinstall Image Installation.");

                Task preinstallTask = startPreinstallCmd.StartPreinstallImageInstallationRequestAndResponse(reqData, response);

                // Waits for both commands; if either fails, its exception comes out here and goes
                // to the shutdown handling.
                await Task.WhenAll(bigDiagTask, preinstallTask);

            }
            catch (Exception ex)
            {
                // A failure in either command may trigger ShutdownOnError before it is wrapped.
                await ShutdownOnError(resData);
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }

        public async Task StartBigDiagAndPreinstallImageAndDiagLogRequestAndResponse(RequestData reqData, ResponseData resData)
        {
            string className = GetType().Name;
            string funcName = "StartBigDiagAndPreinstallImageAndDiagLogRequestAndResponse";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                StartBigDiagInstallationAndInspection startBigDiagCmd = new StartBigDiagInstallationAndInspection(SmallDiagCommand);
                StartPreinstallImageInstallation startPreinstallCmd = new StartPreinstallImageInstallation(SmallDiagCommand);
                GetDiagLogMessage getDiagLogCmd = new GetDiagLogMessage(SmallDiagCommand);

                ResponseData response = new ResponseData
                {
                    Judge = resData.Judge
                };

                // Same start as the method above: Big Diag begins first and runs in the
                // background.
                Task bigDiagTask = startBigDiagCmd.StartBigDiagInstallationAndInspectionRequestAndResponse(reqData, response);

                // GetResult がもらえれば RunningStatus を受け取れるが、await してしまう。

                // Running InstallationであればPreinstallを待たせる。（途中はError）
                // Running Installation の更新を確認するまで待つ
                while (startBigDiagCmd.GetRunningStatus == RunningStatusInstallation || string.IsNullOrEmpty(startBigDiagCmd.GetRunningStatus))
                {
                    await Task.Delay(500);
                }

                if (startBigDiagCmd.GetRunningStatus == RunningStatusError)
                {
                    var errorMsg = "Big Diag installation error occur. Stop parallel running with Preinstall.";
                    JigLogManager.Instance.SetErrorAsync(errorMsg);
                    throw new Exception(errorMsg);
                }

                JigLogManager.Instance.SetInfoAsync("Start Preinstall Image Installation.");
                Task preinstallTask = startPreinstallCmd.StartPreinstallImageInstallationRequestAndResponse(reqData, response);


                // This second wait starts after preinstall has been launched, so the log loop only
                // begins once Big Diag has moved past "Starting Big Diag".
                while (startBigDiagCmd.GetRunningStatus == StartingStatusBigDiag)
                {
                    await Task.Delay(500);
                }

                var cts = new CancellationTokenSource();

                // Set before the loop task starts so the loop runs at least once.
                isLoopGetDiagLog = true;

                // Not awaited. The method returns when Big Diag and preinstall finish, while this
                // loop keeps running until StopDiagLog.
                getDiagLogTask = Task.Run(async () =>
                {
                    JigLogManager.Instance.SetInfoAsync("Start Loop GetDiagLogMessage.");

                    int waitTimeMs = 10000;
                    // The 10000 / 500 = 20 waits of 500 ms give about 10 s between log requests,
                    // with the token checked every half second.
                    int intervalMs = 500;

                    while (isLoopGetDiagLog)
                    {
                        try
                        {
                            // The shared semaphore is held for the whole request and reply, so
                            // only one holder uses it at a time.
                            await semaphore.WaitAsync();

                            // An exception from the log request leaves the loop and ends this
                            // background task.
                            await getDiagLogCmd.RequestAndResponse(reqData, response);
                        }
                        finally
                        {
                            semaphore.Release();
                        }

                        for (int i = 0; i < waitTimeMs / intervalMs; i++)
                        {
                            cts.Token.ThrowIfCancellationRequested();
                            await Task.Delay(intervalMs);
                        }
                    }

                    JigLogManager.Instance.SetInfoAsync("End Loop GetDiagLogMessage.");


                }, cts.Token);

                // Only Big Diag and preinstall are awaited; the diag-log task is not part of this
                // wait.
                await Task.WhenAll(bigDiagTask, preinstallTask);
            }
            catch (Exception ex)
            {
                await ShutdownOnError(resData);
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }


        }

        /// <summary>
        /// 該当変数を停止させる。
        /// </summary>
        public async Task StopDiagLog(NonRequestData req, NonResponseData res)
        {
            string className = GetType().Name;
            string funcName = "StopDiagLog";
            JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");

            try
            {
                // The loop reads the flag only after its current request and 10 s wait, so it can
                // take about 10 s plus one request to stop.
                isLoopGetDiagLog = false;

                // Gives the async method something to await; it adds no delay.
                await Task.Delay(0);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
            }
        }


    }
}
