/*
 * Carries the blank-screen watchdog settings across the launcher IPC channel as a flat dictionary
 * of strings. The nested marshaller does the conversion both ways. MarshalToEnvelope writes each
 * property under its own name, and MarshalFromEnvelope reads those same keys back, substituting
 * defaults where a value is missing. LauncherCommandCache finds the marshaller through the
 * attribute, and CommandToMessage calls it to build the envelope.
 */
namespace IXRIVIA.IPC.Contracts.Launcher.Commands
{
    /// <summary>
    /// LauncherCommandCache builds one marshaller instance for each command id. It throws
    /// ArgumentException if a second class claims the same id.
    /// </summary>
    [LauncherCommand(LauncherIpcCommand.ConfigureBlankScreenWatchdog, typeof(ConfigureBlankScreenWatchdogCommandMarshaller))]
    public class ConfigureBlankScreenWatchdogCommand : ILauncherCommand
    {
        public bool Enabled { get; set; }
        public double MinimumVariance { get; set; }
        public int ConsecutiveMeasurements { get; set; }
        public bool CaptureWindow { get; set; }

        public LauncherIpcCommand Command => LauncherIpcCommand.ConfigureBlankScreenWatchdog;

        internal class ConfigureBlankScreenWatchdogCommandMarshaller : ILauncherCommandMarshaller
        {
            public ILauncherCommand MarshalFromEnvelope(LauncherIpcMessage message)
            {
                double minimumVariance;
                int consecutiveMeasurements;

                // A missing or unparsable argument falls back to these defaults: Enabled false,
                // MinimumVariance 100.0, ConsecutiveMeasurements 5, CaptureWindow false. Bools
                // match "true" ignoring case.
                return new ConfigureBlankScreenWatchdogCommand
                {
                    Enabled = message.Arguments.ContainsKey("Enabled") && (message.Arguments["Enabled"].ToLower() == "true"),
                    MinimumVariance = message.Arguments.ContainsKey("MinimumVariance") && double.TryParse(message.Arguments["MinimumVariance"], System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out minimumVariance) ? minimumVariance : 100.0,
                    ConsecutiveMeasurements = message.Arguments.ContainsKey("ConsecutiveMeasurements") && int.TryParse(message.Arguments["ConsecutiveMeasurements"], out consecutiveMeasurements) ? consecutiveMeasurements : 5,
                    CaptureWindow = message.Arguments.ContainsKey("CaptureWindow") && message.Arguments["CaptureWindow"].ToLower() == "true",
                };
            }

            /// <summary>
            /// The round trip holds for every value. bool.ToString gives "True" or "False", which
            /// the reader accepts because it lowercases first. MinimumVariance is written with the
            /// invariant culture to match the invariant parse, so 100.5 becomes "100.5" and reads
            /// back as 100.5.
            /// </summary>
            public LauncherIpcMessage MarshalToEnvelope(ILauncherCommand message)
            {
                // Any other ILauncherCommand is rejected with ArgumentException, not converted.
                if (!(message is ConfigureBlankScreenWatchdogCommand cmd))
                {
                    throw new System.ArgumentException($"message is not of type ConfigureBlankScreenWatchdogCommand");
                }

                // The keys come from nameof, while MarshalFromEnvelope uses string literals.
                // Renaming a property therefore breaks the read side, which silently falls back to
                // defaults.
                var args = new System.Collections.Generic.Dictionary<string, string>
                {
                    { nameof(cmd.Enabled), cmd.Enabled.ToString() },
                    { nameof(cmd.MinimumVariance), cmd.MinimumVariance.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                    { nameof(cmd.ConsecutiveMeasurements), cmd.ConsecutiveMeasurements.ToString() },
                    { nameof(cmd.CaptureWindow), cmd.CaptureWindow.ToString() },
                };

                return new LauncherIpcMessage
                {
                    Command = LauncherIpcCommand.ConfigureBlankScreenWatchdog,
                    Arguments = args
                };
            }
        }
    }
}
