using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using IXRIVIA.Core;
using IXRIVIA.Launcher.State;
using Xunit;

// Several tests share the launcher's singletons and its versions folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

internal static class Harness
{
    /// <summary>
    /// Points the storage root (versions, run folder, logs, cached values) at a folder of this test
    /// run, shared with the signage processes the tests start, before anything reads it.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTestStorage()
    {
        // The launcher's routines and pipes block pool threads; on two cores the pool would grow
        // too slowly for the tests' timeouts.
        System.Threading.ThreadPool.SetMinThreads(32, 32);

        var root = Environment.GetEnvironmentVariable("IXRIVIA_TEST_STORE");
        if (root == null)
        {
            root = Path.Combine(Path.GetTempPath(), "ixrivia-launcher-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("IXRIVIA_TEST_STORE", root);
            EventHandler removeRoot = (sender, args) =>
            {
                try { Directory.Delete(root, true); } catch (Exception) { }
            };
            AppDomain.CurrentDomain.DomainUnload += removeRoot;
            AppDomain.CurrentDomain.ProcessExit += removeRoot;
        }

        typeof(PathResolver).GetProperty(nameof(PathResolver.RootStoragePath)).SetValue(null, root);
        Directory.CreateDirectory(PathResolver.RunPath);
        Directory.CreateDirectory(PathResolver.VerPath);
    }

    public static string FakeSignagePath => typeof(FakeSignage).Assembly.Location;

    /// <summary>
    /// Runs the launcher as its command line does.
    /// </summary>
    public static int Launcher(params string[] args)
    {
        var main = Type.GetType("IXRIVIA.Launcher.Program, IXRIVIA.Launcher").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        try
        {
            return (int)main.Invoke(null, new object[] { args });
        }
        catch (TargetInvocationException ex)
        {
            throw ex.InnerException;
        }
    }

    public static void SetFakeSignage(string mode, string argsFile = null, string once = null)
    {
        Environment.SetEnvironmentVariable("FAKE_SIGNAGE", mode);
        Environment.SetEnvironmentVariable("FAKE_SIGNAGE_ARGS", argsFile);
        Environment.SetEnvironmentVariable("FAKE_SIGNAGE_ONCE", once);
    }

    internal class Controller : IStateManagerController
    {
        public List<RunState> States { get; } = new List<RunState>();

        public RunState State => States.Count == 0 ? RunState.Idle : States[States.Count - 1];

        public void ChangeState(RunState state)
        {
            lock (States)
            {
                States.Add(state);
            }
        }
    }
}
