/*
 * Shows a fixed dialog with no close button and is created through FormThread.Start. The uninstall
 * steps report through SetProgress, which runs each label and bar update on the form's own thread
 * through Invoke.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using IXRIVIA.Branding;

namespace IXRIVIA.Uninstaller.Helpers
{
    /// <summary>
    /// Shows which uninstall step runs, as "step i of n" with a progress bar.
    /// </summary>
    internal class UninstallProgressForm : Form
    {
        private readonly Label _stepLabel;
        private readonly ProgressBar _progressBar;

        public UninstallProgressForm()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            // Without a control box there is no close button, so the window closes only from code.
            ControlBox = false;
            ClientSize = new Size(420, 96);
            Text = $"Uninstalling {BrandingManager.Instance.GetTitle()}";

            _stepLabel = new Label { Name = "StepLabel", Location = new Point(12, 12), Size = new Size(396, 24) };
            // A maximum of 1 holds until the first SetProgress call sets the real step count.
            _progressBar = new ProgressBar { Name = "ProgressBar", Location = new Point(12, 48), Size = new Size(396, 24), Minimum = 0, Maximum = 1 };
            Controls.Add(_stepLabel);
            Controls.Add(_progressBar);
        }

        public static UninstallProgressForm RunInSeparateThread()
        {
            return FormThread.Start(() => new UninstallProgressForm(), false).Form;
        }

        /// <summary>
        /// Shows step current (1-based) of total; safe to call from any thread.
        /// </summary>
        public void SetProgress(string title, int current, int total)
        {
            // Invoke waits until the update has run and requires the form's handle to exist.
            Invoke(new Action(() =>
            {
                _stepLabel.Text = $"Step {current} of {total}: {title}";
                // Maximum is set before Value, and both are clamped, so Value always stays in
                // range. For example, 3 of 5 shows 3/5, 7 of 5 shows full, -1 shows empty, and a
                // total of 0 becomes 1.
                _progressBar.Maximum = Math.Max(total, 1);
                _progressBar.Value = Math.Min(Math.Max(current, 0), _progressBar.Maximum);
            }));
        }
    }
}
