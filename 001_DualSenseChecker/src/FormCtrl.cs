/*
 * Shows the device's input reports on the main form using a WinForms timer. StartShowInputReport
 * creates a timer that runs the handler built by ShowInputReport every 16 ms on the UI thread.
 * Each tick takes a snapshot of the device's shared report list under a lock, empties that list,
 * and passes the batch to MainForm.UpdateInputReport. StopShowInputReport stops and discards the
 * timer, while StopReadInputReport and ReStartReadInputReport pause and resume the current one.
 * GetFormStatus combines the detection flag and the connection flag into one of four screen
 * states.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DualSense_Checker
{
    /// <summary>
    /// フォーム画面の制御を行う。
    /// </summary>
    public class FormCtrl
    {
        /// <summary>
        /// 画面ステータスを表す。
        /// </summary>
        public enum FormStatus
        {
            EXIST_PPR_OPEN,         //PPRが接続され、PC側から接続されている状態
            EXIST_PPR_CLOSE,        //PPRが接続され、PC側から接続されていない状態
            NOT_EXIST_PPR_OPEN,     //PPRが接続されていない状態
            NOT_EXIST_PPR_CLOSE,    //PPRが接続されていない状態
        };

        /// <summary>
        /// Null until StartShowInputReport creates it, and set back to null by StopShowInputReport.
        /// StopReadInputReport and ReStartReadInputReport use it without a check, so they need a
        /// started timer that has not been stopped since.
        /// </summary>
        private System.Windows.Forms.Timer m_inputReportTimer;  // 入力レポート表示用のタイマー
        private MainForm m_mainForm;                      // メインフォームへの参照
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="mainForm">Formへの参照</param>
        public FormCtrl(MainForm mainForm)
        {
            m_mainForm = mainForm;
        }

        /// <summary>
        /// 入力レポートの表示を停止する
        /// </summary>
        public void StopShowInputReport()
        {
            // タイマーが動作中の場合、タイマーを停止する
            if (null != m_inputReportTimer)
            {
                m_inputReportTimer.Stop();
                m_inputReportTimer = null;
            }
        }

        /// <summary>
        /// 入力レポートを表示する
        /// </summary>
        /// <param name="devCtrl">DualSense制御のオブジェクト</param>
        /// <param name="useInputReport">入力レポートモードフラグ</param>
        public void StartShowInputReport(DeviceCtrl devCtrl, bool useInputReport = true)
        {
            // デバイスと接続されていて入力レポートモードの場合
            if (devCtrl.ConnectingFlag && useInputReport)
            {
                // 入力レポート表示タイマーを作成
                m_inputReportTimer = new System.Windows.Forms.Timer();
                // The handler captures devCtrl, so every tick reads the list of the device passed
                // when the timer was started.
                m_inputReportTimer.Tick += ShowInputReport(devCtrl);
                // 16 ms is about 60 ticks per second; reports that arrive between ticks build up
                // in the list and are shown together as one batch.
                m_inputReportTimer.Interval = 16;
                m_inputReportTimer.Start();
            }
        }

        /// <summary>
        /// 入力レポートをテストフォームに表示する
        /// </summary>
        /// <param name="devCtrl">DualSense制御のオブジェクト</param>
        private EventHandler ShowInputReport(DeviceCtrl devCtrl)
        {
            return (sender2, e2) =>
            {
                List<byte[]> inputReports;

                //InputReportListをロックして他のタスクからアクセスできないようにする
                lock (devCtrl.InputReportList2)
                {
                    // Copying and clearing under the same lock keeps reports added by other tasks
                    // from being lost or shown twice; the form update below runs outside the lock.
                    inputReports = new List<byte[]>(devCtrl.InputReportList2);
                    devCtrl.InputReportList2.Clear();

                    _ = devCtrl.CrcErrorCount;
                }
                //入力レポートをテストフォームに出力する
                if (inputReports.Count() == 0)
                {
                    return;
                }
                // USBの場合
                if(inputReports[inputReports.Count() - 1][0] == 1)
                {
                    if (null != m_mainForm)
                    {
                        m_mainForm.UpdateInputReport(inputReports);
                    }
                }
                // BTの場合
                else if(inputReports[inputReports.Count() - 1][0] == devCtrl.BtInputReportId)
                {
                    if (null != m_mainForm)
                    {
                        m_mainForm.UpdateInputReport(inputReports);
                    }
                }
            };
        }
        /// <summary>
        /// 画面ステータスを取得する
        /// </summary>
        /// <param name="status">デバイス検出状態</param>
        /// <param name="devCtrl">DualSense制御のオブジェクト</param>
        /// <returns>FormStatus: 画面ステータス</returns>
        public FormStatus GetFormStatus(bool status, DeviceCtrl devCtrl)
        {
            FormStatus formStatus = FormStatus.NOT_EXIST_PPR_CLOSE;

            // For example, status true with ConnectingFlag false gives EXIST_PPR_CLOSE, and status
            // false with ConnectingFlag true gives NOT_EXIST_PPR_OPEN.
            if (status)
            {
                formStatus = devCtrl.ConnectingFlag ? FormStatus.EXIST_PPR_OPEN : FormStatus.EXIST_PPR_CLOSE;
            }
            else
            {
                formStatus = devCtrl.ConnectingFlag ? FormStatus.NOT_EXIST_PPR_OPEN : FormStatus.NOT_EXIST_PPR_CLOSE;
            }
            return formStatus;
        }

        /// <summary>
        /// リポート入力読み込みを停止する
        /// </summary>
        public void StopReadInputReport()
        {
            m_inputReportTimer.Stop();                      // 入力レポート表示用のタイマー
        }

        /// <summary>
        /// リポート入力読み込みを開始する
        /// </summary>
        public void ReStartReadInputReport()
        {
            m_inputReportTimer.Start();                     // 入力レポート表示用のタイマー
        }

        /// <summary>
        /// リセット処理をする
        /// </summary>
        /// <param name="devCtrl">DualSense制御のオブジェクト</param>
        public void ResetProcess(DeviceCtrl devCtrl)
        {
        }
    }
}
