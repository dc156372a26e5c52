/*
 * With nullable annotations on, declares an internal ISpanFormattable in namespace System that
 * adds a span-based TryFormat to IFormattable.
 */
#nullable enable

using System.ComponentModel;


namespace System;


[Description("https://learn.microsoft.com/en-us/dotnet/api/system.ispanformattable")]
internal interface ISpanFormattable : IFormattable
{
    bool TryFormat(Span<char> destination, out int charsWritten, ReadOnlySpan<char> format, IFormatProvider? provider);
}
