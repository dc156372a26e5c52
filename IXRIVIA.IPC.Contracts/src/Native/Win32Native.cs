/*
 * Win32 interop used by the WM_COPYDATA transport. It provides the message constant,
 * sequential-layout structs matching the native CHANGEFILTERSTRUCT and COPYDATASTRUCT, user32
 * imports for finding windows, sending messages and relaxing the message filter, and helpers that
 * move structs and ANSI strings to and from unmanaged memory.
 */
using System;
using System.Runtime.InteropServices;

namespace IXRIVIA.IPC.Contracts.Native
{
    public class Win32Native
    {
        #region Unmanaged Code
        public const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// Sequential layout keeps field order identical to the native struct that
        /// ChangeWindowMessageFilterEx reads and fills in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CHANGEFILTERSTRUCT
        {
            public uint size;
            public MessageFilterInfo info;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int    cbData;
            public IntPtr lpData;
        }

        public enum MessageFilterInfo : uint
        {
            None              = 0,
            AlreadyAllowed    = 1,
            AlreadyDisAllowed = 2,
            AllowedHigher     = 3
        }

        public enum ChangeWindowMessageFilterExAction : uint
        {
            Reset    = 0,
            Allow    = 1,
            DisAllow = 2
        }

        /// <summary>
        /// SendMessage blocks until the target window procedure returns, and hands back its result.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32", EntryPoint = "RegisterWindowMessage")]
        public static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// changeInfo.size must be set to the struct size before the call; on success info reports
        /// the filter's prior state.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ChangeWindowMessageFilterEx(IntPtr hWnd, uint msg, ChangeWindowMessageFilterExAction action, ref CHANGEFILTERSTRUCT changeInfo);

        /// <summary>
        /// Allocates HGlobal memory sized to T and copies param into it. The caller owns the block
        /// and releases it with IntPtrFree.
        /// </summary>
        public static IntPtr IntPtrAlloc<T>(T param)
        {
            IntPtr retval = Marshal.AllocHGlobal(Marshal.SizeOf(param));
            Marshal.StructureToPtr(param, retval, false);
            return retval;
        }

        /// <summary>
        /// Zeroing the pointer after freeing makes a second call throw instead of freeing the same
        /// block twice.
        /// </summary>
        public static void IntPtrFree(ref IntPtr preAllocated)
        {
            if (IntPtr.Zero == preAllocated)
                throw (new InvalidOperationException("IntPtr is already 0"));

            Marshal.FreeHGlobal(preAllocated);
            preAllocated = IntPtr.Zero;
        }

        public static T GetStruct<T>(IntPtr param)
        {
            return (T) Marshal.PtrToStructure(param, typeof(T));
        }

        /// <summary>
        /// The returned HGlobal ANSI copy must be freed by the caller.
        /// </summary>
        public static IntPtr StringToIntPtr(string data)
        {
            return Marshal.StringToHGlobalAnsi(data);
        }

        public static string IntPtrToString(IntPtr data)
        {
            return Marshal.PtrToStringAnsi(data);
        }
        #endregion
    }
}
