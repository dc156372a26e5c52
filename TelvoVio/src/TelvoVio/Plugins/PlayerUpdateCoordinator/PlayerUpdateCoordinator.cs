/*
 * Periodically asks the package manager to run the signage update. After one initial delay it
 * loops until the host stops it, waiting four hours between runs. A failed run is logged and the
 * loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using IXRIVIA;
using TelvoVio.Core;
using TelvoVio.Plugins.PacMan;

namespace TelvoVio.Plugins.PlayerUpdateCoordinator
{
    class PlayerUpdateCoordinator : BackgroundService, IRasPlugin
    {
        private readonly ILogger _logger;
        private readonly IPlayerPackageManager _packageManager;

        public PlayerUpdateCoordinator(ILogger<PlayerUpdateCoordinator> logger, IPlayerPackageManager packageManager)
        {
            _logger = logger;
            _packageManager = packageManager;
        }

        public string Name { get; } = "PlayerUpdateTimer";

        public Version Version { get; } = new Version(1, 0, 0, 0);

        public IEnumerable<Delegate> QueryInvocableMethods()
        {
            return new Delegate[]
            {
            };
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            TimeSpan delay;

            // A stored run_signage_update_now key shortens the first wait to 30 seconds. Deleting
            // the key makes this shortcut apply to this start only.
            if (NamedValueCache.Instance.KeyExists("run_signage_update_now"))
            {
                NamedValueCache.Instance.DeleteValue("run_signage_update_now");
                delay = TimeSpan.FromSeconds(30);
            }
            else
            {
                // Random.Next excludes its upper bound, so the first wait is 30 to 14399 seconds.
                delay = TimeSpan.FromSeconds(new Random().Next(30, 60 * 60 * 4));    // 30 seconds - 4 hours
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogInformation($"will run next player update cycle after {delay} at {DateTime.Now.Add(delay)}");
                // When the host stops, Task.Delay throws on cancellation, which ends ExecuteAsync
                // instead of waiting out the delay.
                await Task.Delay(delay, stoppingToken);
                // Every wait after the first is a fixed four hours.
                delay = TimeSpan.FromHours(4);

                try
                {
                    _packageManager.RunSignageUpdateService();
                }
                catch (Exception e)
                {
                    _logger.LogWarning($"failed to run signage update service; [{e.GetType().Name}]: {e.Message}");
                }
            }
        }
    }
}
