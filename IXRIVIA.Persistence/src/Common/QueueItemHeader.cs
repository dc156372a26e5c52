using System.Runtime.InteropServices;

namespace IXRIVIA.Persistence.Common
{
    /// <summary>
    /// Precedes each record in a queue block file: whether the item was already shifted off, the
    /// length of the serialized item that follows, and the 128-bit MurmurHash3 of those bytes
    /// (21 bytes, no padding).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct QueueItemHeader
    {
        public byte deleted;

        public int size;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] hash;
    }
}
