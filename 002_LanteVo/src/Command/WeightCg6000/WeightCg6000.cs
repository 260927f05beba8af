/*
 * Exposes connect, disconnect, raw command and weight measurement steps for the scale. Each step
 * passes through to the one WeightCg6000Command given at construction and turns any failure into a
 * JigCustomException. GetWeight polls the scale until it gets two stable gram readings in a row
 * and checks the value against limits kept in the traceability temp settings. It then records an
 * accepted weight in the traceability view.
 */
using System;
using System.Threading.Tasks;
using LanteVo.Common;
using static LanteVo.Common.JigJsonWeightCg6000;
using static LanteVo.Common.JigText;

namespace LanteVo.Command.WeightCg6000
{
    /// <summary>
    /// コマンドWeightCg6000の内容を実装する。
    /// </summary>
    internal class WeightCg6000
    {
        public WeightCg6000(WeightCg6000Command measureWeight)
        {
            WeightCg6000Command = measureWeight;
        }

        /// <summary>
        /// Every method in this class works through this one command object.
        /// </summary>
        private WeightCg6000Command WeightCg6000Command { get; set; }

        public async Task Connect(NonRequestData req, NonResponseData res)
        {
            try
            {
                await WeightCg6000Command.Connect();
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
                await WeightCg6000Command.Disconnect();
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
                WeightCg6000Command.Write(req.Command);

                // Writes the command and then reads the reply, passing the judge and NG judge
                // strings from res along with two fixed numeric arguments.
                await WeightCg6000Command.Read(res.Judge, res.NgJudge, 1000, 3000);
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        public async Task GetWeight(NonRequestData req, WeightResponseData res)
        {
            try
            {
                //モード「輸送モード」にする
                string cmd = "O8";

                //ゼロ点確認
                decimal zeroPointRange = 0.100M;

                // Counts only unstable (U) readings. Near-zero and stable readings do not add to
                // it, and a Retry in the dialog sets it back to zero.
                int retryCount = 0;

                // True after one stable non-zero reading; the next stable reading is the one
                // judged, so a weight is accepted only from two stable readings in a row about
                // 2000 ms apart.
                bool isConsecutiveStable = false;

                while (true)
                {
                    // The check is strict, so with MaxLoopNum 3 the fourth U reading since the
                    // start or the last dialog retry makes the next pass throw.
                    if(retryCount > res.MaxLoopNum)
                    {
                        string msg = $@"Max Loop Over. RetryCount : {retryCount}";
                        JigLogManager.Instance.SetErrorAsync(msg);
                        throw new InvalidOperationException(msg);
                    }

                    WeightCg6000Command.Write(cmd);

                    var receiveData = await WeightCg6000Command.Read(1000, 3000);


                    JigLogManager.Instance.SetDebugAsync($"ReadData : {receiveData.ReadData}");

                    //ストア
                    if (receiveData.Header == WeightCg6000Command.ReadFormat.HeaderType.S &&
                        receiveData.Unit == WeightCg6000Command.ReadFormat.UnitType.Gram &&
                        receiveData.Data.HasValue)
                    {

                        decimal result = receiveData.Data.Value;

                        // A reading under 0.100 g in magnitude is treated as an empty pan: the
                        // stable pair starts over after MaxLoopMs, and the retry count is not
                        // touched.
                        if (Math.Abs(result) < zeroPointRange)
                        {
                            isConsecutiveStable = false;
                            await Task.Delay(res.MaxLoopMs.Value);
                            continue;
                        }

                        if (!isConsecutiveStable)
                        {
                            isConsecutiveStable = true;
                            JigLogManager.Instance.SetInfoAsync($"Stable Value. Next check is consecutive stable.");
                            await Task.Delay(2000);
                            continue;
                        }

                        // Stored limits take precedence over res.Max and res.Min. A null stored
                        // limit is filled from res and written back, so the first limits seen stay
                        // in force for later calls. A limit that is still null shows as a dash and
                        // is not checked.
                        decimal? max = null;
                        decimal? min = null;

                        JigTraceabilityTempSetting.Access(()=>
                        {
                            max = JigTraceabilityTempSetting.Settings.MeasureWeight2Data.Max ?? res.Max;
                            JigTraceabilityTempSetting.Settings.MeasureWeight2Data.Max = max;

                            min = JigTraceabilityTempSetting.Settings.MeasureWeight2Data.Min ?? res.Min;
                            JigTraceabilityTempSetting.Settings.MeasureWeight2Data.Min = min;
                        });

                        string resultString = result.ToString("F3");
                        string maxString = max.HasValue ? max.Value.ToString("F3") : "-";
                        string minString = min.HasValue ? min.Value.ToString("F3") : "-";

                        // For example, with min 100, max 120 and a reading of 125.5, this gives
                        // [WEIGHT2] 125.500g [Min:100.000g Max:120.000g], and the upper-limit
                        // check below fails.
                        string message = $"[WEIGHT2] {resultString}g [Min:{minString}g Max:{maxString}g]";



                        // When ErrorRetryDialog is on, choosing Retry resets the retry count and
                        // the stable pair and measures again. Cancel, or the dialog being off,
                        // logs NG and throws.
                        if (min.HasValue && min.Value > result)
                        {
                            if (res.ErrorRetryDialog.Value)
                            {
                                if (await JigForm.Instance.ModalDialogAsync($"Retry weight check?{Environment.NewLine}{message}", "", System.Windows.Forms.MessageBoxButtons.RetryCancel, System.Windows.Forms.MessageBoxIcon.Exclamation, default(System.Drawing.Color), 9, null) == System.Windows.Forms.DialogResult.Retry)
                                {
                                    message = $"Retry {message}";
                                    JigLogManager.Instance.SetWarnAsync(message);
                                    retryCount = 0;
                                    isConsecutiveStable = false;
                                    continue;
                                }
                            }

                            message = $"NG {message}";
                            JigLogManager.Instance.SetErrorAsync(message);
                            throw new ArgumentException(message);
                        }

                        // Same handling as the lower limit, for a reading above the maximum.
                        if(max.HasValue && max.Value < result)
                        {
                            if (res.ErrorRetryDialog.Value)
                            {
                                if (await JigForm.Instance.ModalDialogAsync($"Retry weight check?{Environment.NewLine}{message}", "", System.Windows.Forms.MessageBoxButtons.RetryCancel, System.Windows.Forms.MessageBoxIcon.Exclamation, default(System.Drawing.Color), 9, null) == System.Windows.Forms.DialogResult.Retry)
                                {
                                    message = $"Retry {message}";
                                    JigLogManager.Instance.SetWarnAsync(message);
                                    retryCount = 0;
                                    isConsecutiveStable = false;
                                    continue;
                                }
                            }

                            message = $"NG {message}";
                            JigLogManager.Instance.SetErrorAsync(message);
                            throw new ArgumentException(message);
                        }

                        // Only an accepted weight is added under weight_2 together with its range,
                        // and then TraceabilityNext is called for the same key.
                        JigForm.Instance.TraceabilityAdd("weight_2", $"{resultString}g ({minString}-{maxString})");
                        JigForm.Instance.TraceabilityNext("weight_2");

                        JigLogManager.Instance.SetInfoAsync($"OK {message}");

                        break;
                    }
                    //リトライ
                    else if ((receiveData.Header == WeightCg6000Command.ReadFormat.HeaderType.U) &&
                        (receiveData.Unit == WeightCg6000Command.ReadFormat.UnitType.Gram) &&
                        receiveData.Data.HasValue)
                    {
                        // A U reading in grams counts as one retry and breaks the stable pair. Any
                        // other header or unit, or a reading without a value, throws a
                        // FormatException at once.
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
                //4.例外処理
                throw new JigCustomException(ex);
            }
        }
    }
}
