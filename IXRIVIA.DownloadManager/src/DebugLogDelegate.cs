/*
 * Callback signature for routing a log message tagged with its severity.
 */
namespace IXRIVIA.DownloadManager
{
    public delegate void DebugLogDelegate(LogLevel level, string message);
}
