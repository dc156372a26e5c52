namespace IXRIVIA.Launcher.State
{
    /// <summary>
    /// Idle comes first, so it is the state a new StateManager starts in.
    /// </summary>
    internal enum RunState
    {
        Idle,
        LaunchingSignage,
        SupervisingSignage,
        TerminatingSignage,
        ShuttingDown,
        Ended,
    }
}
