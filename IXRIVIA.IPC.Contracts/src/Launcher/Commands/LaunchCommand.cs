/*
 * Defines the Launch command and its nested marshaller. The marshaller turns the command into a
 * LauncherIpcMessage, storing each set property as a string under the property's name, and turns
 * such a message back into the command. The attribute lets LauncherCommandCache register that
 * marshaller under the Launch id.
 */
namespace IXRIVIA.IPC.Contracts.Launcher.Commands
{
    [LauncherCommand(LauncherIpcCommand.Launch, typeof(LauncherLaunchCommandMarshaller))]
    public class LaunchCommand : ILauncherCommand
    {
        public LaunchIntent? Intent { get; set; }
        public System.Version Version { get; set; }

        public LauncherIpcCommand Command => LauncherIpcCommand.Launch;

        internal class LauncherLaunchCommandMarshaller : ILauncherCommandMarshaller
        {
            /// <summary>
            /// A missing or unparseable Intent becomes null, and a missing Version becomes null. A
            /// present but malformed Version string makes Version.Parse throw.
            /// </summary>
            public ILauncherCommand MarshalFromEnvelope(LauncherIpcMessage message)
            {
                return new LaunchCommand
                {
                    Intent = message.Arguments.ContainsKey("Intent") && System.Enum.TryParse(message.Arguments["Intent"], out LaunchIntent intent) ? intent : (LaunchIntent?)null,
                    Version = message.Arguments.ContainsKey("Version") ? System.Version.Parse(message.Arguments["Version"]) : null,
                };
            }

            /// <summary>
            /// Only non-null properties are written, so an unset Intent or Version is absent from
            /// the message and reads back as null. For example, SupervisedLaunch with version 1.2
            /// gives Intent=SupervisedLaunch and Version=1.2.
            /// </summary>
            public LauncherIpcMessage MarshalToEnvelope(ILauncherCommand message)
            {
                if (!(message is LaunchCommand cmd))
                {
                    throw new System.ArgumentException($"message is not of type LaunchCommand");
                }

                var args = new System.Collections.Generic.Dictionary<string, string>();

                if (cmd.Intent.HasValue)
                {
                    args.Add(nameof(cmd.Intent), cmd.Intent.ToString());
                }

                if (null != cmd.Version)
                {
                    args.Add(nameof(cmd.Version), cmd.Version.ToString());
                }

                return new LauncherIpcMessage
                {
                    Command = LauncherIpcCommand.Launch,
                    Arguments = args
                };
            }
        }
    }
}
