using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace TelvoVio.Core
{
    /// <summary>
    /// Provides a base class for easier setup of Ini Plugins
    /// </summary>
    public abstract class RasPluginBase : IRasPlugin
    {
        /// <summary>
        /// The plugin name is the concrete class's simple name, the same key PluginLoader uses for
        /// dedup.
        /// </summary>
        public string Name => GetType().Name;
        public virtual Version Version => new Version(1, 0, 0, 0);
        /// <summary>
        /// Each public method marked with RasMethodAttribute becomes a delegate bound to this
        /// instance. Its delegate type is built from the parameter types followed by the return
        /// type, so Func or Action is chosen to match the signature.
        /// </summary>
        public virtual IEnumerable<Delegate> QueryInvocableMethods() =>
                from method in GetType().GetMethods()
                where method.GetCustomAttribute<RasMethodAttribute>() != null
                select method.CreateDelegate(Expression.GetDelegateType((from parameter in method.GetParameters() select parameter.ParameterType).Concat(new[] { method.ReturnType }).ToArray()), this);
    }
}
