/*
 * Terminate request over WM_COPYDATA; the transmitter takes the id from the attribute, not from
 * MessageId.
 */
namespace IXRIVIA.IPC.Contracts.Signage.WmCopy
{
    [SignageWmCopyMessage(22)]
    public class SignageTerminateWmCopyMessage : IWmCopyMessage
    {
        public uint MessageId => 22;
        public string Source { get; set; }
    }
}
