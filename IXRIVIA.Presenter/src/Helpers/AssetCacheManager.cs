/*
 * Keeps the local asset cache from growing without bound and reports free disk space to the player
 * API. StartManager launches one background routine that runs a cleanup at once, waits a random
 * time up to an hour, then sends a disk report. After that it repeats cleanup and report every 20
 * to 28 hours. StopManager cancels the shared token and returns the routine's task so the caller
 * can await it. Every step catches and logs its own exceptions, so one failing pass never ends the
 * routine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Extensions.Logging;
using IXRIVIA.Core;
using IXRIVIA.DigitalSignage.Configuration;
using IXRIVIA.DownloadManager;

namespace IXRIVIA.Helpers
{
    /// <summary>
    /// Manages the local asset cache. Periodically scans the asset cache for assets that haven't been viewed recently, and erases them.
    /// </summary>
    internal class AssetCacheManager
    {
        private static readonly AssetCacheManager _instance = new AssetCacheManager();
        /// <summary>
        /// One client is shared by every report instead of creating one per post.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly ILogger _logger = LogManager.Factory.CreateLogger<AssetCacheManager>();
        /// <summary>
        /// Created once and never replaced, so after StopManager the token stays cancelled and any
        /// later routine returns at its first delay.
        /// </summary>
        private readonly CancellationTokenSource _shutdownCts = new CancellationTokenSource();
        private Task _routineTask;

        public static AssetCacheManager Instance => _instance;

        private AssetCacheManager()
        {
        }

        /// <summary>
        /// Erases any Assets from the Asset Cache that haven't been accessed in the last 30 days.
        /// </summary>
        private async Task CleanCache()
        {
            try
            {
                // Repair runs before the scan, and its failure is only logged, so stale items are
                // still looked for.
                await DownloadManager.DownloadManager.Instance.LocalCache.Repair();
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"failed to repair local cache; [{ex.GetType().Name}]: {ex.Message}");
            }

            try
            {
                // grab all cache items
                var now = DateTime.UtcNow;
                // Example: run at day 40, an item last accessed on day 5 is 35 days old, which is
                // before the day-10 cutoff, so it is deleted.
                var cutoff = now.AddDays(-30);

                foreach (var item in DownloadManager.DownloadManager.Instance.LocalCache.GetItems())
                {
                    if (item.LastAccessed < cutoff)
                    {
                        try
                        {
                            // stale, delete
                            _logger.LogInformation($"deleting stale asset from cache; id={item.Id}, filename={item.Filename}, sourceUri={item.SourceUri}");
                            // The per-item catch means one failed delete is logged and the loop
                            // moves on to the remaining items.
                            await DownloadManager.DownloadManager.Instance.LocalCache.DeleteItem(item);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning($"failed to delete stale asset from cache; Id={item.Id}, [{ex.GetType().Name}]: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only when listing the items fails; deletes already done stay done.
                _logger.LogError("failed to enumerate local asset cache; [{0:l}]: {1}",
                    ex.GetType().Name,
                    ex.Message);
            }
        }

        private async Task SendPlayerCacheDetailsToApi()
        {
            try
            {
                // Lowercasing both sides makes the match against drive names such as a root path
                // ignore case; if no drive matches, no report is sent and nothing is logged.
                var windowsRootStoragePath = Path.GetPathRoot(PathResolver.RootStoragePath).ToLower();
                DriveInfo storageDriveInfo = null;
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.Name.ToLower() == windowsRootStoragePath)
                    {
                        storageDriveInfo = drive;
                    }
                }

                if (storageDriveInfo != null)
                {
                    var bytesFree = (UInt64) storageDriveInfo.AvailableFreeSpace;
                    var bytesTotal = (UInt64) storageDriveInfo.TotalSize;
                    // Example: 50 GB free of 200 GB gives 0.25; the double cast avoids integer
                    // division, which would give 0.
                    var proportionFree = (double) storageDriveInfo.AvailableFreeSpace / storageDriveInfo.TotalSize;

                    // The invariant culture makes the fraction always use a dot, whatever the
                    // machine's locale.
                    var formData = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        {"bytes_free", bytesFree.ToString()},
                        {"total_bytes", bytesTotal.ToString()},
                        {"proportion_free", proportionFree.ToString(System.Globalization.CultureInfo.InvariantCulture)}
                    });

                    var playerUuid = HttpUtility.HtmlEncode(NamedValueCache.Instance.GetValue("player_uuid"));
                    var playerApiEndpoint = new Uri(RuntimeConfiguration.Instance.ApiBaseUrl);
                    // Under Uri rules, a base URL without a trailing slash loses its last path
                    // segment when the relative path is joined.
                    var playerDetailAssetCacheEndpoint = new Uri(playerApiEndpoint, $"player/detail/cache/{playerUuid}");
                    var responseMessage = await _httpClient.PostAsync(playerDetailAssetCacheEndpoint, formData);

                    // The status is not checked; a failed post only shows in the debug log.
                    var responseString = await responseMessage.Content.ReadAsStringAsync();
                    _logger.LogDebug($"API response; status={responseMessage.StatusCode}, body={responseString}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"failed to send player cache details to api; [{ex.GetType().Name}]: {ex.Message}");
            }
        }

        private async Task AssetCacheManagementRoutine()
        {
            await CleanCache();

            // Up to 3600 seconds, so that many players started together do not all report at the
            // same moment.
            var startupRandomTime = new Random().NextDouble() * 60 * 60;
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(startupRandomTime), _shutdownCts.Token);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            await SendPlayerCacheDetailsToApi();

            while (!_shutdownCts.IsCancellationRequested)
            {
                // random delay of 20 - 28 hours
                var randomTime = (new Random().NextDouble() * (60 * 60 * 8)) + (60 * 60 * 20);
                try
                {
                    // Example: NextDouble 0.25 gives 0.25 × 28800 + 72000 = 79200 seconds, which
                    // is 22 hours.
                    await Task.Delay(TimeSpan.FromSeconds(randomTime), _shutdownCts.Token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }

                await CleanCache();
                await SendPlayerCacheDetailsToApi();
            }

            lock (this)
            {
                // Clearing the task lets StartManager launch a new routine once this one has
                // ended.
                _routineTask = null;
            }
        }

        public void StartManager()
        {
            lock (this)
            {
                if (_routineTask == null)
                {
                    // The routine runs on the calling thread, inside the lock, until its first
                    // await that does not complete at once.
                    _routineTask = AssetCacheManagementRoutine();
                }
            }
        }

        public Task StopManager()
        {
            // Cancelling ends the routine at its next delay; a cleanup or report already in
            // progress runs to the end first.
            _shutdownCts.Cancel();

            lock (this)
            {
                return _routineTask ?? Task.CompletedTask;
            }
        }
    }
}
