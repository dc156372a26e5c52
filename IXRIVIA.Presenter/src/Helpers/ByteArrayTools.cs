using System.Runtime.InteropServices;

namespace IXRIVIA.Helpers
{
    public static class ByteArrayTools
    {
        /// <summary>
        /// Compares two byte arrays for equality.
        /// </summary>
        /// <param name="a1">Byte array 1</param>
        /// <param name="b1">Byte array 2</param>
        /// <returns>If the two byte arrays are byte for byte, bit for bit, identical</returns>
        public static bool AreByteArraysEqual(byte[] a1, byte[] b1)
        {
            // Both arguments must be non-null. Arrays of different length are never equal, and two
            // empty arrays are equal.
            if (a1.Length == b1.Length)
            {
                var i = 0;
                while ((i < a1.Length) && (a1[i] == b1[i]))
                {
                    i++;
                }

                if (i == a1.Length)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Converts a byte[] array into its string representation.
        /// </summary>
        /// <param name="ba">The array to convert.</param>
        /// <returns>String representation of the byte[] array in hexadecimal format.</returns>
        public static string ByteArrayToString(this byte[] ba)
        {
            // Produces two lowercase hex digits per byte, so { 0x0A, 0xFF } becomes "0aff"; an
            // empty array gives an empty string.
            var hex = new System.Text.StringBuilder(ba.Length * 2);
            foreach (var b in ba)
            {
                hex.AppendFormat("{0:x2}", b);
            }

            return hex.ToString();
        }

        /// <summary>
        /// Converts a byte[] array into a managed class.
        /// </summary>
        /// <typeparam name="T">Class to reinterpret to.</typeparam>
        /// <param name="bytes">Byte[] array with the new class' contents.</param>
        /// <returns>An instance of class T that uses the byte[] array as its data. </returns>
        public static T ByteArrayToStructure<T>(byte[] bytes)
        {
            T retVal;
            // Pinning keeps the GC from moving the array while its address is read; the array must
            // be at least as large as the marshalled size of T.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                retVal = (T) Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }

            return retVal;
        }
    }
}
