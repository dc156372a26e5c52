using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using IXRIVIA.Branding;
using IXRIVIA.Uninstall.Uninstaller;

namespace IXRIVIA.Uninstaller.Helpers
{
    /// <summary>
    /// Lists the available steps as check boxes ticked as the steps are selected; a step that is not
    /// enabled is shown greyed out with its messages. OK writes the ticks back to the steps' Selected,
    /// Cancel (or closing the window) leaves them and answers DialogResult.Cancel.
    /// </summary>
    internal class SelectUninstallStepsForm : Form
    {
        private readonly IUninstallerStep[] _steps;
        private readonly Dictionary<IUninstallerStep, CheckBox> _checkBoxes = new();
        private Thread _thread;

        public SelectUninstallStepsForm(IUninstallerStep[] steps)
        {
            _steps = steps;

            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = $"Uninstall {BrandingManager.Instance.GetTitle()}";

            var y = 12;
            Controls.Add(new Label { Text = "Select what to remove:", Location = new Point(12, y), Size = new Size(396, 20) });
            y += 26;

            // Steps that are not available have nothing to do on this machine and are not listed.
            foreach (var step in steps.Where(step => step.Available))
            {
                var checkBox = new CheckBox
                {
                    Name = step.GetType().Name,
                    Text = step.Title,
                    Checked = step.Selected,
                    Enabled = step.Enabled,
                    Location = new Point(12, y),
                    Size = new Size(396, 22)
                };
                _checkBoxes.Add(step, checkBox);
                Controls.Add(checkBox);
                y += 24;

                foreach (var message in step.Messages ?? Array.Empty<string>())
                {
                    Controls.Add(new Label { Text = message, ForeColor = Color.DarkRed, Location = new Point(32, y), Size = new Size(376, 20) });
                    y += 22;
                }
            }

            var okButton = new Button { Name = "OkButton", Text = "Uninstall", DialogResult = DialogResult.OK, Location = new Point(222, y + 10), Size = new Size(90, 26) };
            var cancelButton = new Button { Name = "CancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(318, y + 10), Size = new Size(90, 26) };
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            ClientSize = new Size(420, y + 48);

            FormClosing += (sender, e) =>
            {
                if (DialogResult == DialogResult.OK)
                {
                    ApplySelection();
                }
            };
        }

        /// <summary>
        /// A step runs only when it is available, enabled and ticked.
        /// </summary>
        private void ApplySelection()
        {
            foreach (var step in _steps)
            {
                step.Selected = step.Available && step.Enabled
                    && _checkBoxes.TryGetValue(step, out var checkBox) && checkBox.Checked;
            }
        }

        public static SelectUninstallStepsForm RunInSeparateThread(IUninstallerStep[] steps)
        {
            var (form, thread) = FormThread.Start(() => new SelectUninstallStepsForm(steps), true);
            form._thread = thread;
            return form;
        }

        /// <summary>
        /// Blocks until the user has closed the dialog.
        /// </summary>
        public void WaitForClose()
        {
            _thread?.Join();
        }
    }
}
