/*
 * Sends JSON messages to a WmCopyReceiver window, found by its title, as WM_COPYDATA. The
 * low-level overload ANSI-encodes the text, points a COPYDATASTRUCT at it and calls SendMessage,
 * then frees both allocations in finally. The typed overload takes the id from
 * SignageWmCopyMessageAttribute and serializes the object with Newtonsoft.Json.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using IXRIVIA.IPC.Contracts.Native;

namespace IXRIVIA.IPC.Contracts.Signage.WmCopy
{
    public class WmCopyTransmitter
    {
        public static int SendMessage(string receiverName, uint messageId, string messageData)
        {
            // FindWindow with a null class name matches on window title alone.
            var winHandle = Win32Native.FindWindow(null, receiverName);

            if (IntPtr.Zero == winHandle)
                throw new ArgumentException($"could not find receiver window '{receiverName}'");

            var sendMessagePtr = IntPtr.Zero;
            var dataPtr = IntPtr.Zero;
            try
            {
                // Copies the string into HGlobal memory as ANSI with a terminating zero.
                dataPtr = Marshal.StringToHGlobalAnsi(messageData);

                // cbData counts the terminator: "{}" gives 2 bytes plus 1, so 3.
                Win32Native.COPYDATASTRUCT copyData = new Win32Native.COPYDATASTRUCT()
                {
                    dwData = new IntPtr(messageId),
                    cbData = System.Text.Encoding.Default.GetByteCount(messageData) + 1,
                    lpData = dataPtr
                };

                // The struct itself also needs unmanaged memory, because lParam must point to it.
                sendMessagePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(copyData));
                Marshal.StructureToPtr(copyData, sendMessagePtr, false);

                // SendMessage blocks until the receiver's WndProc returns, so both buffers stay
                // valid for the whole time the receiver reads them.
                var result = Win32Native.SendMessage(winHandle, Win32Native.WM_COPYDATA, IntPtr.Zero, sendMessagePtr);

                // A nonzero last error becomes a Win32Exception; the buffers are still freed by
                // finally.
                var lastError = Marshal.GetLastWin32Error();
                if (lastError != 0)
                {
                    throw new Win32Exception(lastError);
                }

                // Returns the value the receiver's window procedure left in the message result.
                return result.ToInt32();
            }
            finally
            {
                if (sendMessagePtr != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(sendMessagePtr);
                }

                if (dataPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(dataPtr);
                }
            }            
        }

        /// <summary>
        /// The id comes from the attribute, not the MessageId property. A class without the
        /// attribute throws before anything is sent.
        /// </summary>
        public static int SendMessage(string receiverName, IWmCopyMessage message)
        {
            var messageType = message.GetType();

            var msgAttr = messageType.GetCustomAttribute<SignageWmCopyMessageAttribute>();

            if (msgAttr == null)
                throw new Exception("invalid IWmCopyMessage object; object must have the SignageWmCopyMessageAttribute");

            return SendMessage(receiverName, msgAttr.MessageId, JsonConvert.SerializeObject(message));
        }
    }
}
