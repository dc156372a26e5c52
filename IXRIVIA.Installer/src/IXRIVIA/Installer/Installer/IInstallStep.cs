using System.Threading.Tasks;

namespace IXRIVIA.Installer.Installer
{
    /// <summary>
    /// One unit of installation work, run by <see cref="Installer"/> in the order given.
    /// </summary>
    public interface IInstallStep
    {
        /// <summary>
        /// Reports how far the running step is, 0 to 100.
        /// </summary>
        delegate void InstallStepProgress(int percentComplete);

        /// <summary>
        /// Shown in the progress window while the step runs.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// The step's weight in the overall progress.
        /// </summary>
        int EstimatedSecondsRequired { get; }

        /// <summary>
        /// Runs the step; the task faults when the step fails, which ends the installation.
        /// </summary>
        Task Execute(InstallStepProgress progressCallback);
    }
}
