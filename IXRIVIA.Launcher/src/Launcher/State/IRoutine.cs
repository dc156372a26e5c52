using System.Threading.Tasks;

namespace IXRIVIA.Launcher.State
{
    /// <summary>
    /// A unit of work that StateManager runs; its task yields the routine to run next, or null.
    /// </summary>
    internal interface IRoutine
    {
        Task Abort(AbortIntent intent);

        Task<IRoutine> Run(IStateManagerController stateManagerController);

        Task<IRoutine> RunningTask { get; }

        bool IsAborted { get; }
    }
}
