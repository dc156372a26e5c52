/*
 * Records one chunk's number, offset and length, with an attempt counter and a free slot for
 * caller data.
 */
namespace IXRIVIA.DownloadManager.Downloaders
{
    public class RetryPolicyState
    {
        public RetryPolicyState(int chunkNumber, long offset, long length)
        {
            ChunkNumber = chunkNumber;
            Offset = offset;
            Length = length;
            // Counting starts at 1, not 0; callers raise it through the public setter.
            RetryCount = 1;
        }

        public int ChunkNumber { get; private set; }

        public long Offset { get; private set; }

        public long Length { get; private set; }

        public int RetryCount { get; set; }

        public object State { get; set; }
    }
}
