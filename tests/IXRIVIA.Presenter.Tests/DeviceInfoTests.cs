/*
 * Integration tests for device information, run one at a time in the DeviceInfo collection so that
 * they share one DeviceInfoStore. That store is a local API server whose temp folder records what
 * the player posts. Tests drive the real singletons (DeviceInfo, SendPlayerDetailManager,
 * AssetCacheManager, ResolutionManager) and reach private handlers and fields by reflection. They
 * then assert on the tree these build, the files the server writes under posted, the named value
 * cache, or captured log messages. Keep snapshots each key a test changes and puts it back on
 * disposal, and swapped singletons are restored in finally blocks so later tests see the prior
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IXRIVIA;
using IXRIVIA.Core;
using IXRIVIA.DeviceInfo;
using IXRIVIA.DownloadManager.LocalCache;
using IXRIVIA.Helpers;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Parallelization is off because every test here changes process-wide singletons and the shared
/// named value cache. xUnit creates the DeviceInfoStore once for the whole collection and disposes
/// it after the last test.
/// </summary>
[CollectionDefinition("DeviceInfo", DisableParallelization = true)]
public class DeviceInfoCollection : ICollectionFixture<DeviceInfoStore>
{
}

/// <summary>
/// The API stand-in on 127.0.0.1 as base_url_api (in memory only: the store's keys stay as they
/// are); the apparent public address is not looked up.
/// </summary>
public sealed class DeviceInfoStore : IDisposable
{
    public DeviceInfoStore()
    {
        // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped right
        // away, since it exists only so its port number can be handed to the API server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint) listener.LocalEndpoint).Port;
        listener.Stop();
        // A GUID-named folder per run keeps posted files from earlier runs out of the assertions.
        // Dispose deletes it recursively.
        Folder = Path.Combine(Path.GetTempPath(), "ixrivia-deviceinfo-" + Guid.NewGuid().ToString("N"));
        Server = new ApiServer.ApiServer(port, Folder);
        Server.Start();

        // Pointing base_url_api at the local server sends the player's posts into Folder, where
        // Posted finds them.
        NamedValueCache.Instance.SetValue("base_url_api", Server.BaseUrl + "/", false);
        NamedValueCache.Instance.SetValue("device_info_resolve_apparent_public_address", "false", false);
    }

    public ApiServer.ApiServer Server { get; }

    public string Folder { get; }

    /// <summary>
    /// Example: Posted("player-1") gives Folder/posted/player/detail/player-1.json. A path with a
    /// slash, such as "cache/player-cache", adds a subfolder.
    /// </summary>
    public string Posted(string path) => Path.Combine(Folder, "posted", "player", "detail", path + ".json");

    /// <summary>
    /// Polls the condition every 100 ms until it holds or the deadline passes. The condition is
    /// always evaluated at least once, so a condition that is already true returns without
    /// sleeping. A timeout returns false rather than throwing, leaving the Assert.True at the call
    /// site to fail.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
            {
                return false;
            }
            Thread.Sleep(100);
        }
        return true;
    }

    /// <summary>
    /// Runs once after the collection's last test. The server is disposed first, then the whole
    /// temp folder, including every posted file.
    /// </summary>
    public void Dispose()
    {
        Server.Dispose();
        Directory.Delete(Folder, true);
    }
}

[Collection("DeviceInfo")]
public class DeviceInfoTests
{
    private readonly DeviceInfoStore _store;

    public DeviceInfoTests(DeviceInfoStore store)
    {
        _store = store;
    }

    /// <summary>Puts the keys back as they were (the store's files too) when disposed.</summary>
    private sealed class Keep : IDisposable
    {
        private readonly Dictionary<string, string> _saved;

        /// <summary>
        /// Snapshots each key before a test changes it. A key that does not exist is stored as
        /// null, so Dispose can tell "restore" from "remove".
        /// </summary>
        public Keep(params string[] keys)
        {
            _saved = keys.ToDictionary(k => k, k => NamedValueCache.Instance.KeyExists(k) ? NamedValueCache.Instance.GetValue(k) : null);
        }

        public void Dispose()
        {
            // Keys that had a value are written back with the two-argument SetValue. Keys that
            // were absent are deleted only if they now exist, so a missing key the test never
            // touched stays missing.
            foreach (var saved in _saved)
            {
                if (saved.Value != null)
                {
                    NamedValueCache.Instance.SetValue(saved.Key, saved.Value);
                }
                else if (NamedValueCache.Instance.KeyExists(saved.Key))
                {
                    NamedValueCache.Instance.DeleteValue(saved.Key);
                }
            }
        }
    }

    /// <summary>
    /// The tree's list branches are non-generic sequences of dictionaries. Cast throws
    /// InvalidCastException if any element is not a Dictionary&lt;string, object&gt;, which fails
    /// the test as a shape error.
    /// </summary>
    private static IEnumerable<Dictionary<string, object>> Items(object sequence) =>
        ((System.Collections.IEnumerable) sequence).Cast<Dictionary<string, object>>();

    [Fact]
    public async Task TreeHasEveryBranch_DisksLeadThroughPartitionsToTheRootVolume()
    {
        // as a page asks for it, once the background refresh has filled the tree
        await IXRIVIA.CEF.DeviceInfo.Instance.WaitForFirstUpdateComplete();
        // RecordingCallback completes Called with the arguments a page would receive. Exactly one
        // argument is expected, and it is the tree itself.
        var callback = new IXRIVIA.Presenter.Tests.RecordingCallback();
        IXRIVIA.CEF.DeviceInfo.Instance.GetDeviceInfoAsync(callback);
        var answer = await callback.Called;
        Assert.Single(answer);
        var tree = (Dictionary<string, object>) answer[0];

        // Assert.Equal on arrays also compares order, so the top-level keys must come in exactly
        // this sequence, not merely be present.
        Assert.Equal(new[] { "operatingSystem", "services", "network", "display", "computer", "cpus", "memory", "disks", "serialNumbers", "rmm" },
            tree.Keys.ToArray());
        Assert.Equal(Environment.MachineName, ((Dictionary<string, object>) tree["computer"])["hostName"]);
        Assert.NotEmpty(Items(tree["cpus"]));
        Assert.NotNull(((Dictionary<string, object>) tree["operatingSystem"])["name"]);
        // Flattens each disk's partitions, and each partition's logical disks, into one list of
        // device ids. The root volume "/" must be reachable through that chain, not just listed
        // somewhere else.
        var volumes = Items(tree["disks"])
            .SelectMany(disk => Items(disk["partitions"]))
            .SelectMany(partition => Items(partition["logicalDisks"]))
            .Select(volume => (string) volume["deviceId"]);
        Assert.Contains("/", volumes);
        // Unlike the other branches, serialNumbers is a string dictionary, and it must carry an
        // "effective" entry.
        Assert.Contains("effective", ((IDictionary<string, string>) tree["serialNumbers"]).Keys);
    }

    [Fact]
    public void TeamViewerIdOfTheTreeIsCopiedToTheNamedValueCache()
    {
        using (new Keep("teamviewer_device_alias", "remote_support_device_id"))
        {
            // the tree as the TeamViewer collector fills it (HKLM\SOFTWARE\TeamViewer is shared
            // with other test runs, so it is not written here)
            var root = new DeviceRootInfoEntry();
            // Writes the private _rmmTools list of the root's Rmm collection directly, listing the
            // same tool id twice. The handler must therefore still copy a single id when entries
            // repeat.
            typeof(RmmCollectionInfoEntry).GetField("_rmmTools", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(root.Rmm, new List<RmmInfoEntry> { new RmmInfoEntry("TeamViewer", "987654321"), new RmmInfoEntry("TeamViewer", "987654321") });
            // read back from its file by the handler
            NamedValueCache.Instance.SetValue("teamviewer_device_alias", "player-7");

            // the handler as the program wires it (with the logger its Main makes), raised as the
            // device information raises it
            var program = typeof(IXRIVIA.DigitalSignage.Configuration.RuntimeConfiguration).Assembly.GetType("IXRIVIA.DigitalSignage.Program");
            // _logger is a private static field on Program. A logger is created here only when the
            // field is still null, so one already set by an earlier test is kept.
            var logger = program.GetField("_logger", BindingFlags.NonPublic | BindingFlags.Static);
            if (logger.GetValue(null) == null)
            {
                logger.SetValue(null, LogManager.Factory.CreateLogger(program.FullName));
            }
            // Subscribes the program's handler. The next step reads the private static event field
            // and uses DynamicInvoke to call every subscriber with the prepared root, as a
            // completed refresh would.
            program.GetMethod("WireDeviceInfoUpdateHandler", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            var complete = (Delegate) typeof(IXRIVIA.CEF.DeviceInfo).GetField("OnDeviceInfoUpdateComplete", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            complete.DynamicInvoke(root);

            // The id taken from the tree, not the alias set above, must end up under
            // remote_support_device_id.
            Assert.Equal("987654321", NamedValueCache.Instance.GetValue("remote_support_device_id"));
        }
    }

    [Fact]
    public void DetailsArePostedOnceThePlayerUuidExists_AndAgainWhenItChanges()
    {
        // Recorded before Keep and before the manager starts, because a player_uuid that already
        // exists means details may have been posted earlier.
        var hadUuid = NamedValueCache.Instance.KeyExists("player_uuid");
        SendPlayerDetailManager.Instance.StartManager();
        // The using encloses the try, so the finally stops the manager before Keep restores
        // player_uuid.
        using (new Keep("player_uuid"))
        try
        {
            // without a player_uuid nothing lands at the API
            IXRIVIA.CEF.DeviceInfo.Instance.WaitForFirstUpdateComplete().Wait(TimeSpan.FromSeconds(30));
            // The extra second after the first refresh leaves the manager time in which any post
            // would have appeared.
            Thread.Sleep(1000);
            var posted = Path.Combine(_store.Folder, "posted");
            // Passes if a uuid already existed, or if no file outside a cache path was posted.
            // Cache reports are left out of this check.
            Assert.True(hadUuid || !(Directory.Exists(posted) &&
                                     Directory.EnumerateFiles(posted, "*", SearchOption.AllDirectories).Any(f => !f.Contains("cache"))));

            NamedValueCache.Instance.SetValue("player_uuid", "player-1", false);
            Assert.True(DeviceInfoStore.WaitFor(() => File.Exists(_store.Posted("player-1"))));
            // The posted JSON holds its fields under "form" as strings, hence the string casts and
            // int.Parse.
            var form = (JObject) JObject.Parse(File.ReadAllText(_store.Posted("player-1")))["form"];
            Assert.Equal(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit", (string) form["os_architecture"]);
            Assert.False(string.IsNullOrEmpty((string) form["serial_number"]));
            Assert.True(int.Parse((string) form["number_logical_processors"]) > 0);

            // Changing the uuid must trigger a new post under the new id, not only the first
            // appearance of a uuid.
            NamedValueCache.Instance.SetValue("player_uuid", "player-2", false);
            Assert.True(DeviceInfoStore.WaitFor(() => File.Exists(_store.Posted("player-2"))));
        }
        finally
        {
            SendPlayerDetailManager.Instance.StopManager();
        }
    }

    /// <summary>
    /// Creates a cache entry through the cache's own writer. Three bytes go into the item's stream,
    /// and the returned metadata carries ContentLength 3 and the given LastAccessed. .Result blocks
    /// until CreateItem finishes.
    /// </summary>
    private static CacheItem Cache(ILocalCache cache, string id, DateTime lastAccessed) =>
        cache.CreateItem(id, async stream =>
        {
            await stream.WriteAsync(new byte[] { 1, 2, 3 }, 0, 3);
            return new CacheItem
            {
                Id = id, SourceUri = "http://127.0.0.1/" + id + ".png", Mimetype = "image/png", Filename = id + ".png",
                LastAccessed = lastAccessed, ContentLength = 3
            };
        }).Result;

    [Fact]
    public void CachePurgeDeletesWhatWasUnusedOverThirtyDays_RepairsAndReportsTheFreeSpace()
    {
        var folder = Path.Combine(_store.Folder, "assets-purge");
        var cache = new JsonLocalCache(folder);
        // The two items sit an hour either side of the 30-day limit. stale was last used 30 days
        // and 1 hour ago and must go; recent was used 29 days and 23 hours ago and must stay.
        Cache(cache, "stale", DateTime.UtcNow.AddDays(-30).AddHours(-1));
        Cache(cache, "recent", DateTime.UtcNow.AddDays(-30).AddHours(1));
        // A folder inside the cache root with no manifest, which the cleanup must remove.
        var broken = Directory.CreateDirectory(Path.Combine(folder, "no-manifest")).FullName;

        // The test cache is swapped into the DownloadManager's LocalCache for the manager to act
        // on, and the previous cache is restored in finally.
        var previous = IXRIVIA.DownloadManager.DownloadManager.Instance.LocalCache;
        IXRIVIA.DownloadManager.DownloadManager.Instance.LocalCache = cache;
        using (new Keep("player_uuid"))
        try
        {
            // one pass of the manager's routine, which the program runs at its start and then
            // every 20 to 28 hours: clean, then report
            Invoke("CleanCache");
            Assert.DoesNotContain(cache.GetItems(), item => item.Id == "stale");
            Assert.False(Directory.Exists(broken));
            Assert.Contains(cache.GetItems(), item => item.Id == "recent");

            NamedValueCache.Instance.SetValue("player_uuid", "player-cache", false);
            // a player whose culture writes decimals with a comma
            var culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE a double prints with a comma. Parsing proportion_free with the invariant
            // culture below therefore succeeds only if the report does not follow the thread
            // culture.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Invoke("SendPlayerCacheDetailsToApi");
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            var form = (JObject) JObject.Parse(File.ReadAllText(_store.Posted("cache/player-cache")))["form"];
            // total_bytes must match the root drive's total size written as an integer string.
            Assert.Equal(new DriveInfo("/").TotalSize.ToString(), (string) form["total_bytes"]);
            // The free fraction must lie between 0 and 1 inclusive.
            Assert.InRange(double.Parse((string) form["proportion_free"], System.Globalization.CultureInfo.InvariantCulture), 0, 1);
        }
        finally
        {
            IXRIVIA.DownloadManager.DownloadManager.Instance.LocalCache = previous;
        }
    }

    /// <summary>
    /// Calls a private instance method of the AssetCacheManager singleton by name and blocks on the
    /// Task it returns. Failures arrive wrapped in TargetInvocationException or AggregateException.
    /// </summary>
    private static void Invoke(string assetCacheManagerMethod) =>
        ((Task) typeof(AssetCacheManager).GetMethod(assetCacheManagerMethod, BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(AssetCacheManager.Instance, null)).Wait();

    /// <summary>
    /// A logger provider that hands itself out for every category and records each formatted
    /// message. The lock guards the list because logging can happen on other threads while a test
    /// polls it.
    /// </summary>
    private class Capture : ILoggerProvider, ILogger
    {
        public readonly List<string> Messages = new List<string>();
        public ILogger CreateLogger(string categoryName) => this;
        public void Dispose() { }
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            lock (Messages)
            {
                Messages.Add(formatter(state, exception));
            }
        }
    }

    [Fact]
    public void WantedResolutionIsHandedToTheHost()
    {
        var capture = new Capture();
        // Adding the capture to the shared factory makes loggers created from it also write here.
        LogManager.Factory.AddProvider(capture);
        using (new Keep("resolution"))
        {
            NamedValueCache.Instance.SetValue("resolution", "{\"x_resolution\":800,\"y_resolution\":600,\"orientation\":0}", false);
            ResolutionManager.Instance.StartManager();
            try
            {
                // Waits up to 10 seconds for a log line announcing the change to 800x600 at 60 Hz
                // and 32 bpp. Reading under the same lock as Log avoids enumerating the list while
                // it grows.
                Assert.True(DeviceInfoStore.WaitFor(() => { lock (capture.Messages) return capture.Messages.Any(m => m.Contains("to 800x600@60Hz/32bpp")); }, 10));
            }
            finally
            {
                ResolutionManager.Instance.StopManager().Wait(TimeSpan.FromSeconds(5));
            }
        }
    }

    [Fact]
    public void StatisticsWindowDrawsItsChartsFromTheCollector()
    {
        Dictionary<string, int> points = null;
        // A WinForms form needs an STA thread with a message loop. The window therefore runs on
        // its own thread, and the test thread only joins it.
        var thread = new Thread(() =>
        {
            var graph = new StatisticsGraph(new ProcessInformation<Process>(Process.GetCurrentProcess()));
            // A WinForms timer ticks on the form's own loop thread, so the charts can be read
            // there without cross-thread calls.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            var until = DateTime.UtcNow.AddSeconds(20);
            timer.Tick += (s, e) =>
            {
                // Finds every private Chart field by reflection and totals the points across that
                // chart's series, keyed by field name.
                var charts = typeof(StatisticsGraph).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(f => f.FieldType == typeof(System.Windows.Forms.DataVisualization.Charting.Chart))
                    .ToDictionary(f => f.Name, f => ((System.Windows.Forms.DataVisualization.Charting.Chart) f.GetValue(graph)).Series.Sum(series => series.Points.Count));
                // Stops once every chart has data, or after 20 seconds. On timeout the zero counts
                // are kept and fail the assertions below.
                if (charts.Values.All(n => n > 0) || DateTime.UtcNow > until)
                {
                    points = charts;
                    timer.Stop();
                    graph.Close();
                }
            };
            timer.Start();
            Application.Run(graph);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The 30-second join leaves room beyond the 20-second chart deadline.
        Assert.True(thread.Join(TimeSpan.FromSeconds(30)));

        // Exactly four charts are expected on the window.
        Assert.Equal(4, points.Count);
        Assert.All(points.Values, n => Assert.True(n > 0));
    }
}
