/*
 * Entry point of the launcher: it sets up Serilog logging to a daily log file, and also to the
 * console when a parent console can be attached, then runs the handler for the command-line verb.
 * 'launch' either becomes the running launcher or forwards the launch to an instance that is
 * already running. A running instance starts a pipe server, writes a pid file that advertises the
 * pipe name and passes launch and terminate commands to StateManager until the run ends.
 * 'terminate' forwards a TerminateCommand the same way, 'post' self-tests a signage executable
 * over the pipe and 'versions' edits version descriptors through VersionManager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CommandLine;
using Microsoft.Extensions.Logging;
using IXRIVIA.IPC.NamedPipes;
using IXRIVIA.Branding;
using IXRIVIA.Core;
using IXRIVIA.DigitalSignage.Configuration;
using IXRIVIA.IPC.Contracts.Launcher;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using IXRIVIA.IPC.Contracts.Signage.WmCopy;
using IXRIVIA.Launcher.CLI;
using IXRIVIA.Launcher.Core;
using IXRIVIA.Launcher.Helpers;
using IXRIVIA.Launcher.IPC;
using IXRIVIA.Launcher.Native;
using IXRIVIA.Launcher.State;
using IXRIVIA.Launcher.Version;
using Serilog;

namespace IXRIVIA.Launcher;

internal class Program
{
    /// <summary>
    /// One switch sets the level for the whole logger. It starts at Information, is replaced by the
    /// stored "launcher_log_level" value at startup and can be replaced again by the launch verb's
    /// log level option.
    /// </summary>
    private static readonly Serilog.Core.LoggingLevelSwitch _loggingLevelSwitch = new(Serilog.Events.LogEventLevel.Information);
    private const string loggerTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u4}]<{ProcessId}/{ThreadId}> [{SourceContext:l}] {Message:lj}{NewLine}{Exception}";
    private static ILoggerFactory _loggerFactory;
    private static Microsoft.Extensions.Logging.ILogger _logger;

    [STAThread]
    private static int Main(string[] args)
    {
        // -1 asks Windows to attach to the parent process's console. The result decides below
        // whether a console sink is added, so a run started without a console logs only to the
        // file.
        var consoleAttached = Win32Native.AttachConsole(-1);

        // A stored value that does not parse as a Serilog level leaves the switch at Information.
        if (Enum.TryParse<Serilog.Events.LogEventLevel>(NamedValueCache.Instance.GetValueOrDefault("launcher_log_level", "Information"), out var logLevel))
        {
            _loggingLevelSwitch.MinimumLevel = logLevel;
        }

        // Serilog inserts the rolling date after the trailing dash, keeps seven files and caps
        // each at the configured size. shared: true lets several launcher processes, such as a
        // forwarding invocation and the running instance, write the same file.
        var loggerConfig = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(_loggingLevelSwitch)
            .Enrich.WithThreadId()
            .Enrich.WithProcessId()
            .Enrich.FromLogContext()
            .WriteTo.File(Path.Combine(PathResolver.RootStoragePath, "IXRIVIA.Launcher-.log"), Serilog.Events.LogEventLevel.Verbose, loggerTemplate, levelSwitch: _loggingLevelSwitch, rollingInterval: Serilog.RollingInterval.Day, fileSizeLimitBytes: RuntimeConfiguration.Instance.MaxLogSizeBytes, retainedFileCountLimit: 7, shared: true);

        if (consoleAttached)
        {
            // The console sink passes null for its own switch, but the logger-wide minimum set by
            // _loggingLevelSwitch still filters what reaches it.
            loggerConfig = loggerConfig.WriteTo.Console(formatProvider: null, outputTemplate: "{Message:lj}{NewLine}{Exception}", restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose, levelSwitch: null, applyThemeToRedirectedOutput: false, theme: null);
        }

        Log.Logger = loggerConfig.CreateLogger();

        try
        {
            // The Microsoft.Extensions.Logging factory wraps the global Serilog logger so that
            // other components can receive ILogger instances. dispose: false leaves closing the
            // logger to the finally block.
            _loggerFactory = new LoggerFactory();
            _loggerFactory.AddSerilog(Log.Logger, dispose: false);
            _logger = _loggerFactory.CreateLogger<Program>();

            var fileVersion = (AssemblyFileVersionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute)).First();
            _logger.LogInformation($"IXRIVIA.Launcher {fileVersion.Version}");
            
            _logger.LogDebug("command line arguments");
            for (var i = 0; i < args.Length; i++)
            {
                _logger.LogDebug($"  {args[i]}");
            }
            
            // Each handler's int result becomes the process exit code, and a parse error returns
            // 1. The versions verb passes the raw args, not the parsed options, to
            // ParseVersionVerb, which picks one of the three sub-handlers.
            return Parser.Default.ParseArguments<LaunchVerbOptions, TerminateVerbOptions, PostVerbOptions, VersionsVerbOptions>(args)
                .MapResult(
                    (TerminateVerbOptions opts) => HandleTerminateCommand(opts),
                    (LaunchVerbOptions opts) => HandleLaunchCommand(opts),
                    (PostVerbOptions opts) => HandlePostCommand(opts),
                    (VersionsVerbOptions opts) => VersionsVerbOptions.ParseVersionVerb(args, HandleVersionsAddCommand, HandleVersionsUseCommand, HandleVersionsRemoveCommand),
                    errs => 1);
        }
        finally
        {
            // Runs on every exit path so buffered log events get to the file before the process
            // ends.
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// With no explicit version, AddVersion reads the file version resource of the executable at
    /// the given path. Any exception is logged and turned into exit code 1.
    /// </summary>
    private static int HandleVersionsAddCommand(VersionsVerbOptions.VersionsAddVerbOptions opts)
    {
        try
        {
            var version = opts.Version == null ? VersionManager.AddVersion(opts.Path) : VersionManager.AddVersion(opts.Path, opts.Version);
            _logger.LogInformation($"{version.Version} => {version.Path}");
            return 0;
        }
        catch (Exception ex)
        {
            _logger.LogError($"failed to add signage version; [{ex.GetType().Name}]: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// UseVersion throws FileNotFoundException when no descriptor exists for the version, and that
    /// ends here as exit code 1.
    /// </summary>
    private static int HandleVersionsUseCommand(VersionsVerbOptions.VersionsUseVerbOptions opts)
    {
        try
        {
            VersionManager.UseVersion(opts.Version);
            _logger.LogInformation($"current => {opts.Version}");
            return 0;
        }
        catch (Exception ex)
        {
            _logger.LogError($"failed to set current signage version; [{ex.GetType().Name}]: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// An attempt to remove the version that is currently selected throws inside RemoveVersion and
    /// ends here as exit code 1.
    /// </summary>
    private static int HandleVersionsRemoveCommand(VersionsVerbOptions.VersionsRemoveVerbOptions opts)
    {
        try
        {
            VersionManager.RemoveVersion(opts.Version);
            _logger.LogInformation($"removed {opts.Version}");
            return 0;
        }
        catch (Exception ex)
        {
            _logger.LogError($"failed to remove signage version; [{ex.GetType().Name}]: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// StartNew with an async lambda returns a task that wraps the lambda's own task. Unwrap gives
    /// the inner Task&lt;int&gt;, so the blocking GetResult waits for the whole self-test and not
    /// just for the first await.
    /// </summary>
    private static int HandlePostCommand(PostVerbOptions opts)
    {
        return Task.Factory.StartNew(async () =>
        {
            // GetVersion returns null when the descriptor file is missing or unreadable.
            var signageVersion = VersionManager.GetVersion(opts.Version);
            if (signageVersion == null)
            {
                _logger.LogWarning($"could not find version {opts.Version}");
                return 1;
            }

            // The pipe server is started and the handler subscribed before the signage process
            // starts, so that an early keep-alive or terminate command is not missed.
            var pipeServer = new LauncherIpcServer(_loggerFactory);
            await pipeServer.Start();

            // The IPC callback thread sets these events and the self-test below waits on them.
            var keepAliveReceived = new ManualResetEventSlim();
            var terminateCommandReceived = new ManualResetEventSlim();

            LauncherIpcServer.OnCommandReceived += (sender, message) =>
            {
                switch (message)
                {
                    case KeepAliveCommand:
                    {
                        keepAliveReceived.Set();
                        break;
                    }
                    case TerminateCommand:
                    {
                        terminateCommandReceived.Set();
                        break;
                    }
                }
            };

            var random = new Random();
            // The name is ten characters drawn at random from A-Z and 0-9, such as CefCache-
            // followed by ten of them. Each self-test run passes its own cache directory, and the
            // finally block deletes it under RootStoragePath.
            var tempCacheDirectoryName = "CefCache-" + new String(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 10).Select(s => s[random.Next(s.Length)]).ToArray());
            _logger.LogInformation($"launching signage located at {signageVersion.Path}");
            var signageProcess = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = signageVersion.Path,
                    Arguments = $"launch --power-on-self-test --cache-directory={tempCacheDirectoryName} --supervisor-pipe-name {LauncherIpcServer.SupervisorPipeName}"
                },
            };

            signageProcess.Start();

            try
            {
                _logger.LogInformation($"waiting for liveness ping on pipe {LauncherIpcServer.SupervisorPipeName}");

                // WaitAny returns the index of the first task to finish: 0 means the keep-alive
                // arrived, 1 means the two-minute delay elapsed and 2 means the WaitForExit task
                // returned. That task returns either when the process exits or when its own 120 s
                // wait runs out.
                var livenessWaitResult = Task.WaitAny(keepAliveReceived.WaitHandle.WaitOneAsync(), Task.Delay(TimeSpan.FromMinutes(2)), Task.Run(() => signageProcess.WaitForExit(120000)));
                if (livenessWaitResult == 1)
                {
                    _logger.LogError("the signage did not send a liveness ping in a timely manner");
                    return 1;
                }

                if (livenessWaitResult == 2)
                {
                    _logger.LogError($"the signage exited with code {signageProcess.ExitCode} before sending a liveness ping");
                    return 1;
                }

                // Once the signage is alive, the launcher asks it to terminate. A successful
                // self-test needs it both to send a TerminateCommand back over the pipe and to
                // exit.
                WmCopyTransmitter.SendMessage("IXRIVIA.Presenter-POST", new SignageTerminateWmCopyMessage()
                {
                    Source = "Launcher",
                });

                // Both waits share a 30-second budget. processWaitTask is kept in a variable so
                // its bool result can be checked after the terminate command.
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
                var processWaitTask = Task.Run(() => signageProcess.WaitForExit(30000));

                // Index 0 means the terminate command arrived, 1 means the exit wait returned and
                // 2 means the delay elapsed. For index 1, HasExited separates an early exit from a
                // WaitForExit timeout.
                var terminationWaitResult = Task.WaitAny(terminateCommandReceived.WaitHandle.WaitOneAsync(), processWaitTask, timeoutTask);

                if (terminationWaitResult == 1)
                {
                    if (signageProcess.HasExited)
                    {
                        _logger.LogError($"signage unexpectedly exited with code {signageProcess.ExitCode} without sending a terminate command");
                    }
                    else
                    {
                        _logger.LogError("the signage process did not terminate in a timely manner");
                    }

                    return 1;
                }

                if (terminationWaitResult == 2)
                {
                    _logger.LogError("the signage process did not terminate in a timely manner");
                    return 1;
                }

                // The terminate command alone is not enough. Awaiting processWaitTask gives true
                // only if the process actually exited within its 30 s WaitForExit, and false if
                // that wait timed out.
                _logger.LogInformation("received expected terminate command from signage");

                // nuanced verification
                if (await processWaitTask)
                {
                    _logger.LogInformation("signage did terminate as expected; POST successful");
                    return 0;
                }

                _logger.LogError("the signage process did not terminate in a timely manner");
                return 1;
            }
            finally
            {
                // Runs on every return path. It kills a process that is still alive and ignores
                // errors from Kill, such as the process ending between the check and the call,
                // then removes the temporary cache and stops the pipe server.
                if (!signageProcess.HasExited)
                {
                    try
                    {
                        _logger.LogWarning("signage process did not exit, terminating forcefully");
                        signageProcess.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }

                try
                {
                    Directory.Delete(Path.Combine(PathResolver.RootStoragePath, tempCacheDirectoryName), true);
                }
                catch (Exception)
                {
                }
                
                await pipeServer.Stop();
            }
        }).Unwrap().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Exit code 0 only when at least one running launcher accepted the message. Source "CLI" sends
    /// the command into the receiving instance's CLI branch, which messages the signage directly.
    /// </summary>
    private static int HandleTerminateCommand(TerminateVerbOptions opts)
    {
        _logger.LogInformation("IXRIVIA.Launcher executed with verb 'terminate'; will forward to running launcher instance");

        var success = ForwardMessage(new TerminateCommand()
        {
            Intent = opts.Intent,
            Source = "CLI",
        }, opts.SessionId).GetAwaiter().GetResult();

        return success ? 0 : 1;
    }

    private static int HandleLaunchCommand(LaunchVerbOptions opts)
    {
        // The splash manager is set up before the verb's log level override and before the
        // single-instance check, so it is ready for RunLauncher.
        SplashScreenManager.Instance.Initialize(_loggerFactory);

        if (opts.LogLevel.HasValue)
        {
            _loggingLevelSwitch.MinimumLevel = opts.LogLevel.Value;
        }

        _logger.LogDebug($"IXRIVIA.Launcher executed with verb 'launch' (Intent={opts.Intent}, Version={opts.Version?.ToString() ?? "<default>"})");

        using (var instanceMutex = new SingleInstance())
        {
            // An explicit session id always forwards, even if this process could be the single
            // instance. Otherwise the process forwards only when another instance exists. The exit
            // code is 0 in both cases, whatever the forward result.
            if (opts.SessionId != null || !instanceMutex.IsSingleInstance)
            {
                _logger.LogInformation("IXRIVIA.Launcher is already running in this sessions, attempting to forward launch details");
                ForwardMessage(new LaunchCommand()
                {
                    Intent = opts.Intent,
                    Version = opts.Version,
                }, opts.SessionId).Wait();
            }
            else
            {
                // Blocks until the launcher's state machine reaches Ended.
                RunLauncher(opts.Intent, opts.Version).Wait();
            }
        }

        return 0;
    }

    /// <summary>
    /// With a session id, only that session's launcher pid file is loaded. Without one, every
    /// launcher pid file is tried. The result is true if a send succeeded on any of them, and a
    /// failure on one pid file is logged without stopping the loop.
    /// </summary>
    private static async Task<bool> ForwardMessage(ILauncherCommand message, int? sessionId = null)
    {
        var didForwardMessage = false;

        IEnumerable<PidFile> pidFileQuery;
        if (sessionId.HasValue)
        {
            pidFileQuery = new PidFile[] { PidFile.Load("IXRIVIA.Launcher", true, sessionId) };
        }
        else
        {
            pidFileQuery = PidFile.LoadPidFiles("IXRIVIA.Launcher");
        }

        foreach (var pidFile in pidFileQuery)
        {
            if (pidFile.Exists && pidFile.Metadata.ContainsKey("PipeName"))
            {
                _logger.LogInformation($"located existing IXRIVIA.Launcher; ProcessId={pidFile.ProcessId}, PipeName={pidFile.Metadata["PipeName"]}");

                var pipeClient = new NamedPipeClient(pidFile.Metadata["PipeName"], _loggerFactory);

                // The 5000 ms token limits how long Open may spend connecting to an instance that
                // does not respond.
                using (var cts = new CancellationTokenSource(5000))
                {
                    try
                    {
                        // Blocking with Wait wraps failures in an AggregateException, which is why
                        // the catch below unpacks InnerExceptions.
                        pipeClient.Open(cts.Token).Wait();

                        using (var channel = pipeClient.AsChannel<LauncherIpcMessage, LauncherIpcResponse>())
                        {
                            await channel.SendMessage(message);

                            _logger.LogInformation("command successfully sent");
                            didForwardMessage = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex is AggregateException aggregate)
                        {
                            _logger.LogWarning($"failed to forward message: [{ex.GetType().Name}]");
                            foreach (var inner in aggregate.InnerExceptions)
                            {
                                _logger.LogWarning($"[{inner.GetType().Name}]: {inner.Message}");
                            }
                        }
                        else
                        {
                            _logger.LogWarning($"failed to forward message: [{ex.GetType().Name}] {ex.Message}");
                        }
                    }
                }

                // Skips the warning below, which is logged only for pid files that are missing or
                // have no PipeName entry.
                continue;
            }

            _logger.LogWarning($"failed to acquire single instance mutex, however, no pid file was found; cannot forward {message.GetType().Name} message");
        }

        return didForwardMessage;
    }

    /// <summary>
    /// The pid file carries this instance's pipe name in its PipeName metadata, the key that
    /// ForwardMessage looks for. It exists only inside the using block, so later invocations find
    /// this instance only while it is running.
    /// </summary>
    private static async Task RunLauncher(LaunchIntent intent, System.Version version)
    {
        var pipeServer = new LauncherIpcServer(_loggerFactory);
        await pipeServer.Start();

        var metadata = new Dictionary<string, string>()
        {
            { "PipeName", LauncherIpcServer.SupervisorPipeName },
        };

        using (var launcherPid = PidFile.Create("IXRIVIA.Launcher", true, metadata: metadata))
        {
            // Singleton
            StateManager.Instance.Initialize(_loggerFactory);

            // A launch started from the splash screen always uses SupervisedLaunch together with
            // the version given on the command line.
            SplashScreenManager.Instance.OnLaunchSignage += (object? sender, EventArgs args) =>
            {
                StateManager.Instance.DoLaunch(LaunchIntent.SupervisedLaunch, version);
            };

            SplashScreenManager.Instance.OnExitLauncher += (object? sender, EventArgs args) =>
            {
                StateManager.Instance.DoShutdown();
            };

            // A launch command without an Intent is ignored. A terminate command whose Source is
            // "cli" in any letter case does not need an Intent. It sets EndOnTerminate only when
            // the intent includes the Launcher flag, then sends a terminate message straight to
            // the signage. Terminate commands from any other source must carry an Intent and go to
            // StateManager.DoTerminate.
            LauncherIpcServer.OnCommandReceived += (sender, command) =>
            {
                if (command is LaunchCommand launchCommand)
                {
                    if (!launchCommand.Intent.HasValue)
                    {
                        _logger.LogWarning("received a launch command over RPC with and invalid Intent; ignoring");
                        return;
                    }

                    StateManager.Instance.DoLaunch(launchCommand.Intent.Value, launchCommand.Version);
                }
                else if (command is TerminateCommand terminateCommand)
                {
                    if (terminateCommand.Source.ToLower() == "cli")
                    {
                        StateManager.Instance.EndOnTerminate = terminateCommand.Intent.HasValue && terminateCommand.Intent.Value.HasFlag(TerminateIntent.Launcher);
                        
                        try
                        {
                            WmCopyTransmitter.SendMessage("IXRIVIA.Presenter", new SignageTerminateWmCopyMessage()
                            {
                                Source = "CliForwarded",
                            });
                            _logger.LogInformation("termination message successfully sent to signage process");
                        }
                        catch (Exception ex)
                        {
                            // The HRESULT is printed in hex and padded to eight digits. A
                            // Win32Exception with HResult -2147467259 prints as 80004005, and any
                            // other exception type prints -1, which appears as ffffffff.
                            var hresult = Convert.ToString(ex is System.ComponentModel.Win32Exception ? ex.HResult : -1, 16).PadLeft(8, '0');
                            _logger.LogError($"failed to send termination signal to signage: [{ex.GetType().Name}]: {ex.Message} (HRESULT=0x{hresult})");
                        }
                    }
                    else
                    {
                        if (!terminateCommand.Intent.HasValue)
                        {
                            _logger.LogWarning("received a terminate command over RPC with and invalid Intent; ignoring");
                            return;
                        }

                        _logger.LogInformation($"recevied terminate (source={terminateCommand.Source}) command over RPC with intent {terminateCommand.Intent}");
                        StateManager.Instance.DoTerminate(terminateCommand.Intent.GetValueOrDefault(TerminateIntent.Signage));
                    }
                }
            };

            // Launch Signage
            StateManager.Instance.DoLaunch(intent, version);

            // Handle Startup Tasks
            StateManager.Instance.DoStartupTasks();

            // Keeps the pid file and the pipe server in place until the state machine reports
            // Ended. Only then are the pid file disposed, the server stopped and the splash screen
            // shut down.
            await StateManager.Instance.WaitForState(RunState.Ended);
        }

        await pipeServer.Stop();
        SplashScreenManager.Instance.Shutdown();
    }
}
