using System;
using System.Reflection;
using System.Threading.Tasks;
using CefSharp;
using IXRIVIA.CEF;
using LibVLCSharp.Shared;
using Xunit;

namespace IXRIVIA.Presenter.Tests
{
  /// <summary>A page's listeners on a VLC control (<see cref="VlcMediaPlayer"/>) while the player raises its events.</summary>
  public class VlcListenerTests
  {
    /// <summary>A page function that, when called, registers another one from the browser's side.</summary>
    private class RegisteringCallback : IJavascriptCallback
    {
      private readonly Action _register;

      public RegisteringCallback(Action register) => _register = register;
      public bool CanExecute => true;
      public bool IsDisposed => false;
      public void Dispose() { }

      public Task<JavascriptResponse> ExecuteAsync(params object[] parms)
      {
        // the browser's thread registers while this event is still being handed out
        Task.Run(_register).Wait(500);
        return Task.FromResult(new JavascriptResponse { Success = true });
      }
    }

    [Fact]
    public void AListenerRegisteredDuringAnEventGetsTheNextOne()
    {
      LibVLCSharp.Shared.Core.Initialize();
      using (var vlc = new LibVLC())
      using (var mediaPlayer = new MediaPlayer(vlc))
      using (var player = new VlcMediaPlayer(7, mediaPlayer, vlc))
      {
        var late = new RecordingCallback();
        player.RegisterVlcControlListener(new RegisteringCallback(() => player.RegisterVlcControlListener(late)));
        var emit = typeof(VlcMediaPlayer).GetMethod("EmitEventForPlayer", BindingFlags.NonPublic | BindingFlags.Instance);

        emit.Invoke(player, new object[] { new { controlId = 7, type = "Playing" } });
        // the registration lands once that event is handed out; a later event reaches the listener
        var deadline = DateTime.UtcNow + PresenterFixture.Timeout;
        while (!late.Called.Wait(100) && DateTime.UtcNow < deadline)
          emit.Invoke(player, new object[] { new { controlId = 7, type = "Stopped" } });

        Assert.True(late.Called.IsCompleted);
      }
    }
  }
}
