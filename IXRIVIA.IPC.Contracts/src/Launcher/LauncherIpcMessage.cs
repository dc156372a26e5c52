/*
 * Wire envelope: a command id plus its arguments as string pairs keyed by property name.
 */
using System.Collections.Generic;

namespace IXRIVIA.IPC.Contracts.Launcher
{
    public class LauncherIpcMessage
    {
        public LauncherIpcCommand Command { get; set; }
        public Dictionary<string,string> Arguments { get; set; }
    }
}
