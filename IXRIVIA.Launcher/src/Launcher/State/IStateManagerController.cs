/*
 * Lets a caller read the launcher's current RunState and ask for a change to another.
 */
namespace IXRIVIA.Launcher.State
{
    internal interface IStateManagerController
    {
        RunState State { get; }

        void ChangeState(RunState state);
    }
}
