/*
 * Registers the Presenter build for the running installer's version with the launcher by running
 * the launcher executable with a "versions add" command and the Presenter's full path, on a
 * background task. Both paths are rooted at the shared program files folder, with the Presenter
 * under a subfolder named for the version. Progress reaches 50 once the launcher starts and 100
 * only after it exits with code zero.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;

namespace IXRIVIA.Installer.Steps
{
    /// <summary>
    /// Registers the versioned Presenter build with the launcher so the launcher can find and start
    /// it.
    /// </summary>
    class RegisterPresenterStep : Installer.IInstallStep
    {
        private static readonly ILogger _logger = Helpers.LogManager.Factory.CreateLogger<RegisterPresenterStep>();

        private static readonly Assembly _entryAssembly = typeof(Program).Assembly;

        public string Title => "registering IXRIVIA Presenter";

        public int EstimatedSecondsRequired => 3;

        public Task Execute(Installer.IInstallStep.InstallStepProgress progressCallback)
        {
            return Task.Run(() =>
            {
                var appVersion = _entryAssembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
                var presenterPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(Core.PathResolver.IxriviaProgramFiles, appVersion, "IXRIVIA.Presenter.exe"));
                var launcherPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(Core.PathResolver.IxriviaProgramFiles, "IXRIVIA.Launcher.exe"));

                // The Presenter path is quoted inside the arguments so that a space in the folder
                // path keeps it one argument.
                var launcherProc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        UseShellExecute = false,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        FileName = launcherPath,
                        Arguments = $"versions add \"{presenterPath}\""
                    }
                };

                launcherProc.Start();
                progressCallback(50);

                launcherProc.WaitForExit();
                _logger.LogInformation($"IXRIVIA.Launcher.exe exited with code {launcherProc.ExitCode}");

                // A non-zero exit fails the whole step with an InstallerException.
                if (launcherProc.ExitCode != 0)
                {
                    throw new Exceptions.InstallerException("failed to register IXRIVIA.Presenter; IXRIVIA.Launcher.exe returned with exit code " + launcherProc.ExitCode);
                }

                progressCallback(100);
            });
        }
    }
}
