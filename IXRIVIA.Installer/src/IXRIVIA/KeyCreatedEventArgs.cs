/*
 * Carries the value of a key newly added to NamedValueCache.
 */
namespace IXRIVIA
{
    public class KeyCreatedEventArgs : NamedValueCacheKeyEventArgs
    {
        public string NewValue { get; internal set; }
    }
}
