/*
 * Owns one JigController and runs its lifecycle for the jig application. Setup loads the
 * definition, error code, maintenance, configuration and factory files, then sets up the
 * controller and JigTaskMonitor, and turns any failure into a JigCustomException tagged "Boot
 * Setup Error!". Run starts the controller loop on a thread-pool task and starts the monitor task.
 * Reload asks the running loop to stop through WholeInformation, waits for it, resets the
 * controller and starts the same loop again. BeforeExit stops the controller and waits for both
 * tasks; the Get properties pass controller state straight through.
 */
using System;
using System.Threading.Tasks;
using LanteVo.Common;

namespace LanteVo
{
    /// <summary>
    /// コントローラー、モニタースレッド作成クラス
    /// </summary>
    public sealed class JigManager
    {
        /// <summary>
        /// コントローラー
        /// </summary>
        private readonly JigController jigController;

        /// <summary>
        /// スレッドコントローラー
        /// </summary>
        private Task taskController;

        /// <summary>
        /// モニター
        /// </summary>
        private Task taskMonitor;

        /// <summary>
        /// Constractor
        /// </summary>
        public JigManager()
        {
            // Created once and kept for the object's lifetime; Reset and Reload reuse this
            // instance instead of replacing it.
            jigController = new JigController();
        }

        /// <summary>
        /// 現在のコントローラーの状態を返す
        /// </summary>
        public JigController.Status GetNowStatus
        {
            get
            {
                return jigController.NowStatus;
            }
        }

        /// <summary>
        /// プロセス情報抽出
        /// </summary>
        /// <returns></returns>
        public JigController.ProcessInformation[] GetProcessInfo
        {
            get
            {
                return jigController.ProcessInfo;
            }
        }

        /// <summary>
        /// プロセス情報抽出
        /// </summary>
        /// <returns></returns>
        public JigController.ProcessInformation GetSetupProcessInfo
        {
            get
            {
                return jigController.SetupProcessInfo;
            }
        }

        /// <summary>
        /// プロセス情報抽出
        /// </summary>
        /// <returns></returns>
        public JigController.WholeInformation GetWholeInformation
        {
            get
            {
                return jigController.WholeInfo;
            }
        }

        /// <summary>
        /// 起動時処理
        /// </summary>
        public void Setup()
        {
            try
            {
                // 定義ファイルをロード
                JigErrorDefinition.Load();

                // 設備エラー定義ファイルをロード
                JigFacilityErrorCode.Load();

                // 設備メンテンナス情報ファイルをロード
                JigFacilityMaintenanceCode.Load();

                // 設定ファイルをロード
                JigConfigSetting.LoadSetConfig(); 
                
                // 治具USB-IFロケーション機番マップをロード
                JigFactoryIni.LoadSetFactoryIni();

                // コントローラーをセットアップ
                jigController.Setup();

                // 監視の起動
                JigTaskMonitor.Setup();
            }
            catch ( JigCustomException ex )
            {
                // 自身がスローしたJigCustomExceptionにはメッセージ情報を付加して再スロー
                ex.AddMessage ( "Boot Setup Error!" );
                // A bare throw keeps the original stack trace, and the caller receives the same
                // exception object with the added message.
                throw;
            }
            catch (Exception ex)
            {
                // それ以外の例外はJigCustomExceptionに変換して再スロー
                JigCustomException jigCustomException = new JigCustomException ( ex );
                // Any other exception is wrapped, so callers of Setup only ever see
                // JigCustomException.
                jigCustomException.AddMessage ( "Boot Setup Error!" );
                throw jigCustomException;
            }
        }

        /// <summary>
        /// シーケンスマネージャ起動
        /// </summary>
        public void Run()
        {
            // The loop runs on a thread-pool task so awaiting RunAsync does not hold the UI
            // thread; the task is stored so Reload and BeforeExit can await it.
            taskController = Task.Run(async () =>
            {
                // Holds a reboot exception so it is handled after the loop has ended; it stays
                // null when RunAsync returns normally.
                JigRebootRequiredException exception = null;

                // 例外をキャッチするため、無限ループは外に出す。
                // 200ms用のスレッドから実行するとGUI表示に支障が出る
                while (true)
                {
                    try
                    {
                        await jigController.RunAsync();
                    }
                    catch (JigReloadRequiredException)
                    {
                        // A reload request resets the controller and the form, then calls RunAsync
                        // again. The loop ends only on a normal return or a reboot exception; any
                        // other exception faults the task.
                        jigController.Reset();
                        JigForm.Instance.ResetUI();
                        continue;
                    }
                    catch (JigRebootRequiredException ex)
                    {
                        exception = ex;
                    }
                    break;
                }

                // Only a reboot exception leads here; a normal return of RunAsync ends the task
                // with nothing more to do.
                if (exception != null)
                {
                    // 例外発生時はGUI上でリセットできないように開始停止ボタンを使用不能にする
                    JigForm.Instance.DisenableStartStopButton();

                    // 追加のハンドラがあれば実行する
                    if (exception.CallBack != null)
                    {
                        // The callback is awaited inside the task, so anyone awaiting
                        // taskController also waits for the callback to finish.
                        await exception.CallBack();
                    }
                }
            });

            // The monitor task starts on its own, separate from the controller loop. Calling Run
            // again would replace both task references.
            taskMonitor = JigTaskMonitor.Run();
        }

        /// <summary>
        /// ファイルのリロード処理
        /// </summary>
        public async Task Reload()
        {
            //ボタン処理の場合シーケンスが走っているので、シーケンスを止める処理
            if (taskController != null)
            {
                // These flags and the Finished call are how the running sequence is asked to end,
                // so the await below can complete. If Run was never called, Reload does nothing.
                GetWholeInformation.IsReload = true;
                GetWholeInformation.IsLoop = false;
                GetWholeInformation.RetryHolder.Finished();

                // Waits for the loop to finish, including any reboot callback, before the
                // controller is reset.
                await taskController;

                //jigControllerのリセット(リバース含む)
                jigController.Reset();

                // 例外をキャッチするため、無限ループは外に出す。
                // 200ms用のスレッドから実行するとGUI表示に支障が出る
                taskController = Task.Run(async () =>
                {
                    // This is the same loop as in Run, so a change to one should also be made in
                    // the other.
                    JigRebootRequiredException exception = null;

                    while (true)
                    {
                        try
                        {
                            await jigController.RunAsync();
                        }
                        catch (JigReloadRequiredException)
                        {
                            jigController.Reset();
                            JigForm.Instance.ResetUI();
                            continue;
                        }
                        catch (JigRebootRequiredException ex)
                        {
                            exception = ex;
                        }
                        break;
                    }

                    if (exception != null)
                    {
                        // 例外発生時はGUI上でリセットできないように開始停止ボタンを使用不能にする
                        JigForm.Instance.DisenableStartStopButton();

                        // 追加のハンドラがあれば実行する
                        if (exception.CallBack != null)
                        {
                            await exception.CallBack();
                        }
                    }
                });
            }
        }
        /// <summary>
        /// アプリケーション終了前処理
        /// </summary>
        public async Task BeforeExit()
        {
            // コントローラースレッドを停止
            await jigController.BeforeExit();

            // モニタースレッドの完了待ち
            if(taskMonitor != null)
            {
                // Waited for only after the controller has been told to stop; null if Run was
                // never called.
                await taskMonitor;
            }

            // シーケンスマネージャスレッドの完了待ち
            if (taskController != null)
            {
                // Awaiting this task also waits for any pending reboot callback.
                await taskController;
            }
        }

        /// <summary>
        /// アプリケーション終了後処理
        /// </summary>
        public async Task AfterExit()
        {
            // Runs after BeforeExit has finished, once the loop and monitor tasks have ended.
            await jigController.AfterExit();
        }
    }
}
