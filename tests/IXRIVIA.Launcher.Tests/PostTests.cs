using System;
using System.IO;
using IXRIVIA.Core;
using Xunit;

public class PostTests
{
    [Fact]
    public void PostStartsTheVersionAsSelfTestAndEndsItAfterItsKeepAlive()
    {
        var argsFile = Path.Combine(PathResolver.RootStoragePath, "post-args.txt");
        Harness.SetFakeSignage("keepalive", argsFile);
        Harness.Launcher("versions", "add", Harness.FakeSignagePath, "5.1.0.0");

        // After the keep-alive the launcher asks the Presenter's POST window to close, and the
        // signage's terminate then ends the self test.
        Assert.Equal(0, Harness.Launcher("post", "--signage-version", "5.1.0.0"));

        var args = File.ReadAllText(argsFile);
        Assert.StartsWith("launch --power-on-self-test --cache-directory=CefCache-", args);
        Assert.Contains(" --supervisor-pipe-name IXRIVIA.Launcher-", args);
    }

    [Fact]
    public void PostFailsForAnUnknownVersionOrASignageThatExitsWithoutKeepAlive()
    {
        Harness.SetFakeSignage("exit");
        Harness.Launcher("versions", "add", Harness.FakeSignagePath, "5.2.0.0");

        Assert.Equal(1, Harness.Launcher("post", "--signage-version", "5.2.0.0"));
        Assert.Equal(1, Harness.Launcher("post", "--signage-version", "5.2.9.9"));
    }
}
