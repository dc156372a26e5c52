using System.Threading.Tasks;

namespace IXRIVIA.Installer.Installer
{
    /// <summary>
    /// Observes an <see cref="Installer"/> run: the step count and estimate up front, each step as
    /// it begins, its progress, and the end of the installation.
    /// </summary>
    public interface IInstallWatcher
    {
        Task SetCurrentStepProgress(int percentComplete);

        Task SetTotalSteps(int steps, int sumStepSeconds);

        Task SetStep(IInstallStep step);

        Task InstallComplete();

        /// <summary>
        /// Completes once the watcher can show progress; no step starts before.
        /// </summary>
        Task WaitForReady();
    }
}
