/*
 * Tests against the Presenter started by PresenterFixture. The JavaScript facade must hand out
 * each page object, the request handler must copy the signage configuration into the named value
 * cache, the browser must keep its web security and refuse certificate errors, and TcpProxy must
 * forward the remote debugging port. TaskTimeouts bounds awaited tasks by
 * PresenterFixture.Timeout, so a stuck socket fails the test instead of hanging it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.WinForms;
using IXRIVIA.NetProxy;
using Xunit;

namespace IXRIVIA.Presenter.Tests
{
  [Collection("Presenter")]
  public class FacadeTests
  {
    private readonly PresenterFixture _fx;

    public FacadeTests(PresenterFixture fx)
    {
      _fx = fx;
    }

    [Fact]
    public void FacadeReachesEachPageObject()
    {
      // Constructing the facade sets the static MainForm that the page objects share.
      var facade = new IxriviaJavaScriptFacade(_fx.ProgramMain, null);

      Assert.Same(_fx.ProgramMain, IxriviaJavaScriptFacade.MainForm);
      Assert.Same(_fx.ProgramMain, facade.Vlc.MainForm);
      Assert.False(facade.CEF.IsUriCached(_fx.Server.BaseUrl + "/files/never.png"));
      Assert.Contains("faFiles", facade.Application.GetListOfRootStorageFiles());
      Assert.False(facade.Vlc.DoesVlcControlExist(12345));
      Assert.NotNull(facade.DeviceInfo.GetDeviceInfoAsyncInternal().Result);
      Assert.Same(CEF.Watchdog.Instance, facade.Watchdog);
      // A zero wait returns at once, and with no RPC peer connected it reports false.
      Assert.False(facade.Rpc.WaitUntilConnected(0));
      Assert.Same(CEF.Host.Instance, facade.Host);
      // the diagnostics object is there only where the read-only key cef_enable_diagnostics_object enables it
      Assert.Equal(NamedValueCache.Instance.IsFeatureFlagEnabled("CefEnableDiagnosticsObject"), facade.Diagnostics != null);
    }

    [Fact]
    public void RequestHandlerCopiesTheSignageConfiguration()
    {
      // A new GUID in the body ensures the cached value can match only if this request copied it.
      var json = "{\"x_resolution\":1920,\"y_resolution\":1080,\"note\":\"" + Guid.NewGuid() + "\"}";
      _fx.AddApiFile("signage/configuration.json", Encoding.UTF8.GetBytes(json));
      var previous = NamedValueCache.Instance.GetValue("signage_configuration");
      try
      {
        var answer = _fx.Fetch(_fx.Server.BaseUrl + "/signage/configuration");

        Assert.Equal(200, answer.StatusCode);
        Assert.Equal(json, Encoding.UTF8.GetString(answer.Body));
        Assert.Equal(json, NamedValueCache.Instance.GetValue("signage_configuration"));
      }
      finally
      {
        // Puts back the previous value, or removes the key if there was none.
        if (previous == null)
          NamedValueCache.Instance.DeleteValue("signage_configuration");
        else
          NamedValueCache.Instance.SetValue("signage_configuration", previous, true);
      }
    }

    /// <summary>
    /// Serves as both the request callback and the certificate info. Allowed stays null until
    /// Continue is called, and Assert.False fails on null, so the handler must answer explicitly
    /// with false.
    /// </summary>
    private class CertificateError : IRequestCallback, ISslInfo
    {
      public bool? Allowed;
      public bool IsDisposed { get; private set; }
      public void Continue(bool allow) => Allowed = allow;
      public void Dispose() => IsDisposed = true;
      public CertStatus CertStatus => CertStatus.AuthorityInvalid;
      public X509Certificate2 X509Certificate => null;
    }

    [Fact]
    public void BrowserKeepsItsWebSecurityAndRefusesCertificateErrors()
    {
      Assert.DoesNotContain("disable-web-security", Cef.Settings.CefCommandLineArgs.Keys);
      Assert.DoesNotContain("allow-running-insecure-content", Cef.Settings.CefCommandLineArgs.Keys);

      // ERR_CERT_AUTHORITY_INVALID, as a self-signed certificate gives
      var error = new CertificateError();
      ((IRequestHandler)new CustomRequestHandler()).OnCertificateError(null, null, (CefErrorCode)(-202), "https://127.0.0.1/", error, error);
      Assert.False(error.Allowed);
    }

    [Fact]
    public async Task TcpProxyForwardsTheRemoteDebuggingPort()
    {
      // the same port, the proxy on every address and the debugger on loopback only
      var port = PresenterFixture.FreePort();
      // The debugger listens on loopback only. ReuseAddress is set so the proxy can bind the same
      // port on all addresses.
      var debugger = new TcpListener(IPAddress.Loopback, port);
      debugger.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
      debugger.Start();
      var proxy = new TcpProxy();
      // Forwarding and listening ports are the same, so the proxy mirrors the debugger's port on
      // every address.
      proxy.Start("127.0.0.1", (ushort)port, (ushort)port, "0.0.0.0");
      try
      {
        // Stands in for the debugger: accepts one connection, reads up to 64 bytes and writes them
        // back.
        var echo = Task.Run(async () =>
        {
          using (var peer = await debugger.AcceptTcpClientAsync())
          {
            var stream = peer.GetStream();
            var buffer = new byte[64];
            var read = await stream.ReadAsync(buffer, 0, buffer.Length);
            await stream.WriteAsync(buffer, 0, read);
          }
        });

        using (var client = new TcpClient())
        {
          // This second loopback address is one the debugger is not bound to. Only the proxy's
          // wildcard listener can accept the connection, and it must forward it to the debugger.
          await client.ConnectAsync(IPAddress.Parse("127.0.0.2"), port);
          var stream = client.GetStream();
          var hello = Encoding.ASCII.GetBytes("GET /json/version");
          await stream.WriteAsync(hello, 0, hello.Length);
          var buffer = new byte[64];
          var read = await stream.ReadAsync(buffer, 0, buffer.Length).WithTimeout();
          Assert.Equal("GET /json/version", Encoding.ASCII.GetString(buffer, 0, read));
        }
        await echo.WithTimeout();
      }
      finally
      {
        // The proxy is stopped before the listener, with a timeout so that a hang in Stop fails
        // the test.
        await proxy.Stop().WithTimeout();
        debugger.Stop();
      }
    }
  }

  internal static class TaskTimeouts
  {
    /// <summary>
    /// Races the task against a delay of PresenterFixture.Timeout. If the delay wins,
    /// TimeoutException is thrown and the task is left running. Otherwise, awaiting the task again
    /// returns its result or rethrows its exception.
    /// </summary>
    public static async Task<T> WithTimeout<T>(this Task<T> task)
    {
      if (await Task.WhenAny(task, Task.Delay(PresenterFixture.Timeout)) != task)
        throw new TimeoutException();
      return await task;
    }

    /// <summary>
    /// The same race for tasks that return no result.
    /// </summary>
    public static async Task WithTimeout(this Task task)
    {
      if (await Task.WhenAny(task, Task.Delay(PresenterFixture.Timeout)) != task)
        throw new TimeoutException();
      await task;
    }
  }
}
