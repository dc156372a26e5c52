/*
 * Registered converter from int to string; it formats with int.ToString and always reports
 * success.
 */
namespace TelvoVio.Plugins.RpcServer.Marshallers
{
    [TypeMarshaller(typeof(int), typeof(string))]
    public class IntToStringMarshaller : ITypeMarshaller
    {
        public bool TryMarshalObject(object sourceObject, out object result)
        {
            result = ((int)sourceObject).ToString();
            return true;
        }
    }
}
