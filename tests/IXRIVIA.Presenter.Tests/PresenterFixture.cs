/*
 * Starts the Presenter once for every test in the collection and gives the tests ways to watch and
 * drive it. The constructor creates a temporary folder with an allow-listed subfolder, starts the
 * API server on a free loopback port, and puts its address and the allow list in the in-memory
 * value cache. It then opens a named pipe server that turns each message into a typed command and
 * records it. Next it runs the Presenter's entry point on an STA thread and blocks until the
 * Presenter asks to hide its splash screen. WaitFor reads the recorded commands under the same
 * lock that the pipe handler pulses. Dispose shuts the main form down on its own thread before
 * closing the pipe and the server and deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.WinForms;
using IXRIVIA.DownloadManager.LocalCache;
using IXRIVIA.IPC.Contracts.Launcher;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using IXRIVIA.IPC.NamedPipes;
using Newtonsoft.Json;
using Xunit;

namespace IXRIVIA.Presenter.Tests
{
  /// <summary>
  /// The Presenter as the launcher starts its self test (<c>launch --power-on-self-test --supervisor-pipe-name ...</c>),
  /// run once for all tests: its entry point on a thread of its own, a launcher pipe server that records the commands,
  /// the cloud API stand-in as <c>base_url_api</c>, a temporary asset cache and allow-listed folder.
  /// </summary>
  public class PresenterFixture : IDisposable
  {
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly NamedPipeChannel<LauncherIpcMessage, LauncherIpcResponse> _launcher;
    private readonly List<ILauncherCommand> _commands = new List<ILauncherCommand>();
    private readonly Thread _program;

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "ixpresenter-" + Guid.NewGuid().ToString("N"));
    public string Allowed => Path.Combine(Folder, "allowed");
    public ApiServer.ApiServer Server { get; }
    public Main ProgramMain { get; }
    public int ExitCode { get; private set; } = -1;

    public PresenterFixture()
    {
      Directory.CreateDirectory(Allowed);
      Server = new ApiServer.ApiServer(FreePort(), Path.Combine(Folder, "api"));
      Server.Start();
      // in memory only: the shared store's keys stay as they are
      NamedValueCache.Instance.SetValue("base_url_api", Server.BaseUrl, false);
      NamedValueCache.Instance.SetValue("fs_whitelist", JsonConvert.SerializeObject(new[] { Allowed }), false);

      var pipeName = "ixpresenter-test-" + Guid.NewGuid().ToString("N");
      _launcher = new NamedPipeServer(pipeName, null).AsChannel<LauncherIpcMessage, LauncherIpcResponse>();
      _launcher.OnMessageReceived += (sender, message) =>
      {
        // The message's Command name selects the marshaller that rebuilds the typed command from
        // the envelope; PulseAll under the lock wakes every WaitFor caller so each rescans the
        // list.
        var command = LauncherCommandCache.Instance.Marshallers[message.Data.Command].MarshalFromEnvelope(message.Data);
        lock (_commands)
        {
          _commands.Add(command);
          Monitor.PulseAll(_commands);
        }
      };
      _launcher.Open().Wait();

      var args = new[] { "launch", "--power-on-self-test", "--supervisor-pipe-name", pipeName, "--cache-directory", Path.Combine(Folder, "cef") };
      // The entry point is found by reflection and its return value lands in ExitCode; the thread
      // is STA, as WinForms UI threads require.
      _program = new Thread(() => ExitCode = (int)typeof(Main).Assembly.EntryPoint.Invoke(null, new object[] { args })) { IsBackground = true };
      _program.SetApartmentState(ApartmentState.STA);
      _program.Start();

      // the start takes longest on a loaded machine
      WaitFor<ToggleSplashScreenCommand>(c => c.Hide == true, TimeSpan.FromSeconds(90));
      // Read only after the wait, so the Presenter has reached the point of hiding its splash
      // before the form is taken.
      ProgramMain = IxriviaJavaScriptFacade.MainForm;
      // Swapped after startup so downloads go to this run's folder and not to whatever cache the
      // start set up.
      DownloadManager.DownloadManager.Instance.LocalCache = new JsonLocalCache(Path.Combine(Folder, "cache"));
    }

    /// <summary>The first command of that type, sent or to come, that matches.</summary>
    public T WaitFor<T>(Func<T, bool> match, TimeSpan? timeout = null) where T : ILauncherCommand
    {
      var deadline = DateTime.UtcNow + (timeout ?? Timeout);
      lock (_commands)
      {
        while (true)
        {
          // Commands already recorded are checked first, so a command sent before the call is
          // still found. Monitor.Wait releases the lock until a pulse or the time left runs out,
          // and the loop then scans again; with a 30 s timeout and an unmatching command after 10
          // s, it waits again with about 20 s left.
          var found = _commands.OfType<T>().FirstOrDefault(match);
          if (found != null)
            return found;
          var left = deadline - DateTime.UtcNow;
          if (left <= TimeSpan.Zero)
            throw new TimeoutException($"no {typeof(T).Name} reached the launcher pipe");
          Monitor.Wait(_commands, left);
        }
      }
    }

    /// <summary>A request as the browser makes it, through the request handler and the registered schemes.</summary>
    internal FetchResult Fetch(string url, string method = "GET", string range = null, byte[] body = null, IRequestHandler handler = null)
    {
      // A new browser serves each fetch and is disposed afterwards; without a handler argument,
      // CustomRequestHandler is used, as in the Presenter.
      using (var browser = new ChromiumWebBrowser { RequestHandler = handler ?? new CustomRequestHandler() })
      {
        var request = new Request { Url = Cef.Canonicalize(url), Method = method };
        if (range != null)
          request.Headers["Range"] = range;
        if (body != null)
        {
          request.InitializePostData();
          request.PostData.AddData(body);
        }
        return browser.Fetch(browser.GetBrowser().MainFrame, request, false);
      }
    }

    public string AddApiFile(string relativePath, byte[] bytes)
    {
      // Written under the same "api" folder the server was given in the constructor; for "a/b.mp4"
      // the returned URL is BaseUrl + "/files/a/b.mp4".
      var path = Path.Combine(Folder, "api", relativePath);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllBytes(path, bytes);
      return Server.BaseUrl + "/files/" + relativePath;
    }

    public static int FreePort()
    {
      // Port 0 lets the system choose a free port, and the listener is stopped so the API server
      // can bind it.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      var port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      return port;
    }

    public void Dispose()
    {
      try
      {
        // Shutdown has to run on the form's own thread, hence Invoke; the catch lets the pipe,
        // server and folder cleanup below run even if shutdown or the join throws.
        if (ProgramMain != null && !ProgramMain.IsDisposed)
          ProgramMain.Invoke(new Action(() => ProgramMain.Shutdown("Test")));
        _program.Join(Timeout);
      }
      catch (Exception) { }
      _launcher.Close().Wait(Timeout);
      Server.Dispose();
      try { Directory.Delete(Folder, true); } catch (Exception) { }
    }
  }

  [CollectionDefinition("Presenter")]
  public class PresenterCollection : ICollectionFixture<PresenterFixture>
  {
  }

  /// <summary>A script function handed to a page object, as the browser hands it over.</summary>
  internal class RecordingCallback : IJavascriptCallback
  {
    /// <summary>
    /// Holds only the arguments of the first call, because TrySetResult ignores later ones.
    /// </summary>
    private readonly TaskCompletionSource<object[]> _call = new TaskCompletionSource<object[]>();

    public bool CanExecute => !IsDisposed;
    public bool IsDisposed { get; private set; }
    public Task<object[]> Called => _call.Task;

    public Task<JavascriptResponse> ExecuteAsync(params object[] parms)
    {
      _call.TrySetResult(parms);
      return Task.FromResult(new JavascriptResponse { Success = true });
    }

    public void Dispose() => IsDisposed = true;
  }
}
