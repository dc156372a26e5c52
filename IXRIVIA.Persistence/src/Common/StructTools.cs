/*
 * Copies fixed-layout structs to and from byte arrays through the interop marshaller. The byte
 * size is always Marshal.SizeOf of the struct, the marshalled size, which can differ from its size
 * in managed memory. The layout of each struct decides the byte order and padding on disk.
 */
using System;
using System.Runtime.InteropServices;

namespace IXRIVIA.Persistence.Common
{
    /// <summary>
    /// Converts the fixed-layout record headers to and from the bytes stored on disk.
    /// </summary>
    public static class StructTools
    {
        public static byte[] StructureToByteArray<TStruct>(TStruct structure) where TStruct : struct
        {
            var size = Marshal.SizeOf<TStruct>();
            var bytes = new byte[size];
            var pointer = Marshal.AllocHGlobal(size);
            try
            {
                // false because the buffer is fresh and holds no old structure to release.
                Marshal.StructureToPtr(structure, pointer, false);
                Marshal.Copy(pointer, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(pointer);
            }
            return bytes;
        }

        /// <summary>
        /// The array must hold at least Marshal.SizeOf&lt;TStruct&gt;() bytes; its length is not
        /// checked here, and extra bytes are ignored.
        /// </summary>
        public static TStruct ByteArrayToStructure<TStruct>(byte[] bytes) where TStruct : struct
        {
            // Pinning keeps the garbage collector from moving the array while its address is read.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<TStruct>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
