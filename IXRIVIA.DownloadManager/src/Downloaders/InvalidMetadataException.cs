/*
 * Exception for metadata that is present but not usable for a download. The Uri and string
 * constructors fold the location into a fixed message; the other constructors follow the standard
 * message, inner-exception and serialization forms.
 */
using System;
using System.Runtime.Serialization;

namespace IXRIVIA.DownloadManager.Downloaders
{
    [Serializable]
    public class InvalidMetadataException : Exception
    {
        /// <summary>
        /// Calls uri.ToString() first, so a null uri throws NullReferenceException instead.
        /// </summary>
        public InvalidMetadataException(Uri uri)
            : this(uri.ToString())
        {
        }

        public InvalidMetadataException(string uri)
            : base("metadata not valid for download " + uri)
        {
        }

        public InvalidMetadataException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public InvalidMetadataException()
        {
        }

        protected InvalidMetadataException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }
    }
}
