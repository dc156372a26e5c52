using System.Runtime.InteropServices;

namespace IXRIVIA.Launcher.Native
{
    internal class Win32Native
    {
        /// <summary>
        /// -1 attaches to the console of the parent process. Returns false when there is none.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool AttachConsole(int dwProcessId);
    }
}
