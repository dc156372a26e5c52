/*
 * Adds a LeaseBuffer shortcut that wraps a pool and a requested size in an ArrayPoolAutoPointer.
 */
using System.Buffers;

namespace IXRIVIA.IPC.NamedPipes.Extensions
{
    public static class ArrayPoolExtensions
    {
        public static ArrayPoolAutoPointer<T> LeaseBuffer<T>(this ArrayPool<T> arrayPool, int size)
        {
            return new ArrayPoolAutoPointer<T>(arrayPool, size);
        }
    }
}
