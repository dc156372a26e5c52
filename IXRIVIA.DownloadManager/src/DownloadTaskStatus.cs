/*
 * States a download task reports, from waiting through to success or failure.
 */
namespace IXRIVIA.DownloadManager
{
    public enum DownloadTaskStatus
    {
        Pending,
        Downloading,
        Success,
        Failure
    }
}
