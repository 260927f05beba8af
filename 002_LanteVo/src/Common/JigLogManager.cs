/*
 * Process-wide logging facade that sends each message to several loggers at once. Trace, debug and
 * warn go to JigLog and DevLog, while info, error and fatal also go to JigGuiLog. The single
 * instance is created by the static constructor and reached through Instance.
 */
using System;
using System.Threading.Tasks;
using LanteVo.Common.Log;

namespace LanteVo.Common
{
    public class JigLogManager
    {
        /// <summary>
        /// The static constructor runs before first access to the class, so Instance is set before
        /// any caller can read it.
        /// </summary>
        static JigLogManager()
        {
            Instance = new JigLogManager();
        }
        public static JigLogManager Instance { get; private set; }

        /// <summary>
        ///     トレースメソッド(JigLog.Traceを叩くラッパー (非同期))
        /// </summary>
        /// <param name="msg"></param>
        public async void SetTraceAsync(string msg)
        {
            // Task.Delay(0) returns an already completed task, so the await does not yield and all
            // logger calls finish before the method returns; because the method is async void, a
            // logger exception does not reach the caller's try/catch.
            JigLog.Instance.Trace(msg);
            DevLog.Instance.Trace(msg);
            await Task.Delay(0);
        }

        /// <summary>
        ///     デバッグメソッド(JigLog.Debugを叩くラッパー (非同期))
        /// </summary>
        /// <param name="msg"></param>
        public async void SetDebugAsync(string msg)
        {
            JigLog.Instance.Debug(msg);
            DevLog.Instance.Debug(msg);
            await Task.Delay(0);
        }

        /// <summary>
        ///     インフォメーションメソッド(JigLog,JigGuiLogのInfoを叩くラッパー (非同期))
        /// </summary>
        /// <param name="msg"></param>
        public async void SetInfoAsync(string msg)
        {
            JigLog.Instance.Info(msg);
            JigGuiLog.Instance.Info(msg);
            DevLog.Instance.Info(msg);
            await Task.Delay(0);
        }

        /// <summary>
        ///     ワーニングメソッド(JigLog.Warnを叩くラッパー (非同期))
        /// </summary>
        /// <param name="msg"></param>
        public async void SetWarnAsync(string msg)
        {
            JigLog.Instance.Warn(msg);
            DevLog.Instance.Warn(msg);
            await Task.Delay(0);
        }

        /// <summary>
        ///     エラーメソッド(JigLog,JigGuiLogのErrorを叩くラッパー (非同期))
        /// </summary>
        /// <param name="msg"></param>
        public async void SetErrorAsync(string msg)
        {
            JigLog.Instance.Error(msg);
            JigGuiLog.Instance.Error(msg);
            DevLog.Instance.Error(msg);
            await Task.Delay(0);
        }

        /// <summary>
        ///     致命的なエラーメソッド(JigLog,JigGuiLogのFatalを叩くラッパー (非同期))
        /// </summary>
        /// <param name="msg"></param>
        public async void SetFatalAsync(string msg)
        {
            JigLog.Instance.Fatal(msg);

			JigGuiLog.Instance.Fatal(msg);
            DevLog.Instance.Fatal(msg);
            await Task.Delay(0);
        }
        /// <summary>
        ///     インフォメーションメソッド(JigLog,JigGuiLogのInfoを叩くラッパー)
        /// </summary>
        /// <param name="msg"></param>
        public void SetInfo(string msg)
        {
            // Same three targets as SetInfoAsync, but as a plain method a logger exception
            // propagates straight to the caller.
            JigLog.Instance.Info(msg);
            JigGuiLog.Instance.Info(msg);
            DevLog.Instance.Info(msg);
        }

        /// <summary>
        ///     エラーメソッド(JigLog,JigGuiLogのErrorを叩くラッパー)
        /// </summary>
        /// <param name="msg"></param>
        public void SetError(string msg)
        {
            JigLog.Instance.Error(msg);
            JigGuiLog.Instance.Error(msg);
            DevLog.Instance.Error(msg);
        }

        #region ログファイル関連

        public async Task DetachFile()
        {
            // Only JigLog is involved here, and unlike the Set...Async methods this returns a Task
            // that callers can await.
            await JigLog.Instance.DetachFile();
        }
        #endregion ログファイル関連
    }

}
