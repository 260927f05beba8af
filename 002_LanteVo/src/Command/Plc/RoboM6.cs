/*
 * Runs the M6 station's exchange with the robot PLC using single bits in data registers D7000 and
 * D7001, which M6Register lays out. StartM6 polls the robot until IdWriteFinished is set, opening
 * the settings dialog whenever the menu bit rises. The Kiban ID and heat-sink ID reads decode raw
 * PLC words through the base class, validate them against the traceability rules and pass them to
 * the traceability screen. The UV methods take UV times already held in JigStoreCmdResponse and
 * write one result bit each back to the PLC. Failures are rethrown wrapped in JigCustomException.
 */
using System;
using System.Threading;
using System.Globalization;
using System.Windows.Forms;
using System.Threading.Tasks;

using LanteVo.Common;
using LanteVo.Common.Log;
using static LanteVo.Common.JigJsonPlc;
using LanteVo.Forms;
using LanteVo.Forms.Traceability;

namespace LanteVo.Command.Plc
{
    internal class RoboM6 : RoboTraceabilityBase
    {
        /// <summary>
        /// Each PlcRegister names device D, a word address and a bit index inside that word; for
        /// example, TotalJudgeResult is bit 2 of D7000. In this class, D7000 bits are only written
        /// and D7001 bits are only read.
        /// </summary>
        protected class M6Register
        {
            public PlcRegister IdReadFinished { get; } = new PlcRegister("D", 7000, 0);
            public PlcRegister IdJudgeFinished { get; } = new PlcRegister("D", 7000, 1);
            public PlcRegister TotalJudgeResult { get; } = new PlcRegister("D", 7000, 2);
            public PlcRegister IdJudgeResult { get; } = new PlcRegister("D", 7000, 3);
            public PlcRegister HeatsinkJudgeResult { get; } = new PlcRegister("D", 7000, 4);
            public PlcRegister TimJudgeResult { get; } = new PlcRegister("D", 7000, 5);
            public PlcRegister MenuState { get; } = new PlcRegister("D", 7000, 6);
            public PlcRegister KibanIdUvResult { get; } = new PlcRegister("D", 7000, 7);
            public PlcRegister HeatsinkUvResult { get; } = new PlcRegister("D", 7000, 8);
            public PlcRegister KibanIdUvTimeCheckResult { get; } = new PlcRegister("D", 7000, 9);
            public PlcRegister HeatsinkUvTimeCheckResult { get; } = new PlcRegister("D", 7000, 10);

            public PlcRegister IdWriteFinished { get; } = new PlcRegister("D", 7001, 0);
            public PlcRegister TimExistence { get; } = new PlcRegister("D", 7001, 1);
            public PlcRegister SetNowExistence { get; } = new PlcRegister("D", 7001, 2);
            public PlcRegister MenuIn { get; } = new PlcRegister("D", 7001, 3);
        }
        /// <summary>
        /// The register map is created once per RoboM6 and its entries are fixed at construction.
        /// </summary>
        private M6Register Register { get; } = new M6Register();

        public RoboM6(PlcCommand plc) : base(plc) { }

        /// <summary>
        /// Start M6 process
        /// </summary>
        public async Task StartM6(NonRequestData req, NonResponseData res)
        {
            try
            {
                var cancelTokenSource = new CancellationTokenSource();
                cancelTokenSource.Token.ThrowIfCancellationRequested();

                // ロボットのキーシリンダ検知を監視する
                var task = Task.Run(async () =>
                {
                    // Each pass services a menu request first, then checks IdWriteFinished, then
                    // waits 500 ms and checks for cancellation. Nothing else limits the loop, so
                    // only IdWriteFinished, cancellation or an exception ends it.
                    while (true)
                    {
                        // ロボットのキーシリンダが検知されたら、設定画面を開く
                        if (await Read(Register.MenuIn) == true)
                        {
                            // MenuState is raised while the dialog is open and lowered on both
                            // outcomes. On OK it is lowered before JigReloadRequiredException is
                            // thrown, so the bit does not stay set.
                            await this.Write(Register.MenuState, true);
                            if (await JigForm.Instance.OpenTraceabilityDialogAsync(new BarcodeHidCommand(), JigSettingForm.Page.Model) == DialogResult.OK)
                            {
                                await this.Write(Register.MenuState, false);
                                // The reload exception faults the task. Awaiting the task rethrows
                                // it, and the outer catch wraps it in JigCustomException.
                                throw new JigReloadRequiredException("ADMIN Change Setting.");
                            }
                            await this.Write(Register.MenuState, false);
                        }

                        // ID読み込み完了したら抜ける
                        if (await Read(Register.IdWriteFinished) == true)
                        {
                            break;
                        }

                        await Task.Delay(500);
                        cancelTokenSource.Token.ThrowIfCancellationRequested();
                    }
                }
                , cancelTokenSource.Token);

                // The task is registered with the monitor before it is awaited. Once the loop
                // ends, IsTimCheck is stored as the inverse of the TimExistence bit, so a TIM
                // check is requested when that bit is 0.
                await JigTaskMonitor.AddTaskCancelToken(task, cancelTokenSource, this.GetType().FullName, "StartM6");

                // ID読み込み完了 or キャンセルするまで待機
                await task;

                // TIM Check実施判定をストア
                JigStoreCmdResponse.Plc.IsTimCheck.Data = !(await Read(Register.TimExistence));
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Get Kiban ID From PLC
        /// </summary>
        public async Task GetKibanIdAddr(RequestRead req, NonResponseData res)
        {
            try
            {
                // Reads the words described by req and hands the raw array to StoreKibanId, which
                // stores the ID only if it decodes to exactly 16 characters.
                var plc = new Plc(this.PlcCommand);

                JigLogManager.Instance.SetInfoAsync(string.Format("Read Kiban ID. \"{0}{1}\"", req.Device, req.Address));
                short[] plcData = await plc.Read(req, res);

                // KIBAN ID のストアと返値
                StoreKibanId(plcData);

                // Store Traceability data
                string kibanId = JigStoreCmdResponse.Common.KibanId.Data;
                // The "target" key is only validated here and then shown on screen. By contrast,
                // the heat-sink ID goes through TraceabilityDataAdd, which also stores it in
                // TraceabilityDataJson.
                string traceabilityKey = "target";
                TraceabilityDataCheck(traceabilityKey, kibanId);
                JigForm.Instance.TraceabilityAdd(traceabilityKey, kibanId);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        // Get Heatsink ID From PLC
        public async Task GetHeatSinkIdAddr(RequestRead req, NonResponseData res)
        {
            try
            {
                // Same flow as the Kiban ID read, but the decoded ID must be 14 characters and is
                // stored under the heatsink_soc key.
                var plc = new Plc(this.PlcCommand);
 
                JigLogManager.Instance.SetInfoAsync(string.Format("Read HeatSink ID. \"{0}{1}\"", req.Device, req.Address));
                short[] plcData = await plc.Read(req, res);
 
                // HEATSINK ID のストアと返値
                StoreHeatSinkId(plcData);
 
                // Store Traceability data
                string heatSinkId = JigStoreCmdResponse.Barcode.HeatSinkId.Data;
                string traceabilityKey = "heatsink_soc";
                TraceabilityDataAdd(traceabilityKey, heatSinkId);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        // Write Kiban ID UV Done Status => PLC
        public async Task WriteKibanIdUvDoneStatus(NonRequestData req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync(string.Format("Kiban ID UV Total Time:{0}[ms]", JigStoreCmdResponse.Common.KibanIdUvTotalTime.Data));
                // A total UV time of 0 ms counts as not done; any other value writes true to
                // KibanIdUvResult (bit 7 of D7000).
                bool isUvDone = (JigStoreCmdResponse.Common.KibanIdUvTotalTime.Data == 0) ? false : true;
                string result = isUvDone ? "Kiban ID UV is done." : "Kiban ID UV is not done.";

                // Write
                JigLogManager.Instance.SetInfoAsync(result);
                await Write(Register.KibanIdUvResult, isUvDone);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        // Write HeatSink ID UV Done Status => PLC
        public async Task WriteHsIdUvDoneStatus(NonRequestData req, NonResponseData res)
        {
            try
            {
                JigLogManager.Instance.SetInfoAsync(string.Format("HS ID UV Total Time:{0}[ms]", JigStoreCmdResponse.Common.HeatSinkIdUvTotalTime.Data));
                bool isUvDone = (JigStoreCmdResponse.Common.HeatSinkIdUvTotalTime.Data == 0) ? false : true;
                string result = isUvDone ? "HS ID UV is done." : "HS ID UV is not done.";

                // Write
                JigLogManager.Instance.SetInfoAsync(result);
                await Write(Register.HeatsinkUvResult, isUvDone);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        // Write Kiban ID UV Time Check Result => PLC
        public async Task WriteKibanIdUvTimeCheckResult(RequestTimeData req, NonResponseData res)
        {
            try
            {
                // Writes true to bit 9 of D7000 when the stored last-UV time falls within
                // req.Second seconds of now. An unparsable time or a time in the future throws, so
                // no result is written.
                bool okCheck = UvLastTimeCheck(req, "Kiban ID", JigStoreCmdResponse.Common.KibanIdUvLastTime.Data);
                string result = okCheck ? "OK" : "NG";

                JigLogManager.Instance.SetInfoAsync("Kiban ID UV Time Check Result : " + result);
                await Write(Register.KibanIdUvTimeCheckResult, okCheck);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        // Write HeatSink ID UV Time Check Result => PLC
        public async Task WriteHsIdUvTimeCheckResult(RequestTimeData req, NonResponseData res)
        {
            try
            {
                // Same check for the heat-sink UV time, with the result written to bit 10 of
                // D7000.
                bool okCheck = UvLastTimeCheck(req, "HS ID", JigStoreCmdResponse.Common.HeatSinkIdUvLastTime.Data);
                string result = okCheck ? "OK" : "NG";

                JigLogManager.Instance.SetInfoAsync("HS ID UV Time Check Result : " + result);
                await Write(Register.HeatsinkUvTimeCheckResult, okCheck);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        #region Logic
        /// <summary>
        /// Returns whether the last UV time lies within the last req.Second seconds. Example: with
        /// req.Second = 7200 and a last UV 3 hours ago, the judgement time is 2 hours ago, so the
        /// UV time is earlier and the result is false. A time exactly at the judgement time passes,
        /// because only strictly earlier times fail.
        /// </summary>
        bool UvLastTimeCheck(RequestTimeData req, string idString, string uvLastTimeString)
        {
            // ParseExact requires exactly the yyyyMMddHHmmss form; any other text throws
            // FormatException, which is wrapped below.
            try
            {
                // Traceability Time
                DateTime idUvLastTime = DateTime.ParseExact(uvLastTimeString, "yyyyMMddHHmmss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None);
                JigLogManager.Instance.SetInfoAsync(string.Format("{0} UV Last time: {1}", idString, idUvLastTime));

                // Current Time
                DateTime now = DateTime.Now;
                JigLogManager.Instance.SetInfoAsync("Get current time: " + now.ToString());

                // Limit Check
                if (idUvLastTime.CompareTo(now) > 0)
                {
                    // A last UV time later than the local clock is an error, not an NG result.
                    string message = string.Format("{0} UV Last time[{1}] is exceeded the current time[{2}].", idString, idUvLastTime, now);
                    JigLogManager.Instance.SetErrorAsync(message);
                    throw new ArgumentException(message);
                }

                // Judgement Time
                TimeSpan diffTime = TimeSpan.FromSeconds((int)req.Second);
                JigLogManager.Instance.SetInfoAsync(string.Format("Diff time: {0} sec ({1} hour)", req.Second, req.Second / 3600));
                DateTime judgeTime = now - diffTime;
                JigLogManager.Instance.SetInfoAsync(string.Format("Judgement time: {0}", judgeTime));

                if (idUvLastTime.CompareTo(judgeTime) < 0)
                {
                    string message = string.Format("{0} UV Last time[{1}] is not within the judgement time[{2}].", idString, idUvLastTime, judgeTime);
                    JigLogManager.Instance.SetErrorAsync(message);
                    return false;
                }
                JigLogManager.Instance.SetInfoAsync(string.Format("{0} UV Last Time Check OK. {1} UV Last time[{2}] / Judgement time[{3}]", idString, idString, idUvLastTime, judgeTime));

                return true;
            }
            catch (JigCustomException)
            {
                // JigCustomException passes through as is so it is not wrapped twice; other
                // exceptions, including the ArgumentException above, are wrapped.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
        #endregion
    }
}
