/*
 * Formats a NameValueCollection as key=value pairs joined by ", ", for example "a=1, b=2".
 */
using System.Collections.Specialized;
using System.Linq;

namespace IXRIVIA
{
    internal static class NameValueCollectionExtensions
    {
        public static string SerializeToString(this NameValueCollection collection)
        {
            return string.Join(", ", collection.AllKeys.Select(key => key + "=" + collection[key]));
        }
    }
}
