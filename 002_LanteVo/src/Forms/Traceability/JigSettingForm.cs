/*
 * A numbered menu dialog for jig setting changes, which opens the matching sub-form for a number
 * typed into a one-character text box. The Page flags passed to the constructor choose which
 * entries appear. On Load, SetupInfoLabel numbers the chosen entries from 1, writes them into
 * InfoLabel, grows the form and fills PageIndexDic. The TextChanged handler then uses PageIndexDic
 * to turn the typed digit into a Page. The barcode command is passed on to every sub-form it
 * opens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace LanteVo.Forms.Traceability
{
    public class JigSettingForm : Form
    {
        /// <summary>
        /// Bit flags, so one value can select several menu entries at once; each named entry except
        /// None and All is a distinct single bit.
        /// </summary>
        [Flags]
        public enum Page
        {
            None = 0,
            Model = 1 << 0,
            IndiviSerial = 1 << 1,
            MasterSerial = 1 << 2,
            WeightLimit = 1 << 3,
            Weight2Limit = 1 << 4,
            SetSerial = 1 << 5,
            All = Model | IndiviSerial | MasterSerial | WeightLimit | Weight2Limit | SetSerial,
        }
        /// <summary>
        /// Pixels added to the form height for each menu entry shown, so the label's extra lines
        /// fit.
        /// </summary>
        private const int HeightOffset = 20;

        private System.ComponentModel.IContainer components = null;

        public JigSettingForm(IBarcodeCommand barcode, Page page)
        {
            this.InitializeComponent();
            this.BarcodeCommand = barcode;
            this.PageView = page;
        }

        private IBarcodeCommand BarcodeCommand { get; set; }
        private Page PageView { get; set; }
        /// <summary>
        /// Maps each displayed menu number (1, 2, ...) to its page; it is built in SetupInfoLabel
        /// during Load.
        /// </summary>
        private Dictionary<int, Page> PageIndexDic { get; set; }

        private void JigTraceabilitySettingForm_Load(object sender, EventArgs e)
        {
            this.SetupInfoLabel();
        }

        private void SettingChangeTextBox_TextChanged(object sender, EventArgs e)
        {
            // Only a digit that maps to a displayed entry opens a sub-form. Anything else, such as
            // a letter or a number above the entry count, just falls through to clearing the box.
            if (int.TryParse(this.SettingChangeTextBox.Text, out int index) && this.PageIndexDic.ContainsKey(index))
            {
                DialogResult result = DialogResult.None;
                switch (this.PageIndexDic[index])
                {
                case Page.Model:
                    result = new JigModelChangeForm(this.BarcodeCommand).ShowDialog();
                    break;
                case Page.IndiviSerial:
                    result = new JigSerialCheckChangeForm(this.BarcodeCommand, JigSerialCheckChangeForm.Type.Individual).ShowDialog();
                    break;
                case Page.MasterSerial:
                    result = new JigSerialCheckChangeForm(this.BarcodeCommand, JigSerialCheckChangeForm.Type.Master).ShowDialog();
                    break;
                case Page.WeightLimit:
                    result = new JigWeightLimitChangeForm(this.BarcodeCommand, JigWeightLimitChangeForm.Type.Hv60Kgv).ShowDialog();
                    break;
                case Page.Weight2Limit:
                    result = new JigWeightLimitChangeForm(this.BarcodeCommand, JigWeightLimitChangeForm.Type.Cg6000).ShowDialog();
                    break;
                case Page.SetSerial:
                    result = new JigSerialCheckChangeForm(this.BarcodeCommand, JigSerialCheckChangeForm.Type.Set).ShowDialog();
                    break;
                default:
                    break;
                }

                // The menu closes only when the sub-form returns OK, and it passes OK on to its
                // caller; other results keep the menu open for the next choice.
                if (result == DialogResult.OK)
                {
                    this.Close(DialogResult.OK);
                }
            }
            // The box is cleared after every change so the next single key can be typed. Clearing
            // re-enters this handler once, but the empty text fails to parse and leaves the text
            // unchanged.
            this.SettingChangeTextBox.Text = string.Empty;
        }

        private void SettingChangeTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape leaves the menu with DialogResult.None, so callers can tell it apart from a
            // completed change.
            if (e.KeyData == Keys.Escape)
            {
                this.Close(DialogResult.None);
            }
        }

        /// <summary>
        /// Entries are numbered in enum order, skipping unselected pages. With PageView = Model |
        /// WeightLimit, the label reads "1. Model change" and "2. Weight limit change",
        /// PageIndexDic is {1: Model, 2: WeightLimit}, and the height grows by 40. Typing "2" then
        /// opens the weight limit form with Hv60Kgv.
        /// </summary>
        private void SetupInfoLabel()
        {
            int count = 0;
            string header = string.Empty;
            this.PageIndexDic = new Dictionary<int, Page>();
            if (this.IsPageView(Page.Model))
            {
                count++;
                header += string.Format("{0}. Model change\n", count);
                this.PageIndexDic.Add(count, Page.Model);
                this.Height += HeightOffset;
            }
            if (this.IsPageView(Page.IndiviSerial))
            {
                count++;
                header += string.Format("{0}. Individual Serial check change\n", count);
                this.PageIndexDic.Add(count, Page.IndiviSerial);
                this.Height += HeightOffset;
            }
            if (this.IsPageView(Page.MasterSerial))
            {
                count++;
                header += string.Format("{0}. Master Serial check change\n", count);
                this.PageIndexDic.Add(count, Page.MasterSerial);
                this.Height += HeightOffset;
            }
            if (this.IsPageView(Page.WeightLimit))
            {
                count++;
                header += string.Format("{0}. Weight limit change\n", count);
                this.PageIndexDic.Add(count, Page.WeightLimit);
                this.Height += HeightOffset;
            }
            if (this.IsPageView(Page.Weight2Limit))
            {
                count++;
                header += string.Format("{0}. Weight2 limit change\n", count);
                this.PageIndexDic.Add(count, Page.Weight2Limit);
                this.Height += HeightOffset;
            }
            if (this.IsPageView(Page.SetSerial))
            {
                count++;
                header += string.Format("{0}. Set Serial check change\n", count);
                this.PageIndexDic.Add(count, Page.SetSerial);
                this.Height += HeightOffset;
            }
            this.InfoLabel.Text = header;
        }

        /// <summary>
        /// True only if every bit of page is set in PageView. For example, with PageView = All,
        /// each single page is shown.
        /// </summary>
        private bool IsPageView(Page page)
        {
            return (this.PageView & page) == page;
        }

        /// <summary>
        /// Sets the result before closing so that ShowDialog in the caller returns this value.
        /// </summary>
        private void Close(DialogResult result)
        {
            this.DialogResult = result;
            this.Close();
        }

        /// <summary>
        /// Disposes the designer component container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.SettingChangeTextBox = new System.Windows.Forms.TextBox();
            this.TitleLabel = new System.Windows.Forms.Label();
            this.InfoLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // SettingChangeTextBox
            // 
            this.SettingChangeTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.SettingChangeTextBox.Font = new System.Drawing.Font("Yu Gothic UI", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.SettingChangeTextBox.ImeMode = System.Windows.Forms.ImeMode.Off;
            this.SettingChangeTextBox.Location = new System.Drawing.Point(26, 89);
            this.SettingChangeTextBox.MaxLength = 1;
            this.SettingChangeTextBox.Name = "SettingChangeTextBox";
            this.SettingChangeTextBox.Size = new System.Drawing.Size(387, 33);
            this.SettingChangeTextBox.TabIndex = 0;
            this.SettingChangeTextBox.Text = "Imput Number";
            this.SettingChangeTextBox.TextChanged += new System.EventHandler(this.SettingChangeTextBox_TextChanged);
            this.SettingChangeTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.SettingChangeTextBox_KeyDown);
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new System.Drawing.Font("Meiryo UI", 12F, System.Drawing.FontStyle.Bold);
            this.TitleLabel.Location = new System.Drawing.Point(12, 9);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.Size = new System.Drawing.Size(140, 20);
            this.TitleLabel.TabIndex = 1;
            this.TitleLabel.Text = "Setting Change";
            // 
            // InfoLabel
            // 
            this.InfoLabel.AutoSize = true;
            this.InfoLabel.Font = new System.Drawing.Font("Meiryo UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.InfoLabel.Location = new System.Drawing.Point(32, 51);
            this.InfoLabel.Name = "InfoLabel";
            this.InfoLabel.Size = new System.Drawing.Size(43, 20);
            this.InfoLabel.TabIndex = 2;
            this.InfoLabel.Text = "1. A";
            // 
            // JigSettingForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(448, 140);
            this.ControlBox = false;
            this.Controls.Add(this.InfoLabel);
            this.Controls.Add(this.TitleLabel);
            this.Controls.Add(this.SettingChangeTextBox);
            this.Font = new System.Drawing.Font("Yu Gothic UI", 9F);
            this.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "JigSettingForm";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Setting Change";
            this.Load += new System.EventHandler(this.JigTraceabilitySettingForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Controls created and laid out by InitializeComponent.
        /// </summary>
        private System.Windows.Forms.TextBox SettingChangeTextBox;
        private System.Windows.Forms.Label TitleLabel;
        private System.Windows.Forms.Label InfoLabel;
    }
}
