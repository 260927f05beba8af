/*
 * Checks whether the robot's IP tester identifies the unit as a console or an Eiger test kit, and
 * compares that with the model stored for the inspection. After rejecting an unset model, it
 * raises IpTestkitRequest. It then polls the IpConsole and IpTestkit bits through JigRetryExecutor
 * on a task registered with JigTaskMonitor, and rejects the unit when the detected and stored
 * models differ. IpTestkitRequest is lowered again in the finally block, and failures are rethrown
 * as JigCustomException.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonPlc;
using System;
using System.Threading;
using System.Threading.Tasks;
using StoreCmdResponse = LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Plc
{
    /// <summary>
    /// 家電検査対応。
    /// テストキットIPテスターからのリクエストを処理する。
    /// </summary>
    internal class RoboTestkitIP : RoboBase
    {
        #region constructor

        public RoboTestkitIP(PlcCommand plc) : base(plc)
        {
        }

        #endregion

        #region StartTestkitIP

        /// <summary>
        /// テストキットIPテストの開始処理。
        /// ロボットが判別したコンソール/テストキットの結果と、
        /// 入力されたモデル情報とを照合する。
        /// </summary>
        /// <param name="req">空のリクエストデータ</param>
        /// <param name="res">空のレスポンスデータ</param>
        /// <returns>処理結果</returns>
        public async Task StartTestkitIP(NonRequestData req, NonResponseData res)
        {
            try
            {
                //Kibana等に入力されたモデル情報を取得
                var model = StoreCmdResponse.Common.ModelInfo.Data;
                // Model.Unknown means no model was entered, so the test stops before the request
                // signal is raised.
                if (model == StoreCmdResponse.Common.Model.Unknown)
                {
                    JigLogManager.Instance.SetErrorAsync("Model information is not set from Kibana ID.");
                    throw new ArgumentNullException("Model information is not set from Kibana ID.");
                }

                JigLogManager.Instance.SetInfoAsync("Model information : " + model.ToString());

                // Only EigerTestKit maps to "EigerTestkit", and every other model is expected to
                // be seen as "Console". For example, a stored EigerTestKit with IpConsole on gives
                // the result "Console" and is rejected below.
                string modelStr = model == StoreCmdResponse.Common.Model.EigerTestKit ? "EigerTestkit" : "Console";
                // result stays empty until the poll sees a signal, and the lambda sets it through
                // the captured variable.
                string result = string.Empty;

                //テストキットIPテストの開始信号をOn
                await Write(ControlName.IpTestkitRequest.ToString(), 1);

                // The source is not cancelled here. It goes to JigTaskMonitor together with the
                // task, and the poll checks its token at the top of each pass.
                CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
                cancelTokenSource.Token.ThrowIfCancellationRequested();

                var task = JigRetryExecutor.RetryCountDesignationErrorAsync(async () =>
                {
                    // No timeout here: the poll repeats every second until one signal turns on,
                    // until both are on, which throws, or until the inspection is stopped.
                    while (true)
                    {
                        cancelTokenSource.Token.ThrowIfCancellationRequested();

                        //コンソール/テストキットどちらが動いているかをチェック
                        bool isConsole = await ReadBitOffset(ControlName.IpConsole.ToString(), true, 4, 0);
                        bool isTestkit = await ReadBitOffset(ControlName.IpTestkit.ToString(), true, 4, 0);
                        JigLogManager.Instance.SetInfoAsync(string.Format("\"{0}\": {1}, \"{2}\": {3}"
                            , ControlName.IpConsole.ToString(), Convert.ToInt32(isConsole), ControlName.IpTestkit.ToString(), Convert.ToInt32(isTestkit)));

                        // Both bits on is thrown as FormatException, and the error callback passed
                        // below only rethrows what it receives.
                        if (isConsole && isTestkit)
                        {
                            //両機能に同時に入力がかかるケースが想定外の動作
                            var errInfo = "Testkit IP test result error: \"Console\" and \"Testkit\"  signal both on.";
                            JigLogManager.Instance.SetErrorAsync(errInfo);
                            throw new FormatException(errInfo);
                        }

                        if (isConsole || isTestkit)//いずれかがOnしているらしい
                        {
                            // Only IpTestkit on gives "EigerTestkit" and only IpConsole on gives
                            // "Console". With both off the loop waits one second and polls again.
                            result = isTestkit ? "EigerTestkit" : "Console";
                            break; //結果確認できればループ脱出
                        }
                        await Task.Delay(1000); //チェックしない機械に当たらぬよう多少小休止を挟みながら停止されるまで繰り返す...
                    }
                }, null,
                ex =>
                {
                    //リトライしない設計
                    throw ex;
                }, null);

                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, this.GetType().FullName, "StartTestkitIP");

                await task;

                // The comparison is between strings, not enum values: result must equal modelStr
                // exactly. The log shows both the mapped name and the stored model.
                if (result != modelStr)
                {
                    //ロボットが判断したモデルと、プラグで入力したモデル情報が相違する場合はリジェクト
                    var errInfo = "Tetkit IP test error. Model: " + modelStr + "(" + StoreCmdResponse.Common.ModelInfo.Data.ToString() + ") , IP result: " + result;
                    // This check has no NG code, so null is passed as the code to the print
                    // detail.
                    JigExtensions.SetErrorPrintDetail(null, errInfo);
                    JigLogManager.Instance.SetErrorAsync(errInfo);
                    throw new FormatException(errInfo);
                }
                //そうでないなら問題なし
                JigLogManager.Instance.SetInfoAsync("Testkit IP test passed. model : \"" + result + "\"(" + StoreCmdResponse.Common.ModelInfo.Data.ToString() + ")");
            }
            catch (System.Exception ex)
            {
                // On failure the request is lowered here and again by the finally block. On
                // success only the finally block lowers it.
                await Write(ControlName.IpTestkitRequest.ToString(), 0);
                throw new JigCustomException(ex);
            }
            finally
            {
                //テストキットIPテストの開始信号をOff
                await Write(ControlName.IpTestkitRequest.ToString(), 0);
            }
        }

        #endregion
    }
}
