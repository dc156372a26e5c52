/*
 * Request to call a named method; Parameters are positional and converted to the method's
 * parameter types.
 */
namespace TelvoVio.Plugins.RpcServer.Messages
{
    public class InvokeMethodRpcMessage : RpcMessage
    {
        public override RpcMessageType MessageType => RpcMessageType.InvokeMethod;
        public string MethodName { get; set; }
        public object[] Parameters { get; set; }
    }
}
