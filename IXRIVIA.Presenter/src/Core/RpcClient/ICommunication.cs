/*
 * Contract for a communication component that is started and stopped.
 */
namespace IXRIVIA.Core.RpcClient
{
    public interface ICommunication
    {
        void Start();
        void Stop();
    }
}
