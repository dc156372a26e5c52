using System.Runtime.InteropServices;

namespace IXRIVIA.Persistence.Common
{
    /// <summary>
    /// Precedes each record in a stack chunk file: the item's serial, the length of the serialized
    /// item that follows, and the 128-bit MurmurHash3 of those bytes (28 bytes, no padding).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StackChunkItemHeader
    {
        public ulong serial;

        public int size;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] hash;
    }
}
