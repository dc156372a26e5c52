/*
 * Exception that only code in this assembly can create, since both constructors are internal.
 */
using System;

namespace TelvoVio.Plugins.SystemTime
{
    public class NtpException : Exception
    {
        internal NtpException(string msg)
        : base(msg)
        { }

        internal NtpException(string msg, Exception inner)
        : base(msg, inner)
        { }
    }
}
