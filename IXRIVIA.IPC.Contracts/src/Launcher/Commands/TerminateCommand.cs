/*
 * Defines the Terminate command and its nested marshaller, which turns the command into a
 * LauncherIpcMessage with string arguments keyed by property name and back again. The attribute
 * lets LauncherCommandCache register that marshaller under the Terminate id, so callers never
 * construct it themselves.
 */
namespace IXRIVIA.IPC.Contracts.Launcher.Commands
{
    [LauncherCommand(LauncherIpcCommand.Terminate, typeof(LauncherTerminateCommandMarshaller))]
    public class TerminateCommand : ILauncherCommand
    {
        public TerminateIntent? Intent { get; set; }
        public string Source { get; set; }

        public LauncherIpcCommand Command => LauncherIpcCommand.Terminate;

        internal class LauncherTerminateCommandMarshaller : ILauncherCommandMarshaller
        {
            /// <summary>
            /// A missing or unparseable Intent becomes null. A missing Source becomes the string
            /// "Unknown" rather than null, so a null Source does not survive a round trip.
            /// </summary>
            public ILauncherCommand MarshalFromEnvelope(LauncherIpcMessage message)
            {
                return new TerminateCommand
                {
                    Intent = message.Arguments.ContainsKey("Intent") && System.Enum.TryParse(message.Arguments["Intent"], out TerminateIntent intent) ? intent : (TerminateIntent?)null,
                    Source = message.Arguments.ContainsKey("Source") ? message.Arguments["Source"] : "Unknown"
                };
            }

            /// <summary>
            /// Intent is written with ToString. For the flags enum, Signage|Launcher prints as
            /// "Both", which Enum.TryParse reads back as 3, so combined values round-trip.
            /// </summary>
            public LauncherIpcMessage MarshalToEnvelope(ILauncherCommand message)
            {
                if (!(message is TerminateCommand cmd))
                {
                    throw new System.ArgumentException($"message is not of type TerminateCommand");
                }

                var args = new System.Collections.Generic.Dictionary<string, string>();

                if (cmd.Intent.HasValue)
                {
                    args.Add(nameof(cmd.Intent), cmd.Intent.ToString());
                }

                if (null != cmd.Source)
                {
                    args.Add(nameof(cmd.Source), cmd.Source);
                }

                return new LauncherIpcMessage
                {
                    Command = LauncherIpcCommand.Terminate,
                    Arguments = args
                };
            }
        }
    }
}
