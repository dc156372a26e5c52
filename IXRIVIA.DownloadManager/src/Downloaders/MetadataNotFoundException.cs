/*
 * Exception for a download whose metadata could not be found. The Uri and string constructors fold
 * the location into a fixed message; the other constructors follow the standard message,
 * inner-exception and serialization forms.
 */
using System;
using System.Runtime.Serialization;

namespace IXRIVIA.DownloadManager.Downloaders
{
    [Serializable]
    public class MetadataNotFoundException : Exception
    {
        /// <summary>
        /// Calls uri.ToString() first, so a null uri throws NullReferenceException instead.
        /// </summary>
        public MetadataNotFoundException(Uri uri)
            : this(uri.ToString())
        {
        }

        public MetadataNotFoundException(string uri)
            : base("metadata not found for download " + uri)
        {
        }

        public MetadataNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public MetadataNotFoundException()
        {
        }

        protected MetadataNotFoundException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }
    }
}
