namespace IXRIVIA.Launcher.State
{
    /// <summary>
    /// Why a routine is aborted: back to Idle (terminate) or for the launcher's shutdown.
    /// </summary>
    internal enum AbortIntent
    {
        Idle,
        Shutdown,
    }
}
