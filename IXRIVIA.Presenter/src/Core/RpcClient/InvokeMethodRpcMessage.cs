using Newtonsoft.Json;

namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// Represents a message that can be sent over RPC where the client
    /// wants to invoke a method on the <see cref="ApplicationObject"/>
    /// that is registered in the <see cref="RpcServer{ApplicationObject}"/>
    /// </summary>
    public class InvokeMethodRpcMessage : RpcMessage
    {
        /// <summary>
        /// The type of RPC message associated with this
        /// </summary>
        public override RpcMessageType MessageType => RpcMessageType.InvokeMethod;

        /// <summary>
        /// The method to invoke on the ApplicationObject
        /// </summary>
        public string MethodName { get; set; }

        /// <summary>
        /// The parameters to pass to the ApplicationObject&apos;s method
        /// </summary>
        public object[] Parameters { get; set; }
    }
}
