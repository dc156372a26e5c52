using System;
using System.IO;
using IXRIVIA.Core;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

/// <summary>
/// The tests' own storage root (NamedValueCache, logs), set before anything reads it: other test
/// runs write the machine's store at the same time, and its file events would reload the keys that
/// the tests set.
/// </summary>
internal static class TestStore
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseTestStorage()
    {
        var root = Path.Combine(Path.GetTempPath(), "ixrivia-presenter-tests-" + Guid.NewGuid().ToString("N"));
        typeof(PathResolver).GetProperty(nameof(PathResolver.RootStoragePath)).SetValue(null, root);
        Directory.CreateDirectory(root);
    }
}
