using System;
using System.Drawing;
using System.Windows.Forms;

namespace IXRIVIA.Installer.Helpers
{
    /// <summary>
    /// A Yes/No message box that answers itself with the default result once the timeout passes,
    /// counting the remaining seconds down on the default button. Depends on WinForms only, so the
    /// uninstaller can link this file as it is.
    /// </summary>
    internal static class TimedMessageBox
    {
        /// <summary>
        /// Shows the box modally (over owner when given) and returns the button pressed, or
        /// defaultResult when nobody answered within timeoutInSec seconds.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string title, string message, DialogResult defaultResult, int timeoutInSec)
        {
            using (var box = new TimedMessageBoxForm(title, message, defaultResult, timeoutInSec))
            {
                var result = owner == null ? box.ShowDialog() : box.ShowDialog(owner);
                // Closing the window any other way (e.g. its close box) counts as No.
                return result == DialogResult.Cancel ? DialogResult.No : result;
            }
        }
    }

    internal class TimedMessageBoxForm : Form
    {
        private readonly DialogResult _defaultResult;
        private readonly Button _defaultButton;
        private readonly string _defaultButtonText;
        private readonly Timer _timer;
        private int _secondsRemaining;

        public TimedMessageBoxForm(string title, string message, DialogResult defaultResult, int timeoutInSec)
        {
            _defaultResult = defaultResult;
            _secondsRemaining = timeoutInSec;

            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(420, 130);

            var messageLabel = new Label
            {
                Text = message,
                Location = new Point(12, 12),
                Size = new Size(396, 66),
                Name = "MessageLabel"
            };

            var yesButton = new Button { Text = "Yes", DialogResult = DialogResult.Yes, Location = new Point(222, 92), Size = new Size(90, 26), Name = "YesButton" };
            var noButton = new Button { Text = "No", DialogResult = DialogResult.No, Location = new Point(318, 92), Size = new Size(90, 26), Name = "NoButton" };

            Controls.Add(messageLabel);
            Controls.Add(yesButton);
            Controls.Add(noButton);

            _defaultButton = defaultResult == DialogResult.No ? noButton : yesButton;
            _defaultButtonText = _defaultButton.Text;
            AcceptButton = _defaultButton;
            CancelButton = noButton;
            ActiveControl = _defaultButton;

            _timer = new Timer { Interval = 1000 };
            _timer.Tick += Timer_Tick;
            Shown += (sender, e) => { UpdateCountdown(); _timer.Start(); };
            FormClosed += (sender, e) => _timer.Stop();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            --_secondsRemaining;
            if (_secondsRemaining <= 0)
            {
                _timer.Stop();
                // Closing by timeout answers with the default result.
                DialogResult = _defaultResult;
                Close();
                return;
            }
            UpdateCountdown();
        }

        private void UpdateCountdown()
        {
            _defaultButton.Text = $"{_defaultButtonText} ({_secondsRemaining})";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
