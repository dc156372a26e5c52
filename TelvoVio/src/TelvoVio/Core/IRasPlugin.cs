using System;
using System.Collections.Generic;

namespace TelvoVio.Core
{
    /// <summary>
    /// A plugin of the RAS service. PluginLoader finds every concrete class implementing it; the
    /// RpcServer serves the delegates it returns under their method names.
    /// </summary>
    public interface IRasPlugin
    {
        string Name { get; }
        Version Version { get; }
        IEnumerable<Delegate> QueryInvocableMethods();
    }
}
