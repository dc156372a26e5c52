/*
 * Severity levels in ascending order, numbered upward from 1 for debug.
 */
namespace IXRIVIA.DownloadManager
{
    public enum LogLevel
    {
        debug = 1,
        audit,
        notice,
        warning,
        error,
        critical
    }
}
