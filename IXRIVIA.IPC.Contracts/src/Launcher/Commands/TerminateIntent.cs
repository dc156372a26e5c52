/*
 * Flag values for what to terminate; Both equals Signage and Launcher combined.
 */
using System;

namespace IXRIVIA.IPC.Contracts.Launcher.Commands
{
    [Flags]
    public enum TerminateIntent
    {
        Signage  = 1,
        Launcher = 2,
        Both     = 3,
    }
}
