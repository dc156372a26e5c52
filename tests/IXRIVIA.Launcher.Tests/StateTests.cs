using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using IXRIVIA.Launcher.State;
using IXRIVIA.Launcher.State.Routines;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

/// <summary>
/// Routines and the state machine on a StateManager of the test's own, so the launcher's singleton
/// stays as the launch test needs it.
/// </summary>
public class StateTests
{
    private class Routine : BaseRoutine
    {
        private readonly Exception _fault;

        public Routine(Exception fault) => _fault = fault;

        protected override Task<IRoutine> OnRun(CancellationToken cancellationToken) => _fault == null ? Task.FromResult<IRoutine>(null) : throw _fault;
    }

    private static void Call(StateManager states, string method, object argument) =>
        typeof(StateManager).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(states, new[] { argument });

    /// <summary>
    /// A StateManager whose routine faulted in the given state.
    /// </summary>
    private static StateManager Faulted(RunState state)
    {
        var states = (StateManager)Activator.CreateInstance(typeof(StateManager), true);
        states.Initialize(NullLoggerFactory.Instance);
        Call(states, "ChangeState", state);
        Call(states, "RunRoutine", new Routine(new InvalidOperationException("fault")));
        Assert.True(states.WaitForState(RunState.Idle).Wait(5000), $"the faulted routine left the state at {state}");
        return states;
    }

    private static async Task Completes(Task task)
    {
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(5000)));
        await task;
    }

    [Fact]
    public async Task AbortAfterTheRoutineEndedCompletes()
    {
        var routine = new Routine(null);
        Assert.Null(await routine.Run(new Harness.Controller()));

        await Completes(routine.Abort(AbortIntent.Idle));
        Assert.True(routine.IsAborted);
    }

    [Fact]
    public async Task TerminateAndShutdownEndTheLauncherAfterARoutineFaulted()
    {
        var terminated = Faulted(RunState.SupervisingSignage);
        await Completes(terminated.DoTerminate(TerminateIntent.Both));
        Assert.True(terminated.WaitForState(RunState.Ended).IsCompleted);

        var shutDown = Faulted(RunState.LaunchingSignage);
        await Completes(shutDown.DoShutdown());
        Assert.True(shutDown.WaitForState(RunState.Ended).IsCompleted);
    }
}
