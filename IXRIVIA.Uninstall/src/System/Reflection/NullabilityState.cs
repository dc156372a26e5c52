/*
 * Three-valued nullability result: unknown, known non-null, or known nullable.
 */
using System;
using System.Runtime.CompilerServices;

namespace System.Reflection
{
    internal enum NullabilityState
    {
        Unknown,
        NotNull,
        Nullable
    }
}
