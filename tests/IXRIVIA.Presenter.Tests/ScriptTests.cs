/*
 * Loads small HTML pages into a ChromiumWebBrowser that has the JavaScript facade registered under
 * the name IXRIVIA, and checks what the pages' scripts report. Each test writes its script into a
 * page in the fixture's allowed folder, loads it through the asset host, and then reads the page's
 * console output one line at a time through PageRun.Next, in the order the script logs it. Some
 * tests also wait on the fixture for launcher commands that the facade sends out. All tests share
 * the Presenter collection, so xUnit runs them one after another against the same fixture.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using CefSharp;
using CefSharp.WinForms;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using Xunit;

namespace IXRIVIA.Presenter.Tests
{
  /// <summary>Pages whose scripts reach the IXRIVIA object, loaded as the Presenter's browser loads them.</summary>
  [Collection("Presenter")]
  public class ScriptTests
  {
    private readonly PresenterFixture _fx;

    public ScriptTests(PresenterFixture fx)
    {
      _fx = fx;
    }

    /// <summary>Loads the page from the allow-listed folder and hands back what its scripts log.</summary>
    private PageRun Load(string script)
    {
      // A fresh GUID name on every call keeps one test's page from overwriting another's in the
      // shared folder.
      var path = Path.Combine(_fx.Allowed, Guid.NewGuid().ToString("N") + ".html");
      // The script sits on its own lines between one opening and one closing script tag, so a
      // script that closes its own tag, as ScriptErrorsAndMissingScriptsReachTheConsole does, can
      // add further tags to the page.
      File.WriteAllText(path, "<!DOCTYPE html><html><body><script>\n" + script + "\n</script></body></html>");
      // Each page gets its own browser, and so its own console queue.
      var run = new PageRun();
      // The facade is registered before the load, so the page's scripts find the object from their
      // first line; false asks CefSharp for synchronous binding, which is why the scripts use
      // return values directly.
      run.Browser.JavascriptObjectRepository.Register("IXRIVIA", new IxriviaJavaScriptFacade(_fx.ProgramMain, run.Browser), false);
      // The page is requested through the asset host with its file path appended, so the request
      // passes through the CustomRequestHandler that PageRun installs.
      var loaded = run.Browser.LoadUrlAsync("https://asset.ixrivia.local/" + path).Result;
      // A failed load fails here, instead of showing up later as a timeout on the first Next.
      Assert.True(loaded.Success);
      return run;
    }

    [Fact]
    public void ApplicationPingsCapturesListsAndRunsChildWindows()
    {
      // The child page only defines a global, which the parent later reads back by evaluating
      // 'answer' inside the child window.
      var child = Path.Combine(_fx.Allowed, "child.html");
      File.WriteAllText(child, "<script>var answer = { from: 'child', at: location.href };</script>");
      // The script logs in a fixed order: the segment size, then the file count, then after 500 ms
      // the child's answer and two destroys of the same handle; the Next calls below must follow
      // that order.
      using (var page = Load(@"
        IXRIVIA.Application.Ping(location.href, 31234);
        var shot = JSON.parse(IXRIVIA.Application.CaptureScreenSegment(0, 0, 20, 10));
        console.log('segment ' + shot.width + 'x' + shot.height + ' ' + (shot.size > 0));
        console.log('files ' + JSON.parse(IXRIVIA.Application.GetListOfRootStorageFiles()).faFiles.length);
        var h = IXRIVIA.Application.CreateChromeWindow('https://asset.ixrivia.local/" + child + @"', -5, 0, 300, 5);
        setTimeout(function () {
          console.log('child ' + IXRIVIA.Application.ExecuteJSOnChromeWindow(h, 'answer'));
          console.log('destroyed ' + IXRIVIA.Application.DestroyChromeWindow(h) + ' ' + IXRIVIA.Application.DestroyChromeWindow(h));
        }, 500);"))
      {
        // Ping logs nothing, so its effect is checked as a KeepAliveCommand whose DeferTimeout
        // carries the second argument.
        Assert.Equal(31234, _fx.WaitFor<KeepAliveCommand>(c => c.DeferTimeout == 31234).DeferTimeout);
        // A 20 by 10 segment taken at the origin must come back as JSON with those dimensions and
        // a non-zero size.
        Assert.Equal("segment 20x10 true", page.Next());
        // Only the prefix is checked, because the number of root storage files depends on the
        // machine.
        Assert.StartsWith("files ", page.Next());
        // The child's global comes back serialized as JSON, with a location equal to the URL the
        // window was created with.
        Assert.Equal("child {\"from\":\"child\",\"at\":\"https://asset.ixrivia.local/" + child + "\"}", page.Next());
        // Destroying the same handle twice gives true and then false, so a handle can be destroyed
        // only once.
        Assert.Equal("destroyed true false", page.Next());
      }
    }

    [Fact]
    public void CefCachesUrisAndAssetsAndReportsFailuresThroughTheCallback()
    {
      // AddApiFile returns the URI that serves the file; CacheUriAsync receives that URI, and the
      // cached item's Id must equal it.
      var uri = _fx.AddApiFile("pages/logo.png", new byte[] { 1, 2, 3, 4 });
      var asset = Guid.NewGuid().ToString();
      // A 2048-byte file under the asset's alternate folder; the test later matches it by size at
      // the path that GetVideoRealPath reports.
      _fx.AddApiFile("assets/" + asset + "/alternate/clip.mp4", new byte[2048]);
      // The callbacks are nested, so the three lines arrive in order, and each caching call starts
      // only after the previous one has answered; every callback takes the error first, which is
      // null on success.
      using (var page = Load(@"
        IXRIVIA.CEF.CacheUriAsync('" + uri + @"', function (error, item) {
          console.log('uri ' + error + ' ' + (item.Id === '" + uri + @"') + ' ' + IXRIVIA.CEF.IsUriCached('" + uri + @"'));
          IXRIVIA.CEF.CacheVideoAsync('" + asset + @"', function (error, item) {
            console.log('asset ' + error + ' ' + IXRIVIA.CEF.IsVideoCached('" + asset + @"') + ' ' + IXRIVIA.CEF.GetVideoRealPath('" + asset + @"'));
            IXRIVIA.CEF.CacheUriAsync('not a uri', function (error) { console.log('bad uri ' + error.ExceptionName); });
          });
        });"))
      {
        Assert.Equal("uri null true true", page.Next());
        var line = page.Next();
        Assert.StartsWith("asset null true ", line);
        // The reported real path must be a local file that holds the 2048 served bytes.
        Assert.Equal(2048, new FileInfo(line.Substring("asset null true ".Length)).Length);
        // A malformed URI reaches the callback as an error object that names the exception type.
        Assert.Equal("bad uri UriFormatException", page.Next());
      }

      // With a random asset id the download is expected to fail with HttpRequestException, and the
      // callback gets no item, which JavaScript prints as undefined.
      using (var page = Load(@"
        IXRIVIA.CEF.CacheVideoAsync('" + Guid.NewGuid() + @"', function (error, item) { console.log('unknown asset ' + error.ExceptionName + ' ' + item); });"))
      {
        Assert.Equal("unknown asset HttpRequestException undefined", page.Next());
      }
    }

    [Fact]
    public void VlcPlaysALocalFileWithItsEventsReachingThePage()
    {
      // A minimal raw video file: a text header that declares 32x16 pixels at 25 frames per
      // second, followed by 50 frames.
      var media = Path.Combine(_fx.Folder, "clip.y4m");
      using (var file = File.Create(media))
      {
        var header = System.Text.Encoding.ASCII.GetBytes("YUV4MPEG2 W32 H16 F25:1 Ip A1:1 C420jpeg\n");
        file.Write(header, 0, header.Length);
        for (int i = 0; i < 50; i++)
        {
          // Each frame is a FRAME line plus 32*16*3/2 = 768 bytes, the 4:2:0 size of a 32x16
          // picture; frame i is filled with the byte i*4, which is at most 196, so the frames
          // differ.
          var frame = System.Text.Encoding.ASCII.GetBytes("FRAME\n").Concat(Enumerable.Repeat((byte)(i * 4), 32 * 16 * 3 / 2)).ToArray();
          file.Write(frame, 0, frame.Length);
        }
      }

      // The playing flag lets only the first Playing event run the volume-then-destroy chain;
      // without it, a later Playing event would log a second line.
      using (var page = Load(@"
        var id = IXRIVIA.Vlc.CreateVlcControl('file://" + media + @"', 0, 0, 32, 16, null, null, null, false);
        var playing = false;
        IXRIVIA.Vlc.RegisterVlcControlListener(id, function (event) {
          if (event.type !== 'Playing' || playing) return;
          playing = true;
          console.log('playing ' + event.controlId + ' ' + IXRIVIA.Vlc.DoesVlcControlExist(id));
          IXRIVIA.Vlc.SetControlVolumeAsync(id, 30, function () {
            IXRIVIA.Vlc.DestroyVlcControlAsync(id, function () { console.log('destroyed ' + IXRIVIA.Vlc.DoesVlcControlExist(id)); });
          });
        });
        IXRIVIA.Vlc.PlayVlcControlAsync(id);"))
      {
        // The control id is only checked to be numeric, since its value is not fixed.
        Assert.Matches("^playing [0-9]+ true$", page.Next());
        // After the destroy callback fires, DoesVlcControlExist must report false.
        Assert.Equal("destroyed false", page.Next());
      }
    }

    [Fact]
    public void WatchdogRpcDeviceInfoAndHostAnswerThePage()
    {
      // Three of the five lines come from callbacks whose order is not fixed, so the lines are
      // collected and checked as a set.
      using (var page = Load(@"
        IXRIVIA.Watchdog.ConfigureBlankScreenWatchdogAsync(true, 77, 3, false, function (error) { console.log('watchdog ' + error); });
        IXRIVIA.Rpc.InvokeMethodAsyncWithCallbacks('TestPlugin.Echo', ['x'], function () { console.log('rpc answered'); }, function (error) { console.log('rpc ' + error); });
        IXRIVIA.DeviceInfo.GetDeviceInfoAsync(function (info) { console.log('device ' + ('computer' in info) + ' ' + ('operatingSystem' in info)); });
        console.log('host ' + typeof IXRIVIA.Host.SetScreenResolution(640, 480, 60, 32, 'NoSuchOrientation'));
        console.log('diagnostics ' + (IXRIVIA.Diagnostics === null));"))
      {
        // Exactly five lines are taken; if one is missing, Next fails when its timeout runs out.
        var lines = Enumerable.Range(0, 5).Select(i => page.Next()).ToList();
        // SetScreenResolution must still return a boolean when it is given an unknown orientation
        // name.
        Assert.Contains("host boolean", lines);
        Assert.Contains("diagnostics true", lines);
        Assert.Contains("watchdog null", lines);
        // With no RPC service connected, the error callback receives this message.
        Assert.Contains("rpc RPC service not connected", lines);
        Assert.Contains("device true true", lines);
        // The watchdog call must also go out as a ConfigureBlankScreenWatchdogCommand that carries
        // 77 as MinimumVariance.
        Assert.Equal(77, _fx.WaitFor<ConfigureBlankScreenWatchdogCommand>(c => c.MinimumVariance == 77).MinimumVariance);
      }
    }

    [Fact]
    public void ScriptErrorsAndMissingScriptsReachTheConsole()
    {
      // The script closes its own tag, adds a tag for a missing script, and opens a new tag that
      // Load's closing tag ends.
      using (var page = Load("throw new Error('boom');</script><script src=\"missing.js\"></script><script>console.log('went on');"))
      {
        // The uncaught error reaches the console as "Uncaught Error" followed by its message.
        Assert.Equal("Uncaught Error: boom", page.Next());
        Assert.StartsWith("Failed to load resource: ", page.Next());
        // A later script block still runs after both the error and the failed load.
        Assert.Equal("went on", page.Next());
      }
    }
  }

  /// <summary>
  /// Owns one browser and queues every console message it raises, so that tests read the messages
  /// in arrival order.
  /// </summary>
  internal class PageRun : IDisposable
  {
    /// <summary>
    /// BlockingCollection lets Next wait for a line that arrives on another thread.
    /// </summary>
    private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

    public PageRun()
    {
      Browser = new ChromiumWebBrowser { RequestHandler = new CustomRequestHandler() };
      // The handler is attached in the constructor, before any load, so no message from the page
      // is missed.
      Browser.ConsoleMessage += (s, e) => _lines.Add(e.Message);
    }

    public ChromiumWebBrowser Browser { get; }

    /// <summary>The next line the page logs.</summary>
    public string Next()
    {
      // Next waits up to PresenterFixture.Timeout, so a page that stops logging fails with this
      // message instead of hanging.
      Assert.True(_lines.TryTake(out var line, PresenterFixture.Timeout), "the page logged nothing more");
      return line;
    }

    public void Dispose() => Browser.Dispose();
  }
}
