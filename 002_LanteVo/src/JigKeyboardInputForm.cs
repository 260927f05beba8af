/*
 * Text prompt titled with the jig number and placed over JigForm.Instance. Enter copies the typed
 * text into KeyboardInput and closes; Escape closes without setting it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LanteVo.Common;

namespace LanteVo
{
    public partial class JigKeyboardInputForm : Form
    {
        public JigKeyboardInputForm(bool isPasswordChar = false, string title = "", Color backColor = default(Color), string initText = "")
        {
            InitializeComponent();
            this.Text = "[JIG " + JigFactoryIni.LineSettings.JigNumber + "] " + (String.IsNullOrEmpty(title) ? this.Text : title);
            // Centered horizontally on the main window and a quarter of the spare height down;
            // e.g. a parent 800 wide and this form 300 wide gives an X offset of 250.
            this.Location = new Point(JigForm.Instance.Location.X + (JigForm.Instance.Width - this.Width) / 2, JigForm.Instance.Location.Y + (JigForm.Instance.Height - this.Height) / 4);
            // default(Color) is Empty, so the designer color stays unless a caller passes one.
            this.BackColor = backColor.IsEmpty ? this.BackColor : backColor;
            this.KeyboardInputTextBox.UseSystemPasswordChar = isPasswordChar;
            this.KeyboardInputTextBox.Text = initText;
        }

        /// <summary>
        /// Set only when Enter is pressed, so a new form closed by Escape leaves it null.
        /// </summary>
        public String KeyboardInput { get; set; }
        private void KeyboardInputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                this.KeyboardInput = this.KeyboardInputTextBox.Text;
                this.Close();
                return;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                this.Close();
                return;
            }
        }
    }
}
