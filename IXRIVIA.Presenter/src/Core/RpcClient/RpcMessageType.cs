/*
 * RPC message kinds; zero, the default, is the no-operation kind.
 */
namespace IXRIVIA.Core.RpcClient
{
    public enum RpcMessageType
    {
        NoOp = 0,
        InvokeMethod = 1,
    }
}
