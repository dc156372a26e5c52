/*
 * Receives JSON messages over WM_COPYDATA through a hidden one-pixel, fully transparent tool
 * window whose title is the receiver name, the title by which WmCopyTransmitter locates it. Start
 * runs the form on its own STA background thread, builds the id-to-type map, then enters the
 * message loop. It returns once OnLoad has allowed WM_COPYDATA through the message filter. WndProc
 * decodes each message and raises an event on that form thread. Stop clears the typed handler and
 * closes the form on its own thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using IXRIVIA.IPC.Contracts.Native;

namespace IXRIVIA.IPC.Contracts.Signage.WmCopy
{
    public class WmCopyReceiver : Form
    {
        #region Properties
        /// <summary>
        /// Extended style that keeps the window out of the taskbar and Alt+Tab.
        /// </summary>
        const int WS_EX_TOOLWINDOW = 0x80;

        private readonly string _receiverName;
        /// <summary>
        /// Completed by OnLoad; Start awaits it, so Start returns only once the window exists.
        /// </summary>
        private readonly TaskCompletionSource<WmCopyReceiver> _onLoad = new TaskCompletionSource<WmCopyReceiver>();
        /// <summary>
        /// Filled on the form thread before Application.Run and read afterwards only by WndProc on
        /// that same thread.
        /// </summary>
        private readonly Dictionary<uint, Type> _messageTypes = new Dictionary<uint, Type>();

        public event WmCopyMessageReceivedDelegate OnMessageReceived;
        public event UnknownWmCopyMessageReceivedDelegate OnUnknownMessageTypeReceived;
        #endregion

        #region Construction
        public WmCopyReceiver(string receiverName)
        {
            this._receiverName = receiverName;
            this.ShowInTaskbar = false;
            this.Width = 1;
            this.Height = 1;
            this.Opacity = 0;
        }

        /// <summary>
        /// The thread is marked background so it does not keep the process alive. Because of
        /// ConfigureAwait(false), the caller resumes off the form thread.
        /// </summary>
        public async Task<WmCopyReceiver> Start()
        {
            var thread = new Thread(() =>
            {
                BuildMessageTypeCache();

                Application.Run(this);
            });

            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();

            return await _onLoad.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Scans every loaded assembly for tagged message classes. A repeated id throws and names
        /// the class already mapped to it.
        /// </summary>
        private void BuildMessageTypeCache()
        {
            var iWmCopyMessageType = typeof(IWmCopyMessage);

            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(asm => asm.GetTypes()).Where(type => type.IsClass && iWmCopyMessageType.IsAssignableFrom(type)))
            {
                var msgAttr = type.GetCustomAttribute<SignageWmCopyMessageAttribute>();

                if (msgAttr != null)
                {
                    if (_messageTypes.ContainsKey(msgAttr.MessageId))
                    {
                        throw new System.ArgumentException($"WM message type map already contains a type '{_messageTypes[msgAttr.MessageId].Name}' for MessageId {msgAttr.MessageId}");
                    }

                    _messageTypes.Add(msgAttr.MessageId, type);
                }
            }
        }
        #endregion

        #region Form Overrides
        /// <summary>
        /// The caption set here becomes the window title that FindWindow matches on the sending
        /// side.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
             
                cp.ExStyle |= WS_EX_TOOLWINDOW;
                cp.Caption = this._receiverName;

                return cp;
            }
        }
        #endregion

        #region Event Overrides
        /// <summary>
        /// On failure the Win32 error is shown in a message box; either way _onLoad is completed,
        /// so Start still returns.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            var changeFilter = new Win32Native.CHANGEFILTERSTRUCT() { size = (uint)Marshal.SizeOf(typeof(Win32Native.CHANGEFILTERSTRUCT)), info = 0 };

            // Lets WM_COPYDATA through the message filter for this window, so senders running at a
            // lower integrity level can still get to it.
            if (!Win32Native.ChangeWindowMessageFilterEx(this.Handle, Win32Native.WM_COPYDATA, Win32Native.ChangeWindowMessageFilterExAction.Allow, ref changeFilter))
            {
                var error = Marshal.GetLastWin32Error();
                MessageBox.Show($"The error {error} occurred.");
            }
            else
            {
                Console.WriteLine($"info: {changeFilter.info}");
            }

            this._onLoad.SetResult(this);
        }

        /// <summary>
        /// Reports true only while the form is neither disposed nor disposing and is visible.
        /// </summary>
        public bool IsOpen()
        {
            return (!this.IsDisposed && !this.Disposing && this.Visible);
        }

        /// <summary>
        /// Only the typed handler is cleared; OnUnknownMessageTypeReceived keeps its subscribers.
        /// Invoke runs EndForm on the form thread and blocks until it finishes.
        /// </summary>
        public void Stop()
        {
            // Reset event handler
            OnMessageReceived = null;

            this.Invoke(new MethodInvoker(EndForm));
        }

        void EndForm()
        {
            this.Close();
        }

        /// <summary>
        /// dwData carries the message id and lpData an ANSI JSON string of cbData bytes; a trailing
        /// zero is not part of it. Known ids are deserialized into their mapped type. Any other id
        /// is handed to OnUnknownMessageTypeReceived along with the raw JSON.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Win32Native.WM_COPYDATA)
            {
                var messageData = ReceiveData(m);

                // Example: "{}" arrives with cbData 3, is read as "{}\0", and TrimEnd leaves "{}".
                var messageJson = Marshal.PtrToStringAnsi(messageData.lpData, messageData.cbData).TrimEnd('\0');

                // dwData is pointer-sized, so it is narrowed to int and then reinterpreted as
                // uint; an id of 22 comes out as 22.
                if (_messageTypes.TryGetValue((uint)(int)messageData.dwData, out var messageType))
                {
                    // Newtonsoft.Json builds the mapped type. Handlers run synchronously on the
                    // form thread, so the sender stays blocked until they return.
                    OnMessageReceived?.Invoke((IWmCopyMessage)JsonConvert.DeserializeObject(messageJson, messageType));
                }
                else
                {
                    OnUnknownMessageTypeReceived?.Invoke((uint)(int)messageData.dwData, messageJson);
                }                
            }

            // The base procedure still runs for every message, including WM_COPYDATA.
            base.WndProc(ref m);
        }
        #endregion

        #region Static Helpers
        /// <summary>
        /// For any message other than WM_COPYDATA this returns an empty struct. m is passed by
        /// value, so the values assigned to m.Result here never get to the caller.
        /// </summary>
        public static Win32Native.COPYDATASTRUCT ReceiveData(Message m)
        {
            if (m.Msg != Win32Native.WM_COPYDATA)
            {
                return new Win32Native.COPYDATASTRUCT();
            }

            m.Result = new IntPtr(1);

            // GetLParam copies the COPYDATASTRUCT from the sender's lParam into a managed struct.
            Win32Native.COPYDATASTRUCT returnData = (Win32Native.COPYDATASTRUCT) m.GetLParam(typeof(Win32Native.COPYDATASTRUCT));

            m.Result = new IntPtr(0);

            return returnData;
        }

        /// <summary>
        /// Typed messages go to the first delegate; the second receives unmapped ids together with
        /// their raw JSON.
        /// </summary>
        public delegate void WmCopyMessageReceivedDelegate(IWmCopyMessage msg);
        public delegate void UnknownWmCopyMessageReceivedDelegate(uint messageId, string messageData);
        #endregion
    }
}
