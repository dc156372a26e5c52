/*
 * Registered converter from string to int; a null, non-string or unparsable source gives 0 and
 * false, via int.TryParse.
 */
namespace TelvoVio.Plugins.RpcServer.Marshallers
{
    [TypeMarshaller(typeof(string), typeof(int))]
    public class StringToIntMarshaller : ITypeMarshaller
    {
        public bool TryMarshalObject(object sourceObject, out object result)
        {
            var success = int.TryParse(sourceObject as string, out int value);
            result = value;
            return success;
        }
    }
}
