/*
 * Runs on the thread pool and builds the shortcut through late-bound COM calls on the
 * "WScript.Shell" object. The shortcut targets the launcher in the program folder with the
 * argument "launch", the launcher's own verb, and sets the working directory and icon to match.
 * Every failure, including a missing shell object, is caught and logged, and the progress still
 * reaches 100.
 */
using IXRIVIA.Core;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace IXRIVIA.Installer.Steps
{
    /// <summary>
    /// Puts the shortcut "{brand} Digital Signage.lnk", which starts signage through the launcher,
    /// on the desktop of all users; the uninstaller removes the `{brand}*.lnk` shortcuts. Shortcuts
    /// are made by the Windows Script Host's shell object. Failures are logged; installation
    /// carries on.
    /// </summary>
    class CreateDesktopShortcutsStep : Installer.IInstallStep
    {
        private static readonly ILogger _logger = Helpers.LogManager.Factory.CreateLogger<CreateDesktopShortcutsStep>();

        public string Title => "creating desktop shortcuts";

        public int EstimatedSecondsRequired => 1;

        public Task Execute(Installer.IInstallStep.InstallStepProgress progressCallback)
        {
            return Task.Run(() =>
            {
                progressCallback(0);

                var title = Branding.BrandingManager.Instance.GetTitle();
                var launcherPath = Path.Combine(PathResolver.IxriviaProgramFiles, "IXRIVIA.Launcher.exe");
                // CommonDesktopDirectory is the desktop shared by all users, so the shortcut shows
                // for every account; the branded title is part of the file name.
                var shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), $"{title} Digital Signage.lnk");

                try
                {
                    _logger.LogInformation($"creating desktop shortcut '{shortcutPath}' to '{launcherPath}'");

                    // GetTypeFromProgID returns null when the ProgID is not registered; the throw
                    // turns that into the logged failure below.
                    var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new PlatformNotSupportedException("the Windows Script Host shell object is not available");
                    // dynamic makes every following member call a late-bound COM call, so a
                    // misspelled member fails only at run time, inside the try.
                    dynamic shell = Activator.CreateInstance(shellType);
                    var shortcut = shell.CreateShortcut(shortcutPath);
                    shortcut.TargetPath = launcherPath;
                    shortcut.Arguments = "launch";
                    shortcut.WorkingDirectory = PathResolver.IxriviaProgramFiles;
                    // ",0" picks the first icon resource of the launcher executable.
                    shortcut.IconLocation = launcherPath + ",0";
                    shortcut.Description = $"Start {title} Digital Signage";
                    shortcut.Save();
                }
                catch (Exception e)
                {
                    _logger.LogError($"failed to create desktop shortcut '{shortcutPath}'; [{e.GetType().Name}]: {e.Message}");
                }

                progressCallback(100);
            });
        }
    }
}
