/*
 * Forwards keep-alive pings from the browser application to the launcher process over the pipe.
 * StartManager subscribes a long-running loop, and each ping sets an auto-reset event. The loop
 * wakes on that event and sends one KeepAliveCommand carrying this process's id and session. Pings
 * that arrive before the loop wakes collapse into a single send. StopManager takes the token and
 * task under the lock, cancels the token, awaits the loop, and then disposes the token.
 */
using System;

using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using IXRIVIA.CEF;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using IXRIVIA.IPC.NamedPipes.Extensions;

namespace IXRIVIA.Helpers
{
    /// <summary>
    /// Manages the Keep Alive pings sent to the Presenter Launcher
    /// </summary>
    internal class KeepAliveManager
    {
        /// <summary>
        /// Milliseconds, so the default defer is 30 seconds.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 30 * 1000;

        private static readonly KeepAliveManager _instance = new KeepAliveManager();
        private readonly Process _process = Process.GetCurrentProcess();
        /// <summary>
        /// Auto-reset means each wait consumes one signal; several Set calls before a wait still
        /// release it only once.
        /// </summary>
        private readonly AutoResetEvent _pingReceived = new AutoResetEvent(false);
        private readonly ILogger _logger = LogManager.Factory.CreateLogger<KeepAliveManager>();
        /// <summary>
        /// Holds a one-shot override from the latest ping; it is reset to the default as it is
        /// read.
        /// </summary>
        private int _deferTimeout = DEFAULT_TIMEOUT;


        private CancellationTokenSource _shutdownCts;
        private Task _managerTask;

        public static KeepAliveManager Instance => _instance;

        private KeepAliveManager()
        {
        }

        public void StartManager()
        {
            lock (this)
            {
                if (_shutdownCts == null)
                {
                    _logger.LogInformation("starting KeepAliveManager");

                    _shutdownCts = new CancellationTokenSource();
                    // LongRunning gives the loop a dedicated thread to start on, though work after
                    // the first await continues wherever the awaited call completes. Unwrap gives
                    // the loop's own task, which StopManager awaits.
                    _managerTask = Task.Factory.StartNew(ManagerTask, TaskCreationOptions.LongRunning).Unwrap();
                }
                else
                {
                    _logger.LogWarning("KeepAliveManager start requested but it is already running. Did you call StartManager twice?");
                }
            }
        }

        public async Task StopManager()
        {
            _logger.LogInformation("shutting down KeepAliveManager");

            CancellationTokenSource cts;
            Task managerTask;

            lock (this)
            {
                // Both fields are taken and cleared together, so a second StopManager call finds
                // nulls and returns at once.
                cts = _shutdownCts;
                managerTask = _managerTask;
                _shutdownCts = null;
                _managerTask = null;
            }

            cts?.Cancel();

            if (managerTask != null)
            {
                await managerTask;
            }

            cts?.Dispose();
        }

        private async Task ManagerTask()
        {
            // The loop starts inside StartManager's lock after the token source is set, so the
            // field is not null here.
            var ct = _shutdownCts.Token;
            Application.Instance.OnPingReceived += Instance_OnPingReceived;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // A cancelled wait throws into the empty catch, and the loop condition then
                    // sees the cancellation and exits.
                    await _pingReceived.WaitOneAsync(ct);

                    await PipeClientManager.Instance.SendCommand(new KeepAliveCommand
                    {
                        Source = KeepAliveSource.WebEngine,
                        ProcessId = _process.Id,
                        SessionId = _process.SessionId,
                        // Any override applies to one keep-alive only: it is taken and the value
                        // falls back to 30 seconds at once, so a ping during the send keeps its own.
                        DeferTimeout = Interlocked.Exchange(ref _deferTimeout, DEFAULT_TIMEOUT)
                    });
                }
                catch (Exception)
                {
                }
            }

            // Unsubscribing stops pings from setting the event once nothing will wait on it.
            Application.Instance.OnPingReceived -= Instance_OnPingReceived;

            lock (this)
            {
                _shutdownCts?.Dispose();
                _shutdownCts = null;
                _managerTask = null;
            }
        }

        private void Instance_OnPingReceived(object sender, Application.PingEventArgs e)
        {
            // A ping without a defer value leaves any earlier override in place until the next
            // send takes it.
            if (e.deferTimeout is int timeout)
            {
                _deferTimeout = timeout;
            }
            _pingReceived.Set();
        }
    }
}
