/*
 * Offers span-based and provider-only TryParse and TryParseExact signatures by forwarding to the
 * string-based DateTimeOffset parsers. Each span argument is copied into a new string with
 * ToString before parsing, so every call allocates. The attributes keep the class out of code
 * coverage and let the debugger step over it. Overloads that take no styles argument pass
 * DateTimeStyles.None, so leading or trailing whitespace and other relaxed forms follow the
 * parser's default rules.
 */
using System;
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Polyfills
{
    [ExcludeFromCodeCoverage]
    [DebuggerNonUserCode]
    internal static class DateTimeOffsetPolyfill
    {
        [Description("https://learn.microsoft.com/en-us/dotnet/api/system.datetimeoffset.tryparse#system-datetimeoffset-tryparse(system-string-system-iformatprovider-system-datetimeoffset@)")]
        public static bool TryParse(string target, IFormatProvider provider, out DateTimeOffset result)
            => DateTimeOffset.TryParse(target, provider, DateTimeStyles.None, out result);

        [Description("https://learn.microsoft.com/en-us/dotnet/api/system.datetimeoffset.tryparse#system-datetimeoffset-tryparse(system-readonlyspan((system-char))-system-iformatprovider-system-datetimeoffset@)")]
        public static bool TryParse(ReadOnlySpan<char> target, IFormatProvider provider, out DateTimeOffset result)
            => DateTimeOffset.TryParse(target.ToString(), provider, DateTimeStyles.None, out result);

        /// <summary>
        /// A null provider makes DateTimeOffset use the current culture's formats.
        /// </summary>
        [Description("https://learn.microsoft.com/en-us/dotnet/api/system.datetimeoffset.tryparse#system-datetimeoffset-tryparse(system-readonlyspan((system-char))-system-datetimeoffset@)")]
        public static bool TryParse(ReadOnlySpan<char> target, out DateTimeOffset result)
            => DateTimeOffset.TryParse(target.ToString(), null, DateTimeStyles.None, out result);

        [Description("https://learn.microsoft.com/en-us/dotnet/api/system.datetimeoffset.tryparse#system-datetimeoffset-tryparse(system-readonlyspan((system-char))-system-iformatprovider-system-globalization-datetimestyles-system-datetimeoffset@)")]
        public static bool TryParse(ReadOnlySpan<char> target, IFormatProvider provider, DateTimeStyles styles, out DateTimeOffset result)
            => DateTimeOffset.TryParse(target.ToString(), provider, styles, out result);

        /// <summary>
        /// The format must match the input exactly under the given provider and styles; the result
        /// is false otherwise.
        /// </summary>
        [Description("https://learn.microsoft.com/en-us/dotnet/api/system.datetimeoffset.tryparseexact#system-datetimeoffset-tryparseexact(system-readonlyspan((system-char))-system-readonlyspan((system-char))-system-iformatprovider-system-globalization-datetimestyles-system-datetimeoffset@)")]
        public static bool TryParseExact(ReadOnlySpan<char> target, string format, IFormatProvider provider, DateTimeStyles styles, out DateTimeOffset result)
            => DateTimeOffset.TryParseExact(target.ToString(), format, provider, styles, out result);

        /// <summary>
        /// Both the input and the format spans are turned into strings, so this overload allocates
        /// twice.
        /// </summary>
        [Description("https://learn.microsoft.com/en-us/dotnet/api/system.datetimeoffset.tryparseexact#system-datetimeoffset-tryparseexact(system-readonlyspan((system-char))-system-readonlyspan((system-char))-system-iformatprovider-system-globalization-datetimestyles-system-datetimeoffset@)")]
        public static bool TryParseExact(ReadOnlySpan<char> target, ReadOnlySpan<char> format, IFormatProvider provider, DateTimeStyles styles, out DateTimeOffset result)
            => DateTimeOffset.TryParseExact(target.ToString(), format.ToString(), provider, styles, out result);
    }
}
