/*
 * Exception type carrying only a message, for installer failures.
 */
using System;

namespace IXRIVIA.Installer.Exceptions
{
    class InstallerException : Exception
    {
        public InstallerException(string message) : base(message) { }
    }
}
