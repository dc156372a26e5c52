/*
 * Entry point of the signage presenter process. It logs the version, user and arguments, then
 * parses a launch verb. HandleLaunchCommand configures Chromium flags and custom schemes and
 * initializes CEF, starts the background managers, listens for termination messages, and runs the
 * Main form until it closes. After that it stops everything, waits up to 5 seconds, and flushes
 * the log. Power-on self test (POST) mode skips cache clearing and the resolution manager, and
 * uses its own start page and listener name.
 */
using CefSharp;
using CefSharp.WinForms;
using CommandLine;
using Microsoft.Extensions.Logging;
using IXRIVIA.IPC.Contracts.Signage.WmCopy;
using IXRIVIA.CEF;
using IXRIVIA.CEF.Schemes;
using IXRIVIA.CLI;
using IXRIVIA.Core;
using IXRIVIA.DigitalSignage.Configuration;
using IXRIVIA.DownloadManager;
using IXRIVIA.DownloadManager.LocalCache;
using IXRIVIA.Helpers;
using IXRIVIA.Native;
using IXRIVIA.NetProxy;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace IXRIVIA.DigitalSignage
{
    class Program
    {
        /// <summary>
        /// Shared runtime singleton; this code reads the CEF settings from it and writes
        /// ClearCefCacheOnRestart and StartupUrl back to it.
        /// </summary>
        private static readonly RuntimeConfiguration _config = RuntimeConfiguration.Instance;
        private static ILogger _logger;

        [STAThread]
        static int Main(string[] args)
        {
            // Assigned first so every later step, including the device-info handler, can log.
            _logger = LogManager.Factory.CreateLogger<Program>();

            // First throws if the assembly carries no AssemblyFileVersionAttribute, so the process
            // fails before any setup.
            var version = ((AssemblyFileVersionAttribute)Assembly
                .GetExecutingAssembly()
                .GetCustomAttributes(typeof(AssemblyFileVersionAttribute))
                .First())
                .Version;

            _logger.LogInformation($"IXRIVIA.Presenter {version}");

            // The inner call sets mode 0 and returns the previous mode. The outer call ORs those
            // previous bits with the three suppression flags, so existing settings are kept and
            // crash, critical-error and missing-file dialogs are no longer shown.
            Win32Native.SetErrorMode(Win32Native.SetErrorMode(Win32Native.ErrorModes.SYSTEM_DEFAULT) | Win32Native.ErrorModes.SEM_NOGPFAULTERRORBOX | Win32Native.ErrorModes.SEM_FAILCRITICALERRORS | Win32Native.ErrorModes.SEM_NOOPENFILEERRORBOX);

            _logger.LogDebug($"logged on user is {Environment.UserDomainName}\\{Environment.UserName}");

            _logger.LogDebug($"command line arguments");
            if (args.Length > 0)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    _logger.LogDebug($"  {args[i]}");
                }
            }
            else
            {
                _logger.LogDebug("  <none>");
            }

            // A parse failure or help request maps to exit code 1; otherwise the exit code is
            // whatever HandleLaunchCommand returns.
            return Parser.Default
                .ParseArguments<LaunchVerbOptions>(args)
                .MapResult(
                    HandleLaunchCommand,
                    _ => 1
                    );
        }

        /// <summary>
        /// Adds a handler that runs on each completed device-info update. It writes the cache only
        /// when there is exactly one distinct TeamViewer id and the alias key marks that TeamViewer
        /// as ours.
        /// </summary>
        static void WireDeviceInfoUpdateHandler()
        {
            CEF.DeviceInfo.OnDeviceInfoUpdateComplete += root =>
            {
                // Distinct collapses repeated entries: two TeamViewer entries with the same id
                // give length 1, while ids "1" and "2" give length 2 and skip the update.
                var teamViewerIds = root.Rmm
                    .Where(rmm => rmm.Vendor == "TeamViewer")
                    .Select(rmm => rmm.RmmClientId)
                    .Distinct()
                    .ToArray();

                if (teamViewerIds.Length < 1)
                {
                    _logger.LogDebug("no TeamViewer information in DeviceInfo.Rmm; will not update NamedValueCache remote_support_device_id");
                    return;
                }

                if (teamViewerIds.Length > 1)
                {
                    _logger.LogDebug($"too many (n={teamViewerIds.Length}) TeamViewer information in DeviceInfo.Rmm; will not update NamedValueCache remote_support_device_id");
                    return;
                }

                var teamViewerId = teamViewerIds.FirstOrDefault();

                // Both keys are reloaded before being read, so the checks below use the current
                // stored values.
                NamedValueCache.Instance.ReloadKey("teamviewer_device_alias");
                NamedValueCache.Instance.ReloadKey("remote_support_device_id");

                if (!NamedValueCache.Instance.KeyExists("teamviewer_device_alias"))
                {
                    _logger.LogDebug("NamedValueCache entry teamviewer_device_alias not present so this is not our TeamViewer; will not update NamedValueCache remote_support_device_id");
                    return;
                }

                // Writes only when the id changed, so an unchanged id causes no write.
                if (NamedValueCache.Instance.GetValue("remote_support_device_id") != teamViewerId)
                {
                    _logger.LogDebug($"updating NamedValueCache remote_support_device_id with new TeamViewer device id {teamViewerId}");
                    NamedValueCache.Instance.SetValue("remote_support_device_id", teamViewerId, true);
                }
            };
        }

        static int HandleLaunchCommand(LaunchVerbOptions opts)
        {
            // With no CacheDirectory option the cache is "CefCache" under RootStoragePath.
            var cachePath = Path.Combine(PathResolver.RootStoragePath, opts.CacheDirectory ?? "CefCache");

            _logger.LogDebug($"Chromium cache path is {cachePath}");

            // deprecated: this used to be the only way to delete the CEF cache, but now that `reachspc` has this
            // functionality as part of "factory reset" we do not encourage users to use this sledgehammer.
            if (!opts.PowerOnSelfTest && _config.ClearCefCacheOnRestart)
            {
                _logger.LogInformation($"flag clear_cef_cache_on_restart set; deleting CEF cache at {cachePath}");
                // The flag is cleared before the delete attempt, so a failed delete is tried once
                // and is not repeated on every restart.
                _config.ClearCefCacheOnRestart = false;

                try
                {
                    // Recursive delete; any exception is logged and startup continues with the
                    // existing cache.
                    Directory.Delete(cachePath, true);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"failed to delete CEF cache: [{ex.GetType().Name}]: {ex.Message}");
                }
            }

            var settings = new CefSettings()
            {
                CachePath = cachePath,
                LogSeverity = _config.CefLogSeverity,
                LogFile = _config.CefLogFilePath,
            };

            TcpProxy proxy = null;

            if (RuntimeConfiguration.Instance.CefRemoteDebuggingPort != 0)
            {
                _logger.LogWarning("Chromium remote debugging is enabled; *** WARNING: THIS IS A SECURITY RISK! ***");

                settings.RemoteDebuggingPort = RuntimeConfiguration.Instance.CefRemoteDebuggingPort;
                settings.CefCommandLineArgs.Add("remote-allow-origins", $"http://127.0.0.1:{RuntimeConfiguration.Instance.CefRemoteDebuggingPort}");
            }

            // A null ChromiumFlags falls back to the defaults; a flag with a null value is added
            // as a bare switch.
            foreach (var flag in _config.ChromiumFlags ?? RuntimeConfiguration.DefaultChromiumFlags)
            {
                if (flag.Value != null)
                {
                    _logger.LogDebug($"setting Chromium flag {flag.Key}={flag.Value}");
                    settings.CefCommandLineArgs.Add(flag.Key, flag.Value);
                }
                else
                {
                    _logger.LogDebug($"setting Chromium flag {flag.Key}");
                    settings.CefCommandLineArgs.Add(flag.Key);
                }
            }

            _logger.LogDebug($"registering scheme `reachasset` with handler IXRIVIAAssetCustomScheme");
            // Schemes must be registered on the settings before Cef.Initialize, because they
            // cannot be added afterwards.
            settings.RegisterScheme(new CefCustomScheme()
            {
                SchemeName = "reachasset",
                SchemeHandlerFactory = new IXRIVIAAssetCustomScheme(),
                IsStandard = false,
            });

            _logger.LogDebug($"registering scheme `resource` with handler ResourceCustomScheme");
            settings.RegisterScheme(new CefCustomScheme()
            {
                SchemeName = "resource",
                IsStandard = false,
                IsCorsEnabled = false,
                IsCSPBypassing = true,
                IsFetchEnabled = true,
                IsLocal = false,
                IsSecure = true,
                SchemeHandlerFactory = new ResourceCustomScheme()
            });

            _logger.LogDebug($"registering scheme `https://asset.ixrivia.local` with handler FileCustomScheme");
            // Only https requests for host asset.ixrivia.local go to FileCustomScheme; other https
            // hosts load normally.
            settings.RegisterScheme(new CefCustomScheme()
            {
                SchemeName = "https",
                DomainName = "asset.ixrivia.local",
                IsStandard = true,
                IsCorsEnabled = false,
                IsCSPBypassing = true,
                IsFetchEnabled = true,
                IsLocal = false,
                IsSecure = true,
                SchemeHandlerFactory = new FileCustomScheme()
            });

            _logger.LogInformation($"initializing CEF; Chromium version: {Cef.ChromiumVersion}, CEF version: {Cef.CefVersion}, CefSharp version: {Cef.CefSharpVersion}, CEF commit hash: {Cef.CefCommitHash}");

            // On failure it returns 1 before any manager, listener or window is started, so there
            // is nothing to stop.
            if (!Cef.Initialize(settings, performDependencyCheck: true, browserProcessHandler: null))
            {
                _logger.LogError("CEF failed to initialize; IXRIVIA.Presenter will now terminate");
                return 1;
            }

            _logger.LogDebug($"initializing DownloadManager; asset cache path is {PathResolver.AssetCachePath}");
            // The local cache and API base URI are set before any page can start a download; new
            // Uri throws on a malformed ApiBaseUrl.
            DownloadManager.DownloadManager.Instance.LocalCache = new JsonLocalCache(PathResolver.AssetCachePath, null);
            global::IXRIVIA.DownloadManager.Downloaders.IxriviaAssetChunkedDownloader.ApiBaseUri = new Uri(_config.ApiBaseUrl);

            // The start page depends on the mode and is passed to Main below.
            _config.StartupUrl = opts.PowerOnSelfTest ? "resource://post.html" : "resource://bootstrap.html";
            _logger.LogDebug($"browser startup URL is {_config.StartupUrl}");

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            // POST should *never* touch the network configuration
            if (!opts.PowerOnSelfTest)
            {
                ResolutionManager.Instance.StartManager();
            }

            PipeClientManager.Instance.SetServerPipeName(opts.SupervisorPipeName);

            KeepAliveManager.Instance.StartManager();
            SendPlayerDetailManager.Instance.StartManager();
            AssetCacheManager.Instance.StartManager();

            // Separate listener names let a POST instance and a normal instance receive messages
            // independently.
            var wmcopyListener = new WmCopyReceiver(opts.PowerOnSelfTest ? "IXRIVIA.Presenter-POST" : "IXRIVIA.Presenter");
            wmcopyListener.Start().Wait();
            wmcopyListener.OnMessageReceived += message =>
            {
                // Any other message type is ignored.
                if (message is SignageTerminateWmCopyMessage terminationMessage)
                {
                    _logger.LogInformation($"received signage termination message from source {terminationMessage.Source}");

                    // have to do this in another thread; must return from message handler
                    new Thread(() =>
                    {
                        // wait a moment for the handler to release any pending process handles,
                        // to allow the supervisor to restart us
                        Task.Delay(1000).Wait();
                        // The null-conditional skips shutdown if no facade has yet set MainForm.
                        IxriviaJavaScriptFacade.MainForm?.Shutdown(terminationMessage.Source);
                    })
                    .Start();
                }
            };

            // Wired before the window runs, so updates during the whole session are handled.
            WireDeviceInfoUpdateHandler();

            // prevent Windows from sleeping the POST
            Win32Native.SetThreadExecutionState(
                    Win32Native.EXECUTION_STATE.ES_CONTINUOUS | Win32Native.EXECUTION_STATE.ES_DISPLAY_REQUIRED | Win32Native.EXECUTION_STATE.ES_SYSTEM_REQUIRED
            );

            _logger.LogInformation("launching presentation browser window");
            // Blocks this STA thread until the Main form closes; everything below is shutdown.
            System.Windows.Forms.Application.Run(new Main(opts.PowerOnSelfTest, _config.StartupUrl));

            _logger.LogInformation("main browser window has exited; shutting down IXRIVIA.Presenter");

            // re-enable sleep and display blanking
            Win32Native.SetThreadExecutionState(Win32Native.EXECUTION_STATE.ES_CONTINUOUS);

            // Each manager's stop is started at once and collected as a task to await later. POST
            // never started the resolution manager, so a completed task stands in its place.
            var resolutionTask = opts.PowerOnSelfTest ? Task.CompletedTask : ResolutionManager.Instance.StopManager();
            var keepAliveTask = KeepAliveManager.Instance.StopManager();
            var proxyTask = proxy == null ? Task.CompletedTask : proxy.Stop();
            var sendPlayerDetailsTask = SendPlayerDetailManager.Instance.StopManager();
            var assetCacheTask = AssetCacheManager.Instance.StopManager();

            // shutting down downloads will cause an exception on page load to be thrown in addition to
            // leaving things in an indeterminate state, leave this running while we shutdown
            DownloadManager.DownloadManager.Instance.Shutdown();

            // The listener stops only after the window has closed, so a late termination message
            // finds no form to shut down.
            wmcopyListener.Stop();
            HotKeyManager.Instance.Shutdown();
            // CEF is shut down on the same thread that initialized it, after the browser window is
            // gone.
            Cef.Shutdown();

            var tasks = new[] { resolutionTask, keepAliveTask, proxyTask, sendPlayerDetailsTask, assetCacheTask };
            // WaitAll returns false if any task is still running after 5000 ms; shutdown continues
            // either way.
            if (!Task.WaitAll(tasks, TimeSpan.FromMilliseconds(5000)))
            {
                // Names each unfinished task; if only keep-alive is still running, the warning
                // lists "keepAliveManager".
                var waitingOn = new List<string>();
                if (!resolutionTask.IsCompleted)
                    waitingOn.Add("resolutionManager");
                if (!keepAliveTask.IsCompleted)
                    waitingOn.Add("keepAliveManager");
                if (!proxyTask.IsCompleted)
                    waitingOn.Add("proxy");
                if (!sendPlayerDetailsTask.IsCompleted)
                    waitingOn.Add("playerDetailManager");
                if (!assetCacheTask.IsCompleted)
                    waitingOn.Add("assetCacheManager");

                _logger.LogWarning($"IXRIVIA.Presenter did not shut down in a timely manner; still waiting on {string.Join(", ", waitingOn)}");
            }
            else
            {
                _logger.LogInformation($"IXRIVIA.Presenter shutdown complete");
            }

            // so log does not get truncated
            LogManager.Shutdown();

            // Returns 0 even when the shutdown wait timed out.
            return 0;
        }
    }
}
