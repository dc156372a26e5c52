using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IXRIVIA.Helpers;
using Xunit;

namespace IXRIVIA.Presenter.Tests
{
  /// <summary>A global hot key pressed on the display, as a user presses it, reaches the Presenter's hot key event.</summary>
  [Collection("Presenter")]
  public class HotKeyTests
  {
    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool isPress, IntPtr delay);

    [DllImport("libX11.so.6")] private static extern int XGetInputFocus(IntPtr display, out IntPtr window, out int revertTo);
    [DllImport("libX11.so.6")] private static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);

    /// <summary>Presses the keys (X key symbols) in order and releases them in the same order, as xdotool does,
    /// through the X test extension.</summary>
    private static void Press(params int[] keysyms)
    {
      var display = XOpenDisplay(IntPtr.Zero);
      foreach (var keysym in keysyms)
        XTestFakeKeyEvent(display, XKeysymToKeycode(display, (IntPtr)keysym), true, IntPtr.Zero);
      foreach (var keysym in keysyms)
        XTestFakeKeyEvent(display, XKeysymToKeycode(display, (IntPtr)keysym), false, IntPtr.Zero);
      XCloseDisplay(display);
    }

    [Fact]
    public void RegisteredHotKeyPressedOnTheDisplayRaisesTheEventAndTypingGoesOn()
    {
      // a focused window, as the PIN pad is after a hot key: it must see the modifiers released
      var typed = new BlockingCollection<char>();
      var shown = new TaskCompletionSource<Form>();
      var ui = new Thread(() =>
      {
        var form = new Form { Text = "hot key test" };
        form.KeyPress += (s, e) => typed.Add(e.KeyChar);
        form.Shown += (s, e) => shown.TrySetResult(form);
        Application.Run(form);
      }) { IsBackground = true };
      ui.SetApartmentState(ApartmentState.STA);
      ui.Start();
      Assert.True(shown.Task.Wait(PresenterFixture.Timeout), "no window");
      var window = shown.Task.Result;
      var handle = (IntPtr)window.Invoke(new Func<IntPtr>(() => window.Handle));
      var display = XOpenDisplay(IntPtr.Zero);
      var deadline = DateTime.UtcNow + PresenterFixture.Timeout;
      IntPtr focused;
      do
      {
        XSetInputFocus(display, handle, 2, IntPtr.Zero); // RevertToParent, CurrentTime
        Thread.Sleep(100);
        XGetInputFocus(display, out focused, out _);
      } while (focused != handle && DateTime.UtcNow < deadline);
      XCloseDisplay(display);
      Press('2'); // the window takes typing
      Assert.True(typed.TryTake(out var digit, PresenterFixture.Timeout) && digit == '2', "the window takes no typing");

      // a combination the kiosk window leaves alone, so only this test acts on it
      var pressed = new TaskCompletionSource<HotKeyEventArgs>();
      EventHandler<HotKeyEventArgs> handler = (s, e) => pressed.TrySetResult(e);
      HotKeyManager.HotKeyPressed += handler;
      var id = HotKeyManager.Instance.RegisterHotKey(Keys.K, KeyModifiers.Control | KeyModifiers.Alt);
      try
      {
        Press(0xffe3, 0xffe9, 'k'); // Control_L, Alt_L, k
        Assert.True(pressed.Task.Wait(PresenterFixture.Timeout), "no hot key event");
        Assert.Equal(Keys.K, pressed.Task.Result.Key);
        Assert.Equal(KeyModifiers.Control | KeyModifiers.Alt, pressed.Task.Result.Modifiers);

        Press('1');
        Assert.True(typed.TryTake(out digit, PresenterFixture.Timeout), "the typed digit did not reach the focused window");
        Assert.Equal('1', digit);
      }
      finally
      {
        HotKeyManager.HotKeyPressed -= handler;
        HotKeyManager.Instance.UnregisterHotKey(id);
        window.Invoke(new Action(window.Close));
      }
    }
  }
}
