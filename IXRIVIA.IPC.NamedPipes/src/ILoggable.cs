/*
 * Exposes the logger that an implementing type writes its diagnostics to.
 */
using Microsoft.Extensions.Logging;

namespace IXRIVIA.IPC.NamedPipes
{
    public interface ILoggable
    {
        ILogger Logger { get; }
    }
}
