/*
 * Tests library pieces that the service assembly carries: its package manager's lock, plugin
 * discovery in a folder, and NamedValueCache's file-backed keys and their events. Reflection
 * reaches the types that the tests cannot name directly. The cache tests use GUID-named keys and
 * delete them afterward, so that runs never see each other's keys. Waiting for the cache goes
 * through WaitFor, imported statically from RasHost.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXRIVIA;
using IXRIVIA.Core;
using TelvoVio.Helpers;
using TelvoVio.Plugins.PacMan;
using Xunit;
using static TelvoVio.Tests.RasHost;

namespace TelvoVio.Tests
{
    public class LibraryTests
    {
        [Fact]
        public async Task PackageManagerLocksOutOtherThreadsAndLetsErrorsOut()
        {
            // The service's own PackageManager, beside IXRIVIA.Core's of the same name.
            var type = typeof(PacMan).Assembly.GetType("IXRIVIA.Core.PackageManager");
            // DoProtectedWork(int, Action) is bound to the singleton Instance as a delegate, so
            // the test can call it like a method.
            var doProtectedWork = (Action<int, Action>)Delegate.CreateDelegate(typeof(Action<int, Action>), type.GetProperty("Instance").GetValue(null), type.GetMethod("DoProtectedWork", new[] { typeof(int), typeof(Action) }));

            var held = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            // The first call signals from inside its work and then keeps the lock until release is
            // set or 10 seconds pass.
            var first = Task.Run(() => doProtectedWork(10000, () => { held.Set(); release.Wait(10000); }));
            Assert.True(held.Wait(10000));
            var second = Task.Run(() => doProtectedWork(10000, () => { }));
            // While the first call holds the lock, the second call must not finish within 500 ms.
            Assert.NotSame(second, await Task.WhenAny(second, Task.Delay(500)));
            // Once released, both calls complete; the second can finish only after the first has
            // given up the lock.
            release.Set();
            await second;
            await first;

            // A nested call runs once and its error reaches the caller.
            var runs = 0;
            // Both calls run on one thread, so the nested call must not wait on the lock its
            // caller holds.
            Assert.Throws<InvalidOperationException>(() => doProtectedWork(10000, () => doProtectedWork(10000, () => { runs++; throw new InvalidOperationException(); })));
            Assert.Equal(1, runs);
        }

        [Fact]
        public void PluginsFolderWithANativeDllStillLoadsItsPlugins()
        {
            // The service itself copied into a plugins folder, beside a dll that is no assembly.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // A copy of the service assembly itself, so the folder holds a known plugin type.
            File.Copy(typeof(PacMan).Assembly.Location, Path.Combine(folder, "TelvoVio.dll"));
            // A four-byte file with a dll name that cannot load as an assembly; enumeration must
            // pass over it.
            File.WriteAllBytes(Path.Combine(folder, "native.dll"), new byte[] { 0x4D, 0x5A, 0, 0 });
            try
            {
                // PacMan must be among the enumerated types despite the file that fails to load.
                Assert.Contains("PacMan", PluginLoader.LoadAndEnumeratePluginTypesInDirectory(folder).Select(type => type.Name));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void KeyFileWrittenOnDiskNotifiesItsWatcherOnce()
        {
            var key = "test_" + Guid.NewGuid().ToString("N");
            // The watcher for the key is taken through the indexer before its file exists.
            var watcher = NamedValueCache.Instance[key];
            int created = 0, changed = 0;
            watcher.Created += (sender, e) => Interlocked.Increment(ref created);
            watcher.Changed += (sender, e) => Interlocked.Increment(ref changed);
            // The test writes the key's file directly, without going through SetValue.
            var path = Path.Combine(PathResolver.RootStoragePath, "NamedValueCache", key + ".key");
            try
            {
                File.WriteAllText(path, "a");
                // Waiting until the cache holds the new content before the next write keeps the
                // Created and Changed events apart.
                Assert.True(WaitFor(() => NamedValueCache.Instance.GetValue(key) == "a"));
                File.WriteAllText(path, "b");
                Assert.True(WaitFor(() => NamedValueCache.Instance.GetValue(key) == "b"));
                Assert.Equal(1, created);
                Assert.Equal(1, changed);
            }
            finally
            {
                // Deletes the key through the cache so it does not persist in shared storage.
                NamedValueCache.Instance.DeleteValue(key);
            }
        }

        [Fact]
        public void SetValueRaisesTheCacheEventsOnce()
        {
            var key = "test_" + Guid.NewGuid().ToString("N");
            int created = 0, changed = 0;
            // The handlers filter on the key, because the cache is shared and other keys may
            // change meanwhile.
            EventHandler<KeyCreatedEventArgs> onCreated = (sender, e) => { if (e.Key == key) Interlocked.Increment(ref created); };
            EventHandler<KeyChangedEventArgs> onChanged = (sender, e) => { if (e.Key == key) Interlocked.Increment(ref changed); };
            NamedValueCache.Instance.OnKeyCreated += onCreated;
            NamedValueCache.Instance.OnKeyChanged += onChanged;
            try
            {
                // The first SetValue must raise Created and the second Changed, each exactly once.
                NamedValueCache.Instance.SetValue(key, "a");
                NamedValueCache.Instance.SetValue(key, "b");
                // The file events of both writes arrive meanwhile and find the values cached.
                Thread.Sleep(1000);
                Assert.Equal(1, created);
                Assert.Equal(1, changed);
            }
            finally
            {
                // The handlers are detached so they do not outlive the test on the shared
                // singleton.
                NamedValueCache.Instance.OnKeyCreated -= onCreated;
                NamedValueCache.Instance.OnKeyChanged -= onChanged;
                NamedValueCache.Instance.DeleteValue(key);
            }
        }
    }
}
