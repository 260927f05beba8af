/*
 * Shows a splash form, creates the single JigForm instance, and runs the Windows Forms message
 * loop on it, closing the splash once the main form is first shown.
 */
using System;
using System.Windows.Forms;
using LanteVo.Common;

namespace LanteVo
{
    /// <summary>
    /// Mainクラス
    /// </summary>
    static class JigMain
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread()]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            JigSplashForm splash = new JigSplashForm();
            splash.Show();
            // Refresh paints the splash right away, because no message loop runs yet while
            // CreateInstance works.
            splash.Refresh();

            //JigFormインスタンスを作成
            JigForm.CreateInstance();

            // メインフォームが描かれたら、すぐにスプラッシュ削除
            JigForm.Instance.Shown += (sender, e) =>
            {
                splash.Close();
            };

            Application.Run(JigForm.Instance);
        }
    }
}
