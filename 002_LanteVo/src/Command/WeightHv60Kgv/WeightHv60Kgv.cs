/*
 * Command handlers for an HV-60KGV scale reached through WeightHv60KgvCommand: connect,
 * disconnect, a raw write-and-read exchange, and a weight check. The weight check polls with the
 * immediate-data command "Q". It needs two stable kilogram readings in a row at or above 0.100 kg,
 * then judges the second one. The limits come from traceability settings, which keep them once
 * set. An accepted weight is recorded to traceability; any failure, including a rejected weight,
 * surfaces as JigCustomException.
 */
using System;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonWeightHv60Kgv;

namespace LanteVo.Command.WeightHv60Kgv
{
    /// <summary>
    /// コマンドWeightHv60Kgvの内容を実装する。(WeightCg6000と同じ手順で、秤HV-60KGVをkg単位で読む)
    /// </summary>
    internal class WeightHv60Kgv
    {
        public WeightHv60Kgv(WeightHv60KgvCommand measureWeight)
        {
            WeightHv60KgvCommand = measureWeight;
        }

        private WeightHv60KgvCommand WeightHv60KgvCommand { get; set; }

        public async Task Connect(NonRequestData req, NonResponseData res)
        {
            try
            {
                await WeightHv60KgvCommand.Connect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        public async Task Disconnect(NonRequestData req, NonResponseData res)
        {
            try
            {
                await WeightHv60KgvCommand.Disconnect();
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        public async Task RequestAndResponse(RequestData req, ResponseData res)
        {
            try
            {
                // The write is not awaited; the read that follows receives the response's Judge
                // and NgJudge values.
                WeightHv60KgvCommand.Write(req.Command);

                await WeightHv60KgvCommand.Read(res.Judge, res.NgJudge, 1000, 3000);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        /// <summary>
        /// Polls the scale until a stable (ST) reading is accepted, as WeightCg6000.GetWeight does:
        /// a reading near zero waits, the first non-zero one arms the stability flag, the next one
        /// is judged against the limits. An unstable (US) reading counts a retry.
        /// </summary>
        public async Task GetWeight(NonRequestData req, WeightResponseData res)
        {
            try
            {
                // 即時データ要求
                string cmd = "Q";
                // A reading whose magnitude is below 0.100 kg counts as an empty pan: -0.050 and
                // 0.099 keep waiting, while 0.100 proceeds.
                decimal zeroPointRange = 0.100M;
                // Only unstable (US) readings raise this count. Near-zero and arming passes leave
                // it unchanged, so waiting on an empty pan never reaches the limit.
                int retryCount = 0;
                bool isConsecutiveStable = false;

                while (true)
                {
                    // The check runs before each read. With MaxLoopNum 3, the fourth US reading
                    // sets retryCount to 4 and the next pass throws, so MaxLoopNum + 1 unstable
                    // readings are tolerated.
                    if (retryCount > res.MaxLoopNum)
                    {
                        string msg = $@"Max Loop Over. RetryCount : {retryCount}";
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new InvalidOperationException(msg);
                    }

                    WeightHv60KgvCommand.Write(cmd);
                    var receiveData = await WeightHv60KgvCommand.Read(1000, 3000);
                    JigLogManager.Instance.SetDebugAsync($"ReadData : {receiveData.ReadData}");

                    // Only kilogram readings with a parsed value qualify. Anything else, or a
                    // header other than ST or US, fails at once with FormatException.
                    bool isKg = receiveData.Unit == WeightHv60KgvCommand.ReadFormat.UnitType.Kilogram && receiveData.Data.HasValue;
                    if (isKg && receiveData.Header == WeightHv60KgvCommand.ReadFormat.HeaderType.ST)
                    {
                        decimal result = receiveData.Data.Value;

                        if (Math.Abs(result) < zeroPointRange)
                        {
                            // A near-zero reading disarms the check, so the load must read stable
                            // twice after it lands.
                            isConsecutiveStable = false;
                            await Task.Delay(res.MaxLoopMs.Value);
                            continue;
                        }

                        if (!isConsecutiveStable)
                        {
                            // The first non-zero stable reading only arms the check. After a 2000
                            // ms pause, the next such reading is the one judged.
                            isConsecutiveStable = true;
                            JigLogManager.Instance.SetInfoAsync($"Stable Value. Next check is consecutive stable.");
                            await Task.Delay(2000);
                            continue;
                        }

                        decimal? max = null;
                        decimal? min = null;
                        // A limit already stored in the temp settings wins over the response's,
                        // and the chosen value is written back. For example, stored Max 12.5 with
                        // res.Max 13.0 keeps 12.5; with nothing stored, 13.0 is stored.
                        JigTraceabilityTempSetting.Access(() =>
                        {
                            max = JigTraceabilityTempSetting.Settings.MeasureWeightData.Max ?? res.Max;
                            JigTraceabilityTempSetting.Settings.MeasureWeightData.Max = max;

                            min = JigTraceabilityTempSetting.Settings.MeasureWeightData.Min ?? res.Min;
                            JigTraceabilityTempSetting.Settings.MeasureWeightData.Min = min;
                        });

                        string resultString = result.ToString("F3");
                        // A missing limit prints as "-" and is not enforced by the test below.
                        string maxString = max.HasValue ? max.Value.ToString("F3") : "-";
                        string minString = min.HasValue ? min.Value.ToString("F3") : "-";
                        string message = $"[WEIGHT] {resultString}kg [Min:{minString}kg Max:{maxString}kg]";

                        // The bounds are inclusive. With Min 10.000 and Max 12.000, 12.000 passes
                        // and 12.001 fails.
                        if ((min.HasValue && min.Value > result) || (max.HasValue && max.Value < result))
                        {
                            // The dialog appears only when ErrorRetryDialog is true. Retry
                            // restarts the loop with a zero retry count and the check disarmed;
                            // Cancel, or the dialog being off, rejects the weight.
                            if (res.ErrorRetryDialog.Value && await JigForm.Instance.ModalDialogAsync($"Retry weight check?{Environment.NewLine}{message}", "", System.Windows.Forms.MessageBoxButtons.RetryCancel, System.Windows.Forms.MessageBoxIcon.Exclamation, default(System.Drawing.Color), 9, null) == System.Windows.Forms.DialogResult.Retry)
                            {
                                JigLogManager.Instance.SetWarnAsync($"Retry {message}");
                                retryCount = 0;
                                isConsecutiveStable = false;
                                continue;
                            }

                            message = $"NG {message}";
                            JigLogManager.Instance.SetErrorAsync(message);
                            throw new ArgumentException(message);
                        }

                        // The value is recorded with its range, for example "11.250kg
                        // (10.000-12.000)".
                        JigForm.Instance.TraceabilityAdd("weight", $"{resultString}kg ({minString}-{maxString})");
                        JigForm.Instance.TraceabilityNext("weight");
                        JigLogManager.Instance.SetInfoAsync($"OK {message}");
                        break;
                    }
                    //リトライ
                    else if (isKg && receiveData.Header == WeightHv60KgvCommand.ReadFormat.HeaderType.US)
                    {
                        // An unstable reading costs one retry and disarms the check, then the loop
                        // waits MaxLoopMs before asking again.
                        retryCount++;
                        isConsecutiveStable = false;
                        await Task.Delay(res.MaxLoopMs.Value);
                        continue;
                    }
                    else
                    {
                        string msg = "NG read format. ReadData : " + receiveData.ReadData;
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new FormatException(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }
    }
}
