/*
 * Converts a DateTime to whole milliseconds since the Unix epoch.
 */
using System;

namespace IXRIVIA
{
    internal static class DateTimeExtensions
    {
        public static readonly DateTime UnixEpoch = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);

        public static long ToUnixTimestampMillis(this DateTime dateTime)
        {
            // Subtract ignores Kind, so pass a UTC value; 1.5 s after the epoch is 15,000,000
            // ticks, which gives 1500.
            return dateTime.Subtract(UnixEpoch).Ticks / TimeSpan.TicksPerMillisecond;
        }
    }
}
