/*
 * Read-only bundle holding the stream with the downloaded bytes, the count of bytes received and
 * the metadata resolved for the download.
 */
using System.IO;

namespace IXRIVIA.DownloadManager.Downloaders
{
    public class FileDownloadResult
    {
        public FileDownloadResult(Stream stream, long bytesReceived, DownloadMetadata metadata)
        {
            Stream = stream;
            BytesReceived = bytesReceived;
            Metadata = metadata;
        }

        public Stream Stream { get; private set; }

        public long BytesReceived { get; private set; }

        public DownloadMetadata Metadata { get; private set; }
    }
}
