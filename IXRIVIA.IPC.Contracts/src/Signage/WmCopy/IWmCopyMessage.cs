/*
 * Contract for messages sent over WM_COPYDATA, exposing their numeric id.
 */
namespace IXRIVIA.IPC.Contracts.Signage.WmCopy
{
    public interface IWmCopyMessage
    {
        uint MessageId { get; }
    }
}
