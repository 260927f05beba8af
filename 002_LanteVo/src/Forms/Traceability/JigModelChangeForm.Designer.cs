namespace LanteVo.Forms.Traceability
{
    partial class JigModelChangeForm
    {
        private System.ComponentModel.IContainer components = null;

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
            this.TitleLabel = new System.Windows.Forms.Label();
            this.NowLabel = new System.Windows.Forms.Label();
            this.InfoLabel = new System.Windows.Forms.Label();
            this.ScanLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new System.Drawing.Font("Meiryo UI", 12F, System.Drawing.FontStyle.Bold);
            this.TitleLabel.Location = new System.Drawing.Point(12, 9);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.Size = new System.Drawing.Size(122, 20);
            this.TitleLabel.TabIndex = 0;
            this.TitleLabel.Text = "Model Change";
            // 
            // NowLabel
            // 
            this.NowLabel.AutoSize = true;
            this.NowLabel.Font = new System.Drawing.Font("Meiryo UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.NowLabel.Location = new System.Drawing.Point(32, 45);
            this.NowLabel.Name = "NowLabel";
            this.NowLabel.Size = new System.Drawing.Size(57, 20);
            this.NowLabel.TabIndex = 1;
            this.NowLabel.Text = "Now : ";
            // 
            // InfoLabel
            // 
            this.InfoLabel.AutoSize = true;
            this.InfoLabel.Font = new System.Drawing.Font("Meiryo UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.InfoLabel.Location = new System.Drawing.Point(32, 75);
            this.InfoLabel.Name = "InfoLabel";
            this.InfoLabel.Size = new System.Drawing.Size(232, 20);
            this.InfoLabel.TabIndex = 2;
            this.InfoLabel.Text = "Please scan the model code.";
            // 
            // ScanLabel
            // 
            this.ScanLabel.BackColor = System.Drawing.Color.WhiteSmoke;
            this.ScanLabel.Font = new System.Drawing.Font("Yu Gothic UI", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.ScanLabel.ForeColor = System.Drawing.Color.Black;
            this.ScanLabel.Location = new System.Drawing.Point(26, 108);
            this.ScanLabel.Name = "ScanLabel";
            this.ScanLabel.Size = new System.Drawing.Size(387, 33);
            this.ScanLabel.TabIndex = 3;
            this.ScanLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // JigModelChangeForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(448, 160);
            this.ControlBox = false;
            this.Controls.Add(this.ScanLabel);
            this.Controls.Add(this.InfoLabel);
            this.Controls.Add(this.NowLabel);
            this.Controls.Add(this.TitleLabel);
            this.Font = new System.Drawing.Font("Yu Gothic UI", 9F);
            this.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "JigModelChangeForm";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Model Change";
            this.Load += new System.EventHandler(this.JigModelChangeForm_Load);
            this.Shown += new System.EventHandler(this.JigModelChangeForm_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.Windows.Forms.Label TitleLabel;
        private System.Windows.Forms.Label NowLabel;
        private System.Windows.Forms.Label InfoLabel;
        private System.Windows.Forms.Label ScanLabel;
    }
}
