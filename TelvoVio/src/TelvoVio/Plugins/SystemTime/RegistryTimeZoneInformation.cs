using System;
using System.IO;
using SYSTEMTIME = TelvoVio.Plugins.SystemTime.SystemTimeProvider.SYSTEMTIME;

namespace TelvoVio.Plugins.SystemTime
{
    /// <summary>
    /// The binary "TZI" value of a zone under the registry's Time Zones key (44 bytes, little
    /// endian): Bias, StandardBias, DaylightBias (int32 minutes), then StandardDate and
    /// DaylightDate (SYSTEMTIME, eight uint16 each).
    /// </summary>
    internal class RegistryTimeZoneInformation
    {
        public int Bias { get; }
        public int StandardBias { get; }
        public int DaylightBias { get; }
        public SYSTEMTIME StandardDate { get; }
        public SYSTEMTIME DaylightDate { get; }

        public RegistryTimeZoneInformation(byte[] tzi)
        {
            if (tzi == null || tzi.Length != 44)
                throw new ArgumentException("TZI must be 44 bytes", nameof(tzi));

            using (var reader = new BinaryReader(new MemoryStream(tzi)))
            {
                Bias = reader.ReadInt32();
                StandardBias = reader.ReadInt32();
                DaylightBias = reader.ReadInt32();
                StandardDate = ReadSystemTime(reader);
                DaylightDate = ReadSystemTime(reader);
            }
        }

        private static SYSTEMTIME ReadSystemTime(BinaryReader reader) => new SYSTEMTIME
        {
            wYear = reader.ReadUInt16(),
            wMonth = reader.ReadUInt16(),
            wDayOfWeek = reader.ReadUInt16(),
            wDay = reader.ReadUInt16(),
            wHour = reader.ReadUInt16(),
            wMinute = reader.ReadUInt16(),
            wSecond = reader.ReadUInt16(),
            wMilliseconds = reader.ReadUInt16(),
        };
    }
}
