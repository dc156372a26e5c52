/*
 * Flags whose bits from 1 to 32 can be ORed; bit 1 marks case-insensitivity, and the rest name
 * match kinds.
 */
using System;


namespace IXRIVIA.Configuration
{
    [Flags]
    internal enum HideWindowExclusionFlags
    {
        CaseInsensitive = 1,


        StartsWith = 2,
        EndsWith = 4,
        Contains = 8,
        Equals = 16,
        Regex = 32,
    }
}
