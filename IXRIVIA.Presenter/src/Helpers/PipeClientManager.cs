/*
 * Sends launcher commands over a named pipe whose name is given by SetServerPipeName. Until a name
 * is set, each send does nothing and raises no error. The first send opens the client and wraps it
 * as a typed channel, and later sends reuse that channel.
 */
using System.Threading.Tasks;
using IXRIVIA.IPC.Contracts.Launcher;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using IXRIVIA.IPC.NamedPipes;

namespace IXRIVIA.Helpers
{
    internal class PipeClientManager
    {
        private static readonly PipeClientManager _instance = new PipeClientManager();

        public static PipeClientManager Instance => _instance;

        private NamedPipeChannel<LauncherIpcMessage, LauncherIpcResponse> _channel;
        private string _pipeName;

        private PipeClientManager()
        {
        }

        public void SetServerPipeName(string pipeName)
        {
            _pipeName = pipeName;
        }

        public async Task SendCommand(ILauncherCommand command)
        {
            if (!string.IsNullOrEmpty(_pipeName))
            {
                if (_channel == null)
                {
                    var pipeClient = new NamedPipeClient(_pipeName);
                    // The default token means opening cannot be cancelled, so this waits until the
                    // server pipe accepts.
                    await pipeClient.Open(default);

                    _channel = pipeClient.AsChannel<LauncherIpcMessage, LauncherIpcResponse>();
                }

                await _channel.SendMessage(command);
            }
        }
    }
}
