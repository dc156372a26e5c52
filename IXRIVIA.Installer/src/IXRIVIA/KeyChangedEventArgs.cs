/*
 * Carries a key's previous and new value for change notifications.
 */
namespace IXRIVIA
{
    public class KeyChangedEventArgs : NamedValueCacheKeyEventArgs
    {
        public string OldValue { get; internal set; }
        public string NewValue { get; internal set; }
    }
}
