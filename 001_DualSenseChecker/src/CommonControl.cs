/*
 * Static WinForms text box helpers: set text and place the caret at its end, or select all text on
 * Ctrl+A.
 */
using System.Windows.Forms;

namespace DualSense_Checker
{
    public class CommonControl
    {
		public static void SetTextBox(TextBox textBox, string text)
		{
			textBox.Text = text;
			textBox.SelectionStart = textBox.Text.Length;
		}

		public static void TextBoxSelectAll(TextBox textBox, KeyEventArgs e)
		{
			if (e.Control && e.KeyCode == Keys.A)
			{
				textBox.SelectAll();
			}
		}

	}
}
