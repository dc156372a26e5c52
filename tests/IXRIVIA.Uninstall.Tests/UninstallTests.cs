/*
 * Runs the uninstaller's Program.Main and its single steps against a sandbox made of Mono's
 * registry, redirected by MONO_REGISTRY_PATH, and a temporary root storage folder. Sandbox's
 * static constructor refuses to run without that variable and redirects
 * PathResolver.RootStoragePath, so each test class calls Sandbox.Init first to trigger it. Program
 * tests drive Main on a worker task, or as a separate mono process, and check exit codes, dialog
 * choices and the registry afterward. Step tests build one step, run Execute and inspect what it
 * left. Parallel runs are off for the assembly because every test shares the registry, the storage
 * folder and NamedValueCache.Instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Microsoft.Win32;
using Xunit;

using IXRIVIA.Core;
using IXRIVIA.Uninstall;
using IXRIVIA.Uninstall.Uninstaller;
using IXRIVIA.Uninstaller.Helpers;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXRIVIA.Uninstall.Tests
{
    /// <summary>
    /// The steps act on Mono's registry, which uninstall.runsettings points at a folder of the
    /// tests' own, and on the storage folder, pointed here at a temporary one.
    /// </summary>
    internal static class Sandbox
    {
        public const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The product's uninstall entry, which UnpublishProductStep is expected to delete as a
        /// whole key.
        /// </summary>
        public const string ProductKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{b6cdac3a-145e-447d-9199-8daf8fa10baf}";
        public const string WinlogonKey = @"Software\Microsoft\Windows NT\CurrentVersion\winlogon";

        /// <summary>
        /// Runs once, on the first use of Sandbox, which Init provides.
        /// </summary>
        static Sandbox()
        {
            // Stops before any key is touched when the registry is not redirected.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
            {
                throw new InvalidOperationException("MONO_REGISTRY_PATH is unset: run the tests with uninstall.runsettings, never on the machine's registry");
            }
            var root = Path.Combine(Path.GetTempPath(), "ixrivia-uninstall-tests", Guid.NewGuid().ToString("N"));
            // Set before any test reads PathResolver; RunPath is created so that tests can write
            // pid files into it.
            typeof(PathResolver).GetProperty(nameof(PathResolver.RootStoragePath)).SetValue(null, root);
            Directory.CreateDirectory(PathResolver.RunPath);
        }

        /// <summary>
        /// Empty on purpose: calling it only forces the static constructor to run.
        /// </summary>
        public static void Init() { }

        /// <summary>
        /// Waits up to 60 seconds for Main's exit code, so a hung run fails the test instead of
        /// blocking it.
        /// </summary>
        public static int RunMain(params string[] args)
        {
            var run = StartMain(args);
            Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "the uninstaller did not finish");
            return run.Result;
        }

        public static Task<int> StartMain(params string[] args)
        {
            // Main is static and non-public, so it is found through reflection and invoked with
            // the arguments as one string array.
            var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // Running Main on a task leaves the test thread free to work the dialog while Main
            // waits on it.
            return Task.Run(() => (int)main.Invoke(null, new object[] { args }));
        }

        /// <summary>
        /// Polls every 100 ms, up to 300 times (about 30 seconds), and returns the first result
        /// that is not null.
        /// </summary>
        public static T WaitFor<T>(Func<T> find) where T : class
        {
            for (var i = 0; i < 300; i++)
            {
                var found = find();
                if (found != null)
                {
                    return found;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("nothing found in 30 seconds");
        }
    }

    public class ProgramTests
    {
        public ProgramTests() => Sandbox.Init();

        [Fact]
        public void CommandLine_RunsTheNamedAvailableStepsOnly_AndAsksNoReboot()
        {
            // These keys are what the named steps act on; the IXRIVIA key must survive because its
            // step is not named.
            Registry.LocalMachine.CreateSubKey(Sandbox.RunKey).SetValue("IXRIVIA Digital Signage", "launch");
            Registry.LocalMachine.CreateSubKey(Sandbox.ProductKey).SetValue("DisplayName", "IXRIVIA Digital Signage");
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\IXRIVIA").SetValue("InstallerCreatedUser", "");
            // No TeamViewer ClientID: that step is not available, so naming it runs nothing.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\TeamViewer", false);
            // The alias must also survive, because the step that would forget it is not available.
            NamedValueCache.Instance.SetValue("teamviewer_device_alias", "kiosk-7");

            // None of these steps asks for a reboot: a prompt would hold Main for 30 seconds.
            var watch = Stopwatch.StartNew();
            // The names mix letter case and include an unknown one; the asserts expect
            // case-insensitive matching, and the unknown name must be skipped without a failure.
            var exitCode = Sandbox.RunMain("--steps", "removeautorunconfigurationstep,UnpublishProductStep,RemoveTeamViewerStep,NoSuchStep");

            Assert.Equal(0, exitCode);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Sandbox.RunKey).GetValue("IXRIVIA Digital Signage"));
            // The whole product key is removed, not just its values.
            Assert.Null(Registry.LocalMachine.OpenSubKey(Sandbox.ProductKey));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IXRIVIA"));
            Assert.Equal("kiosk-7", NamedValueCache.Instance.GetValue("teamviewer_device_alias"));
        }

        [Fact]
        public void StepDialog_Cancel_Exits1602()
        {
            // Without arguments, Main shows the step dialog and waits.
            var run = Sandbox.StartMain();
            // The dialog is taken from the open forms only once its handle exists, because Invoke
            // needs one.
            var dialog = Sandbox.WaitFor(() => Application.OpenForms.OfType<SelectUninstallStepsForm>().FirstOrDefault(f => f.IsHandleCreated));
            // Invoke runs the click on the dialog's own thread, as WinForms controls require.
            dialog.Invoke(new Action(() => dialog.CancelButton.PerformClick()));

            Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal(1602, run.Result);
        }

        [Fact]
        public void StepDialog_NeverSelectsAStepThatIsNotAvailableOrNotEnabled()
        {
            // With no autorun value, that step initializes as not available while still selected,
            // as asserted below.
            Registry.LocalMachine.CreateSubKey(Sandbox.RunKey).DeleteValue("IXRIVIA Digital Signage", false);
            // The product key exists, so the unpublish step is available.
            Registry.LocalMachine.CreateSubKey(Sandbox.ProductKey).Close();
            var autoRun = new RemoveAutoRunConfigurationStep();
            var unpublish = new UnpublishProductStep();
            var registryKeys = new RemoveIxriviaRegistryKeys { Enabled = false };
            IUninstallerStep[] steps = { autoRun, unpublish, registryKeys };
            // All the steps initialize concurrently, and the dialog is shown only after all of
            // them have finished.
            Task.WaitAll(steps.Select(step => step.Initialize()).ToArray());
            Assert.True(autoRun.Selected && !autoRun.Available);

            // The dialog runs on its own thread; the test drives it through Invoke, and
            // WaitForClose blocks until it closes.
            var dialog = SelectUninstallStepsForm.RunInSeparateThread(steps);
            dialog.Invoke(new Action(() => dialog.AcceptButton.PerformClick()));
            dialog.WaitForClose();

            Assert.Equal(DialogResult.OK, dialog.DialogResult);
            // Pressing OK clears the selection of the unavailable step, even though it was
            // selected before the dialog opened.
            Assert.False(autoRun.Selected);
            Assert.True(unpublish.Selected);
            Assert.False(registryKeys.Selected);
        }

        [Fact]
        public void InitializationFailure_ExitsMinusOne()
        {
            // A registry that cannot be opened makes the steps' Initialize fail.
            var notADirectory = Path.GetTempFileName();
            // A separate mono process lets the broken registry path apply to that run alone,
            // without touching this process's registry.
            var startInfo = new ProcessStartInfo("mono", $"\"{typeof(Program).Assembly.Location}\" --steps RemoveFilesStep")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = notADirectory;
            using var process = Process.Start(startInfo);
            // The output is read to its end before waiting, so a full output pipe cannot stall the
            // child.
            var output = process.StandardOutput.ReadToEnd();

            Assert.True(process.WaitForExit(60000));
            Assert.Contains("Failed to Initialize, exiting.", output);
            // Only the low byte is compared, because a Unix exit status keeps 8 bits: -1 becomes
            // 255.
            Assert.Equal(-1 & 0xFF, process.ExitCode & 0xFF);
        }
    }

    public class StepTests
    {
        public StepTests() => Sandbox.Init();

        [Fact]
        public void TerminateSignageSession_KillsWhatThePidFilesName_PastAStaleOne()
        {
            // A sleeping process whose id goes into a pid file for the step to terminate.
            using var signage = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            // A pid file that holds no number and is named to sort first; the step must skip it
            // and still reach the valid one.
            File.WriteAllText(Path.Combine(PathResolver.RunPath, "a-stale.pid"), "not-a-pid\n");
            // The pid is on the first line and is followed by another line the step must tolerate.
            File.WriteAllText(Path.Combine(PathResolver.RunPath, "presenter.1.pid"), $"{signage.Id}\nversion=1.0\n");

            Assert.True(new TerminateSignageSessionStep().Execute().Wait(TimeSpan.FromSeconds(30)));

            // The sleep would last 60 seconds, so an exit within 10 seconds shows that it was
            // killed.
            Assert.True(signage.WaitForExit(10000));
        }

        [Fact]
        public void RemoveIxriviaRegistryKeys_DeletesTheWholeKey()
        {
            // A nested subkey with a value, so the deletion has to cover the whole tree.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\IXRIVIA\Presenter").SetValue("x", "1");

            new RemoveIxriviaRegistryKeys().Execute().Wait();

            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IXRIVIA"));
        }

        [Fact]
        public void RemoveAutoLogon_ClearsTheWinlogonValues_EvenWhenAShellCannotBeRestored()
        {
            using (var winlogon = Registry.LocalMachine.CreateSubKey(Sandbox.WinlogonKey))
            {
                winlogon.SetValue("AutoAdminLogon", "1");
                winlogon.SetValue("DefaultUserName", "signage");
                winlogon.SetValue("DefaultDomainName", "KIOSK");
            }
            // The dedicated user named here does not exist, so restoring its shell fails, and the
            // values must be cleared anyway.
            NamedValueCache.Instance.SetValue("dedicated_users", "[\"no-such-user\"]");

            new RemoveAutoLogonStep().Execute().Wait();

            using var key = Registry.LocalMachine.OpenSubKey(Sandbox.WinlogonKey);
            // AutoAdminLogon becomes the integer 0, the user name becomes an empty string, and the
            // domain value is deleted.
            Assert.Equal(0, key.GetValue("AutoAdminLogon"));
            Assert.Equal("", key.GetValue("DefaultUserName"));
            Assert.Null(key.GetValue("DefaultDomainName"));
        }

        [Fact]
        public void RemoveTeamViewer_WhenPresent_ForgetsItsDeviceIds()
        {
            // The ClientID value is what makes the step available, as the assert after Initialize
            // shows.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TeamViewer").SetValue("ClientID", 123456789);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall").Close();
            NamedValueCache.Instance.SetValue("teamviewer_device_alias", "kiosk-7");
            NamedValueCache.Instance.SetValue("remote_support_device_id", "123456789");
            var step = new RemoveTeamViewerStep();
            step.Initialize().Wait();
            Assert.True(step.Available);

            Assert.True(step.Execute().Wait(TimeSpan.FromSeconds(60)));

            Assert.False(NamedValueCache.Instance.KeyExists("teamviewer_device_alias"));
            Assert.False(NamedValueCache.Instance.KeyExists("remote_support_device_id"));
            // The key is deleted so it does not carry over into other tests through the shared
            // registry.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\TeamViewer", false);
        }
    }
}
