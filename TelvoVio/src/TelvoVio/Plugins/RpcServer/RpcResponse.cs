/*
 * Base of every reply: it echoes the request's CorrelationId and reports failure through
 * IsException and ExceptionMessage.
 */
using System;

namespace TelvoVio.Plugins.RpcServer
{
    public abstract class RpcResponse
    {
        public abstract bool IsException { get; set; }

        public Guid CorrelationId { get; set; }
        public string ExceptionMessage { get; set; }

        public RpcResponse(Guid correlationId)
        {
            CorrelationId = correlationId;
        }
    }
}
