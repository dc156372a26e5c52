using System;
using Newtonsoft.Json.Linq;

namespace IXRIVIA.Reflection.Proxies.Marshalling
{
    /// <summary>
    /// Converts a value decoded from JSON (long, double, string, bool, JArray, JObject, ...) to
    /// another type the way Json.NET would read it into that type.
    /// </summary>
    public static class JsonMarshaller
    {
        /// <summary>
        /// Throws when the value cannot be read as the type.
        /// </summary>
        public static object Marshal(object source, Type toType)
        {
            if (source == null || toType.IsInstanceOfType(source))
                return source;

            var token = source as JToken ?? JToken.FromObject(source);
            return token.ToObject(toType);
        }
    }
}
