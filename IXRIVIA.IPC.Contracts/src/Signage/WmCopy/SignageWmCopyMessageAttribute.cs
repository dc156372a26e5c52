/*
 * Tags a WM_COPYDATA message class with its id. Being internal, it works only on classes in this
 * assembly.
 */
using System;

namespace IXRIVIA.IPC.Contracts.Signage.WmCopy
{
    [AttributeUsage(AttributeTargets.Class)]
    internal class SignageWmCopyMessageAttribute : Attribute
    {
        public uint MessageId { get; private set; }

        public SignageWmCopyMessageAttribute(uint messageId)
        {
            this.MessageId = messageId;
        }       
    }
}
