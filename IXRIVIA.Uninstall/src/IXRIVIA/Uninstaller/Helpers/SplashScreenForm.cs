/*
 * Shows a topmost, borderless white window with the branded title and a fixed status line. The
 * window is created through FormThread.Start, and Dismiss closes it from another thread by
 * marshalling Close onto the form's thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using IXRIVIA.Branding;

namespace IXRIVIA.Uninstaller.Helpers
{
    /// <summary>
    /// Borderless window shown while the uninstall steps initialize.
    /// </summary>
    internal class SplashScreenForm : Form
    {
        public SplashScreenForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.White;
            ClientSize = new Size(400, 120);
            // Set before the labels are built, because the title label reuses Text.
            Text = BrandingManager.Instance.GetTitle();

            Controls.Add(new Label
            {
                Name = "TitleLabel",
                Text = $"{Text} Uninstaller",
                Font = new Font(Font.FontFamily, 14f, FontStyle.Bold),
                Location = new Point(16, 24),
                Size = new Size(368, 32)
            });
            Controls.Add(new Label
            {
                Name = "StatusLabel",
                Text = "Preparing uninstallation...",
                Location = new Point(16, 68),
                Size = new Size(368, 24)
            });
        }

        public static SplashScreenForm RunInSeparateThread()
        {
            // The form is built inside the factory passed to FormThread.Start and returned through
            // its Form property.
            return FormThread.Start(() => new SplashScreenForm(), false).Form;
        }

        /// <summary>
        /// Closes the splash from any thread.
        /// </summary>
        public void Dismiss()
        {
            // Invoke needs a created handle, so Dismiss does nothing before the splash has a
            // handle or after it is disposed. Invoke blocks until Close has run on the form's
            // thread.
            if (IsHandleCreated && !IsDisposed)
            {
                Invoke(new Action(Close));
            }
        }
    }
}
