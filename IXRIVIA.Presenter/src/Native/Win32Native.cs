/*
 * Win32 declarations for kernel32 and user32: error mode, sleep and display state, time zone,
 * window position, foreground, hot keys and window enumeration. Two managed wrappers sit on top.
 * GetOpenWindows lists visible titled top-level windows, and GetCurrentTimezone returns the native
 * time-zone structure. Enum values and struct layouts mirror the native definitions, so field
 * order, types and sizes must not change or marshaling breaks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace IXRIVIA.Native
{
    internal static class Win32Native
    {
        /// <summary>
        /// Flags values combine with |; SYSTEM_DEFAULT (0) suppresses nothing.
        /// </summary>
        [Flags]
        public enum ErrorModes : uint
        {
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000,
        }

        /// <summary>
        /// With ES_CONTINUOUS the requested state lasts until the next call. ES_CONTINUOUS alone
        /// clears the display and system requirements.
        /// </summary>
        [Flags]
        public enum EXECUTION_STATE : uint
        {
            ES_AWAYMODE_REQUIRED = 0x00000040,
            ES_CONTINUOUS = 0x80000000,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_SYSTEM_REQUIRED = 0x00000001,
        }

        /// <summary>
        /// Sequential ints in left, top, right, bottom order match the native RECT that
        /// GetWindowRect fills by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// Eight 16-bit fields in native order; reordering them would misplace every value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }

        /// <summary>
        /// ByValTStr with SizeConst 32 and a Unicode charset marshals each name as an inline
        /// 32-WCHAR array, as in the native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct TIME_ZONE_INFORMATION
        {
            /// <summary>
            /// Minutes to add to local time to get UTC; a zone at UTC+2 reports -120.
            /// </summary>
            public int Bias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string StandardName;
            public SYSTEMTIME StandardDate;
            public int StandardBias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DaylightName;
            public SYSTEMTIME DaylightDate;
            public int DaylightBias;
        }

        /// <summary>
        /// The special insert-after value -1 puts a window above all non-topmost windows.
        /// </summary>
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        public const uint SWP_NOSIZE = 0x0001;
        public const uint SWP_NOMOVE = 0x0002;
        /// <summary>
        /// NOMOVE | NOSIZE = 0x0003, so SetWindowPos changes only the z-order and ignores X, Y, cx
        /// and cy.
        /// </summary>
        public const uint TOPMOST_FLAGS = SWP_NOMOVE | SWP_NOSIZE;

        public const int SW_HIDE = 0;

        /// <summary>
        /// Returning true continues the enumeration; returning false stops it.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("kernel32.dll")]
        public static extern ErrorModes SetErrorMode(ErrorModes uMode);

        /// <summary>
        /// Returns the previous state, or 0 on failure, with the error code available through
        /// SetLastError.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetTimeZoneInformation(out TIME_ZONE_INFORMATION lpTimeZoneInformation);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, ref Rect lpRect);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        /// <summary>
        /// The visible, titled top-level windows other than the shell's, by handle, with their titles.
        /// </summary>
        public static IDictionary<IntPtr, string> GetOpenWindows()
        {
            // The shell's desktop window is excluded from the result.
            var shellWindow = GetShellWindow();
            var windows = new Dictionary<IntPtr, string>();

            // EnumWindows calls the lambda synchronously, so the delegate stays alive for the
            // whole call and the dictionary is complete when it returns.
            EnumWindows((hWnd, lParam) =>
            {
                if (hWnd == shellWindow || !IsWindowVisible(hWnd))
                    return true;

                var length = GetWindowTextLength(hWnd);
                // Untitled windows are skipped, so every entry has a non-empty title.
                if (length == 0)
                    return true;

                // One extra slot for the terminating null: a 4-character title "Main" gives
                // capacity 5, and GetWindowText copies at most capacity − 1 characters.
                var builder = new StringBuilder(length + 1);
                GetWindowText(hWnd, builder, builder.Capacity);
                // The indexer assigns rather than adds, so a repeated handle overwrites its entry
                // instead of throwing.
                windows[hWnd] = builder.ToString();
                return true;
            }, IntPtr.Zero);

            return windows;
        }

        public static TIME_ZONE_INFORMATION GetCurrentTimezone()
        {
            // The return value is discarded; callers get only the filled structure.
            GetTimeZoneInformation(out var timeZoneInformation);
            return timeZoneInformation;
        }
    }
}
