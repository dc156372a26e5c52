/*
 * Packs Source, ProcessId, SessionId and DeferTimeout into a LauncherIpcMessage and back again.
 * The nested marshaller is registered with LauncherCommandCache through the attribute. SendMessage
 * in PipeChannelExtensions reaches it through CommandToMessage.
 */
namespace IXRIVIA.IPC.Contracts.Launcher.Commands
{
    [LauncherCommand(LauncherIpcCommand.KeepAlive, typeof(KeepAliveCommandMarshaller))]
    public class KeepAliveCommand : ILauncherCommand
    {
        public KeepAliveSource Source { get; set; }
        public int ProcessId { get; set; }
        public int SessionId { get; set; }
        public int DeferTimeout { get; set; }

        public LauncherIpcCommand Command => LauncherIpcCommand.KeepAlive;

        internal class KeepAliveCommandMarshaller : ILauncherCommandMarshaller
        {
            /// <summary>
            /// Enum.TryParse here is case-sensitive. It also accepts a numeric string such as "2",
            /// even if no member has that value.
            /// </summary>
            public ILauncherCommand MarshalFromEnvelope(LauncherIpcMessage message)
            {
                // Defaults for absent or unparsable values: Source Unknown, ProcessId and
                // SessionId -1, DeferTimeout 30000.
                return new KeepAliveCommand
                {
                    Source = message.Arguments.ContainsKey("Source") && System.Enum.TryParse(message.Arguments["Source"], out KeepAliveSource source) ? source : KeepAliveSource.Unknown,
                    ProcessId = message.Arguments.ContainsKey("ProcessId") && int.TryParse(message.Arguments["ProcessId"], out int processId) ? processId : -1,
                    SessionId = message.Arguments.ContainsKey("SessionId") && int.TryParse(message.Arguments["SessionId"], out int sessionId) ? sessionId : -1,
                    DeferTimeout = message.Arguments.ContainsKey("DeferTimeout") && int.TryParse(message.Arguments["DeferTimeout"], out int deferTimeout) ? deferTimeout : 30000,
                };
            }

            /// <summary>
            /// Source is written as its member name, which Enum.TryParse reads back. A ProcessId of
            /// -1 travels as "-1" and is indistinguishable from a missing value.
            /// </summary>
            public LauncherIpcMessage MarshalToEnvelope(ILauncherCommand message)
            {
                // Passing any other command type throws ArgumentException.
                if (!(message is KeepAliveCommand cmd))
                {
                    throw new System.ArgumentException($"message is not of type KeepAliveCommand");
                }

                var args = new System.Collections.Generic.Dictionary<string, string>
                {
                    { nameof(cmd.Source), cmd.Source.ToString() },
                    { nameof(cmd.ProcessId), cmd.ProcessId.ToString() },
                    { nameof(cmd.SessionId), cmd.SessionId.ToString() },
                    { nameof(cmd.DeferTimeout), cmd.DeferTimeout.ToString() },
                };

                return new LauncherIpcMessage
                {
                    Command = LauncherIpcCommand.KeepAlive,
                    Arguments = args
                };
            }
        }
    }
}
