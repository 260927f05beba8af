namespace LanteVo
{
    partial class JigSplashForm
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
            this.LogoScreen = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.LogoScreen)).BeginInit();
            this.SuspendLayout();
            // 
            // LogoScreen
            // 
            this.LogoScreen.Dock = System.Windows.Forms.DockStyle.Fill;
            this.LogoScreen.Image = global::LanteVo.Properties.Resources.Mapps_Logo;
            this.LogoScreen.Location = new System.Drawing.Point(0, 0);
            this.LogoScreen.Name = "LogoScreen";
            this.LogoScreen.Size = new System.Drawing.Size(400, 100);
            this.LogoScreen.TabIndex = 0;
            this.LogoScreen.TabStop = false;
            // 
            // JigSplashForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 100);
            this.Controls.Add(this.LogoScreen);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "JigSplashForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "JigSplashForm";
            ((System.ComponentModel.ISupportInitialize)(this.LogoScreen)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.PictureBox LogoScreen;
    }
}
