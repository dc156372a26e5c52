/*
 * Removes the scheduled task that launches the deploy agent, as an uninstaller step that starts
 * offered, selected and enabled. Execute deletes the task on a worker thread, and any failure,
 * including a missing task, is logged as a warning instead of being rethrown, so the returned Task
 * completes normally.
 */
using System;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Microsoft.Win32.TaskScheduler;
using Task = System.Threading.Tasks.Task;

using IXRIVIA.Installer.Helpers;

namespace IXRIVIA.Uninstall.Uninstaller
{
    internal class RemoveDeployAgentStep : IUninstallerStep
    {
        public string Title => "remove IXRIVIA DeployAgent";

        public string[] Messages { get; set; } = Array.Empty<string>();

        public bool Selected { get; set; } = true;

        public bool Enabled { get; set; } = true;

        public bool Available { get; set; } = true;

        public bool RebootRequired => false;

        private static readonly ILogger _logger = LogManager.Factory.CreateLogger<RemoveDeployAgentStep>();

        /// <summary>
        /// The task is looked up by this exact name, and only in the scheduler's root folder.
        /// </summary>
        private const string TaskName = "Run IXRIVIA.DeployAgent";

        /// <summary>
        /// The task's existence is never checked, so the step is always offered.
        /// </summary>
        public Task Initialize()
        {
            return Task.CompletedTask;
        }

        public Task Execute()
        {
            return Task.Run(() =>
            {
                try
                {
                    _logger.LogInformation($"deleting scheduled task '{TaskName}'");

                    // The parameterless TaskService connects to the local machine's Task
                    // Scheduler.
                    var taskService = new TaskService();
                    // Passing true makes a missing task throw, and that case ends up as the
                    // warning below.
                    taskService.RootFolder.DeleteTask(TaskName, true);
                }
                catch (Exception e)
                {
                    // Catching here keeps a failed deletion from faulting the Task returned to the
                    // caller.
                    _logger.LogWarning($"failed to delete scheduled task '{TaskName}'; [{e.GetType().Name}]: {e.Message}");
                }
            });
        }
    }
}
