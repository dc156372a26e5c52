/*
 * Keeps the signage form on top while a background loop runs. Once per second, the loop raises the
 * target form's topmost order and foreground focus on the form's UI thread, then can hide every
 * other top-level window that is not in an excluded process or covered by a configured rule. Each
 * behavior is gated by runtime configuration flags that are read again on every pass. One shared
 * instance exists: Start launches the loop, and Stop cancels it and re-shows the windows it hid.
 */
using Microsoft.Extensions.Logging;
using IXRIVIA.Configuration;
using IXRIVIA.DigitalSignage.Configuration;
using IXRIVIA.Native;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IXRIVIA.Helpers
{
    internal class TopMostManager
    {
        /// <summary>
        /// The single shared instance, created when the class is first used.
        /// </summary>
        public static TopMostManager Instance => _instance;

        public Form TargetForm
        {
            get
            {
                // The instance lock guards the form reference, so it can be swapped from any
                // thread while the loop reads it.
                lock (this)
                {
                    return _targetForm;
                }
            }
            set
            {
                lock (this)
                {
                    _targetForm = value;
                }
            }
        }
        private TopMostManager()
        {
        }

        public Task Start()
        {
            lock (this)
            {
                // A second Start does nothing. _managerTask is never cleared and the token source
                // is never reset, so a Start after Stop does not restart the loop.
                if (_managerTask == null)
                {
                    _logger.LogInformation("starting TopMostManager routine");
                    // LongRunning asks for a dedicated thread rather than a pool thread.
                    _managerTask = Task.Factory.StartNew(TopMostRoutine, TaskCreationOptions.LongRunning);
                }
            }
            // Returns at once without waiting for the loop.
            return Task.CompletedTask;
        }
        public Task Stop()
        {
            return Task.Run(async () =>
            {
                Task managerTask;
                lock (this)
                {
                    managerTask = _managerTask;
                }
                if (managerTask == null)
                {
                    return;
                }
                _logger.LogInformation("stopping TopMostManager routine");
                // Cancelling ends the one-second delay early and breaks out of any hide pass in
                // progress.
                _shutdownCts.Cancel();
                _logger.LogDebug("waiting for TopMostRoutine to complete");
                await managerTask;
                _logger.LogDebug($"TopMostRoutine did complete; un-hiding {_hiddenWindows.Count} hidden windows");
                // Taken like the hide pass takes it, which can still be running here.
                lock (_hiddenWindows)
                {
                    foreach (var hwnd in _hiddenWindows)
                    {
                        // A failure on one handle is ignored, so the remaining windows still get
                        // re-shown.
                        try
                        {
                            Win32Native.ShowWindowAsync(hwnd, 4);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Read on each access, so a configuration change takes effect on the next pass.
        /// </summary>
        private bool IsAggressiveTopMostEnabled => !RuntimeConfiguration.Instance.AggressiveTopMostDisabled;
        /// <summary>
        /// async void means no exception can get to Start or Stop, so every failure is logged inside
        /// the loop instead.
        /// </summary>
        private async void TopMostRoutine()
        {
            while (!_shutdownCts.IsCancellationRequested)
            {
                try
                {
                    EnsureTopMost();
                }
                catch (Exception ex)
                {
                    _logger.LogError($"EnsureTopMost failed; {ex}");
                }
                try
                {
                    // Cancellation makes Delay throw TaskCanceledException; it is swallowed so the
                    // while condition can end the loop.
                    await Task.Delay(TimeSpan.FromSeconds(1), _shutdownCts.Token);
                }
                catch (TaskCanceledException) { }
            }
            _logger.LogDebug("TopMostRoutine is exiting gracefully");
        }
        private void EnsureTopMost()
        {
            // The pass does nothing when the feature is disabled, no form is set, or the form is
            // disposed.
            if (!IsAggressiveTopMostEnabled || TargetForm == null || (TargetForm?.IsDisposed ?? false))
            {
                return;
            }
            // Invoke runs the block on the form's UI thread, where TopMost and Handle must be
            // accessed, and blocks this loop until it finishes.
            TargetForm?.Invoke(new Action(() =>
            {
                try
                {
                    bool isManagingTopMostOrder = RuntimeConfiguration.Instance.AggressiveTopMostFlags.HasFlag(AggressiveTopMostFlags.ManageTopMostOrder);
                    if (isManagingTopMostOrder && !TargetForm.TopMost)
                    {
                        _logger.LogDebug($"setting form {TargetForm.Name} TopMost");
                        TargetForm.TopMost = true;
                    }

                    // Window positions and focus are pushed only while the handle exists and the
                    // form is not already the foreground window.
                    if (TargetForm.IsHandleCreated && TargetForm.Handle != Win32Native.GetForegroundWindow())
                    {
                        if (isManagingTopMostOrder)
                        {
                            _logger.LogDebug($"calling SetWindowPos on {TargetForm.Name}");
                            Win32Native.SetWindowPos(TargetForm.Handle, Win32Native.HWND_TOPMOST, 0, 0, 0, 0, Win32Native.TOPMOST_FLAGS);
                        }
                        if (RuntimeConfiguration.Instance.AggressiveTopMostFlags.HasFlag(AggressiveTopMostFlags.ManageForegroundWindow))
                        {
                            _logger.LogDebug($"calling SetForegroundWindow on {TargetForm.Name}");
                            Win32Native.SetForegroundWindow(TargetForm.Handle);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"un-expected error in EnsureTopMost routine; {ex}");
                }
            }));
            // Checking again here skips the hide pass if shutdown began during the UI call.
            if (_shutdownCts.IsCancellationRequested)
            {
                return;
            }
            if (RuntimeConfiguration.Instance.AggressiveTopMostFlags.HasFlag(AggressiveTopMostFlags.HideNonSignageWindows))
            {
                var openWindows = Win32Native.GetOpenWindows();
                lock (_hiddenWindows)
                {
                    foreach (var openWindow in openWindows)
                    {
                        if (_shutdownCts.IsCancellationRequested)
                        {
                            break;
                        }
                        IntPtr hwnd = openWindow.Key;
                        var windowTitle = openWindow.Value;
                        uint pid;
                        Win32Native.GetWindowThreadProcessId(hwnd, out pid);
                        // If the process has already exited, this throws and the rest of the pass
                        // is abandoned; the loop logs the error and tries again a second later.
                        var process = Process.GetProcessById((int)pid);
                        // A window is spared when it belongs to a listed process id or matches any
                        // configured exclusion rule for its process and title.
                        if (!_pidExceptions.Contains(pid)
                            && !RuntimeConfiguration.Instance.AggressiveTopMostHideWindowExclusions.Any(rule => rule.IsMatch(process, windowTitle)))
                        {
                            // The log line is written only the first time a window is hidden, but
                            // the hide call repeats on every pass, so a window that reappears is
                            // hidden again within about a second.
                            if (!_hiddenWindows.Contains(hwnd))
                            {
                                _logger.LogDebug($"hiding window \"{windowTitle}\" (hwnd={hwnd}, pid={pid}, process name={process.ProcessName})");
                            }
                            Win32Native.ShowWindowAsync(hwnd, Win32Native.SW_HIDE);
                            _hiddenWindows.Add(hwnd);
                        }
                    }
                }
            }
        }
        private static readonly TopMostManager _instance = new();

        private volatile Form _targetForm;
        private volatile Task _managerTask;
        private readonly ILogger _logger = LogManager.Factory.CreateLogger<TopMostManager>();
        /// <summary>
        /// Handles hidden so far, kept so that Stop can re-show them; all access locks on the set
        /// itself.
        /// </summary>
        private readonly HashSet<IntPtr> _hiddenWindows = new();
        /// <summary>
        /// Starts with this process's id, so the application's own windows are never hidden.
        /// </summary>
        private readonly List<uint> _pidExceptions = new(1)
        {
            (uint) Process.GetCurrentProcess().Id
        };
        /// <summary>
        /// One token for the manager's lifetime: it ends the loop, the delay and the hide pass.
        /// </summary>
        private readonly CancellationTokenSource _shutdownCts = new();
    }
}
