/*
 * Bit flags for key modifiers, combined with OR; for example, Control | Shift gives 6.
 */
using System;


namespace IXRIVIA.Helpers
{
    [Flags]
    public enum KeyModifiers
    {
        Alt = 1,
        Control = 2,
        Shift = 4,
        Windows = 8,

        NoRepeat = 0x4000,   // 16384
    }

}
