/*
 * Every 15 seconds, reads the desired display resolution from the named-value cache and applies it
 * to the screen through the host. The "signage_configuration" value is preferred, and "resolution"
 * is used when the first is missing or unreadable. StartManager and StopManager follow the same
 * lock-and-swap pattern as the keep-alive manager: StopManager cancels, awaits the loop, then
 * disposes the token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using IXRIVIA.Core.Models;
using IXRIVIA.CEF;

namespace IXRIVIA.Helpers
{
    /// <summary>
    /// Polls for changes to the desired Resolution and changes the display to match if needed.
    /// </summary>
    internal class ResolutionManager
    {
        private static readonly ResolutionManager _instance = new ResolutionManager();
        private readonly ILogger _logger = LogManager.Factory.CreateLogger<ResolutionManager>();

        private CancellationTokenSource _shutdownCts;
        private Task _managerTask;

        public static ResolutionManager Instance => _instance;

        private ResolutionManager()
        {
        }

        public void StartManager()
        {
            lock (this)
            {
                if (_shutdownCts == null)
                {
                    _logger.LogInformation("starting ResolutionManager");

                    _shutdownCts = new CancellationTokenSource();
                    // The first poll runs on the calling thread while the lock is held, until the
                    // first Task.Delay yields.
                    _managerTask = ManagerTask();
                }
                else
                {
                    _logger.LogWarning("ResolutionManager start request but manager already running. Did you call StartManager twice?");
                }
            }
        }

        public async Task StopManager()
        {
            _logger.LogInformation("shutting down ResolutionManager");

            CancellationTokenSource cts;
            Task managerTask;

            lock (this)
            {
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

        private Resolution TryGetResolution(string keyName)
        {
            try
            {
                var resolutionString = NamedValueCache.Instance.GetValue(keyName);
                // A missing key or bad JSON throws and is caught, giving null, so the caller falls
                // back to the next key.
                return JsonConvert.DeserializeObject<Resolution>(resolutionString);
            }
            catch (Exception)
            {
                // don't really care
            }

            return null;
        }

        private async Task ManagerTask()
        {
            var ct = _shutdownCts.Token;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Example: if "signage_configuration" holds no readable JSON but "resolution"
                    // does, the second value is applied.
                    var resolution = TryGetResolution("signage_configuration") ?? TryGetResolution("resolution");
                    if (resolution != null)
                    {
                        // Refresh rate 60 and colour depth 32 are fixed; only size and orientation
                        // come from the stored value.
                        Host.Instance.SetScreenResolution(resolution.XResolution, resolution.YResolution, 60, 32, resolution.Orientation.ToString());
                    }
                }
                catch (Exception)
                {
                    // don't care
                }

                try
                {
                    // A cancelled delay is swallowed, and the loop condition then ends the loop
                    // without another poll.
                    await Task.Delay(15000, ct);
                }
                catch (TaskCanceledException)
                {
                }
            }

            lock (this)
            {
                // The null checks cover the case where StopManager has already taken and cleared
                // these fields.
                _shutdownCts?.Dispose();
                _shutdownCts = null;
                _managerTask = null;
            }
        }
    }
}
