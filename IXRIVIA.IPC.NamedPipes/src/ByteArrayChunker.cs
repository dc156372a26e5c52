/*
 * Splits a byte array, or a slice given by start and length, into chunks that each end at a
 * delimiter byte. MoveNext scans on from just past the previous delimiter. Current and Remainder
 * copy bytes out lazily and cache them until the next successful MoveNext.
 */
using System;
using System.Linq;

namespace IXRIVIA.IPC.NamedPipes
{
    public class ByteArrayChunker
    {
        private readonly ArraySegment<byte> memory;
        private readonly byte delimiter;
        /// <summary>
        /// Stays -1 until the first successful MoveNext, which is how Current detects use before
        /// MoveNext.
        /// </summary>
        private int currentChunkIndex = -1;

        private int currentStartIndex = 0;
        /// <summary>
        /// Indices are relative to the segment, not the backing array; -1 makes the first scan
        /// begin at 0.
        /// </summary>
        private int nextDelimiterIndex = -1;
        private byte[] current;
        private byte[] remainder;

        public ByteArrayChunker(byte[] memory, byte delimiter, int? start = null, int? length = null)
        {
            var startIndex = start ?? 0;
            var lengthToUse = length ?? (memory.Length - startIndex);

            this.memory = new ArraySegment<byte>(memory, startIndex, lengthToUse);
            this.delimiter = delimiter;
        }

        private int FindNextIndex()
        {
            for (var i = currentStartIndex; i < memory.Count; i++)
            {
                if (memory.ElementAt(i) == delimiter)
                {
                    return i;
                }
            }

            return -1;
        }

        private static void Copy(ArraySegment<byte> memory, int sourceIndex, byte[] destination, int destinationIndex, int length)
        {
            Array.Copy(memory.Skip(sourceIndex).Take(length).ToArray(), 0, destination, destinationIndex, length);
        }

        public bool MoveNext()
        {
            // With bytes {1,0,2,3,0,4} and delimiter 0, calls find delimiters at 1 and 4, giving
            // chunks {1} and {2,3}; the third call starts at 5, finds none and returns false,
            // leaving {4} as remainder.
            currentStartIndex = nextDelimiterIndex + 1;
            nextDelimiterIndex = FindNextIndex();
            if (nextDelimiterIndex > -1)
            {
                // Clearing both caches makes Current and Remainder recompute for the new position.
                current = null;
                remainder = null;
                currentChunkIndex++;
                return true;
            }
            return false;
        }

        public byte[] Current
        {
            get
            {
                if (-1 == currentChunkIndex)
                {
                    throw new IndexOutOfRangeException("Current accessed before call to MoveNext");
                }

                // The chunk excludes the delimiter itself, so two adjacent delimiters yield an
                // empty array.
                if (null == current)
                {
                    var size = nextDelimiterIndex - currentStartIndex;
                    current = new byte[size];
                    Copy(memory, currentStartIndex, current, 0, size);
                }

                return current;
            }
        }

        public byte[] Remainder
        {
            get
            {
                if (null == remainder)
                {
                    // After a successful MoveNext the remainder starts at, and includes, the found
                    // delimiter; otherwise it starts at currentStartIndex, so before any MoveNext
                    // it is the whole segment.
                    var startRemainder = nextDelimiterIndex > -1 ? nextDelimiterIndex : currentStartIndex;
                    var size = memory.Count - startRemainder;

                    remainder = new byte[size];
                    Copy(memory, startRemainder, remainder, 0, size);
                }

                return remainder;
            }
        }

        public bool HasRemainder
        {
            get
            {
                var startRemainder = nextDelimiterIndex > -1 ? nextDelimiterIndex : currentStartIndex;
                var size = memory.Count - startRemainder;
                return size > 0;
            }
        }
    }
}
