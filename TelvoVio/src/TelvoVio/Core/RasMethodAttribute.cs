using System;

namespace TelvoVio.Core
{
    /// <summary>
    /// Used to designate a class method as exposed to plugins.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RasMethodAttribute : Attribute
    {
        /// <summary>
        /// A marker only; RasPluginBase finds methods carrying it by reflection.
        /// </summary>
        public RasMethodAttribute()
        {

        }
    }
}
