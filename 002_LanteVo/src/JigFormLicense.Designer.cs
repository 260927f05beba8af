namespace LanteVo
{
    partial class JigFormLicense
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(JigFormLicense));
            this.buttonLicenceOK = new System.Windows.Forms.Button();
            this.labelLicenseDisplay = new System.Windows.Forms.Label();
            this.panelLicenseDisplay = new System.Windows.Forms.Panel();
            this.labelLicenseIntro = new System.Windows.Forms.Label();
            this.panelLicense = new System.Windows.Forms.Panel();
            this.labelLicense = new System.Windows.Forms.Label();
            this.panelLicenseDisplay.SuspendLayout();
            this.panelLicense.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonLicenceOK
            // 
            this.buttonLicenceOK.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.buttonLicenceOK.FlatAppearance.BorderColor = System.Drawing.Color.DarkSlateGray;
            this.buttonLicenceOK.FlatAppearance.BorderSize = 0;
            this.buttonLicenceOK.Font = new System.Drawing.Font("Meiryo UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.buttonLicenceOK.ForeColor = System.Drawing.Color.Black;
            this.buttonLicenceOK.Location = new System.Drawing.Point(241, 402);
            this.buttonLicenceOK.Margin = new System.Windows.Forms.Padding(0);
            this.buttonLicenceOK.Name = "buttonLicenceOK";
            this.buttonLicenceOK.Size = new System.Drawing.Size(88, 28);
            this.buttonLicenceOK.TabIndex = 1;
            this.buttonLicenceOK.Text = "Close";
            this.buttonLicenceOK.UseVisualStyleBackColor = false;
            this.buttonLicenceOK.Click += new System.EventHandler(this.ButtonLicenceOK_Click);
            // 
            // labelLicenseDisplay
            // 
            this.labelLicenseDisplay.BackColor = System.Drawing.Color.White;
            this.labelLicenseDisplay.Font = new System.Drawing.Font("Meiryo UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.labelLicenseDisplay.ForeColor = System.Drawing.Color.Black;
            this.labelLicenseDisplay.Location = new System.Drawing.Point(0, 0);
            this.labelLicenseDisplay.Name = "labelLicenseDisplay";
            this.labelLicenseDisplay.Padding = new System.Windows.Forms.Padding(10, 5, 5, 30);
            this.labelLicenseDisplay.Size = new System.Drawing.Size(293, 464);
            this.labelLicenseDisplay.TabIndex = 2;
            this.labelLicenseDisplay.Text = resources.GetString("labelLicenseDisplay.Text");
            // 
            // panelLicenseDisplay
            // 
            this.panelLicenseDisplay.AutoScroll = true;
            this.panelLicenseDisplay.Controls.Add(this.labelLicenseDisplay);
            this.panelLicenseDisplay.Location = new System.Drawing.Point(12, 49);
            this.panelLicenseDisplay.Name = "panelLicenseDisplay";
            this.panelLicenseDisplay.Size = new System.Drawing.Size(317, 333);
            this.panelLicenseDisplay.TabIndex = 3;
            // 
            // labelLicenseIntro
            // 
            this.labelLicenseIntro.AutoSize = true;
            this.labelLicenseIntro.Font = new System.Drawing.Font("Meiryo UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.labelLicenseIntro.Location = new System.Drawing.Point(15, 19);
            this.labelLicenseIntro.Name = "labelLicenseIntro";
            this.labelLicenseIntro.Size = new System.Drawing.Size(290, 17);
            this.labelLicenseIntro.TabIndex = 4;
            this.labelLicenseIntro.Text = "This product includes the following software.";
            // 
            // panelLicense
            // 
            this.panelLicense.AutoScroll = true;
            this.panelLicense.Controls.Add(this.labelLicense);
            this.panelLicense.Location = new System.Drawing.Point(354, 12);
            this.panelLicense.Name = "panelLicense";
            this.panelLicense.Size = new System.Drawing.Size(551, 418);
            this.panelLicense.TabIndex = 5;
            // 
            // labelLicense
            // 
            this.labelLicense.BackColor = System.Drawing.Color.White;
            this.labelLicense.Font = new System.Drawing.Font("Meiryo UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.labelLicense.Location = new System.Drawing.Point(3, 2);
            this.labelLicense.Name = "labelLicense";
            this.labelLicense.Size = new System.Drawing.Size(530, 1309);
            this.labelLicense.TabIndex = 0;
            this.labelLicense.Text = resources.GetString("labelLicense.Text");
            // 
            // JigFormLicense
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.ClientSize = new System.Drawing.Size(915, 444);
            this.Controls.Add(this.panelLicense);
            this.Controls.Add(this.labelLicenseIntro);
            this.Controls.Add(this.panelLicenseDisplay);
            this.Controls.Add(this.buttonLicenceOK);
            this.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "JigFormLicense";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "OSS License";
            this.Load += new System.EventHandler(this.JigFormLicense_Load);
            this.panelLicenseDisplay.ResumeLayout(false);
            this.panelLicense.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button buttonLicenceOK;
        private System.Windows.Forms.Label labelLicenseDisplay;
        private System.Windows.Forms.Panel panelLicenseDisplay;
        private System.Windows.Forms.Label labelLicenseIntro;
        private System.Windows.Forms.Panel panelLicense;
        private System.Windows.Forms.Label labelLicense;
    }
}
