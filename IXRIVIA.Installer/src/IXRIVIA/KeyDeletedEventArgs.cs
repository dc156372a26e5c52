/*
 * Carries a removed key's last cached value, null when it was uncached.
 */
namespace IXRIVIA
{
    public class KeyDeletedEventArgs : NamedValueCacheKeyEventArgs
    {
        public string OldValue { get; internal set; }
    }
}
