/*
 * Pairs a pooled byte buffer with the count of its valid bytes.
 */
namespace IXRIVIA.IPC.NamedPipes
{
    public struct DataFrame
    {
        public ArrayPoolAutoPointer<byte> Buffer;

        public int Size;
    }
}
