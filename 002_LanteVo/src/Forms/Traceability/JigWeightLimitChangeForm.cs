using System;
using System.Globalization;
using System.Windows.Forms;
using LanteVo.Common;

namespace LanteVo.Forms.Traceability
{
    /// <summary>
    /// Changes the weight limits kept in the traceability temp setting: measureWeight for the
    /// HV-60KGV scale and measureWeight2 for the CG-6000 scale. The minimum and then the maximum
    /// are read with the barcode reader as decimal numbers. For the HV-60KGV the span between them
    /// may not exceed the model's weight range from the traceability safety setting, when one is
    /// set.
    /// </summary>
    public partial class JigWeightLimitChangeForm : Form
    {
        public enum Type
        {
            Hv60Kgv,
            Cg6000,
        }

        public JigWeightLimitChangeForm(IBarcodeCommand barcode, Type type)
        {
            this.InitializeComponent();
            this.BarcodeCommand = barcode;
            this.WeightType = type;
        }

        private IBarcodeCommand BarcodeCommand { get; set; }
        private Type WeightType { get; set; }

        private string Title
        {
            get { return this.WeightType == Type.Hv60Kgv ? "Weight limit change" : "Weight2 limit change"; }
        }

        /// <summary>
        /// HV-60KGV reads in kg and CG-6000 in g.
        /// </summary>
        private string Unit
        {
            get { return this.WeightType == Type.Hv60Kgv ? "kg" : "g"; }
        }

        private void JigWeightLimitChangeForm_Load(object sender, EventArgs e)
        {
            this.Text = this.Title;
            this.TitleLabel.Text = this.Title;
            JigTraceabilityTempSetting.Load();
            this.NowLabel.Text = "Now : " + this.LimitText(this.MeasureWeight.Min, this.MeasureWeight.Max);
        }

        /// <summary>
        /// Reads both limits until they are accepted and confirmed. Cancelling the HID input, a
        /// Cancel on the retry prompt or a No on the confirmation closes without a change. The
        /// change is stored like a reset code: the temp setting is first rolled back to the start
        /// of the cycle, then changed and applied, so the reload that follows keeps it.
        /// The form has no close box: a read already waiting on a serial reader cannot be
        /// withdrawn, so the form ends only after a read.
        /// </summary>
        private async void JigWeightLimitChangeForm_Shown(object sender, EventArgs e)
        {
            try
            {
                while (true)
                {
                    this.InfoLabel.Text = "Please scan the minimum weight.";
                    this.ScanLabel.Text = string.Empty;
                    var minText = await this.BarcodeCommand.ReadOneLine();
                    if (minText == null)
                    {
                        this.Close(DialogResult.Cancel);
                        return;
                    }
                    this.ScanLabel.Text = "Min : " + minText;

                    this.InfoLabel.Text = "Please scan the maximum weight.";
                    var maxText = await this.BarcodeCommand.ReadOneLine();
                    if (maxText == null)
                    {
                        this.Close(DialogResult.Cancel);
                        return;
                    }
                    this.ScanLabel.Text = "Min : " + minText + " / Max : " + maxText;

                    var message = this.CheckLimit(minText, maxText, out decimal min, out decimal max);
                    if (message != null)
                    {
                        JigLogManager.Instance.SetWarnAsync(message);
                        if (await JigForm.Instance.ModalDialogAsync(message, this.Title, MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation) == DialogResult.Retry)
                        {
                            continue;
                        }
                        this.Close(DialogResult.Cancel);
                        return;
                    }

                    if (await JigForm.Instance.ModalDialogAsync("Change the weight limit to " + this.LimitText(min, max) + " ?", this.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        this.Close(DialogResult.Cancel);
                        return;
                    }

                    JigTraceabilityTempSetting.Revert();
                    var before = string.Empty;
                    JigTraceabilityTempSetting.Access(() =>
                    {
                        before = this.LimitText(this.MeasureWeight.Min, this.MeasureWeight.Max);
                        this.MeasureWeight.Min = min;
                        this.MeasureWeight.Max = max;
                    });
                    JigTraceabilityTempSetting.Apply();
                    JigLogManager.Instance.SetInfoAsync(string.Format("Traceability {0} changed. {1} -> {2}", this.Title.Replace(" change", string.Empty), before, this.LimitText(min, max)));
                    this.Close(DialogResult.OK);
                    return;
                }
            }
            catch (Exception ex)
            {
                var message = "Weight limit change failed. " + (ex is JigCustomException custom ? custom.DepartureException : ex).Message;
                JigLogManager.Instance.SetErrorAsync(message);
                await JigForm.Instance.ModalDialogAsync(message, this.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Close(DialogResult.Abort);
            }
        }

        /// <summary>
        /// The limits of this form's scale in the current temp setting; the temp setting reloads
        /// its object on every access, so this is read again each time.
        /// </summary>
        private JigTraceabilityTempSetting.Setting.MeasureWeight MeasureWeight
        {
            get
            {
                return this.WeightType == Type.Hv60Kgv ? JigTraceabilityTempSetting.Settings.MeasureWeightData : JigTraceabilityTempSetting.Settings.MeasureWeight2Data;
            }
        }

        /// <summary>
        /// Returns null when both texts are numbers, the minimum is not above the maximum and, for
        /// the HV-60KGV, the span fits the weight range; otherwise the reason.
        /// </summary>
        private string CheckLimit(string minText, string maxText, out decimal min, out decimal max)
        {
            max = 0;
            if (!decimal.TryParse(minText, NumberStyles.Number, CultureInfo.InvariantCulture, out min))
            {
                return "The minimum weight is not a number : " + minText;
            }
            if (!decimal.TryParse(maxText, NumberStyles.Number, CultureInfo.InvariantCulture, out max))
            {
                return "The maximum weight is not a number : " + maxText;
            }
            if (min > max)
            {
                return "The minimum weight is above the maximum : " + this.LimitText(min, max);
            }

            var range = JigStoreCmdResponse.Common.TraceabilityWeightRangeHv60Kgv.Data;
            if (this.WeightType == Type.Hv60Kgv && range.HasValue && max - min > range.Value)
            {
                return string.Format("The weight limit is wider than the weight range {0}{1} : {2}", range.Value.ToString("F3"), this.Unit, this.LimitText(min, max));
            }
            return null;
        }

        /// <summary>
        /// A missing limit is shown as "-", as the weight check shows it.
        /// </summary>
        private string LimitText(decimal? min, decimal? max)
        {
            return string.Format("[Min:{0}{2} Max:{1}{2}]", min.HasValue ? min.Value.ToString("F3") : "-", max.HasValue ? max.Value.ToString("F3") : "-", this.Unit);
        }

        private void Close(DialogResult result)
        {
            this.DialogResult = result;
            this.Close();
        }
    }
}
