/*
 * Keeps the Windows Update service under this process's control and runs update cycles on demand
 * through the Windows Update Agent COM API. A background loop checks the service every ten
 * seconds. When the platform_update_enabled value allows management, the loop stops the service
 * and sets it to Disabled; otherwise it sets the start mode to Manual. RunPlatformUpdateService,
 * the only method handed out as invocable, enables and starts the service, searches, filters
 * through a regex block-list, downloads and installs, then stops and disables the service and
 * clears the download cache. A static flag guarded by a static lock marks a running cycle, so the
 * loop leaves the service alone and a second cycle is refused.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Polyfills;
using TelvoVio.Core;
using TelvoVio.Helpers;
using TelvoVio.Plugins.PowerProvider;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WUApiLib;

namespace TelvoVio.Plugins.OsUpdateManager
{
    internal class OsUpdateManager : BackgroundService, IRasPlugin
    {
        /// <summary>
        /// Its Value is read anew on every evaluation of ShouldManageOsUpdates rather than being
        /// cached in a field here.
        /// </summary>
        private readonly IXRIVIA.KeyWatcher _platformUpdateEnabled;
        private readonly ILogger<OsUpdateManager> _logger;
        private readonly IPowerProvider _powerProvider;
        /// <summary>
        /// Static, so this lock and the flag below are shared by every instance in the process. The
        /// flag is volatile because ExecuteAsync reads it without taking the lock.
        /// </summary>
        private static readonly object _padlock = new object();
        private static volatile bool _updateCycleInProgress = false;
        /// <summary>
        /// Windows Update Agent search string: updates not yet installed, of software type, with
        /// any deployment action.
        /// </summary>
        private const string Criteria = "IsInstalled=0 and Type='Software' and DeploymentAction=*";

        /// <summary>
        /// A missing value counts as "true", and the comparison ignores case: null, "TRUE" or
        /// "True" turn management on, while "false", "0" or "yes" turn it off.
        /// </summary>
        private bool ShouldManageOsUpdates => (_platformUpdateEnabled.Value ?? "true").ToLower() == "true";

        public OsUpdateManager(ILogger<OsUpdateManager> logger,
                               IPowerProvider powerProvider)
        {
            _logger = logger;
            _powerProvider = powerProvider;
            _platformUpdateEnabled = IXRIVIA.NamedValueCache.Instance["platform_update_enabled"];
        }

        public string Name => "OsUpdateManager";
        public Version Version => new Version(1, 0, 0, 0);
        /// <summary>
        /// Exposes only RunPlatformUpdateService. A caller invoking the delegate must pass the
        /// block-list argument explicitly, because a delegate does not carry the method's default
        /// parameter value.
        /// </summary>
        public IEnumerable<Delegate> QueryInvocableMethods() => new[]
        {
            new Func<string[], PlatformUpdateResult>(RunPlatformUpdateService),
        };


        private void StartUpdateCycle()
        {
            // The check and the set happen under one lock, so two simultaneous callers cannot both
            // start a cycle.
            lock (_padlock)
            {
                if (_updateCycleInProgress)
                {
                    throw new Exception("an update cycle is already in progress");
                }

                // Set before the service is touched, so the background loop, which skips while
                // this flag is set, cannot stop or disable the service between the enable and
                // start calls.
                _updateCycleInProgress = true;

                try
                {
                    _logger.LogInformation("enabling service 'Windows Update'");
                    ServiceHelper.EnableService("Windows Update");

                    _logger.LogInformation("starting service 'Windows Update'");
                    ServiceHelper.StartService("Windows Update");
                }
                catch (Exception)
                {
                    // The caller does not end a cycle that failed to start, so the flag is
                    // cleared here and the background loop manages the service again.
                    _updateCycleInProgress = false;
                    throw;
                }
            }
        }

        private Task EndUpdateCycle()
        {
            lock (_padlock)
            {
                // Cleared under the lock before the service is stopped; from here on the
                // background loop may act on the service again.
                _updateCycleInProgress = false;

                _logger.LogInformation("stopping service 'Windows Update'");
                ServiceHelper.StopService("Windows Update");

                _logger.LogInformation("disabling service 'Windows Update'");
                ServiceHelper.DisableService("Windows Update");

                // Returns the deletion task without waiting on it; RunPlatformUpdateService waits
                // on it only when a reboot follows.
                return CleanUpSoftwareDistributionDownloadFolder();
            }
        }

        private List<IPlatformUpdatePackage> SearchForUpdates(UpdateSession updateSession, string[] updateBlacklist, PlatformUpdateResult updateCycleResult)
        {
            // Each block-list entry is an unanchored regular expression matched against the update
            // title or UpdateID; for example, "KB50" blocks any title containing it. An invalid
            // pattern throws here, before any search starts, and the caller reports it as a failed
            // cycle.
            var blockListRegexes = new List<Regex>(updateBlacklist.Select(b => new Regex(b)));

            _logger.LogDebug("creating update searcher");
            var searcher = updateSession.CreateUpdateSearcher();
            var searcherCompleteHandler = new UpdateSearcherCompleteHandler();

            // Searches against the online service rather than only the local cache.
            searcher.Online = true;

            _logger.LogInformation($"beginning update search; Criteria={Criteria}");
            var searchJob = searcher.BeginSearch(Criteria, searcherCompleteHandler, null);

            // The wait is given 90*1000*10 = 900000. If the wait fails, the search is abandoned
            // with an exception and EndSearch is never called.
            if (!searcherCompleteHandler.WaitForSearchComplete(90 * 1000 * 10))
            {
                _logger.LogWarning("Windows Update search failed to complete in a timely manner");
                throw new Exception("Windows Update search failed to complete in a timely manner");
            }

            var searchResult = searcher.EndSearch(searchJob);

            _logger.LogInformation($"Windows Update search completed with result code {searchResult.ResultCode}");

            var packagesToDownload = new List<IPlatformUpdatePackage>();

            // Only full success or success with errors yields packages; any other result code
            // fails the cycle.
            switch (searchResult.ResultCode)
            {
                case OperationResultCode.orcSucceeded:
                case OperationResultCode.orcSucceededWithErrors:
                    foreach (IUpdate update in searchResult.Updates)
                    {
                        if (blockListRegexes.Any(b => b.IsMatch(update.Title) || b.IsMatch(update.Identity.UpdateID)))
                        {
                            var message = $"package '{update.Title}' ({update.Identity.UpdateID}) is on the block-list and will not be downloaded or installed";
                            updateCycleResult.AddMessage(message);
                            _logger.LogInformation(message);
                        }
                        else
                        {
                            // Wrapped as WindowsUpdatePackage; DownloadUpdates casts back to this
                            // type to reach the underlying IUpdate.
                            packagesToDownload.Add(new WindowsUpdatePackage(update));
                        }
                    }
                    break;
                default:
                    throw new Exception("Windows Update search search failed or has failed to complete in a timely manner");
            }

            return packagesToDownload;
        }

        private UpdateCollection DownloadUpdates(UpdateSession updateSession, IEnumerable<IPlatformUpdatePackage> packagesToDownload, PlatformUpdateResult updateCycleResult)
        {
            {
                // The braces limit the scope of message to this block. The count and IDs cover
                // every package that was not blocked, whether or not it is already cached.
                var message = $"found {packagesToDownload.Count()} packages(s) to download/install; package IDs: {string.Join(", ", packagesToDownload.Select(package => package.PackageId))}";
                updateCycleResult.AddMessage(message);
                _logger.LogInformation(message);
            }

            try
            {
                var updatesToDownload = new UpdateCollection();

                foreach (var packageToDownload in packagesToDownload)
                {
                    var update = (packageToDownload as WindowsUpdatePackage).Update;

                    // The EULA is accepted here, without prompting, before the update is
                    // downloaded or installed.
                    if (!update.EulaAccepted)
                    {
                        update.AcceptEula();
                    }

                    // Updates that are already cached skip the download but still reach the
                    // install list built below.
                    if (!update.IsDownloaded)
                    {
                        _logger.LogInformation($"update '{update.Title}' ({update.Identity.UpdateID}) is not cached and will be downloaded");
                        updatesToDownload.Add(update);
                    }
                    else
                    {
                        _logger.LogInformation($"update '{update.Title}' ({update.Identity.UpdateID}) is already in cache");
                    }
                }

                // When every update is already cached, no downloader is created and the method
                // goes straight to building the install list.
                if (updatesToDownload.Count < 1)
                {
                    _logger.LogInformation("all updates are already downloaded");
                }
                else
                {
                    var downloader = updateSession.CreateUpdateDownloader();
                    downloader.Updates = updatesToDownload;
                    downloader.Priority = DownloadPriority.dpExtraHigh;
                    downloader.IsForced = true;

                    var downloadCompleteHandler = new UpdateDownloadCompleteHandler();

                    var lastDownloadPercent = 0;
                    var downloadJob = downloader.BeginDownload(new UpdateDownloadProgressChangedHandler((job, e) =>
                    {
                        // Logs only when the computed percentage differs from the last one logged,
                        // which keeps repeated progress callbacks from flooding the log.
                        var percent = (int)((e.Progress.TotalBytesDownloaded / e.Progress.TotalBytesToDownload) * 100);

                        if (percent != lastDownloadPercent)
                        {
                            lastDownloadPercent = percent;
                            _logger.LogInformation($"Windows Update(s) downloads are {percent}% complete");
                        }
                    }), downloadCompleteHandler, null);

                    // The wait is given 60*1000*120 = 7200000.
                    if (downloadCompleteHandler.WaitForDownloadComplete(60 * 1000 * 120))
                    {
                        var downloadResult = downloader.EndDownload(downloadJob);

                        _logger.LogInformation($"Windows Update download completed with result code {downloadResult.ResultCode}");

                        switch (downloadResult.ResultCode)
                        {
                            case OperationResultCode.orcSucceeded:
                            case OperationResultCode.orcSucceededWithErrors:
                                break;
                            default:
                                throw new Exception($"Windows Update download has failed with error code 0x{downloadResult.HResult:X})");
                        }
                    }
                    else
                    {
                        throw new Exception("Windows Update(s) download failed to complete in a timely manner");
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure in this block, including the timeout and bad-result exceptions
                // thrown above, is rethrown as a plain Exception with the original type and
                // message folded into its text. The cycle message then reads like "[Exception]:
                // Windows update download threw an unhandled exception; [COMException]: …".
                throw new Exception("Windows update download threw an unhandled exception; [" + e.GetType().Name + "]: " + e.Message);
            }

            var updatesToInstall = new UpdateCollection();

            // Membership is decided by IsDownloaded after the download. With
            // orcSucceededWithErrors, a package that still is not downloaded is dropped from the
            // install list without any message.
            foreach (var packageToDownload in packagesToDownload)
            {
                var update = (packageToDownload as WindowsUpdatePackage).Update;

                if (update.IsDownloaded)
                {
                    var message = $"update '{update.Title}' ({update.Identity.UpdateID}) will be installed";
                    updateCycleResult.AddMessage(message);
                    _logger.LogInformation(message);

                    updatesToInstall.Add(update);
                }
            }

            return updatesToInstall;
        }

        private void InstallUpdates(UpdateSession updateSession, UpdateCollection updatesToInstall, PlatformUpdateResult updateCycleResult)
        {
            // Installs whatever DownloadUpdates returned, with IsForced set as for the download.
            var installer = updateSession.CreateUpdateInstaller();
            installer.Updates = updatesToInstall;
            installer.IsForced = true;

            var installCompleteHandler = new UpdateInstallCompleteHandler();

            var lastInstallPercent = 0;
            var installJob = installer.BeginInstall(new UpdateInstallProgressChangedHandler((job, e) =>
            {
                if (lastInstallPercent != e.Progress.PercentComplete)
                {
                    lastInstallPercent = e.Progress.PercentComplete;
                    _logger.LogInformation($"Windows Update(s) installation is {e.Progress.PercentComplete}% complete");
                }
            }), installCompleteHandler, null);

            // The wait is given 60*1000*240 = 14400000, twice the value used for the download
            // wait.
            if (installCompleteHandler.WaitForInstallComplete(60 * 1000 * 240))
            {
                var installerResult = installer.EndInstall(installJob);

                _logger.LogInformation($"Windows Update installation completed with result code {installerResult.ResultCode} (HRESULT=0x{installerResult.HResult:X})");

                switch (installerResult.ResultCode)
                {
                    case OperationResultCode.orcSucceeded:
                    case OperationResultCode.orcSucceededWithErrors:
                        // RebootRequired is set only here. When it is true,
                        // RunPlatformUpdateService restarts the system after the cycle ends.
                        if (installerResult.RebootRequired)
                        {
                            updateCycleResult.RebootRequired = true;

                            var message = "one or more update required a system reboot; setting RebootRequired flag";
                            updateCycleResult.AddMessage(message);
                            _logger.LogInformation(message);
                        }
                        break;
                    default:
                        throw new Exception($"Windows Update installation has failed (error code 0x{installerResult.HResult:X})");
                }
            }
            else
            {
                throw new Exception("Windows Update(s) installation failed to complete in a timely manner");
            }
        }

        private Task CleanUpSoftwareDistributionDownloadFolder()
        {
            var softwareDistributionDownloadFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution", "Download");

            try
            {
                if (Directory.Exists(softwareDistributionDownloadFolder))
                {
                    // Appends the current Unix time in seconds, giving a name like
                    // Download.<seconds>.old, so repeated runs produce distinct names.
                    var softwareDistributionDownloadFolderOld = $"{softwareDistributionDownloadFolder}.{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.old";

                    _logger.LogInformation("deleting SoftwareDistribution/Download folder at " + softwareDistributionDownloadFolder);

                    _logger.LogInformation("renaming " + softwareDistributionDownloadFolder + " to " + softwareDistributionDownloadFolderOld);
                    // Renaming frees the original path at once; the slow recursive delete then
                    // runs on the renamed copy in a separate process.
                    Directory.Move(softwareDistributionDownloadFolder, softwareDistributionDownloadFolderOld);

                    var programFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
                    // For cmd, /Q turns echo off, /S keeps the inner quotes around the path, and
                    // /C runs the command and exits; rmdir /s /q removes the whole tree without
                    // prompting.
                    var args = $"/Q /S /C \"rmdir /s /q \"{softwareDistributionDownloadFolderOld}\"\"";

                    _logger.LogInformation($"executing {programFilePath} {args}");
                    var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = programFilePath,
                        Arguments = args,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                    });

                    // The returned task completes when cmd exits; the exit code is not checked.
                    return process.WaitForExitAsync();
                }
            }
            catch (Exception e)
            {
                // A failed rename or process start is only logged, and a completed task is
                // returned, so ending the cycle carries on normally.
                _logger.LogWarning($"failed to delete SoftwareDistribution/Download directory at {softwareDistributionDownloadFolder}; [{e.GetType().Name}]: {e.Message}");
            }

            return Task.CompletedTask;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // On shutdown, Delay throws outside the try below, which ends the loop and with it
                // the hosted service.
                await Task.Delay(10000, stoppingToken);

                // While a cycle runs, the service is left alone, because the cycle needs it
                // enabled and running.
                if (_updateCycleInProgress)
                {
                    continue;
                }

                try
                {
                    using (var sc = new ServiceController("Windows Update"))
                    {
                        _logger.LogDebug($"Windows Update service: Status={sc.Status}, StartType={sc.StartType}, ShouldManageOsUpdates={ShouldManageOsUpdates}");

                        if (ShouldManageOsUpdates)
                        {
                            switch (sc.Status)
                            {
                                // Stopped needs no action; transitional states are left for a
                                // later tick, ten seconds on.
                                case ServiceControllerStatus.Stopped:
                                    break;
                                case ServiceControllerStatus.Running:
                                    _logger.LogInformation("service 'Windows Update' found running and will be stopped");
                                    sc.Stop();
                                    // Waits at most one minute. A timeout throws, the catch below
                                    // logs it, and the start mode change is skipped until the next
                                    // tick.
                                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                                    break;
                                default:
                                    _logger.LogDebug($"service 'Windows Update' found in transitional state {sc.Status}; will wait until state settles to Running or Stopped");
                                    break;
                            }

                            // Disabling keeps Windows Update from running on its own between
                            // cycles; StartUpdateCycle enables it again when a cycle begins.
                            if (sc.StartType != ServiceStartMode.Disabled)
                            {
                                _logger.LogInformation($"service 'Windows Update' found with start mode {sc.StartType}; changing to Disabled");
                                ServiceHelper.ChangeStartMode(sc, ServiceStartMode.Disabled);
                            }
                        }
                        else
                        {
                            // With management off, only the start mode is reset to Manual; a
                            // running service is not stopped.
                            if (sc.StartType != ServiceStartMode.Manual)
                            {
                                _logger.LogInformation($"service 'Windows Update' found with start mode {sc.StartType}; changing to Manual");
                                ServiceHelper.ChangeStartMode(sc, ServiceStartMode.Manual);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The error is logged and the loop carries on at the next tick.
                    _logger.LogError($"background task loop failed: [{e.GetType().Name}]: {e.Message}");
                }
            }
        }
        /// <summary>
        /// Failures inside the cycle are not thrown: each exception becomes Success=false plus a
        /// "[Type]: message" entry. A null block-list is treated as empty.
        /// </summary>
        public PlatformUpdateResult RunPlatformUpdateService(string[] updateBlacklist = null)
        {
            var updateCycleStarted = false;
            Task cleanUpTask = null;

            var updateCycleResult = new PlatformUpdateResult
            {
                Messages = Array.Empty<string>(),
            };

            try
            {
                StartUpdateCycle();
                // Set only after StartUpdateCycle succeeds, so a call refused because another
                // cycle is running does not stop and disable the service that cycle is using.
                updateCycleStarted = true;

                _logger.LogDebug("creating Windows Update session");
                var updateSession = new UpdateSession();

                var packagesToDownload = SearchForUpdates(updateSession, updateBlacklist ?? Array.Empty<string>(), updateCycleResult);

                // An empty list, including one where every update was blocked, counts as success
                // without touching the downloader or the installer.
                if (packagesToDownload.Count < 1)
                {
                    _logger.LogInformation("no Windows Updates available for download/install");
                    updateCycleResult.Success = true;
                    updateCycleResult.AddMessage("no Windows Updates available for download/install");
                }
                else
                {
                    var updatesToInstall = DownloadUpdates(updateSession, packagesToDownload, updateCycleResult);
                    InstallUpdates(updateSession, updatesToInstall, updateCycleResult);

                    updateCycleResult.Success = true;
                    updateCycleResult.AddMessage("platform update was successful");
                }

            }
            catch (Exception e)
            {
                var message = $"[{e.GetType().Name}]: {e.Message}";

                updateCycleResult.Success = false;
                updateCycleResult.AddMessage(message);

                _logger.LogWarning(message);
            }
            finally
            {
                if (updateCycleStarted)
                {
                    // Runs on success and failure alike. The deletion task is awaited only before
                    // a reboot; otherwise it finishes in the background after this method returns.
                    cleanUpTask = EndUpdateCycle();
                }
            }

            if (updateCycleResult.RebootRequired)
            {
                _logger.LogInformation("update cycle indicates a reboot is required");

                if (cleanUpTask != null)
                {
                    _logger.LogInformation("waiting for cycle clean-up task to complete");
                    // Waiting here keeps the restart from cutting short the rmdir process.
                    cleanUpTask.Wait();
                }

                _logger.LogInformation("rebooting system in 5 second(s) following completed update cycle");
                // The argument 5 matches the five-second delay in the log line above; the result
                // is still returned to the caller afterwards.
                _powerProvider.RestartSystem(5);
            }

            return updateCycleResult;
        }
    }
}
