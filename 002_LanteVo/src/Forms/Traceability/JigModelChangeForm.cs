using System;
using System.Windows.Forms;
using LanteVo.Common;

namespace LanteVo.Forms.Traceability
{
    /// <summary>
    /// Changes the model code in the traceability temp setting. The code is read with the
    /// barcode reader and must match a model registered in the traceability safety setting,
    /// because JigTraceabilitySafety.Setup fails on a model it does not know.
    /// </summary>
    public partial class JigModelChangeForm : Form
    {
        private const string Title = "Model Change";

        public JigModelChangeForm(IBarcodeCommand barcode)
        {
            this.InitializeComponent();
            this.BarcodeCommand = barcode;
        }

        private IBarcodeCommand BarcodeCommand { get; set; }

        private void JigModelChangeForm_Load(object sender, EventArgs e)
        {
            JigTraceabilityTempSetting.Load();
            var model = JigTraceabilityTempSetting.Settings.ModelCode;
            this.NowLabel.Text = string.Format("Now : {0} [{1}]", model, JigTraceabilitySafety.ModelName(model));
        }

        /// <summary>
        /// Reads until a registered model is scanned and confirmed. Cancelling the HID input, a
        /// Cancel on the retry prompt or a No on the confirmation closes without a change. The
        /// change is stored like a reset code: the temp setting is first rolled back to the start
        /// of the cycle, then changed and applied, so the reload that follows keeps it.
        /// The form has no close box: a read already waiting on a serial reader cannot be
        /// withdrawn, so the form ends only after a read.
        /// </summary>
        private async void JigModelChangeForm_Shown(object sender, EventArgs e)
        {
            try
            {
                while (true)
                {
                    var model = await this.BarcodeCommand.ReadOneLine();
                    if (model == null)
                    {
                        this.Close(DialogResult.Cancel);
                        return;
                    }
                    this.ScanLabel.Text = model;

                    var name = JigTraceabilitySafety.ModelName(model);
                    if (string.IsNullOrEmpty(name))
                    {
                        var message = "Model code is not registered : " + model;
                        JigLogManager.Instance.SetWarnAsync(message);
                        if (await JigForm.Instance.ModalDialogAsync(message, Title, MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation) == DialogResult.Retry)
                        {
                            continue;
                        }
                        this.Close(DialogResult.Cancel);
                        return;
                    }

                    if (await JigForm.Instance.ModalDialogAsync(string.Format("Change the model to {0} [{1}] ?", model, name), Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        this.Close(DialogResult.Cancel);
                        return;
                    }

                    JigTraceabilityTempSetting.Revert();
                    var before = string.Empty;
                    JigTraceabilityTempSetting.Access(() =>
                    {
                        before = JigTraceabilityTempSetting.Settings.ModelCode;
                        JigTraceabilityTempSetting.Settings.ModelCode = model;
                    });
                    JigTraceabilityTempSetting.Apply();
                    JigLogManager.Instance.SetInfoAsync(string.Format("Traceability model code changed. {0} -> {1} [{2}]", before, model, name));
                    this.Close(DialogResult.OK);
                    return;
                }
            }
            catch (Exception ex)
            {
                var message = "Model change failed. " + (ex is JigCustomException custom ? custom.DepartureException : ex).Message;
                JigLogManager.Instance.SetErrorAsync(message);
                await JigForm.Instance.ModalDialogAsync(message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Close(DialogResult.Abort);
            }
        }

        private void Close(DialogResult result)
        {
            this.DialogResult = result;
            this.Close();
        }
    }
}
