/*
 * Lock dialog showing an error detail that stays until the password passed to the constructor is
 * typed. Enter opens a password prompt through JigForm.Instance and repeats it until the text
 * matches exactly. A null reply stops asking and leaves the lock up. Alt+F4 sets a flag that the
 * closing handler uses to cancel one user close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LanteVo.Common;

namespace LanteVo
{
    public partial class JigPasswordLockForm : Form
    {
        private String password;

        private bool isAltF4Pressed;

        int widthMargin = 10;

        public JigPasswordLockForm(String password, string errorDetail)
        {
            InitializeComponent();
            this.Text = "[JIG " + JigFactoryIni.LineSettings.JigNumber + "] " + this.Text;
            // Spans the main window less 10 pixels on each side; e.g. an 800-wide parent gives
            // 780, starting 10 in from its left edge.
            this.Width = JigForm.Instance.Width - widthMargin * 2;
            this.Location = new Point(JigForm.Instance.Location.X + widthMargin, JigForm.Instance.Location.Y + (JigForm.Instance.Height - this.Height) / 4);
            this.password = password;
            ErrorDetailLabel.Text += errorDetail;
            
        }

        private void JigPasswordLockForm_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.Return)
                {
                    string keyId = null;
                    do
                    {
                        keyId = JigForm.Instance.KeyboardInput(true, "password");
                        if (keyId == null){ return; }
                    } while (!keyId.Equals(password));
                    this.Close();
                    return;
                }
                else if (e.Alt && e.KeyCode == Keys.F4)
                {
                    // The next closing event consumes this flag and cancels the close only when
                    // the reason is UserClosing.
                    this.isAltF4Pressed = true;
                }
                
            }
            catch (JigCustomException)
            {
                // Custom exceptions pass through unchanged; any other is wrapped in
                // JigCustomException.
                throw;
            }
            catch (Exception ex)
            {
                throw new JigCustomException(ex);
            }
        }

        private void JigPasswordLockForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.isAltF4Pressed)
            {
                if (e.CloseReason == CloseReason.UserClosing)
                { 
                    e.Cancel = true;
                }
                this.isAltF4Pressed = false;
            }
        }
    }
}
