using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IXRIVIA.Core;
using TelvoVio.Core;

namespace TelvoVio.Helpers
{
    static class PluginLoader
    {
        /// <summary>
        /// Cached once so every candidate type is tested against the same IRasPlugin type object.
        /// </summary>
        static private readonly Type RasPluginType = typeof(IRasPlugin);

        /// <summary>
        /// Sources are read in order: the plugins folder beside the entry assembly, then
        /// PathResolver.RasPluginPath, then the entry assembly itself. Only the first type with a
        /// given simple name is kept, so a later type of the same name is dropped.
        /// </summary>
        public static IEnumerable<Type> LoadAndEnumeratePluginTypes()
        {
            /// <summary>
            /// A <see cref="HashSet{T}"/> containing the names of plugins already in the list.
            /// Prevents loading multiple instances of the same plugin.
            /// </summary>
            var loadedPlugins = new HashSet<string>();

            // The sequence is lazy; assemblies are only loaded while a caller enumerates it, and
            // the name set is shared across one enumeration only.
            foreach (var pluginType in LoadAndEnumeratePluginTypesInDirectory(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "plugins"))
                .Concat(LoadAndEnumeratePluginTypesInDirectory(PathResolver.RasPluginPath))
                .Concat(LoadInternalPluginTypes())
                .Where(type =>
                {
                    // Dedup is by type.Name alone, not full name, so two plugins in different
                    // namespaces with the same class name collide and only the earlier one
                    // survives.
                    if (!loadedPlugins.Contains(type.Name))
                    {
                        loadedPlugins.Add(type.Name);
                        return true;
                    }
                    return false;
                }))
                yield return pluginType;
        }

        public static IEnumerable<Type> LoadAndEnumeratePluginTypesInDirectory(string directory)
        {
            // A missing directory yields nothing instead of throwing; only top-level .dll files
            // are scanned.
            if (Directory.Exists(directory))
                foreach (string file in Directory.EnumerateFiles(directory, "*.dll", SearchOption.TopDirectoryOnly))
                    foreach (var pluginType in TryLoadPluginAssembly(file))
                        yield return pluginType;
        }

        /// <summary>
        /// A file that fails to load or to resolve its types, such as a native or dependency dll,
        /// yields no plugins, so later plugins still load.
        /// </summary>
        public static IEnumerable<Type> TryLoadPluginAssembly(string assemblyPath)
        {
            try
            {
                Assembly pluginAssembly = Assembly.LoadFrom(assemblyPath);

                // Only concrete classes implementing IRasPlugin are returned; interfaces and abstract
                // bases such as RasPluginBase are skipped.
                return pluginAssembly.GetTypes().Where(type => !type.IsAbstract && type.IsClass && RasPluginType.IsAssignableFrom(type)).ToList();
            }
            catch (Exception)
            {
                return Enumerable.Empty<Type>();
            }
        }

        /// <summary>
        /// Picks up plugin classes compiled into the service itself; these come last, so a
        /// same-named external plugin takes precedence.
        /// </summary>
        public static IEnumerable<Type> LoadInternalPluginTypes() => 
            Assembly.GetEntryAssembly().GetTypes().Where(type => !type.IsAbstract && type.IsClass && RasPluginType.IsAssignableFrom(type));
    }
}
