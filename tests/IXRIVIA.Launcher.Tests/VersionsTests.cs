using System;
using System.IO;
using IXRIVIA.Core;
using IXRIVIA.Launcher.Version;
using Newtonsoft.Json;
using Xunit;

public class VersionsTests
{
    [Fact]
    public void AddRegistersThePathUnderTheGivenOrTheFileVersion()
    {
        Assert.Equal(0, Harness.Launcher("versions", "add", Harness.FakeSignagePath, "7.1.0.0"));
        Assert.Equal(Harness.FakeSignagePath, VersionManager.GetVersion(new Version(7, 1, 0, 0)).Path);

        // Without a version the executable's file version is used.
        Assert.Equal(0, Harness.Launcher("versions", "add", Harness.FakeSignagePath));
        Assert.NotNull(VersionManager.GetVersion(new Version(1, 0, 0, 0)));

        Assert.Equal(1, Harness.Launcher("versions", "add", Path.Combine(PathResolver.RootStoragePath, "missing.exe")));
        Assert.Equal(1, Harness.Launcher("versions", "frobnicate"));
    }

    [Fact]
    public void UseMakesARegisteredVersionCurrent()
    {
        Assert.Equal(0, Harness.Launcher("versions", "add", Harness.FakeSignagePath, "7.2.0.0"));
        Assert.Equal(0, Harness.Launcher("versions", "use", "7.2.0.0"));
        Assert.Equal(new Version(7, 2, 0, 0), VersionManager.GetCurrentVersion().Version);

        Assert.Equal(1, Harness.Launcher("versions", "use", "7.2.9.9"));
        Assert.Equal(new Version(7, 2, 0, 0), VersionManager.GetCurrentVersion().Version);
    }

    [Fact]
    public void RemoveRefusesTheCurrentVersion()
    {
        Harness.Launcher("versions", "add", Harness.FakeSignagePath, "7.3.0.0");
        Harness.Launcher("versions", "add", Harness.FakeSignagePath, "7.3.0.1");
        Harness.Launcher("versions", "use", "7.3.0.0");

        Assert.Equal(1, Harness.Launcher("versions", "remove", "7.3.0.0"));
        Assert.NotNull(VersionManager.GetVersion(new Version(7, 3, 0, 0)));

        Assert.Equal(0, Harness.Launcher("versions", "remove", "7.3.0.1"));
        Assert.Null(VersionManager.GetVersion(new Version(7, 3, 0, 1)));
    }

    [Fact]
    public void EffectiveVersionIsTheCurrentThenTheHighestRegistered()
    {
        File.Delete(VersionManager.CurrentVersionVerFilePath);
        foreach (var file in Directory.GetFiles(PathResolver.VerPath))
        {
            File.Delete(file);
        }

        Assert.Throws<Exception>(() => VersionManager.DivineEffectiveVersion());

        // Descriptors as they lie in the versions folder.
        foreach (var version in new[] { "8.0.0.0", "10.0.0.0", "9.5.0.0" })
        {
            File.WriteAllText(Path.Combine(PathResolver.VerPath, version + ".ver"), JsonConvert.SerializeObject(new SignageVersion { Version = Version.Parse(version), Path = "signage-" + version }));
        }

        File.WriteAllText(Path.Combine(PathResolver.VerPath, "broken.ver"), "{ not json");
        Assert.Equal(new Version(10, 0, 0, 0), VersionManager.DivineEffectiveVersion().Version);
        Assert.False(File.Exists(Path.Combine(PathResolver.VerPath, "broken.ver")));

        Harness.Launcher("versions", "add", Harness.FakeSignagePath, "8.1.0.0");
        Harness.Launcher("versions", "use", "8.1.0.0");
        Assert.Equal(new Version(8, 1, 0, 0), VersionManager.DivineEffectiveVersion().Version);
        File.Delete(VersionManager.CurrentVersionVerFilePath);
    }
}
