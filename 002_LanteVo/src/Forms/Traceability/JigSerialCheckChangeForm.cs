using System;
using System.Windows.Forms;
using LanteVo.Common;
using LanteVo.Common.Log;

namespace LanteVo.Forms.Traceability
{
    /// <summary>
    /// Changes the serial the consecutive check expects next (the scan serial of the individual,
    /// master or set label in the traceability temp setting). The serial is read with the barcode
    /// reader and, when its label key is set up, must pass that key's digits and anki check.
    /// </summary>
    public partial class JigSerialCheckChangeForm : Form
    {
        public enum Type
        {
            Individual,
            Master,
            Set,
        }

        public JigSerialCheckChangeForm(IBarcodeCommand barcode, Type type)
        {
            this.InitializeComponent();
            this.BarcodeCommand = barcode;
            this.SerialType = type;
        }

        private IBarcodeCommand BarcodeCommand { get; set; }
        private Type SerialType { get; set; }

        /// <summary>
        /// The label key each type changes in the temp setting's scan serials.
        /// </summary>
        private string Key
        {
            get
            {
                switch (this.SerialType)
                {
                case Type.Individual:
                    return JigTraceabilityTempSetting.Setting.IndividualLabelKeyName;
                case Type.Master:
                    return JigTraceabilityTempSetting.Setting.MasterLabelKeyName;
                default:
                    return JigTraceabilityTempSetting.Setting.SerialLabelKeyName;
                }
            }
        }

        private string Title
        {
            get { return this.SerialType.ToString() + " Serial check change"; }
        }

        private void JigSerialCheckChangeForm_Load(object sender, EventArgs e)
        {
            this.Text = this.Title;
            this.TitleLabel.Text = this.Title;
            this.NowLabel.Text = "Now : " + this.NowSerial();
            this.InfoLabel.Text = string.Format("Please scan the {0} serial label.", this.SerialType.ToString().ToLower());
        }

        /// <summary>
        /// Reads until a serial is accepted and confirmed. Cancelling the HID input, a Cancel on
        /// the retry prompt or a No on the confirmation closes without a change. The change is
        /// stored like a reset code: the temp setting is first rolled back to the start of the
        /// cycle, then changed and applied, so the reload that follows keeps it.
        /// The form has no close box: a read already waiting on a serial reader cannot be
        /// withdrawn, so the form ends only after a read.
        /// </summary>
        private async void JigSerialCheckChangeForm_Shown(object sender, EventArgs e)
        {
            try
            {
                while (true)
                {
                    var serial = await this.BarcodeCommand.ReadOneLine();
                    if (serial == null)
                    {
                        this.Close(DialogResult.Cancel);
                        return;
                    }
                    this.ScanLabel.Text = serial;

                    if (TraceabilityDataJson.Instance.KeyExistCheck(this.Key) && !TraceabilityDataJson.Instance.DataCheck(this.Key, serial))
                    {
                        var message = string.Format("The wrong serial was read : {0} ({1})", serial, this.Key);
                        JigLogManager.Instance.SetWarnAsync(message);
                        if (await JigForm.Instance.ModalDialogAsync(message, this.Title, MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation) == DialogResult.Retry)
                        {
                            continue;
                        }
                        this.Close(DialogResult.Cancel);
                        return;
                    }

                    if (await JigForm.Instance.ModalDialogAsync(string.Format("Change the {0} serial to {1} ?", this.SerialType.ToString().ToLower(), serial), this.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        this.Close(DialogResult.Cancel);
                        return;
                    }

                    JigTraceabilityTempSetting.Revert();
                    var before = this.NowSerial();
                    switch (this.SerialType)
                    {
                    case Type.Individual:
                        JigTraceabilityTempSetting.SetIndividualSerial(serial);
                        break;
                    case Type.Master:
                        JigTraceabilityTempSetting.SetMasterSerial(serial);
                        break;
                    case Type.Set:
                        JigTraceabilityTempSetting.SetSetSerial(serial);
                        break;
                    }
                    JigTraceabilityTempSetting.Apply();
                    JigLogManager.Instance.SetInfoAsync(string.Format("Traceability serial changed. Key : {0} / {1} -> {2}", this.Key, before, serial));
                    this.Close(DialogResult.OK);
                    return;
                }
            }
            catch (Exception ex)
            {
                var message = "Serial change failed. " + (ex is JigCustomException custom ? custom.DepartureException : ex).Message;
                JigLogManager.Instance.SetErrorAsync(message);
                await JigForm.Instance.ModalDialogAsync(message, this.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Close(DialogResult.Abort);
            }
        }

        private string NowSerial()
        {
            switch (this.SerialType)
            {
            case Type.Individual:
                return JigTraceabilityTempSetting.IndividualSerial();
            case Type.Master:
                return JigTraceabilityTempSetting.MasterSerial();
            default:
                return JigTraceabilityTempSetting.SetSerial();
            }
        }

        private void Close(DialogResult result)
        {
            this.DialogResult = result;
            this.Close();
        }
    }
}
