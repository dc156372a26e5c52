/*
 * Provides process-wide hot keys through a hidden window that lives on its own background
 * message-loop thread. The private constructor starts that thread, and the window's constructor
 * publishes itself and its handle to the manager and then signals _windowReadyEvent, which
 * RegisterHotKey waits on. Registration and unregistration are marshalled onto the window's thread
 * with Invoke. WM_HOTKEY messages arriving there are decoded into HotKeyEventArgs and raised
 * through the static HotKeyPressed event, and Shutdown closes the window, which ends the loop.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using IXRIVIA.Helpers;
using IXRIVIA.Native;

namespace IXRIVIA.Helpers
{
    public class HotKeyEventArgs : EventArgs
    {
        public readonly Keys Key;
        public readonly KeyModifiers Modifiers;

        public HotKeyEventArgs(Keys key, KeyModifiers modifiers)
        {
            Key = key;
            Modifiers = modifiers;
        }

        /// <summary>
        /// Decodes a WM_HOTKEY lParam, whose high word is the virtual key and low word the
        /// modifiers; for example 0x00410002 gives Key 0x41 (Keys.A) and Modifiers 2.
        /// </summary>
        public HotKeyEventArgs(IntPtr hotKeyParam)
        {
            var param = (uint)hotKeyParam.ToInt64();
            Key = (Keys)((param & 0xffff0000) >> 16);
            Modifiers = (KeyModifiers)(param & 0x0000ffff);
        }
    }

    public class HotKeyManager
    {
        public static event EventHandler<HotKeyEventArgs> HotKeyPressed;

        private volatile MessageWindow _wnd;
        private volatile IntPtr _hwnd;
        private readonly ManualResetEvent _windowReadyEvent = new ManualResetEvent(false);
        private readonly ILogger _logger = LogManager.Factory.CreateLogger<HotKeyManager>();

        private static readonly HotKeyManager _instance = new HotKeyManager();

        public static HotKeyManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Static counter shared by all registrations; the first id handed out is 1.
        /// </summary>
        private static int _id = 0;

        public int RegisterHotKey(Keys key, KeyModifiers modifiers)
        {
            var registrationId = Interlocked.Increment(ref _id);
            _logger.LogInformation($"RegisterHotKeys[{registrationId}]; key={key}, modifiers={modifiers}");
            // Blocks until the message-loop thread has created the window, so that _wnd and _hwnd
            // are set.
            _windowReadyEvent.WaitOne();
            // Invoke runs the Win32 call on the window's thread and waits for it to finish.
            _wnd.Invoke(new RegisterHotKeyDelegate(RegisterHotKeyInternal), _hwnd, registrationId, (uint)modifiers, (uint)key);
            return registrationId;
        }

        public void UnregisterHotKey(int id)
        {
            _logger.LogInformation($"UnregisterHotKey[{id}]");
            _wnd.Invoke(new UnregisterHotKeyDelegate(UnregisterHotKeyInternal), _hwnd, id);
        }

        private class MessageWindow : Form
        {
            private readonly HotKeyManager _manager;
            private const int WM_HOTKEY = 0x0312;

            public MessageWindow(HotKeyManager manager)
            {
                _manager = manager;
                _manager._wnd = this;
                // Reading Handle creates the window handle here, before the ready event is set.
                _manager._hwnd = Handle;
                _manager._windowReadyEvent.Set();
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_HOTKEY)
                {
                    HotKeyEventArgs e = new HotKeyEventArgs(m.LParam);
                    _manager.OnHotKeyPressed(e);
                }

                base.WndProc(ref m);
            }

            protected override void SetVisibleCore(bool value)
            {
                // Ensure the window never becomes visible
                base.SetVisibleCore(false);
            }
        }

        public void Shutdown()
        {
            _logger.LogInformation("shutting down HotKeyManager");
            // Runs on the window's thread, where closing the window ends Application.Run; nothing
            // happens if the window was never created.
            _wnd?.Invoke((Action)(() =>
            {
                _wnd.Close();
                _wnd = null;
            }));
        }

        private delegate void RegisterHotKeyDelegate(IntPtr hwnd, int id, uint modifiers, uint key);

        private static void RegisterHotKeyInternal(IntPtr hwnd, int id, uint modifiers, uint key)
        {
            Win32Native.RegisterHotKey(hwnd, id, modifiers, key);
        }

        private delegate void UnregisterHotKeyDelegate(IntPtr hwnd, int id);

        private void UnregisterHotKeyInternal(IntPtr hwnd, int id)
        {
            Win32Native.UnregisterHotKey(_hwnd, id);
        }

        private void OnHotKeyPressed(HotKeyEventArgs e)
        {
            _logger.LogInformation($"OnHotKeyPressed; Key={e.Key}, Modifiers={e.Modifiers}");
            // Raised on the message-loop thread with a null sender.
            HotKeyPressed?.Invoke(null, e);
        }

        private HotKeyManager()
        {
            // A background thread, so it does not keep the process alive; Application.Run shows
            // the form, which SetVisibleCore keeps hidden.
            Thread messageLoopThread = new Thread(() => Application.Run(new MessageWindow(this)))
            {
                Name = "MessageLoopThread",
                IsBackground = true
            };

            messageLoopThread.Start();
        }
    }
}
