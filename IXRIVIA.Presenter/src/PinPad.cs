/*
 * Collects a PIN from twelve buttons and from the keyboard, which all feed one Press method. Press
 * appends digits to a masked, read-only box, clears it, or stores the entry and closes the form on
 * OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IXRIVIA
{
    /// <summary>
    /// Asks for the administrator PIN: a digit pad with a masked entry. <see cref="AcceptedCode"/> holds the
    /// entry once OK is pressed, and stays null when the pad is cancelled or closed.
    /// </summary>
    public class PinPad : Form
    {
        private readonly TextBox _entry;

        public string AcceptedCode { get; private set; }

        public PinPad()
        {
            Text = "IXRIVIA Digital Signage: PIN";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            // Three 64-pixel columns wide and five 56-pixel rows tall, plus 8 pixels of margin on
            // each side: 208 by 296.
            ClientSize = new Size(3 * 64 + 16, 5 * 56 + 16);

            // Read-only, so digits reach the box only through Press.
            _entry = new TextBox
            {
                UseSystemPasswordChar = true,
                ReadOnly = true,
                TextAlign = HorizontalAlignment.Center,
                Font = new Font(FontFamily.GenericSansSerif, 18f),
                Location = new Point(8, 8),
                Width = 3 * 64,
            };
            Controls.Add(_entry);

            var keys = new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "C", "0", "OK" };
            for (int i = 0; i < keys.Length; i++)
            {
                // Copied to a loop-local so each button's handler keeps its own key rather than
                // the last one.
                var key = keys[i];
                // Buttons are laid out three to a row starting at y = 64. Index 10, the "0", lands
                // in column 1, row 3, at (72, 232).
                var button = new Button
                {
                    Text = key,
                    Font = new Font(FontFamily.GenericSansSerif, 16f),
                    Location = new Point(8 + (i % 3) * 64, 64 + (i / 3) * 56),
                    Size = new Size(60, 52),
                };
                button.Click += (s, e) => Press(key);
                Controls.Add(button);
            }

            // KeyPreview sends keys to the form first. Enter acts as OK, Backspace acts as C and
            // clears the whole entry rather than one digit, and Escape closes the form without
            // setting AcceptedCode.
            KeyPress += (s, e) =>
            {
                if (char.IsDigit(e.KeyChar))
                    Press(e.KeyChar.ToString());
                else if (e.KeyChar == '\r')
                    Press("OK");
                else if (e.KeyChar == '\b')
                    Press("C");
                else if (e.KeyChar == (char)27)
                    Close();
            };
        }

        private void Press(string key)
        {
            switch (key)
            {
                case "C":
                    _entry.Text = "";
                    break;
                case "OK":
                    // An OK with nothing typed stores an empty string rather than null, so callers
                    // can tell it apart from a cancel.
                    AcceptedCode = _entry.Text;
                    Close();
                    break;
                default:
                    _entry.Text += key;
                    break;
            }
        }
    }
}
