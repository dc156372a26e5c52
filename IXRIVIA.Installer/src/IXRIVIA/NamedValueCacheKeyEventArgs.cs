/*
 * Base for key event arguments; Key is the name without `.key`.
 */
namespace IXRIVIA
{
    public abstract class NamedValueCacheKeyEventArgs
    {
        public string Key { get; internal set; }
    }
}
