namespace LanteVo
{
    partial class JigKeyboardInputForm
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
            this.KeyboardInputTextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // KeyboardInputTextBox
            // 
            this.KeyboardInputTextBox.Location = new System.Drawing.Point(12, 12);
            this.KeyboardInputTextBox.Name = "KeyboardInputTextBox";
            this.KeyboardInputTextBox.Size = new System.Drawing.Size(266, 19);
            this.KeyboardInputTextBox.TabIndex = 0;
            this.KeyboardInputTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.KeyboardInputTextBox_KeyDown);
            // 
            // JigKeyboardInputForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.ClientSize = new System.Drawing.Size(290, 43);
            this.Controls.Add(this.KeyboardInputTextBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "JigKeyboardInputForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Input";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TextBox KeyboardInputTextBox;
    }
}
