using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using CefSharp;
using CefSharp.WinForms;
using IXRIVIA.CEF.Schemes;
using Xunit;

namespace IXRIVIA.Presenter.Tests
{
  [Collection("Presenter")]
  public class SchemeTests
  {
    private readonly PresenterFixture _fx;

    public SchemeTests(PresenterFixture fx)
    {
      _fx = fx;
    }

    private static string Asset(string inner) => "reachasset://" + Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(inner)));

    /// <summary>
    /// Copies a manifest resource of the Presenter assembly into a byte array, for comparison with
    /// what the scheme serves.
    /// </summary>
    private static byte[] Embedded(string name)
    {
      using (var stream = typeof(Main).Assembly.GetManifestResourceStream(name))
      using (var copy = new MemoryStream())
      {
        stream.CopyTo(copy);
        return copy.ToArray();
      }
    }

    [Fact]
    public void ResourceSchemeServesTheStartPages()
    {
      var page = _fx.Fetch("resource://bootstrap.html");
      Assert.Equal(200, page.StatusCode);
      Assert.Equal("text/html", page.MimeType);
      Assert.Contains("IXRIVIA.Application.Ping(location.href)", Encoding.UTF8.GetString(page.Body));

      Assert.Equal(404, _fx.Fetch("resource://no-such-page.html").StatusCode);
    }

    [Fact]
    public void ReachAssetServesEmbeddedAndCachedImages()
    {
      var embedded = _fx.Fetch(Asset("embed://Resources/transparent.cur"));
      Assert.Equal(200, embedded.StatusCode);
      Assert.Equal(Embedded("IXRIVIA.Resources.transparent.cur"), embedded.Body);

      // 3000 bytes whose values wrap every 256.
      var bytes = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
      var url = _fx.AddApiFile("images/cached.png", bytes);
      // Enqueues the download and waits for it, so the image is cached before reachasset is asked
      // for it.
      DownloadManager.DownloadManager.Instance.EnqueueDownload(new Uri(url)).Task.Wait(PresenterFixture.Timeout);

      var cached = _fx.Fetch(Asset("image://" + url));
      Assert.Equal(200, cached.StatusCode);
      Assert.Equal("image/png", cached.MimeType);
      Assert.Equal(bytes, cached.Body);
    }

    [Fact]
    public void ReachAssetMissAnswers404AndQueuesTheDownload()
    {
      var bytes = Encoding.ASCII.GetBytes("not cached yet");
      var url = _fx.AddApiFile("images/missing.jpg", bytes);

      // The first request misses and answers 404. The test then polls until the download that the
      // miss queued has landed.
      Assert.Equal(404, _fx.Fetch(Asset("image://" + url)).StatusCode);

      var deadline = DateTime.UtcNow + PresenterFixture.Timeout;
      while (!CachedNow(url) && DateTime.UtcNow < deadline)
        Thread.Sleep(100);
      Assert.Equal(bytes, _fx.Fetch(Asset("image://" + url)).Body);

      Assert.Equal(400, _fx.Fetch(Asset("video://" + url)).StatusCode);
      // the source type is shown as text on the error page
      var invalid = _fx.Fetch(Asset("x<y://" + url));
      Assert.Equal(400, invalid.StatusCode);
      Assert.Contains("invalid source type `x&lt;y`", Encoding.UTF8.GetString(invalid.Body));
    }

    /// <summary>
    /// GetCachedDownload throws when the URL is not cached, so any exception counts as not yet
    /// cached.
    /// </summary>
    private static bool CachedNow(string url)
    {
      try
      {
        DownloadManager.DownloadManager.Instance.GetCachedDownload(new Uri(url));
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    [Fact]
    public void AssetDomainServesAllowListedFilesWithRanges()
    {
      var path = Path.Combine(_fx.Allowed, "clip.mp4");
      // Each value is i*7 wrapped to a byte, so the range checks compare real content offset by
      // offset.
      var bytes = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
      File.WriteAllBytes(path, bytes);
      // The asset domain takes the absolute file path as its URL path.
      var url = "https://asset.ixrivia.local/" + path;

      var whole = _fx.Fetch(url);
      Assert.Equal(200, whole.StatusCode);
      Assert.Equal("video/mp4", whole.MimeType);
      Assert.Equal("bytes", whole.Headers["Accept-Ranges"]);
      Assert.Equal(bytes, whole.Body);

      var tail = _fx.Fetch(url, range: "bytes=100-");
      Assert.Equal(206, tail.StatusCode);
      Assert.Equal("bytes 100-999/1000", tail.Headers["Content-Range"]);
      Assert.Equal(bytes.Skip(100).ToArray(), tail.Body);

      // the answer runs to the end the header asks for, or to the end of the file
      var middle = _fx.Fetch(url, range: "bytes=10-19");
      Assert.Equal("bytes 10-19/1000", middle.Headers["Content-Range"]);
      Assert.Equal("10", middle.Headers["Content-Length"]);
      Assert.Equal(bytes.Skip(10).Take(10).ToArray(), middle.Body);
      var beyond = _fx.Fetch(url, range: "bytes=990-1999");
      Assert.Equal("bytes 990-999/1000", beyond.Headers["Content-Range"]);
      Assert.Equal(bytes.Skip(990).ToArray(), beyond.Body);

      // A range whose start lies after its end yields 416.
      Assert.Equal(416, _fx.Fetch(url, range: "bytes=500-100").StatusCode);

      // a later, smaller output takes only what it can hold
      using (IResourceHandler handler = new AcceptRangeResourceHandler(path))
      {
        // Opens the handler directly to call Read with output streams of chosen sizes. first
        // records how many bytes the 100-byte stream took.
        handler.Open(new Request { Url = url }, out _, null);
        var large = new MemoryStream(new byte[100], 0, 100, true);
        Assert.True(handler.Read(large, out var first, new CefSharp.WinForms.Callback()));
        var small = new MemoryStream(new byte[10], 0, 10, true);
        Assert.True(handler.Read(small, out var second, new CefSharp.WinForms.Callback()));
        Assert.Equal(10, second);
        // The second read carries on where the first stopped and fills only the 10 bytes the
        // smaller stream can hold.
        Assert.Equal(bytes.Skip(first).Take(10).ToArray(), small.ToArray());
      }
    }

    [Fact]
    public void AssetDomainKeepsToTheAllowList()
    {
      // A file in the fixture folder but outside the allowed folder.
      var outside = Path.Combine(_fx.Folder, "outside.txt");
      File.WriteAllText(outside, "secret");

      Assert.Equal(403, _fx.Fetch("https://asset.ixrivia.local/" + outside).StatusCode);
      Assert.Equal(404, _fx.Fetch("https://asset.ixrivia.local/" + Path.Combine(_fx.Allowed, "none.txt")).StatusCode);
      // dot segments are resolved before the handler sees the path
      Assert.Equal(403, _fx.Fetch("https://asset.ixrivia.local/" + _fx.Allowed + "/../outside.txt").StatusCode);

      // A POST outside the allow list is refused and writes nothing. Other methods, such as
      // DELETE, answer 405.
      Assert.Equal(403, _fx.Fetch("https://asset.ixrivia.local/" + Path.Combine(_fx.Folder, "posted.txt"), "POST", body: new byte[] { 1 }).StatusCode);
      Assert.False(File.Exists(Path.Combine(_fx.Folder, "posted.txt")));
      Assert.Equal(405, _fx.Fetch("https://asset.ixrivia.local/" + outside, "DELETE").StatusCode);
    }

    [Fact]
    public void AssetDomainPostWritesTheFile()
    {
      var path = Path.Combine(_fx.Allowed, "written.json");
      var posted = _fx.Fetch("https://asset.ixrivia.local/" + path, "POST", body: Encoding.UTF8.GetBytes("{\"a\":1}"));

      Assert.Equal(200, posted.StatusCode);
      // The body may start with a UTF-8 byte order mark, which is trimmed before comparing.
      Assert.Equal("OK", Encoding.UTF8.GetString(posted.Body).TrimStart('\uFEFF'));
      Assert.Equal("{\"a\":1}", File.ReadAllText(path));

      // A POST without a body is rejected with 400.
      Assert.Equal(400, _fx.Fetch("https://asset.ixrivia.local/" + path, "POST").StatusCode);
    }
  }
}
