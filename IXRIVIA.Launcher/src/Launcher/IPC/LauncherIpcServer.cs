using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using IXRIVIA.IPC.Contracts.Launcher;
using IXRIVIA.IPC.Contracts.Launcher.Commands;
using IXRIVIA.IPC.NamedPipes;

namespace IXRIVIA.Launcher.IPC
{
    /// <summary>
    /// The launcher's pipe server: receives the launcher commands that the signage and other
    /// launcher instances send on SupervisorPipeName and raises each as OnCommandReceived.
    /// </summary>
    internal class LauncherIpcServer
    {
        /// <summary>
        /// The pipe of the latest server, handed to the signage and written to the pid file; each
        /// server gets a name of its own.
        /// </summary>
        public static string SupervisorPipeName { get; private set; }

        public static event EventHandler<ILauncherCommand> OnCommandReceived;

        private readonly ILogger _logger;
        private readonly NamedPipeChannel<LauncherIpcMessage, LauncherIpcResponse> _channel;

        public LauncherIpcServer(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<LauncherIpcServer>();
            SupervisorPipeName = $"IXRIVIA.Launcher-{Process.GetCurrentProcess().Id}-{Guid.NewGuid():N}";
            _channel = new NamedPipeServer(SupervisorPipeName, loggerFactory).AsChannel<LauncherIpcMessage, LauncherIpcResponse>();
            _channel.OnMessageReceived += Channel_OnMessageReceived;
        }

        public Task Start()
        {
            _logger.LogInformation($"starting launcher pipe server on {SupervisorPipeName}");
            return _channel.Open();
        }

        public Task Stop()
        {
            _logger.LogInformation($"stopping launcher pipe server on {SupervisorPipeName}");
            return _channel.Close();
        }

        private void Channel_OnMessageReceived(object sender, PipeMessage<LauncherIpcMessage> message)
        {
            if (message.Data == null || !LauncherCommandCache.Instance.Marshallers.TryGetValue(message.Data.Command, out var marshaller))
            {
                _logger.LogWarning("received a message that is not a known launcher command; ignoring");
                return;
            }

            var command = marshaller.MarshalFromEnvelope(message.Data);
            _logger.LogDebug($"received {command.Command} command");
            OnCommandReceived?.Invoke(this, command);
        }
    }
}
