/*
 * Bit flags choosing which window-control behaviours are on; All ORs the three bits to 7, and None
 * is 0.
 */
using System;


namespace IXRIVIA.Configuration
{
    [Flags]
    internal enum AggressiveTopMostFlags
    {
        ManageForegroundWindow = 1,
        ManageTopMostOrder = 2,
        HideNonSignageWindows = 4,

        All = ManageForegroundWindow | ManageTopMostOrder | HideNonSignageWindows,
        None = 0,
    }
}
