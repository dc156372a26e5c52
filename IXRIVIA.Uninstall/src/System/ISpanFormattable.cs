using System.ComponentModel;

namespace System;

/// <summary>Provides functionality to format the value of an object into a character span as specified in a read-only <see cref="T:System.ReadOnlySpan`1" />.</summary>
[Description("https://learn.microsoft.com/en-us/dotnet/api/system.ispanformattable")]
internal interface ISpanFormattable : IFormattable
{
    /// <summary>
    /// Returns false when destination is too small; charsWritten then is not a usable length.
    /// </summary>
    bool TryFormat(Span<char> destination, out int charsWritten, ReadOnlySpan<char> format, IFormatProvider provider);
}
