/*
 * Exercises the service's plugins through the shared RasHost. Most tests send an InvokeMethod
 * request to the RPC server and read IsException, ExceptionMessage and Result from the JSON
 * answer. Others build a plugin directly or reach a private member by reflection. Work that
 * plugins start in the background, such as the deploy agent's command line or a log line, is
 * polled for with WaitFor rather than awaited. All tests share one service provider, one log queue
 * and the process-wide NamedValueCache, so a test that sets a cache value either removes it or
 * expects the plugin to consume it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IXRIVIA;
using IXRIVIA.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using TelvoVio.Plugins.OsUpdateManager;
using TelvoVio.Plugins.PacMan;
using TelvoVio.Plugins.PlayerUpdateCoordinator;
using TelvoVio.Plugins.UpdateAssistantAssassin;
using WUApiLib;
using Xunit;
using static TelvoVio.Tests.RasHost;

namespace TelvoVio.Tests
{
    public class PluginTests
    {
        [Fact]
        public void TestPluginAnswers()
        {
            // Result holds the method's return value; casting the token to string lets the echoed
            // number 7 compare with "7".
            Assert.Equal("PONG", (string)Invoke("Ping")["Result"]);
            Assert.Equal("7", (string)Invoke("Echo", 7)["Result"]);
        }

        [Fact]
        public void PacManRunsTheDeployAgent()
        {
            // GetInstalledPackages is not called here: it reads the machine's one package manifest,
            // which the IXRIVIA.Core tests write meanwhile, and would set aside a half-written file
            // as corrupt.
            // PacMan runs DeployAgent\IXRIVIA.DeployAgent.exe under PathResolver.IxriviaProgramFiles.
            var agentFolder = Path.GetFullPath(Path.Combine(PathResolver.IxriviaProgramFiles, "DeployAgent"));
            // The agent executable is copied from the test output folder, overwriting any earlier
            // copy, so PacMan finds it where it looks.
            Directory.CreateDirectory(agentFolder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IXRIVIA.DeployAgent.exe"), Path.Combine(agentFolder, "IXRIVIA.DeployAgent.exe"), true);
            var record = Path.Combine(agentFolder, "commandlines.log");
            // Clearing the record first keeps lines from an earlier run from satisfying the checks
            // below.
            File.Delete(record);
            // Returns an empty string until the agent has written the file, so the polls below
            // keep waiting instead of failing on a missing file.
            string Recorded() => File.Exists(record) ? File.ReadAllText(record) : "";

            // RedeployPackage only starts the agent, so IsException false says the request was
            // accepted; the command line the agent got is checked afterwards through the record.
            Assert.False((bool)Invoke("RedeployPackage", "chan", "player-1", "guid-1", "2.0.0.0", true)["IsException"]);
            // The second argument of Assert.True prints the record's content if the wait times
            // out.
            Assert.True(WaitFor(() => Recorded().Contains("deploy --log-to-file --log-rotate-maximum-age=-1w --notification-stream-channel=chan --player-uuid=player-1 --package-guid=guid-1 --package-version=2.0.0.0 --redeploy --purge-existing")), Recorded());

            // One agent runs at a time: the next request waits until PacMan has seen this one exit.
            var running = typeof(PacMan).GetField("_running", BindingFlags.Static | BindingFlags.NonPublic);
            // _running is a private static flag read by reflection, so null is passed as the
            // target.
            Assert.True(WaitFor(() => !(bool)running.GetValue(null)));
            Assert.False((bool)Invoke("RunSignageUpdateService")["IsException"]);
            // The leading space makes update match as its own word on the command line.
            Assert.True(WaitFor(() => Recorded().Contains(" update --log-to-file --log-rotate-maximum-age=-1w")), Recorded());

            // Without the purge switch the downloaded package is kept.
            Assert.True(WaitFor(() => !(bool)running.GetValue(null)));
            Assert.False((bool)Invoke("RedeployPackage", "chan", "player-1", "guid-2", "2.0.0.0", false)["IsException"]);
            // Ending the expected text with the newline shows that nothing, in particular no
            // --purge-existing, follows --redeploy on that line.
            Assert.True(WaitFor(() => Recorded().Contains("--package-guid=guid-2 --package-version=2.0.0.0 --redeploy" + Environment.NewLine)), Recorded());
        }

        [Fact]
        public async Task PlayerUpdateCoordinatorRunsSoonWhenAskedToRunNow()
        {
            // The flag is set in the shared cache before StartAsync so it is already present when
            // the coordinator starts.
            NamedValueCache.Instance.SetValue("run_signage_update_now", "true");
            // NoUpdate throws if an update is run, so the test has to finish well inside the
            // 30-second delay it checks for.
            var coordinator = new PlayerUpdateCoordinator(Services.GetRequiredService<ILogger<PlayerUpdateCoordinator>>(), new NoUpdate());
            await coordinator.StartAsync(CancellationToken.None);
            try
            {
                Assert.True(WaitFor(() => Log.Any(line => line.StartsWith("will run next player update cycle after 00:00:30 "))));
                // Once the coordinator has acted on the flag, it has removed it from the cache.
                Assert.False(NamedValueCache.Instance.KeyExists("run_signage_update_now"));
            }
            finally
            {
                // Stopping in finally keeps the coordinator from running on into later tests.
                await coordinator.StopAsync(CancellationToken.None);
            }
        }

        private class NoUpdate : IPlayerPackageManager
        {
            public void RunSignageUpdateService() => throw new InvalidOperationException("not expected within 30 seconds");
        }

        [Fact]
        public async Task UpdateAssistantAssassinDisabledByConfigurationEndsAtOnce()
        {
            // The upper-case TRUE shows that the setting is read without regard to case.
            NamedValueCache.Instance.SetValue("disable_update_assistant_assassin", "TRUE");
            try
            {
                var assassin = new UpdateAssistantAssassin(Services.GetRequiredService<ILogger<UpdateAssistantAssassin>>());
                await assassin.StartAsync(CancellationToken.None);
                // WhenAny returns ExecuteTask only if the background work ended within five
                // seconds; otherwise it returns the delay and Assert.Same fails.
                Assert.Same(assassin.ExecuteTask, await Task.WhenAny(assassin.ExecuteTask, Task.Delay(5000)));
                Assert.Contains(Log, line => line.StartsWith("UpdateAssistantAssassin is disabled by configuration"));
            }
            finally
            {
                // Deleting the value in finally leaves the shared cache as the other tests expect
                // it.
                NamedValueCache.Instance.DeleteValue("disable_update_assistant_assassin");
            }
        }

        [Fact]
        public void PlatformUpdateReportsAFailedCycleInItsResult()
        {
            // The block-list arrives as a JSON array. The cycle first enables the Windows Update
            // service; there is no service control manager here (the win32 stand-in opens none),
            // so the cycle ends there.
            var answer = Invoke("RunPlatformUpdateService", new object[] { new[] { "^Feature update" } });
            // The call itself does not fail: the failure is carried inside the returned result,
            // which arrives as a JSON string in Result.
            Assert.False((bool)answer["IsException"], (string)answer["ExceptionMessage"]);
            var result = JObject.Parse((string)answer["Result"]);
            Assert.False((bool)result["Success"]);
            // Single requires Messages to hold exactly one entry and throws if it holds more or
            // none.
            Assert.StartsWith("[ExternalException]: failed to open the service manager", (string)result["Messages"].Single());

            // The failed start ends the cycle, so the next request fails the same way.
            result = JObject.Parse((string)Invoke("RunPlatformUpdateService", new object[] { null })["Result"]);
            // Here a null block-list is the single parameter, and the answer is the same failure.
            Assert.StartsWith("[ExternalException]: failed to open the service manager", (string)result["Messages"].Single());
        }

        [Fact]
        public void UpdateSearchAppliesTheBlockList()
        {
            // The plugin is taken from the provider through its IRasPlugin registration, which
            // holds exactly one OsUpdateManager.
            var manager = (OsUpdateManager)Services.GetServices<TelvoVio.Core.IRasPlugin>().Single(p => p is OsUpdateManager);
            // SearchForUpdates is private, so it is found and called by reflection with a session,
            // the block-list and a result to fill.
            var search = typeof(OsUpdateManager).GetMethod("SearchForUpdates", BindingFlags.Instance | BindingFlags.NonPublic);

            var found = search.Invoke(manager, new object[] { new UpdateSession(), new[] { "Feature update to Windows", "^KB5" }, new PlatformUpdateResult() });
            // An empty sequence is expected for these patterns.
            Assert.Empty((System.Collections.IEnumerable)found);

            // An invalid pattern fails the search.
            var e = Assert.Throws<TargetInvocationException>(() => search.Invoke(manager, new object[] { new UpdateSession(), new[] { "KB(5" }, new PlatformUpdateResult() }));
            // MethodInfo.Invoke wraps whatever the method throws in TargetInvocationException, so
            // the method's own exception is its InnerException.
            Assert.IsType<ArgumentException>(e.InnerException);
        }

        [Fact]
        public void RestartSystemGoesThroughTheWin32StandIn()
        {
            // "5" reaches RestartSystem(int) through the string-to-int marshaller.
            var answer = Invoke("RestartSystem", "5");
            // No exception means both the conversion and the call succeeded.
            Assert.False((bool)answer["IsException"], (string)answer["ExceptionMessage"]);
        }
    }
}
