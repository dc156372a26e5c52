/*
 * Tags a command class with its command id and the marshaller type that LauncherCommandCache
 * instantiates for it.
 */
using System;

namespace IXRIVIA.IPC.Contracts.Launcher
{
    [AttributeUsage(AttributeTargets.Class)]
    public class LauncherCommandAttribute : Attribute
    {
        private readonly LauncherIpcCommand _command;
        private readonly Type _marshaller;

        /// <summary>
        /// The marshaller type must implement ILauncherCommandMarshaller, or the cache skips the
        /// class. It also needs a public parameterless constructor, or Activator.CreateInstance
        /// throws.
        /// </summary>
        public LauncherCommandAttribute(LauncherIpcCommand forCommand, Type marshaller)
        {
            this._command = forCommand;
            this._marshaller = marshaller;
        }

        public LauncherIpcCommand ForCommand => this._command;
        public Type Marshaller => this._marshaller;
    }
}
