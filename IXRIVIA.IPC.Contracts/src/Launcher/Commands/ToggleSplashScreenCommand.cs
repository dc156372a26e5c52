/*
 * Defines the ToggleSplashScreen command, which carries a process id, a session id and a hide
 * flag, and its nested marshaller. The marshaller converts the command to and from string
 * arguments in a LauncherIpcMessage. The attribute lets LauncherCommandCache register that
 * marshaller under the ToggleSplashScreen id.
 */
namespace IXRIVIA.IPC.Contracts.Launcher.Commands
{
    [LauncherCommand(LauncherIpcCommand.ToggleSplashScreen, typeof(ToggleSplashScreenCommandMarshaller))]
    public class ToggleSplashScreenCommand : ILauncherCommand
    {
        public int ProcessId { get; set; }
        public int SessionId { get; set; }
        public bool Hide { get; set; }

        public LauncherIpcCommand Command => LauncherIpcCommand.ToggleSplashScreen;

        internal class ToggleSplashScreenCommandMarshaller : ILauncherCommandMarshaller
        {
            /// <summary>
            /// Missing or unparseable values fall back to -1 for ProcessId and SessionId and to
            /// true for Hide. A message with no arguments therefore means hide, with both ids set
            /// to -1.
            /// </summary>
            public ILauncherCommand MarshalFromEnvelope(LauncherIpcMessage message)
            {
                return new ToggleSplashScreenCommand
                {
                    ProcessId = message.Arguments.ContainsKey("ProcessId") && int.TryParse(message.Arguments["ProcessId"], out var processId) ? processId : -1,
                    SessionId = message.Arguments.ContainsKey("SessionId") && int.TryParse(message.Arguments["SessionId"], out var sessionId) ? sessionId : -1,
                    Hide = message.Arguments.ContainsKey("Hide") && bool.TryParse(message.Arguments["Hide"], out var hide) ? hide : true,
                };
            }

            /// <summary>
            /// Unlike the other marshallers, this one always writes all three arguments. Booleans
            /// print as "True" or "False", which bool.TryParse accepts case-insensitively.
            /// </summary>
            public LauncherIpcMessage MarshalToEnvelope(ILauncherCommand message)
            {
                if (!(message is ToggleSplashScreenCommand cmd))
                {
                    throw new System.ArgumentException($"message is not of type ToggleSplashScreen");
                }

                var args = new System.Collections.Generic.Dictionary<string, string>
                {
                    { nameof(cmd.ProcessId), cmd.ProcessId.ToString() },
                    { nameof(cmd.SessionId), cmd.SessionId.ToString() },
                    { nameof(cmd.Hide), cmd.Hide.ToString() },
                };

                return new LauncherIpcMessage
                {
                    Command = LauncherIpcCommand.ToggleSplashScreen,
                    Arguments = args
                };
            }
        }
    }
}
