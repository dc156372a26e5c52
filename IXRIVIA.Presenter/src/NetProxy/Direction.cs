/*
 * Traffic direction for the proxy; zero, the default, is Unknown.
 */
namespace IXRIVIA.NetProxy
{
    internal enum Direction
    {
        Unknown = 0,
        Forward = 1,
        Responding = 2
    }
}
