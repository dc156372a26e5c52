/*
 * Builds a process-wide map from command id to marshaller by reflecting over the classes that
 * implement ILauncherCommand and carry LauncherCommandAttribute. The scan runs once, on first
 * access to Instance, and covers only the assemblies loaded at that moment. CommandToMessage then
 * uses the map to turn any command into its envelope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IXRIVIA.IPC.Contracts.Launcher.Commands;

namespace IXRIVIA.IPC.Contracts.Launcher
{
    public class LauncherCommandCache
    {
        /// <summary>
        /// Lazy runs the constructor on first access. If the constructor throws, for example on a
        /// duplicate id, Lazy caches that exception and rethrows it on every later access.
        /// </summary>
        private static readonly Lazy<LauncherCommandCache> _instance = 
            new Lazy<LauncherCommandCache>(() => new LauncherCommandCache());

        /// <summary>
        /// One marshaller instance per command id, shared by all callers.
        /// </summary>
        private readonly Dictionary<LauncherIpcCommand,ILauncherCommandMarshaller> _marshallers = new Dictionary<LauncherIpcCommand, ILauncherCommandMarshaller>();

        private LauncherCommandCache()
        {
            var iLauncherCommandType = typeof(ILauncherCommand);
            var iLauncherCommandMarshallerType = typeof(ILauncherCommandMarshaller);

            // Classes without the attribute, or whose marshaller type does not implement the
            // interface, are skipped without error.
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(asm => asm.GetTypes()).Where(type => type.IsClass && iLauncherCommandType.IsAssignableFrom(type)))
            {
                var cmdAttr = type.GetCustomAttribute<LauncherCommandAttribute>();

                if (cmdAttr != null && iLauncherCommandMarshallerType.IsAssignableFrom(cmdAttr.Marshaller))
                {
                    // Two command classes claiming the same id make construction throw instead of
                    // one silently replacing the other.
                    if (_marshallers.ContainsKey(cmdAttr.ForCommand))
                    {
                        throw new System.ArgumentException($"LauncherCommandCache already contains an entry for command {cmdAttr.ForCommand}");
                    }

                    _marshallers.Add(cmdAttr.ForCommand, (ILauncherCommandMarshaller)Activator.CreateInstance(cmdAttr.Marshaller));
                }
            }
        }

        public static LauncherCommandCache Instance => _instance.Value;

        public IReadOnlyDictionary<LauncherIpcCommand, ILauncherCommandMarshaller> Marshallers => _marshallers;

        public LauncherIpcMessage CommandToMessage(ILauncherCommand command)
        {
            // The dictionary indexer throws KeyNotFoundException for an id with no registered
            // marshaller. The exception below is reached only when a marshaller returns null.
            var envelope = Marshallers[command.Command]?.MarshalToEnvelope(command);
            if (envelope != null)
            {
                return envelope;
            }

            throw new System.Exception($"no marshallers found for command '{command.Command}'");
        }
    }
}
