using System;
using System.Linq;

namespace TelvoVio.Plugins.OsUpdateManager
{
    public class PlatformUpdateResult
    {
        /// <summary>
        ///     Gets or sets a value indicating whether this operation succeeded
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether a reboot is required
        /// </summary>
        public bool RebootRequired { get; set; }

        /// <summary>
        ///     Gets or sets zero or more messages returned by the update install operation
        /// </summary>
        public string[] Messages { get; set; }

        /// <summary>
        ///     <para>
        ///         adds a message to the <see cref="Messages" /> array
        ///     </para>
        /// </summary>
        /// <param name="message"></param>
        public void AddMessage( string message )
        {
            // Rebuilds the array on every call, so each add copies all earlier messages; a null
            // Messages is treated as empty, so the first call yields a one-element array.
            Messages = ( Messages ?? Array.Empty< string >() ).Concat( new[]
                    {
                            message
                    } )
                    .ToArray();
        }
    }
}
