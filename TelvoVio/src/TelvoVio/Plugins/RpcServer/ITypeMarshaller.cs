namespace TelvoVio.Plugins.RpcServer
{
    /// <summary>
    /// Converts an RPC argument from one type to another; the TypeMarshaller attribute on the class
    /// names the two types.
    /// </summary>
    public interface ITypeMarshaller
    {
        bool TryMarshalObject(object sourceObject, out object result);
    }
}
