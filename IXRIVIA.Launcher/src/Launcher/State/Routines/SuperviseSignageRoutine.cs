/*
 * Watches a running signage process and decides when to restart it. OnRun subscribes to launcher
 * IPC commands, then polls every 500 ms until cancelled. Four conditions end the loop with a new
 * LaunchSignageRoutine, which the state manager runs next: the process has exited, it stops
 * responding, no keep-alive arrives within the current timeout, or a run of low-variance
 * screenshots is seen. The IPC handler runs apart from the loop and writes fields the loop reads:
 * keep-alive time and timeout, watchdog settings and their measurement queue. It also toggles the
 * splash screen. Cancellation through Abort ends the loop, and OnRun returns null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using IXRIVIA.DigitalSignage.Configuration;
using IXRIVIA.Extensions;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using IXRIVIA.Launcher.Extensions;
using IXRIVIA.Launcher.Helpers;
using IXRIVIA.Launcher.IPC;

namespace IXRIVIA.Launcher.State.Routines
{
    internal class SuperviseSignageRoutine : BaseRoutine
    {
        /// <summary>
        /// Keep-alive timeout in milliseconds until the first keep-alive arrives: 300000 ms is five
        /// minutes. Each accepted keep-alive replaces it with its DeferTimeout.
        /// </summary>
        private const int INITIAL_TIMEOUT = 300000;

        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;
        private readonly Process _processToSupervise;
        private readonly System.Version _versionToLaunch;
        private readonly string _processName;
        private readonly int _processId;
        private readonly int _processSessionId;
        private readonly DisplayHelper _displayHelper;
        /// <summary>
        /// Sliding window of the newest screenshot variances, trimmed to ConsecutiveMeasurements
        /// and cleared whenever a new watchdog configuration arrives.
        /// </summary>
        private readonly Queue<double> _watchdogVariances = new();

        private int _timeout = INITIAL_TIMEOUT;
        private DateTime? _lastKeepAliveReceived;
        private ConfigureBlankScreenWatchdogCommand _watchdogConfig;

        public SuperviseSignageRoutine(ILoggerFactory loggerFactory, Process processToSupervise, System.Version versionToLaunch)
        {
            _processToSupervise = processToSupervise;
            _versionToLaunch = versionToLaunch;
            // Name, id and session are read once here, so the log lines in OnRun can name the
            // process without querying it again.
            _processName = processToSupervise.ProcessName;
            _processId = processToSupervise.Id;
            _processSessionId = processToSupervise.SessionId;
            _displayHelper = new DisplayHelper(loggerFactory);

            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger <LaunchSignageRoutine>();

            _logger.LogDebug($"SuperviseSignageRoutine created; target process is {processToSupervise?.ProcessName} (id={processToSupervise?.Id})");
        }

        protected override Task OnAbort(AbortIntent intent)
        {
            return base.OnAbort(intent);
        }

        protected override async Task<IRoutine> OnRun(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogDebug("starting SuperviseSignageRoutine");
                // The handler is removed in the outer finally, so no commands get to this routine
                // after it ends.
                LauncherIpcServer.OnCommandReceived += LauncherIpcServer_OnCommandReceived;

                // Starts the keep-alive clock when supervision begins, so the first check measures
                // from here against INITIAL_TIMEOUT.
                _lastKeepAliveReceived = DateTime.Now;
                StateManagerController.ChangeState(RunState.SupervisingSignage);
                DateTime lastScreenshotTaken = DateTime.MinValue;
                var oneSecond = TimeSpan.FromSeconds(1);
                // Loop counter; it is incremented in the finally block, so iterations that end in
                // a caught cancellation still count.
                long i = 0;

                while (!cancellationToken.IsCancellationRequested)
                {
                    if (i % 10 == 0) // every 5 seconds
                    {
                        _logger.LogDebug("SuperviseSignageRoutine is still running");

                        if (RuntimeConfiguration.Instance.ShouldManageExplorer)
                        {
                            // Explorer is closed again on each of these ticks, so an explorer.exe
                            // that appears during supervision is closed within about five seconds.
                            SystemShellHelper.ExitExplorer();
                        }
                    }

                    try
                    {
                        // The delay observes the token, so Abort interrupts the wait with
                        // TaskCanceledException. That exception is caught below, and the while
                        // condition then ends the loop.
                        await Task.Delay(500, cancellationToken);
                        // Refresh discards cached process information, so HasExited and ExitCode
                        // reflect the current state.
                        _processToSupervise.Refresh();

                        if (_processToSupervise.HasExited)
                        {
                            _logger.LogWarning($"supervised process {_processName} (process id={_processId}, session id={_processSessionId}) has unexpectedly exited with code {_processToSupervise.ExitCode}; will restart");
                            return new LaunchSignageRoutine(_loggerFactory, _versionToLaunch);
                        }

                        // Unlike the exited case above, an unresponsive process must be killed
                        // before a relaunch.
                        if (!_processToSupervise.IsResponding())
                        {
                            _logger.LogWarning($"supervised process {_processName} (process id={_processId}, session id={_processSessionId}) has become unresponsive; will terminate and restart");
                            PersistentKillProcess(_logger, _processToSupervise);
                            return new LaunchSignageRoutine(_loggerFactory, _versionToLaunch);
                        }

                        if (_lastKeepAliveReceived.HasValue)
                        {
                            // Example: with _timeout at 30000 and the last keep-alive 31 s ago,
                            // the gap exceeds 30 s and the process is killed and relaunched.
                            var timeSinceLastKeepAlive = DateTime.Now - _lastKeepAliveReceived;

                            if (timeSinceLastKeepAlive > TimeSpan.FromMilliseconds(_timeout))
                            {
                                _logger.LogWarning($"no keep alive received from supervised process {_processName} (process id={_processId}, session id={_processSessionId}) for {_timeout} milliseconds; will terminate and restart");
                                PersistentKillProcess(_logger, _processToSupervise);
                                return new LaunchSignageRoutine(_loggerFactory, _versionToLaunch);
                            }
                        }

                        // If blank screen watchdog is enabled.
                        if (_watchdogConfig?.Enabled == true)
                        {
                            // Limits watchdog measurements to one per second, although the loop
                            // polls every 500 ms.
                            if (DateTime.Now - lastScreenshotTaken > oneSecond )
                            {
                                lastScreenshotTaken = DateTime.Now;

                                // CaptureWindow chooses between the process's main window and the
                                // whole primary screen. The using block disposes each capture
                                // after it is measured.
                                using (var capture = _watchdogConfig.CaptureWindow ? _processToSupervise.ScreenshotMainWindow() : _displayHelper.ScreenshotPrimaryScreen())
                                {
                                    var variance = capture.GetVariance();

                                    _logger.LogDebug($"blank screen watchdog measurement taken in {(DateTime.Now - lastScreenshotTaken).TotalMilliseconds} msec(s); CaptureWindow={_watchdogConfig.CaptureWindow}, variance={variance}");

                                    _watchdogVariances.Enqueue(variance);

                                    // Drops the oldest readings until at most
                                    // ConsecutiveMeasurements remain.
                                    while (_watchdogVariances.Count > _watchdogConfig.ConsecutiveMeasurements)
                                    {
                                       _watchdogVariances.Dequeue();
                                    }

                                    // Example: with ConsecutiveMeasurements 3 and MinimumVariance
                                    // 5, readings 2, 1, 4 trigger a restart, while 2, 6, 1 or only
                                    // two readings do not. With ConsecutiveMeasurements 0 the
                                    // queue is emptied, and All on an empty queue is true, so
                                    // every measurement triggers.
                                    if (_watchdogVariances.Count == _watchdogConfig.ConsecutiveMeasurements && _watchdogVariances.All(v => v < _watchdogConfig.MinimumVariance))
                                    {
                                        _logger.LogWarning($"blank screen watchdog triggered; ConsecutiveMeasurements={_watchdogConfig.ConsecutiveMeasurements}, MinimumVariance={_watchdogConfig.MinimumVariance}, measuresments={string.Join(", ", _watchdogVariances)}");
                                        PersistentKillProcess(_logger, _processToSupervise);
                                        return new LaunchSignageRoutine(_loggerFactory, _versionToLaunch);
                                    }
                                }
                            }
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // ignored
                    }
                    catch (Exception exc)
                    {
                        // Any other fault leaves the loop. The outer finally unsubscribes, and the
                        // routine's task faults, which the state manager handles as a return to
                        // Idle.
                        _logger.LogError($"unexpected fault in SupervisorSignageRoutine; [{exc.GetType().Name}]: {exc.Message}");
                        throw;
                    }
                    finally
                    {
                        ++i;
                    }
                }
            }
            finally
            {
                // Unsubscribes on every exit path: restart returns, rethrown exceptions and
                // cancellation.
                LauncherIpcServer.OnCommandReceived -= LauncherIpcServer_OnCommandReceived;
            }

            // Reached only when cancellation ends the loop; null makes the state manager go to
            // Idle.
            return null;
        }

        /// <summary>
        /// Calls Kill up to five times and stops early once the process reports it has exited. A
        /// failed attempt is logged and retried, and Refresh after each attempt updates HasExited.
        /// The method returns without throwing whatever the outcome.
        /// </summary>
        private static void PersistentKillProcess(ILogger logger, Process toKill)
        {
            int attempts = 5;

            // The post-decrement compares before it subtracts: attempts 5, 4, 3, 2 and 1 pass, so
            // Kill runs at most five times.
            while((attempts -- > 0) && !toKill.HasExited)
            {
                try
                {
                    logger.LogInformation($"attempting to terminate process id {toKill.Id}");
                    toKill.Kill();
                }
                catch (Exception exc)
                {
                    logger.LogWarning($"failed to terminate process id {toKill.Id}; [{exc.GetType().Name}]: {exc.Message}");
                }
                finally
                {
                    toKill.Refresh();
                }
            }
        }

        /// <summary>
        /// Raised by the IPC server outside the polling loop. It only updates fields and the splash
        /// screen, and the loop picks up those changes on its next iteration.
        /// </summary>
        private void LauncherIpcServer_OnCommandReceived(object sender, ILauncherCommand e)
        {
            if (e is KeepAliveCommand keepAliveCommand)
            {
                // Keep-alives count only from WebEngine or WebApp sources; other sources are
                // ignored without a log entry.
                if (keepAliveCommand.Source == KeepAliveSource.WebEngine || keepAliveCommand.Source == KeepAliveSource.WebApp)
                {
                    // A keep-alive from any other process id or session is ignored, so it cannot
                    // reset the timer for this process.
                    if (keepAliveCommand.ProcessId != _processToSupervise.Id || keepAliveCommand.SessionId != _processToSupervise.SessionId)
                    {
                        _logger.LogWarning($"received KeepAlive (source={keepAliveCommand.Source}) from unexpected process id {keepAliveCommand.ProcessId} in session{keepAliveCommand.SessionId} when process id {_processToSupervise.Id} in session {_processToSupervise.SessionId} was expected; ignoring KeepAlive");
                        return;
                    }

                    _logger.LogDebug($"received KeepAlive for process id {keepAliveCommand.ProcessId} in session {keepAliveCommand.SessionId}");
                    _lastKeepAliveReceived = DateTime.Now;
                    // Each keep-alive sets the allowed gap until the next one. For example,
                    // DeferTimeout 60000 lets the loop wait 60 s before it restarts the process.
                    _timeout = keepAliveCommand.DeferTimeout;
                }
            }
            else if (e is ConfigureBlankScreenWatchdogCommand configureWatchdogCommand)
            {
                // Old readings are cleared so that measurements taken under the previous
                // thresholds don't count toward a trigger under the new ones.
                _watchdogConfig = configureWatchdogCommand;
                _watchdogVariances.Clear();
            }
            else if (e is ToggleSplashScreenCommand toggleSplash)
            {
                // The same process id and session check as for keep-alives applies before the
                // splash screen is touched.
                if (toggleSplash.ProcessId != _processToSupervise.Id || toggleSplash.SessionId != _processToSupervise.SessionId)
                {
                    _logger.LogWarning($"received ToggleSplashScreenCommand (hide={toggleSplash.Hide}) from unexpected process id {toggleSplash.ProcessId} in session{toggleSplash.SessionId} when process id {_processToSupervise.Id} in session {_processToSupervise.SessionId} was expected; ignoring ToggleSplashScreenCommand");
                    return;
                }

                _logger.LogDebug($"received ToggleSplashScreen (hide={toggleSplash.Hide}) {toggleSplash.ProcessId} in session {toggleSplash.SessionId} ");
                SplashScreenManager.Instance.Hide(toggleSplash.Hide);
            }
        }

    }
}
