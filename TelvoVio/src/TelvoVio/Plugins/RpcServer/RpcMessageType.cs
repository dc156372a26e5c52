namespace TelvoVio.Plugins.RpcServer
{
    /// <summary>
    /// Travels by name ("NoOp", "InvokeMethod"); the values match the Presenter's RpcMessageType.
    /// </summary>
    public enum RpcMessageType
    {
        NoOp = 0,
        InvokeMethod = 1,
    }
}
