/*
 * Singleton that owns the launcher's run state and runs routines one at a time. DoLaunch starts a
 * LaunchSignageRoutine through RunRoutine, and each routine's result decides what comes next: a
 * returned routine is chained, while null or a fault returns the state to Idle. Routines change
 * state through StateManagerController, which forwards to this instance. DoTerminate and
 * DoShutdown abort the active routine. WaitForState lets callers await a state, and ChangeState
 * releases those waiters. Initialize must be called before anything logs, because the logger and
 * logger factory are set only there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using IXRIVIA.DigitalSignage.Configuration;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using IXRIVIA.Launcher.Extensions;
using IXRIVIA.Launcher.Helpers;
using IXRIVIA.Launcher.State.Routines;

namespace IXRIVIA.Launcher.State
{
    internal class StateManager
    {
        #region Singleton Boilerplate and Initialization

        /// <summary>
        /// Created once, when the type is first used; the private constructor blocks other
        /// instances.
        /// </summary>
        private static readonly StateManager _instance = new();

        public static StateManager Instance => _instance;

        private StateManager()
        {
        }

        #endregion

        /// <summary>
        /// Tasks waiting for each target state. ChangeState removes a state's list and completes it
        /// when that state is entered, so each waiter is released once.
        /// </summary>
        private readonly Dictionary<RunState, List<TaskCompletionSource<object>>> _stateAwaiter = new();

        private ILogger _logger;
        private ILoggerFactory _loggerFactory;
        private RunState _state;
        /// <summary>
        /// The running routine, or null. It is set and cleared under lock(this), and while it is
        /// set RunRoutine refuses to start another.
        /// </summary>
        private IRoutine _activeRoutine;

        /// <summary>
        /// Set only by DoLaunch and never reset, so a BootLaunch is honoured once for the life of
        /// this instance.
        /// </summary>
        public bool HasSignageRunThisSession { get; private set; }

        /// <summary>
        /// When true, DoTerminate moves to Ended even if the intent lacks the Launcher flag.
        /// </summary>
        public bool EndOnTerminate { get; set; }

        public void Initialize(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<StateManager>();
        }

        /// <summary>
        /// Returns false without running anything if a routine is already active. Run is started
        /// inside the lock, so claiming _activeRoutine and starting the routine can't be split by
        /// another caller.
        /// </summary>
        private bool RunRoutine(IRoutine routine)
        {
            Task<IRoutine> task = null;

            lock (this)
            {
                if (_activeRoutine != null)
                {
                    _logger.LogError($"routine {routine.GetType().Name} request to run but another routine is already active");
                    return false;
                }

                _activeRoutine = routine;
                // Each routine gets its own controller, but every controller forwards to Instance.
                task = routine.Run(new StateManagerController());
            }

            // A faulted routine clears _activeRoutine and returns to Idle, as a routine that
            // returns null does, so no state is left waiting on a routine that is gone.
            task.ContinueWith(finishedTask =>
            {
                lock (this)
                {
                    _activeRoutine = null;

                    // A fault is checked before Result, because reading Result on a faulted task
                    // would throw.
                    if (finishedTask.IsFaulted)
                    {
                        _logger.LogError($"routine {routine.GetType().Name} threw an unhandled exception: [{finishedTask.Exception.GetType().Name}]: {finishedTask.Exception.Message}");
                        ChangeState(RunState.Idle);
                    }
                    else if (finishedTask.Result == null)
                    {
                        ChangeState(RunState.Idle);
                    }
                    else if (routine.IsAborted)
                    {
                        _logger.LogWarning($"routine {routine.GetType().Name} was aborted but is attempting to spawn a sub-routine of type {finishedTask.Result.GetType().Name}; the sub-routine will not be run");
                        ChangeState(RunState.Idle);
                    }
                    else
                    {
                        // Recursive call from inside the continuation. Monitor locks are
                        // re-entrant, so the nested lock succeeds, and _activeRoutine was just
                        // cleared, so the successor is accepted.
                        RunRoutine(finishedTask.Result);
                    }
                }
            });

            return true;
        }

        /// <summary>
        /// Setting the current state again is a no-op: nothing is logged and no waiters are
        /// released.
        /// </summary>
        private void ChangeState(RunState newState)
        {
            List<TaskCompletionSource<object>> awaiters = null;

            lock (this)
            {
                if (_state != newState)
                {
                    _logger.LogInformation($"changing from state '{_state}' to '{newState}'");
                    _state = newState;

                    if (_stateAwaiter.ContainsKey(newState))
                    {
                        awaiters = _stateAwaiter[newState];
                        _stateAwaiter.Remove(newState);
                    }
                }
            }

            // call this outside of the lock, should they do something to affect the state.

            if (awaiters != null)
            {
                // TaskCompletionSource is created here without RunContinuationsAsynchronously, so
                // waiters' continuations can run inline on this thread during SetResult.
                foreach (var awaiter in awaiters)
                {
                    awaiter.SetResult(null);
                }
            }
        }

        public Task DoStartupTasks() =>
            Task.Factory.StartNew(() =>
            {
                // Lowercased for the comparison below, where "*" matches every user.
                var currentUser = Environment.UserName.ToLower();

                // If the current Windows user account is a "dedicated" user, then this indicates that signage should
                // "boot" when this user logs in. To accomplish that, we need to set this user account's shell to this
                // executable (IXRIVIA.Launcher.exe) with an intent of "BootLaunch".
                if (RuntimeConfiguration.Instance.DedicatedUsers.Any(user => user == "*" || user.ToLower() == currentUser))
                {
                    // Prefers the copy under IxriviaProgramFiles and falls back to one beside the
                    // entry assembly. If neither file exists the path is null, and only a warning
                    // is logged.
                    string bootLauncherPath = GetDefaultBootLauncherPath() ?? GetBootLauncherInSameDirectoryPath();

                    if (!string.IsNullOrEmpty(bootLauncherPath))
                    {
                        _logger.LogInformation($"setting user shell for dedicated user {Environment.UserName} to {bootLauncherPath}");
                        SystemShellHelper.SetUserShell(bootLauncherPath, $"launch --intent {LaunchIntent.BootLaunch}");
                    }
                    else
                    {
                        _logger.LogWarning("could not find IXRIVIA boot launcher");
                    }
                }

                // one-time set of the power configuration profile.
                if (RuntimeConfiguration.Instance.ShouldManagePowerProfile)
                {
                    try
                    {
                        string defaultConfigString = "";

                        // A missing resource gives a null stream, so the StreamReader constructor
                        // throws; the catch below logs that as a warning.
                        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("IXRIVIA.Launcher.Resources.default_power_config.json"))
                        using (var reader = new StreamReader(stream))
                        {
                            defaultConfigString = reader.ReadToEnd();
                        }

                        // Looks up "power_config" in NamedValueCache with the embedded JSON as the
                        // default, then deserializes the result into a PowerProfile.
                        var profile = JsonConvert.DeserializeObject<PowerProfile>(NamedValueCache.Instance.GetValueOrDefault("power_config", defaultConfigString));

                        PowerProfileManager.Instance.ApplyProfile(profile);
                    }
                        catch (Exception exc)
                    {
                        _logger.LogWarning($"failed to configure power profile; [{exc.GetType().Name}]: {exc.Message}");
                    }
                }
            }, TaskCreationOptions.LongRunning);

        public Task DoLaunch(LaunchIntent intent, System.Version version) =>
            Task.Factory.StartNew(() =>
            {
                // The state is read without the lock; a launch is accepted only from Idle.
                if (_state != RunState.Idle)
                {
                    _logger.LogWarning($"launch was requested but current state is {_state} when run state Idle is required; ignoring request");
                    return;
                }

                if (intent == LaunchIntent.BootLaunch)
                {
                    if (HasSignageRunThisSession)
                    {
                        _logger.LogInformation("ignoring launch request because launch intent was BootLaunch but the signage has already run");
                        return;
                    }

                    // The local list may be replaced below; the configuration itself is not
                    // modified.
                    var signageUsers = RuntimeConfiguration.Instance.SignageUsers;

                    // Covers a legacy condition. The previous configuration only supported a single signage user. This
                    // is here to cover the condition that a session was already configured to use that option, and then
                    // is upgraded to this version for which that configuration is ignored; this will effectively make
                    // the signage run for every user when they sign-in if they do not follow the upgrade instructions.
                    if (RuntimeConfiguration.Instance.SignageUsers.Count == 0 && RuntimeConfiguration.Instance.DedicatedUsers.Count == 0)
                    {
                        // Example: with no signage or dedicated users and TargetUser empty, the
                        // list becomes ["*"] and any user passes. With TargetUser "display" only
                        // that user passes, because both sides are lowercased.
                        signageUsers = new List<string>
                        {
                            string.IsNullOrEmpty(RuntimeConfiguration.Instance.TargetUser) ? "*" : RuntimeConfiguration.Instance.TargetUser
                        };
                    }

                    var currentUser = Environment.UserName.ToLower();

                    // Dedicated users are also allowed to boot-launch, along with the signage
                    // users.
                    if (!signageUsers.Concat(RuntimeConfiguration.Instance.DedicatedUsers).Any(user =>user == "*" || user.ToLower() == currentUser))
                    {
                        _logger.LogInformation($"ignoring launch request because launch intent was BootLaunch and current user '{currentUser}' was not found in signage users configuration");
                        return;
                    }
                }

                _logger.LogDebug("showing splash screen");
                SplashScreenManager.Instance.Show(true);

                // Set before the routine runs, so a later BootLaunch is ignored even if this
                // launch fails.
                HasSignageRunThisSession = true;
                RunRoutine(new LaunchSignageRoutine(_loggerFactory, version));
            }, TaskCreationOptions.LongRunning);

        public async Task DoTerminate(TerminateIntent intent)
        {
            // The state is read without the lock and may change before the matching case runs.
            switch (_state)
            {
                case RunState.Idle:
                case RunState.ShuttingDown:
                case RunState.Ended:
                    _logger.LogWarning("received a terminate command over RPC but the launcher is not currently supervising any signage processes");
                    break;

                case RunState.LaunchingSignage:
                case RunState.SupervisingSignage:
                case RunState.TerminatingSignage:
                    // The routine may have ended since the state was read; then there is nothing
                    // to abort.
                    await (_activeRoutine?.Abort(AbortIntent.Idle) ?? Task.CompletedTask);

                    // Brings explorer.exe back after signage, which may have closed it, but starts
                    // it only if it isn't already running.
                    if (RuntimeConfiguration.Instance.ShouldManageExplorer)
                    {
                        if (SystemShellHelper.IsExplorerRunning())
                        {
                            _logger.LogInformation("will not launch explorer.exe because it is already running in this session");
                        }
                        else if (SystemShellHelper.StartExplorer())
                        {
                            _logger.LogInformation("successfully launched explorer.exe due to signage termination");
                        }
                        else
                        {
                            _logger.LogWarning("failed to launch explorer.exe after signage termination");
                        }
                    }

                    break;
            }

            // Runs after the switch in every state, so even an idle launcher moves to Ended when
            // the flag or EndOnTerminate is set.
            if (EndOnTerminate || intent.HasFlag(TerminateIntent.Launcher))
            {
                _logger.LogInformation("termination intent includes 'Launcher' flag, will end launcher process as well");
                ChangeState(RunState.Ended);
            }
        }

        /// <summary>
        /// Drives the state to Ended. An active launch or supervision is aborted first, and the
        /// method waits for the routine's continuation to reach Idle. A call while already
        /// ShuttingDown or Ended returns at once.
        /// </summary>
        public async Task DoShutdown()
        {
            Task waitForIdleTask;

            switch (_state)
            {
                case RunState.Idle: // no further transition, ended.
                    ChangeState(RunState.Ended);
                    break;

                case RunState.LaunchingSignage: // abort signage launch then no further transition, ended.
                    ChangeState(RunState.ShuttingDown);
                    // The Idle waiter is registered before Abort, so the Idle transition can't be
                    // missed. That transition comes from RunRoutine's continuation, which may run
                    // after Abort has returned.
                    waitForIdleTask = WaitForState(RunState.Idle);
                    await (_activeRoutine?.Abort(AbortIntent.Shutdown) ?? Task.CompletedTask);
                    await waitForIdleTask;
                    // Ended is set only after the routine's continuation has cleared
                    // _activeRoutine and moved to Idle.
                    ChangeState(RunState.Ended);
                    break;

                case RunState.SupervisingSignage: // terminate signage then no further transition, ended.
                    ChangeState(RunState.ShuttingDown);
                    waitForIdleTask = WaitForState(RunState.Idle);
                    await (_activeRoutine?.Abort(AbortIntent.Shutdown) ?? Task.CompletedTask);
                    await waitForIdleTask;
                    ChangeState(RunState.Ended);
                    break;

                // The routine already in flight is left to finish on its own; this only waits for
                // it to get to Idle.
                case RunState.TerminatingSignage: // wait for signage termination complete, ended.
                    ChangeState(RunState.ShuttingDown);
                    await WaitForState(RunState.Idle);
                    ChangeState(RunState.Ended);
                    break;

                // A shutdown is already in progress or done, so nothing more happens.
                case RunState.ShuttingDown:
                    break;

                case RunState.Ended:
                    break;
            }
        }

        /// <summary>
        /// The state is checked and the waiter added under one lock, so no transition into that
        /// state can fall between the two.
        /// </summary>
        public async Task WaitForState(RunState stateToWaitFor)
        {
            var awaiter = new TaskCompletionSource<object>();

            lock (this)
            {
                if (_state == stateToWaitFor)
                {
                    // Already in the requested state: returns at once without registering a
                    // waiter.
                    return;
                }

                if (!_stateAwaiter.ContainsKey(stateToWaitFor))
                {
                    _stateAwaiter.Add(stateToWaitFor, new List<TaskCompletionSource<object>>());
                }

                _stateAwaiter[stateToWaitFor].Add(awaiter);
            }

            // No timeout applies; this completes only when ChangeState enters the state.
            await awaiter.Task;
        }

        internal class StateManagerController : IStateManagerController
        {
            /// <summary>
            /// Reads _state without the lock.
            /// </summary>
            public RunState State => Instance._state;

            public void ChangeState(RunState state)
            {
                Instance.ChangeState(state);
            }
        }

        private static string GetDefaultBootLauncherPath()
        {
            var defaultBootLauncherPath= Path.Combine(IXRIVIA.Core.PathResolver.IxriviaProgramFiles, "IXRIVIA.DigitalSignage.exe");

            if (!File.Exists(defaultBootLauncherPath))
            {
                return null;
            }

            return defaultBootLauncherPath;
        }

        private static string GetBootLauncherInSameDirectoryPath()
        {
            // Looks for the executable in the directory that holds the entry assembly.
            var launchExePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "IXRIVIA.DigitalSignage.exe");

            // Returns null when the file is absent, so the caller's null check covers a missing
            // executable.
            if (!File.Exists(launchExePath))
            {
                return null;
            }

            return launchExePath;
        }
    }
}
