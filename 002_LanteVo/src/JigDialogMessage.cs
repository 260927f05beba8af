using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanteVo
{
    /// <summary>
    /// Message box of the jig. Show opens it without buttons and leaves it open until the caller
    /// closes it; ShowDialog waits for one of the buttons and returns its result. There is no
    /// close box, so only the buttons (or the caller's Close) end it.
    /// </summary>
    public partial class JigDialogMessage : Form
    {
        /// <summary>
        /// Where the dialog opens.
        /// </summary>
        public enum DialogLocation
        {
            /// <summary>Centred over the main window.</summary>
            JigCenter,
        }

        private const int MessageMaxWidth = 800;
        private const int MarginSize = 12;

        /// <summary>
        /// Kept apart from the controls' Visible, which reads false until the dialog is shown.
        /// </summary>
        private bool hasIcon;
        private int buttonCount;

        public JigDialogMessage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens without buttons, so only the caller's Close ends it.
        /// </summary>
        public void Show(string text, string title, MessageBoxIcon icon, Color backColor, int fontSize, DialogLocation location)
        {
            this.Setup(text, title, null, icon, backColor, fontSize, location);
            this.Show();
        }

        /// <summary>
        /// Waits for a button and returns its result.
        /// </summary>
        public DialogResult ShowDialog(string text, string title, MessageBoxButtons button, MessageBoxIcon icon, Color backColor, int fontSize, DialogLocation location)
        {
            this.Setup(text, title, button, icon, backColor, fontSize, location);
            return this.ShowDialog();
        }

        /// <summary>
        /// Replaces the message and fits the dialog to it.
        /// </summary>
        public void UpdateMessage(string message)
        {
            this.MessageLabel.Text = message;
            this.FitSize();
        }

        private void Setup(string text, string title, MessageBoxButtons? button, MessageBoxIcon icon, Color backColor, int fontSize, DialogLocation location)
        {
            this.Text = title;
            // An empty colour (the default) keeps the designer's background.
            this.BackColor = backColor.IsEmpty ? this.BackColor : backColor;
            this.MessageLabel.Font = new Font(this.MessageLabel.Font.FontFamily, fontSize, this.MessageLabel.Font.Style);
            this.MessageLabel.Text = text;
            this.SetupIcon(icon);
            this.SetupButtons(button);
            this.FitSize();

            switch (location)
            {
            case DialogLocation.JigCenter:
                this.Location = new Point(JigForm.Instance.Location.X + (JigForm.Instance.Width - this.Width) / 2, JigForm.Instance.Location.Y + (JigForm.Instance.Height - this.Height) / 2);
                break;
            }
        }

        private void SetupIcon(MessageBoxIcon icon)
        {
            // Hand, Stop and Error share one value, as do Exclamation and Warning, and Asterisk and
            // Information.
            switch (icon)
            {
            case MessageBoxIcon.Hand:
                this.IconPictureBox.Image = SystemIcons.Hand.ToBitmap();
                break;
            case MessageBoxIcon.Question:
                this.IconPictureBox.Image = SystemIcons.Question.ToBitmap();
                break;
            case MessageBoxIcon.Exclamation:
                this.IconPictureBox.Image = SystemIcons.Exclamation.ToBitmap();
                break;
            case MessageBoxIcon.Asterisk:
                this.IconPictureBox.Image = SystemIcons.Asterisk.ToBitmap();
                break;
            default:
                this.IconPictureBox.Image = null;
                break;
            }
            this.hasIcon = this.IconPictureBox.Image != null;
            this.IconPictureBox.Visible = this.hasIcon;
        }

        /// <summary>
        /// Buttons are laid out from the right: Button1 is the rightmost and ends the dialog with
        /// the cancelling answer where there is one.
        /// </summary>
        private void SetupButtons(MessageBoxButtons? button)
        {
            var buttons = new Button[] { this.Button1, this.Button2, this.Button3 };
            DialogResult[] results;
            switch (button)
            {
            case MessageBoxButtons.OK:
                results = new DialogResult[] { DialogResult.OK };
                break;
            case MessageBoxButtons.OKCancel:
                results = new DialogResult[] { DialogResult.Cancel, DialogResult.OK };
                break;
            case MessageBoxButtons.AbortRetryIgnore:
                results = new DialogResult[] { DialogResult.Ignore, DialogResult.Retry, DialogResult.Abort };
                break;
            case MessageBoxButtons.YesNoCancel:
                results = new DialogResult[] { DialogResult.Cancel, DialogResult.No, DialogResult.Yes };
                break;
            case MessageBoxButtons.YesNo:
                results = new DialogResult[] { DialogResult.No, DialogResult.Yes };
                break;
            case MessageBoxButtons.RetryCancel:
                results = new DialogResult[] { DialogResult.Cancel, DialogResult.Retry };
                break;
            default:
                results = new DialogResult[0];
                break;
            }

            this.buttonCount = results.Length;
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].Visible = i < results.Length;
                if (i < results.Length)
                {
                    buttons[i].DialogResult = results[i];
                    buttons[i].Text = results[i].ToString();
                }
            }

            // The leftmost button answers Return, and the rightmost (Cancel, No or the only
            // button) answers Escape. AbortRetryIgnore has no cancelling answer, so Escape does
            // nothing there.
            this.AcceptButton = results.Length > 0 ? buttons[results.Length - 1] : null;
            this.CancelButton = results.Length > 0 && button != MessageBoxButtons.AbortRetryIgnore ? buttons[0] : null;
        }

        /// <summary>
        /// Grows the dialog to the message (wrapped at MessageMaxWidth) and the visible buttons.
        /// </summary>
        private void FitSize()
        {
            int left = this.hasIcon ? this.IconPictureBox.Right + MarginSize : MarginSize;
            this.MessageLabel.MaximumSize = new Size(MessageMaxWidth, 0);
            this.MessageLabel.Location = new Point(left, MarginSize);
            Size textSize = this.MessageLabel.GetPreferredSize(new Size(MessageMaxWidth, 0));
            this.MessageLabel.Size = textSize;

            int buttonsWidth = this.buttonCount * (this.Button1.Width + MarginSize / 2);
            int contentHeight = Math.Max(this.MessageLabel.Bottom, this.hasIcon ? this.IconPictureBox.Bottom : 0);
            int width = Math.Max(left + textSize.Width + MarginSize, buttonsWidth + MarginSize * 2);
            int height = contentHeight + MarginSize + (this.buttonCount > 0 ? this.Button1.Height + MarginSize : 0);
            this.ClientSize = new Size(width, height);

            // Buttons sit at the bottom right, Button1 rightmost.
            var buttons = new Button[] { this.Button1, this.Button2, this.Button3 };
            int x = this.ClientSize.Width - MarginSize;
            for (int i = 0; i < this.buttonCount; i++)
            {
                x -= buttons[i].Width;
                buttons[i].Location = new Point(x, this.ClientSize.Height - MarginSize - buttons[i].Height);
                x -= MarginSize / 2;
            }
        }
    }
}
