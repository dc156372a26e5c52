/*
 * Plain settable description of a file's source, MIME type, name and byte length.
 */
namespace IXRIVIA.DownloadManager.Downloaders
{
    public class FileMetadata
    {
        public string SourceUri { get; set; }

        public string Mimetype { get; set; }

        public string Filename { get; set; }

        public long ContentLength { get; set; }
    }
}
