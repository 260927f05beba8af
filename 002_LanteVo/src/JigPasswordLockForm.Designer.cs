namespace LanteVo
{
    partial class JigPasswordLockForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.labelLicenseIntro = new System.Windows.Forms.Label();
            this.ErrorDetailLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelLicenseIntro
            // 
            this.labelLicenseIntro.AutoSize = true;
            this.labelLicenseIntro.Font = new System.Drawing.Font("Meiryo UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.labelLicenseIntro.Location = new System.Drawing.Point(12, 9);
            this.labelLicenseIntro.Name = "labelLicenseIntro";
            this.labelLicenseIntro.Size = new System.Drawing.Size(201, 40);
            this.labelLicenseIntro.TabIndex = 5;
            this.labelLicenseIntro.Text = "SAFETY STANDARD FAIL\r\nPlease Call the Leader.";
            // 
            // ErrorDetailLabel
            // 
            this.ErrorDetailLabel.AutoSize = true;
            this.ErrorDetailLabel.Font = new System.Drawing.Font("Meiryo UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.ErrorDetailLabel.Location = new System.Drawing.Point(12, 87);
            this.ErrorDetailLabel.Name = "ErrorDetailLabel";
            this.ErrorDetailLabel.Size = new System.Drawing.Size(116, 20);
            this.ErrorDetailLabel.TabIndex = 6;
            this.ErrorDetailLabel.Text = "Error Detail : ";
            // 
            // JigPasswordLockForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.ClientSize = new System.Drawing.Size(507, 187);
            this.ControlBox = false;
            this.Controls.Add(this.ErrorDetailLabel);
            this.Controls.Add(this.labelLicenseIntro);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "JigPasswordLockForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Password Lock";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.JigPasswordLockForm_FormClosing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.JigPasswordLockForm_KeyDown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label labelLicenseIntro;
        private System.Windows.Forms.Label ErrorDetailLabel;
    }
}
