/*
 * Composes the DeployAgent's deployed path, builds a Task Scheduler definition with one daily
 * trigger, one boot trigger and one program action, and registers it in the root folder of the
 * local Task Scheduler. Progress jumps from 0 to 100; a failure inside the registration is logged
 * and the returned task still completes normally.
 */
using IXRIVIA.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.TaskScheduler;
using System;
using System.IO;

namespace IXRIVIA.Installer.Steps
{
    /// <summary>
    /// Registers the scheduled task "Run IXRIVIA.DeployAgent": every day, and at start-up, the
    /// deployed DeployAgent runs its signage update as SYSTEM, as the admin service's package
    /// manager runs it. An existing task of that name is replaced. Failures are logged;
    /// installation carries on.
    /// </summary>
    class CreateDeployAgentScheduledTaskStep : Installer.IInstallStep
    {
        private static readonly ILogger _logger = Helpers.LogManager.Factory.CreateLogger<CreateDeployAgentScheduledTaskStep>();

        /// <summary>
        /// The name the uninstaller deletes.
        /// </summary>
        private const string TaskName = "Run IXRIVIA.DeployAgent";

        public string Title => "scheduling IXRIVIA DeployAgent";

        public int EstimatedSecondsRequired => 1;

        public System.Threading.Tasks.Task Execute(Installer.IInstallStep.InstallStepProgress progressCallback)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                progressCallback(0);

                var deployAgentPath = Path.Combine(PathResolver.IxriviaProgramFiles, "DeployAgent", "IXRIVIA.DeployAgent.exe");

                try
                {
                    _logger.LogInformation($"registering scheduled task '{TaskName}' for '{deployAgentPath}'");

                    using (var taskService = new TaskService())
                    {
                        var definition = taskService.NewTask();
                        definition.RegistrationInfo.Description = "Keeps IXRIVIA Digital Signage up to date";
                        definition.Principal.UserId = "SYSTEM";
                        // As a service-account logon for SYSTEM, the definition needs no password
                        // when it is registered.
                        definition.Principal.LogonType = TaskLogonType.ServiceAccount;
                        definition.Principal.RunLevel = TaskRunLevel.Highest;
                        // A run missed while the machine was off starts as soon as it can.
                        definition.Settings.StartWhenAvailable = true;
                        // Fires at 03:00 local time, starting from today's date, and repeats every
                        // day.
                        definition.Triggers.Add(new DailyTrigger { StartBoundary = DateTime.Today.AddHours(3), DaysInterval = 1 });
                        // Waits five minutes after start-up before running.
                        definition.Triggers.Add(new BootTrigger { Delay = TimeSpan.FromMinutes(5) });
                        // The working directory is the DeployAgent folder itself, so relative
                        // paths used by the agent resolve there.
                        definition.Actions.Add(new ExecAction(deployAgentPath, "update --log-to-file --log-rotate-maximum-age=-1w", Path.GetDirectoryName(deployAgentPath)));

                        taskService.RootFolder.RegisterTaskDefinition(TaskName, definition);
                    }
                }
                catch (Exception e)
                {
                    // Only the exception's type name and message are kept; the step then reports
                    // 100 as it would after success.
                    _logger.LogError($"failed to register scheduled task '{TaskName}'; [{e.GetType().Name}]: {e.Message}");
                }

                progressCallback(100);
            });
        }
    }
}
