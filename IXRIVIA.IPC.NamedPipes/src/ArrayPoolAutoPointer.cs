using System;
using System.Buffers;

namespace IXRIVIA.IPC.NamedPipes
{
    /// <summary>
    /// A small auto deleter to return Array Pool items when out of lexical scope
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ArrayPoolAutoPointer<T>
    {
        /// <summary>
        /// Null when built from a plain array, so the finalizer then returns nothing to any pool.
        /// </summary>
        private readonly ArrayPool<T> _arrayPool;

        public ArrayPoolAutoPointer(ArrayPool<T> arrayPool, int bufferSize)
        {
            _arrayPool = arrayPool;
            // Rent may hand back an array longer than bufferSize, so callers must not take
            // Buffer.Length as the data length.
            Buffer = arrayPool.Rent(bufferSize);
        }

        public ArrayPoolAutoPointer(T[] buffer)
        {
            Buffer = buffer;
        }

        /// <summary>
        /// Return happens only when the garbage collector finalizes this object, not at a fixed
        /// point after scope exit.
        /// </summary>
        ~ArrayPoolAutoPointer()
        {
            // cleanup
            if (Buffer != null)
            {
                _arrayPool?.Return(Buffer);
            }
        }

        public T[] Buffer { get; private set; }

        public static implicit operator T[](ArrayPoolAutoPointer<T> t)
        {
            // the caller keeps the array itself, which then never goes back to the pool
            GC.SuppressFinalize(t);
            return t.Buffer;
        }
    }
}
