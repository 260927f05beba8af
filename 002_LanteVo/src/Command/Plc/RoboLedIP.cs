/*
 * Runs the LED/IP check for one of three trigger signals and handles the robot's confirm request
 * after an error. StartLedIpTest raises the trigger, waits for IpFinish, then reads that trigger's
 * pass and fail bits and accepts only the case where exactly one of them is on. A fail also reads
 * an NG code from a PLC register. CheckIpConfirmRequest uses the same trigger-to-signals
 * dictionary, built once in the constructor, and asks NeedsConfirm whether ConfirmProcess has to
 * run. Both public handlers turn failures into JigCustomException.
 */
using LanteVo.Common;
using static LanteVo.Common.JigJsonPlc;
using static LanteVo.Common.JigStoreCmdResponse;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanteVo.Command.Plc
{
    /// <summary>
    /// 家庭用機器対応。
    /// LED-IPテスターからのリクエストを処理する。
    /// </summary>
    internal class RoboLedIP : RoboBase
    {
        #region IP

        /// <summary>
        /// IPテストコントロール構造体
        /// </summary>
        public struct IpControl
        {
            /// <summary>
            /// ローカルPCが正常動作している場合にOnになるコントロール名
            /// </summary>
            public string Pass;

            /// <summary>
            /// ローカルPCが正常動作していない場合にOnになるコントロール名
            /// </summary>
            public string Fail;

            /// <summary>
            /// ローカルPCがエラーを認識したらOnになるコントロール名(ロボット→PC)
            /// </summary>
            public string Confirm;

            /// <summary>
            /// LEDの色
            /// </summary>
            public string Color;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="pass">ローカルPCが正常動作している場合にOnになるコントロール名</param>
            /// <param name="fail">ローカルPCが正常動作していない場合にOnになるコントロール名</param>
            /// <param name="confirm">ローカルPCがエラーを認識したらOnになるコントロール名</param>
            /// <param name="color">LEDの色</param>
            public IpControl(string pass, string fail, string confirm, string color)
            {
                Pass = pass;
                Fail = fail;
                Confirm = confirm;
                Color = color;
            }
        }

        /// <summary>
        /// IPテスト時のレスポンス待機タイムアウト値
        /// </summary>
        private const int IpTriggerTimeout = 10000;

        /// <summary>
        /// IPテスト用の制御辞書
        /// Key : プラグからのリクエストコントロール名
        /// Value : レスポンス用コントロールデータ
        /// </summary>
        private readonly Dictionary<string, IpControl> roboIpDic;

        #endregion

        #region constructor

        public RoboLedIP(PlcCommand plc) : base(plc)
        {
            // Each of the three triggers maps to its own OK/NG signals and LED colour, but all
            // three share the one IpConfirm signal. A name that is not one of these keys is
            // rejected by both public handlers.
            roboIpDic = new Dictionary<string, IpControl>()
            {
                { ControlName.Ip1Trigger.ToString(), new IpControl(ControlName.Ip1Ok.ToString(), ControlName.Ip1Ng.ToString(), ControlName.IpConfirm.ToString(), "Blue") },
                { ControlName.Ip2Trigger.ToString(), new IpControl(ControlName.Ip2Ok.ToString(), ControlName.Ip2Ng.ToString(), ControlName.IpConfirm.ToString(), "White") },
                { ControlName.Ip3Trigger.ToString(), new IpControl(ControlName.Ip3Ok.ToString(), ControlName.Ip3Ng.ToString(), ControlName.IpConfirm.ToString(), "Amber") }
            };
        }

        #endregion

        /// <summary>
        /// req.Name is the trigger control. The finally block writes it back to 0 after success,
        /// after a failed check and after an unknown name, so the trigger is lowered on each of
        /// these paths.
        /// </summary>
        public async Task StartLedIpTest(RequestRoboPlcControl req, NonResponseData res)
        {
            try
            {
                if (roboIpDic.ContainsKey(req.Name))
                {
                    var roboData = roboIpDic[req.Name];

                    // The trigger has to be raised before the wait because IpFinish is the
                    // tester's answer to it. If IpFinish does not come within IpTriggerTimeout,
                    // whatever WaitOffset throws is wrapped by the catch below.
                    await WriteOffset(req.Name, 1, 4, 0);
                    //IPテストのレスポンス待機
                    //タイムアウト時間はIPテスト完了までの時間を考慮して10秒
                    await WaitOffset(ControlName.IpFinish.ToString(), 1, IpTriggerTimeout, 4, 0);

                    //LED,IPテストのレスポンスチェック
                    var ok = await ReadBitOffset(roboData.Pass, true, 4, 0);
                    // The result comes from the trigger's own pair of signals, for example
                    // Ip2Trigger reads Ip2Ok and Ip2Ng.
                    var ng = await ReadBitOffset(roboData.Fail, true, 4, 0);
                    JigLogManager.Instance.SetInfoAsync(string.Format("\"{0}\": {1}, \"{2}\": {3}",
                        roboData.Pass, Convert.ToInt32(ok), roboData.Fail, Convert.ToInt32(ng)));

                    // Exactly one of the two bits must be on. Both on (true, true) or both off
                    // (false, false) is thrown as a FormatException, and the message prints ok,
                    // which here equals ng.
                    if ((ok && ng) || (!ok && !ng))
                    {
                        //登録したテスト番号不正
                        var errInfo = roboData.Color + " led test result: \"" + roboData.Pass + "\" and \"" + roboData.Fail + "\" signal both " + ok.ToString() + ".";
                        JigLogManager.Instance.SetErrorAsync(errInfo);
                        throw new FormatException(errInfo);
                    }
                    if (ng)
                    {
                        //テスト結果NG
                        //ここでNGコードを取得
                        var retValue = await GetIpNgCode();
                        var errInfo = string.Format("{0} led test error. NG code : {1}", roboData.Color, retValue);
                        JigExtensions.SetErrorPrintDetail(retValue.ToString(), errInfo);
                        JigLogManager.Instance.SetErrorAsync(errInfo);
                        throw new FormatException(errInfo);
                    }

                    // Reached only when ok is on and ng is off.
                    JigLogManager.Instance.SetInfoAsync(roboData.Color + " led test pass.");
                }
                else
                {
                    // A name that is not in roboIpDic is logged and thrown as ArgumentException,
                    // and the catch wraps it like any other failure.
                    JigLogManager.Instance.SetErrorAsync("Unknown PLC data name : " + req.Name);
                    throw new ArgumentException("Unknown PLC data name : " + req.Name);
                }
            }
            catch (System.Exception ex)
            {
                throw new JigCustomException(ex);
            }
            finally
            {
                await WriteOffset(req.Name, 0, 4, 0);
            }
        }

        /// <summary>
        /// LED-IPテストでのローカルPCのエラー確認信号。
        /// プラグからのリクエストでコールされ、LED-IPテスターとの確認処理を実施。
        /// </summary>
        /// <param name="req">LED-IPテスターで使用している各制御名</param>
        /// <param name="res">空のレスポンスデータ</param>
        /// <returns>処理結果</returns>
        /// <example>
        /// <![CDATA[
        /// 1. ロボット→PC
        /// {"Key":"CheckIpConfirmRequest","Value":{"Name":"Ip1Trigger"}}
        /// ]]>
        /// </example>
        public async Task CheckIpConfirmRequest(RequestRoboPlcControl req, NonResponseData res)
        {
            try
            {
                if (roboIpDic.ContainsKey(req.Name))
                {
                    //Confirm信号をチェックし、オンになっているようなら確認処理、何もなければ処理は通常通り
                    var data = roboIpDic[req.Name];
                    // When none of the four tester signals is on, the method returns without
                    // touching the confirm signal. Otherwise ConfirmProcess runs with the trigger
                    // name, the shared IpConfirm name and null.
                    if (await NeedsConfirm(data))
                    {
                        await ConfirmProcess(req.Name, data.Confirm, null);
                    }
                }
                else
                {
                    JigLogManager.Instance.SetErrorAsync("Unknown PLC data name : " + req.Name);
                    throw new ArgumentException("Unknown PLC data name : " + req.Name);
                }
            }
            catch (System.Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// IPテスターの各信号を読み取り、確認処理が必要かを判定する。
        /// </summary>
        /// <returns>IP busy、IP finish、LED pass、LED failのいずれかがOnの場合はtrue</returns>
        private async Task<bool> NeedsConfirm(IpControl data)
        {
            // IpBusy and IpFinish belong to the tester as a whole, while the pass and fail bits
            // belong to the given trigger. Each bit is logged as 0 or 1 before they are combined.
            try
            {
                //IP busy
                var busy = await ReadBitOffset(ControlName.IpBusy.ToString(), true, 4, 0);
                JigLogManager.Instance.SetInfoAsync(string.Format("{0}: {1}", ControlName.IpBusy.ToString(), Convert.ToInt32(busy)));

                //IP finish
                var finish = await ReadBitOffset(ControlName.IpFinish.ToString(), true, 4, 0);
                JigLogManager.Instance.SetInfoAsync(string.Format("{0}: {1}", ControlName.IpFinish.ToString(), Convert.ToInt32(finish)));

                //LED pass
                var led1 = await ReadBitOffset(data.Pass, true, 4, 0);
                JigLogManager.Instance.SetInfoAsync(string.Format("{0}: {1}", data.Pass, Convert.ToInt32(led1)));

                //LED fail
                var led2 = await ReadBitOffset(data.Fail, true, 4, 0);
                JigLogManager.Instance.SetInfoAsync(string.Format("{0}: {1}", data.Fail, Convert.ToInt32(led2)));

                // For example, busy 0, finish 0, pass 0, fail 1 returns true, and all four at 0
                // returns false.
                return busy || finish || led1 || led2; //いずれかが真なら確認応答中
            }
            catch (JigCustomException)
            {
                // An exception that is already a JigCustomException is passed on unchanged, so it
                // is not wrapped twice. Only other exceptions are wrapped below.
                throw;
            }
            catch (System.Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// PLCの専用レジスタよりIPテストのエラーコードを取得する
        /// </summary>
        private async Task<short> GetIpNgCode()
        {
            try
            {
                //テスト結果NG
                //ここでNGコードを取得
                var retValue = (await ReadOffset(ControlName.IpNgCode.ToString(), 1, 1, 0)).First();
                JigLogManager.Instance.SetDebugAsync(string.Format("Read IP NG Code \"{0}\".", retValue));

                return retValue;
            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
    }
}
