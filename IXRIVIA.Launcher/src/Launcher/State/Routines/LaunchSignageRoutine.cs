/*
 * Starts the signage executable as a child process and hands it to a supervising routine. OnRun
 * sets the run state to LaunchingSignage, resets display DPI when needed, and closes explorer.exe
 * if configured. It then picks a version and starts that executable with the supervisor pipe name
 * as an argument. On success it returns a SuperviseSignageRoutine for the state manager to run
 * next. On any exception it shows a message box, hides the splash screen and returns null, which
 * the state manager treats as a return to Idle.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using IXRIVIA.DigitalSignage.Configuration;
using IXRIVIA.Launcher.Helpers;
using IXRIVIA.Launcher.IPC;
using IXRIVIA.Launcher.Version;

namespace IXRIVIA.Launcher.State.Routines
{
    internal class LaunchSignageRoutine : BaseRoutine
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;
        private readonly System.Version _versionToLaunch;

        public LaunchSignageRoutine(ILoggerFactory loggerFactory, System.Version versionToLaunch)
        {
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<LaunchSignageRoutine>();
            _versionToLaunch = versionToLaunch;
        }

        protected override Task<IRoutine> OnRun(CancellationToken cancellationToken)
        {
            _logger.LogDebug("starting LaunchSignageRoutine");
            StateManagerController.ChangeState(RunState.LaunchingSignage);

            var displayHelper = new DisplayHelper(_loggerFactory);

            // The app-compat cache is flushed only when the DPI call succeeded and also reported a
            // change; a failed or unchanged call skips the flush.
            if (displayHelper.SetScreenDPI(96, out var changed) && changed)
            {
                displayHelper.FlushAppcompatCache();
            }

            if (RuntimeConfiguration.Instance.ShouldManageExplorer)
            {
                if (SystemShellHelper.ExitExplorer())
                {
                    _logger.LogInformation("sucessfully exited explorer.exe in this session");
                }
                else
                {
                    _logger.LogWarning("failed to exit explorer.exe in this session");
                }
            }
            else
            {
                _logger.LogInformation("not managing explorer.exe; will leave it running");
            }

            try
            {
                // A null request means any version. A requested version for which GetVersion
                // returns null also falls back to DivineEffectiveVersion.
                var version = (_versionToLaunch == null ? VersionManager.DivineEffectiveVersion() : VersionManager.GetVersion(_versionToLaunch)) ?? VersionManager.DivineEffectiveVersion();

                _logger.LogInformation($"found signage verison {version.Version} at {version.Path} (version {(_versionToLaunch?.ToString() ?? "<any>")} was requested)");
                var launchProc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = version.Path,
                        Arguments = $"launch --supervisor-pipe-name {LauncherIpcServer.SupervisorPipeName}"
                    }
                };

                launchProc.Start();
                // The requested version, not the one found, is passed on, so each restart after a
                // crash resolves the version again from the same request.
                return Task.FromResult((IRoutine)new SuperviseSignageRoutine(_loggerFactory, launchProc, _versionToLaunch));
            }
            catch (Exception exc)
            {
                _logger.LogError($"failed to launch signage: [{exc.GetType().Name}]: {exc.Message}");

                // A new TopMost form is the owner, so the error box is shown above other windows.
                MessageBox.Show(new Form { TopMost = true }, exc.Message, "Failed to Launch Signage",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);

                SplashScreenManager.Instance.Hide(true);
            }

            // Reached only through the catch block, since the try block returns on success.
            return Task.FromResult((IRoutine) null);
        }
    }
}
