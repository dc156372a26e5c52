/*
 * Runs an uninstall as a fixed, ordered list of steps. A splash screen shows while every step
 * initializes in parallel. Which steps run comes either from command-line step names or from a
 * selection dialog, and the chosen steps then run one at a time while a progress form tracks them.
 * If any step needs a reboot, a timed prompt follows. The exit code is 0 on completion, -1 if
 * initialization fails, or the user-exit code on cancel.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

using Microsoft.Extensions.Logging;

using IXRIVIA.Uninstall.Uninstaller;
using IXRIVIA.Installer.Helpers;
using IXRIVIA.Uninstaller.Helpers;

namespace IXRIVIA.Uninstall
{
	class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			var logger = LogManager.Factory.CreateLogger<Program>();

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			var splashScreen = SplashScreenForm.RunInSeparateThread();

			// Execution follows this array order, because the Where filter below keeps the order
			// of the items.
			var steps = new IUninstallerStep[]
			{
				new TerminateSignageSessionStep(),
				new TerminateServicesStep(),
				new TerminateIxriviaProcessesStep(),
				new RemoveAutoRunConfigurationStep(),
				new RemoveServicesStep(),
				new RemoveDeployAgentStep(),
				new RemoveTeamViewerStep(),
				new DeleteSignageUserStep(),
				new RemoveAdminUserStep(),
				new RemoveAutoLogonStep(),
				new RemoveFilesStep(),
				new RemoveIxriviaRegistryKeys(),
				new UnpublishProductStep()
			};

			try
			{
				// If any step's Initialize faults, WaitAll throws and the whole run ends with -1
				// before arguments are parsed.
				Task.WaitAll(steps.Select(step => step.Initialize()).ToArray());
			}
			catch (Exception ex)
			{
				logger.LogError($"Failed to Initialize, exiting. {ex.Message} | {ex.Data}");
				return -1;
			}

			var result = CommandLine.Parser.Default.ParseArguments<CLI.Options>(args);

			splashScreen.Dismiss();

			// Any step names on the command line skip the dialog. A step is selected only if it is
			// available, enabled and its type name matches case-insensitively, so
			// "removefilesstep" selects RemoveFilesStep. Names that match no step are ignored.
			if (result.Value != null && result.Value.Steps != null && result.Value.Steps.Count() > 0)
			{
				foreach (var step in steps)
				{
					step.Selected = step.Available && step.Enabled && result.Value.Steps.Any(cliStep => cliStep.Equals(step.GetType().Name, StringComparison.OrdinalIgnoreCase));
				}
			}
			else
			{
				var stepSelection = SelectUninstallStepsForm.RunInSeparateThread(steps);
				stepSelection.WaitForClose();
				// Any result other than Cancel keeps whatever Selected flags the form left on the
				// steps.
				if (stepSelection.DialogResult == DialogResult.Cancel)
				{
					logger.LogInformation("user cancelled uninstallation");
					return (int)Win32ErrorCode.ERROR_INSTALL_USEREXIT;
				}
			}

			var selectedSteps = steps.Where(step => step.Selected).ToArray();

			var uninstallProgress = UninstallProgressForm.RunInSeparateThread();

			bool needsRestart = false;

			logger.LogInformation("steps to run: " + string.Join(", ", selectedSteps.Select(step => step.GetType().Name)));

			for (int i = 0; i < selectedSteps.Length; ++i)
			{
				var step = selectedSteps[i];
				logger.LogInformation("running step '" + step.GetType().Name + "'");

				// Progress is reported 1-based before the step runs, so the second of three steps
				// shows 2 of 3.
				uninstallProgress.SetProgress(step.Title, i + 1, selectedSteps.Length);

				// Blocking here makes each step finish before the next one starts.
				step.Execute().Wait();

				// Once any step requires a reboot, the flag stays true for the rest of the loop.
				needsRestart = needsRestart || step.RebootRequired;
			}

			// Close goes through Invoke because the progress form runs on its own thread.
			uninstallProgress.Invoke(new Action(uninstallProgress.Close));

			if (needsRestart)
			{
				var rebootAnswer = TimedMessageBox.Show(
					owner: null,
					title: "Uninstallation Complete",
					message: "The computer must be rebooted to complete uninstallation of IXRIVIA Digital Signage. Would you like to reboot now?",
					defaultResult: DialogResult.Yes,
					timeoutInSec: 30);

				logger.LogInformation($"user response to reboot prompt was {rebootAnswer}");

				if (rebootAnswer == DialogResult.Yes)
				{
					Native.Reboot();
				}
			}

			return 0;
		}
	}

	internal class RegistryInstalledProgram
	{
		public string DisplayName { get; set; }
		public string DisplayVersion { get; set; }
		public string InstallLocation { get; set; }
		public string UninstallString { get; set; }
		public override string ToString() => $"DisplayName: {DisplayName}, DisplayVersion: {DisplayVersion}, InstallLocation: {InstallLocation}, UninstallString: {UninstallString}";
	}
}
