/*
 * Reboots the machine, first asking the user through the installer's form when a UI is in use.
 * Without a UI, or when no form exists, it reboots without asking.
 */
using Microsoft.Extensions.Logging;
using IXRIVIA.Installer.CLI;
using IXRIVIA.Installer.Installer;
using IXRIVIA.Uninstall;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IXRIVIA.Installer.Steps
{
    class RebootStep : Installer.IInstallStep
    {
        private static readonly ILogger _logger = Helpers.LogManager.Factory.CreateLogger<RebootStep>();

        private readonly Options _options;

		public RebootStep(Options options)
		{
		  this._options = options;
		}

		public string Title => "rebooting";

        public int EstimatedSecondsRequired => 1;

        public Task Execute(Installer.IInstallStep.InstallStepProgress progressCallback)
        {
            return Task.Run(() =>
            {
                // Defaults to true so the unattended path reboots; only a non-Yes answer from the
                // prompt clears it.
                bool shouldReboot = true;

                if (!_options.NoUI && WinFormInstallerWatcher.Form != null)
                {
                    _logger.LogInformation("prompting user for reboot");

					var title = Branding.BrandingManager.Instance.GetTitle();
                    // Invoke runs the prompt on the form's UI thread and blocks until it returns,
                    // so shouldReboot is set before it is read below.
                    WinFormInstallerWatcher.Form.Invoke(new Action(() =>
                    {
                        DialogResult modalRebootDialogResult = Helpers.TimedMessageBox.Show(
                            WinFormInstallerWatcher.Form,
                            "Installation Complete",
                            $"The computer must be rebooted to complete installation of {title} Digital Signage. Would you like to reboot now?",
                            DialogResult.Yes,
                            30);

                        _logger.LogInformation("user response to reboot prompt was " + modalRebootDialogResult.ToString());
                        // Any result other than Yes skips the reboot.
                        shouldReboot = modalRebootDialogResult == DialogResult.Yes;
                    }));
                }

                if(shouldReboot)
                {
                    _logger.LogInformation("rebooting machine");
                    Native.Reboot();
                }                
            });
        }
    }
}
