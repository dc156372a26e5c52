/*
 * Runs Windows disk cleanup on a timer as a hosted background service. The first run starts five
 * minutes after start-up, and later runs follow about every 24 hours. Each run starts cleanmgr
 * with a preset set of cleanup categories, then runs two DISM component-store cleanups, then
 * deletes leftover SoftwareDistribution download folders. The three steps are awaited one after
 * another in the same loop, so the external cleanup processes never overlap. RunCleanMgr writes
 * registry flags that select which cleanmgr categories its /sagerun number covers, so those writes
 * must come before the process starts. Each external process has a time limit and is killed if it
 * is still running when the limit ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using Polyfills;

using IXRIVIA.DigitalSignage.Configuration;

using TelvoVio.Core;

namespace TelvoVio.Plugins.DiskCleanupCoordinator
{
    /// <summary>
    /// Runs as a BackgroundService under the generic host and is also exposed as an IRasPlugin. It
    /// offers no invocable methods and keeps no state besides the logger.
    /// </summary>
    internal class DiskCleanupCoordinator : BackgroundService, IRasPlugin
    {
        private readonly ILogger< DiskCleanupCoordinator > _logger;
        public DiskCleanupCoordinator( ILogger< DiskCleanupCoordinator > logger )
        {
            _logger = logger;
        }

        public string Name => nameof(DiskCleanupCoordinator);
        public Version Version => new Version( 1, 0, 0, 0 );

        public IEnumerable< Delegate > QueryInvocableMethods()
        {
            // this plug-in provides no services.
            return Array.Empty<Delegate>();
        }

        /// <summary>
        /// If cancellation arrives during Task.Delay, the delay throws instead of reaching the
        /// while check, so a stop request during a wait usually ends this method with an
        /// OperationCanceledException.
        /// </summary>
        protected override async Task ExecuteAsync( CancellationToken stoppingToken )
        {
            var cleanupCycleDelay = TimeSpan.FromMinutes( 5 );
            while ( !stoppingToken.IsCancellationRequested )
            {
                // we can wait for such a long time because we are instructing
                // the disk cleanup manager to perform it's activities in the
                // background using exactly the same methodology as what is
                // provided by vanilla Windows. The only reason this plugin
                // exists is so that the vanilla Windows disk cleanup options
                // are not blocked when this is run.

                await Task.Delay( cleanupCycleDelay, stoppingToken );
                // Set after the first delay, so only the first cycle waits five minutes. The wait
                // begins only after the previous cleanup finishes, so if a cycle takes 3 hours,
                // cycle starts are 27 hours apart.
                cleanupCycleDelay = TimeSpan.FromHours( 24 );

                // RunCleanMgr and RunWinSxSCleanup do not catch exceptions from registry access or
                // from starting a process, so such a failure ends this loop.
                // PurgeOldSoftwareDistributionFolders logs its own failures, and the loop
                // continues after it.
                await RunCleanMgr( stoppingToken );
                await RunWinSxSCleanup( stoppingToken );
                await PurgeOldSoftwareDistributionFolders( stoppingToken );
            }
        }

        /// <summary>
        ///     runs the cleanmgr.exe program
        /// </summary>
        /// <param name="stoppingToken"></param>
        /// <returns></returns>
        private async Task RunCleanMgr( CancellationToken stoppingToken )
        {
            // Opens HKLM in the view that matches the OS bitness, so a 32-bit process on 64-bit
            // Windows reads the native VolumeCaches keys instead of the redirected WOW64 copies.
            using ( var registry =
                    RegistryKey.OpenBaseKey( RegistryHive.LocalMachine,
                                              Environment.Is64BitOperatingSystem
                                                      ? RegistryView.Registry64
                                                      : RegistryView.Registry32 ) )
            using ( var volumeCachesKey =
                   registry.OpenSubKey(
                           @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches" ) )
            {
                
                // Only subkeys named in the runtime SagesetCategoryList are flagged. No flag is
                // ever cleared, so a category that was flagged once and later dropped from the
                // list keeps its existing StateFlags6440 value.
                foreach ( var subKeyName in volumeCachesKey.GetSubKeyNames()
                         .Where(
                                 key => !string.IsNullOrEmpty( key ) &&
                                         RuntimeConfiguration.Instance.SagesetCategoryList.Contains(
                                                                 key ) ) )
                {
                    _logger.LogDebug( "setting StateFlags6440=2 for VolumeCache subkey '" + subKeyName + "'" );
                    try
                    {
                        // A value of 2 in StateFlags6440 marks the category as selected for
                        // cleanmgr's /sagerun:6440, so the value-name suffix must match the
                        // /sagerun number used below. A write failure is logged and the loop moves
                        // to the next key, and a subkey that no longer exists yields null and is
                        // skipped.
                        volumeCachesKey.OpenSubKey( subKeyName, true )
                           ?.SetValue( "StateFlags6440", 2, RegistryValueKind.DWord );
                    }
                    catch ( Exception e )
                    {
                        _logger.LogWarning(
                                "failed to set StateFlags6440 for VolumeCaches sub-key " + subKeyName +
                                "; [" + e.GetType().Name + "]: " + e.Message );
                    }
                }
            }

            // The executable path is expanded from %systemroot%, so it follows the actual Windows
            // directory rather than a fixed drive.
            var cleanupProcess = new Process()
                    {
                            StartInfo = new ProcessStartInfo( Environment.ExpandEnvironmentVariables(
                                                         @"%systemroot%\system32\cleanmgr.exe" ) )
                            {
                                    Arguments = @"/sagerun:6440 /verylowdisk",
                                    CreateNoWindow = true,
                                    Verb = "runas",
                                    UseShellExecute = false
                            }
                    };
            _logger.LogInformation( "starting cleanmgr.exe /sagerun:6440 /verylowdisk" );
            cleanupProcess.Start();
            // Races the process exit against a four-hour timer. WhenAny returns whichever task
            // finishes first without throwing, even if that task faulted or was cancelled.
            var waitTask = await Task.WhenAny( cleanupProcess.WaitForExitAsync( stoppingToken ),
                                               Task.Delay( TimeSpan.FromHours( 4 ) ) );
            // Awaiting the winning task rethrows its outcome. If stoppingToken fires first, the
            // cancelled wait throws OperationCanceledException out of this method and out of
            // ExecuteAsync.
            await waitTask;
            // HasExited decides the outcome, not which task won the race, so a process that exits
            // just as the four-hour timer ends is still reported with its exit code.
            if ( cleanupProcess.HasExited )
            {
                _logger.LogInformation( $"cleanmgr.exe exited with code {cleanupProcess.ExitCode}" );
            }
            else
            {
                _logger.LogWarning(
                        $"cleanmgr.exe did not complete after 4 hours; terminating the process" );
                try
                {
                    // Kill() with no argument ends only the cleanmgr process itself. A failure to
                    // kill it is logged instead of thrown, so the run continues to the DISM steps.
                    cleanupProcess.Kill();
                }
                catch ( Exception e )
                {
                    _logger.LogError( $"failed to terminate cleanmgr.exe; [{e.GetType().Name}]: {e.Message}" );
                }
            }

            // Reached on both the exited path and the killed path, so the process handle is
            // released either way.
            cleanupProcess.Dispose();
        }

        /// <summary>
        ///     tries to delete a folder and associated files as recursively as possible.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>true if the operation deleted all of the subfolders and all of the files, false otherwise</returns>
        private async Task<bool> RecursiveDeleteFolder( string path, CancellationToken cancellationToken )
        {
            // Works depth-first: subfolders are emptied and removed before this folder's own
            // files, and the folder itself is removed only if everything below it was removed. For
            // example, if one file in A\B is locked, the other files and sibling folders are
            // deleted, but A\B and A are kept and false is returned up the chain.
            _logger.LogInformation( $"RecursiveDeleteFolder: deleting folder {path}" );
            bool success = true;
            // Exceptions from GetDirectories and GetFiles are not caught here. They propagate to
            // the caller, where PurgeOldSoftwareDistributionFolders catches them.
            foreach ( var subFolder in Directory.GetDirectories( path ) )
            {
                // stop deleting if we are asked to cancel                
                if ( cancellationToken.IsCancellationRequested )
                {
                    // Returns at once when cancelled, leaving the tree partly deleted. The false
                    // result tells the caller that the folder still exists.
                    return false;
                }

                // The non-short-circuit & still attempts every subfolder after an earlier one
                // fails. The flag only records that something was left behind.
                success = success & await RecursiveDeleteFolder( subFolder, cancellationToken );
            }

            var fileList = Directory.GetFiles( path );

            _logger.LogInformation(
                    $"deleting {fileList.Length} file(s) from {path}" );
            foreach ( var file in fileList )
            {
                if ( cancellationToken.IsCancellationRequested )
                {
                    return false;
                }
                try
                {
                    File.Delete( file );
                }
                catch ( Exception e )
                {
                    success = false;
                    _logger.LogWarning( $"failed to delete file {file}; [{e.GetType().Name}]: {e.Message}" );
                }
            }

            if ( success )
            {
                try
                {
                    // Directory.Delete without the recursive flag fails on a non-empty folder,
                    // which is why it is tried only when every child was removed. The catch covers
                    // other failures, such as access being denied.
                    Directory.Delete( path );
                }
                catch ( Exception e )
                {
                    success = false;
                    _logger.LogWarning( $"failed to delete folder {path}; [{e.GetType().Name}]: {e.Message}" );
                }
            }
            return success;

        }

        /// <summary>
        /// Removes stale Windows Update download folders under the Windows SoftwareDistribution
        /// directory, first every Download.*.old folder and then Download.bak. One try block covers
        /// both steps, so an error while listing folders, such as a missing SoftwareDistribution
        /// directory, skips the rest and is logged as a warning.
        /// </summary>
        private async Task PurgeOldSoftwareDistributionFolders( CancellationToken cancellationToken )
        {
            try
            {
                var softwareDistributionPath = Path.Combine( Environment.GetFolderPath( Environment
                                                                     .SpecialFolder
                                                                     .Windows ),
                                                             "SoftwareDistribution" );
                // begin by deleting the folders "SoftwareDistribution\Download.*.old"
                var softwareDistributionOldFolders = Directory
                        .GetDirectories( softwareDistributionPath, "Download.*.old" );
                foreach ( var oldFolder in softwareDistributionOldFolders )
                {
                    if ( cancellationToken.IsCancellationRequested )
                    {
                        _logger.LogInformation( "aborting PurgeOldSoftwareDistributionFolders because cancellation token was cancelled" );
                        break;
                    }
                    // The result is ignored, so partial deletions show up only in the log. Any
                    // remaining folders still match the pattern and are tried again on the next
                    // cycle.
                    await RecursiveDeleteFolder( oldFolder, cancellationToken );
                }

                // next, purge the Download.bak folder
                var downloadBakFolder = Path.Combine( softwareDistributionPath, "Download.bak" );
                // RecursiveDeleteFolder would throw on a missing path, so this existence check
                // keeps a normal absence of Download.bak from being logged as a failure.
                if ( Directory.Exists( downloadBakFolder ) )
                {
                    await RecursiveDeleteFolder( downloadBakFolder, cancellationToken );
                }
            }
            catch ( Exception e )
            {
                _logger.LogWarning( $"failed to delete old software distribution folders; [{e.GetType().Name}]: {e.Message}" );
            }
        }

        /// <summary>
        /// runs the WinSxS clean-up managers.
        /// </summary>
        /// <param name="stoppingToken"></param>
        /// <returns></returns>
        private async Task RunWinSxSCleanup( CancellationToken stoppingToken )
        {
            // Runs two DISM passes in order, component cleanup first and then removal of
            // superseded service-pack files. Each pass is limited to two hours and killed if it is
            // still running.
            var componentCleanupProcess = new Process()
                    {
                            StartInfo = new ProcessStartInfo(
                                                Environment.ExpandEnvironmentVariables(
                                                        @"%systemroot%\system32\Dism.exe" ) )
                            {
                                    Arguments = @"/online /Cleanup-Image /StartComponentCleanup",
                                    CreateNoWindow = true,
                                    Verb = "runas",
                                    UseShellExecute = false
                            }
                    };
            _logger.LogInformation( "starting dism.exe /online /Cleanup-Image /StartComponentCleanup" );
            componentCleanupProcess.Start();
            // This wait takes no cancellation token, so a stop request does not shorten the first
            // pass; only the two-hour timer can end it early.
            var componentCleanupWaitTask =
                    await Task.WhenAny( componentCleanupProcess.WaitForExitAsync(), Task.Delay( TimeSpan.FromHours( 2 ) ) );
            await componentCleanupWaitTask;
            if ( componentCleanupProcess.HasExited )
            {
                _logger.LogInformation(
                        $"dism.exe /online /Cleanup-Image /StartComponentCleanup exited with code {componentCleanupProcess.ExitCode}" );
            }
            else
            {
                _logger.LogWarning(
                        $"dism.exe /online /Cleanup-Image /StartComponentCleanup did not complete after 2 hours; terminating the process" );
                try
                {
                    componentCleanupProcess.Kill();
                }
                catch ( Exception e )
                {
                    _logger.LogError( $"failed to terminate dism.exe; [{e.GetType().Name}]: {e.Message}" );
                }
            }

            componentCleanupProcess.Dispose();

            var supersededCleanupProcess = new Process()
                    {
                            StartInfo = new ProcessStartInfo(
                                                Environment.ExpandEnvironmentVariables(
                                                        @"%systemroot%\system32\Dism.exe" ) )
                            {
                                    Arguments = @"/online /Cleanup-Image /SPSuperseded",
                                    CreateNoWindow = true,
                                    Verb = "runas",
                                    UseShellExecute = false
                            }
                    };
            _logger.LogInformation( "starting dism.exe /online /Cleanup-Image /SPSuperseded" );
            supersededCleanupProcess.Start();
            // Passing stoppingToken means a stop request ends this wait, and the await below then
            // throws OperationCanceledException.
            var supersededWaitTask =
                    await Task.WhenAny( supersededCleanupProcess.WaitForExitAsync( stoppingToken ),
                                        Task.Delay( TimeSpan.FromHours( 2 ) ) );
            await supersededWaitTask;
            if ( supersededCleanupProcess.HasExited )
            {
                _logger.LogInformation(
                        $"dism.exe /online /Cleanup-Image /SPSuperseded exited with code {supersededCleanupProcess.ExitCode}" );
            }
            else
            {
                _logger.LogWarning(
                        $"dism.exe /online /Cleanup-Image /SPSuperseded did not complete after 2 hours; terminating the process" );
                try
                {
                    supersededCleanupProcess.Kill();
                }
                catch ( Exception e )
                {
                    _logger.LogError( $"failed to terminate dism.exe; [{e.GetType().Name}]: {e.Message}" );
                }
            }

            supersededCleanupProcess.Dispose();
        }
    }
}
