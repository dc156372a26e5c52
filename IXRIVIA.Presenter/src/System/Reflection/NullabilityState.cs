/*
 * Three-state nullability in System.Reflection; zero, the default, is Unknown.
 */
#nullable enable


namespace System.Reflection;


internal enum NullabilityState
{
    Unknown = 0,
    NotNull = 1,
    Nullable = 2
}
