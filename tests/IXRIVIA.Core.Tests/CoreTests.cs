using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IXRIVIA.Core;
using Xunit;

public class CoreTests
{
    private class TestPackage : IPackage
    {
        public string Name { get; set; } = "Test";
        public string Description { get; set; } = "A test package";
        public Guid Guid { get; set; } = Guid.NewGuid();
        public string Path { get; set; } = "/tmp/test";
        public Version Version { get; set; } = new Version(1, 2, 3, 4);
        public PackageManager Manager { get; set; }
        public void Install() { }
        public void ShutdownPackage() { }
        public bool Upgrade(IPackage newPackage) => false;
        public void StartPackage() { }
        public void Uninstall() { }
    }

    [Fact]
    public void PathResolver_CreatesStorageFoldersAndExpandsVariables()
    {
        Assert.True(Directory.Exists(PathResolver.RunPath));
        Assert.True(Directory.Exists(PathResolver.VerPath));
        Assert.True(Directory.Exists(PathResolver.QueuePath));
        Assert.Equal(Path.Combine(PathResolver.RunPath, "x.pid"), PathResolver.ExpandPathVariables("{run}/x.pid".Replace('/', Path.DirectorySeparatorChar)));
        Environment.SetEnvironmentVariable("IXRIVIA_TEST_VAR", "value");
        Assert.Equal("value-{nosuchvariable}", PathResolver.ExpandPathVariables("{IXRIVIA_TEST_VAR}-{nosuchvariable}"));
        Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), PathResolver.ExpandPathVariables("{DateStamp}"));
    }

    [Fact]
    public void PackageManager_RegistersListsAndUnregistersPackages()
    {
        var package = new TestPackage();
        PackageManager.Instance.RegisterInstalledPackage(package);
        var item = PackageManager.Instance.GetInstalledPackages().Find(p => p.Guid == package.Guid);
        Assert.Equal(package.Version, item.Version);
        Assert.Equal(package.Path, item.Path);
        PackageManager.Instance.AssertPackageInstalled(package.Guid);

        PackageManager.Instance.UnregisterInstalledPackage(package);
        Assert.DoesNotContain(PackageManager.Instance.GetInstalledPackages(), p => p.Guid == package.Guid);
        Assert.Throws<InvalidOperationException>(() => PackageManager.Instance.AssertPackageInstalled(package.Guid));
    }

    [Fact]
    public async Task PackageManager_LocksOutOtherThreadsAndLetsErrorsOut()
    {
        var held = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        var first = Task.Run(() => PackageManager.Instance.DoProtectedWork(10000, () => { held.Set(); release.Wait(10000); }));
        Assert.True(held.Wait(10000));
        var second = Task.Run(() => PackageManager.Instance.DoProtectedWork(10000, () => { }));
        Assert.NotSame(second, await Task.WhenAny(second, Task.Delay(500)));
        release.Set();
        await second;
        await first;

        // A nested call runs once and its error reaches the caller.
        var runs = 0;
        Assert.Throws<InvalidOperationException>(() => PackageManager.Instance.DoProtectedWork(10000, () => PackageManager.Instance.DoProtectedWork(10000, () => { runs++; throw new InvalidOperationException(); })));
        Assert.Equal(1, runs);
    }

    [Fact]
    public void PackageManifest_CorruptFileIsBackedUpAndReplaced()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        var path = Path.Combine(dir, "packages.xml");
        File.WriteAllText(path, "<not a manifest");
        var manifest = PackageManifest.CreateOrOpen(path);
        Assert.Empty(manifest.Packages);
        Assert.Single(Directory.GetFiles(dir, "packages.xml.*.bak"));

        manifest.AddOrUpdatePackage(new TestPackage()).Save();
        Assert.Single(PackageManifest.Open(path).Packages);
    }
}
