/*
 * Sets up the process-wide Serilog logger once, in the static constructor, on first use of the
 * class. The minimum level comes from the "presenter_log_level" named value. The file sink writes
 * to the root storage folder, rolls daily, caps size with MaxLogSizeBytes and keeps seven files.
 * Other helpers take their ILogger from Factory.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using IXRIVIA.Core;
using IXRIVIA.DigitalSignage.Configuration;
using IXRIVIA.SerialNumber;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.File;

namespace IXRIVIA.Helpers
{
    internal class LogManager
    {
        const string loggerTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u4}]<{ProcessId}/{ThreadId}> [{SourceContext:l}] {Message:lj}{NewLine}{Exception}";

        private static readonly LoggingLevelSwitch _loggingLevelSwitch;
        private static readonly ILoggerFactory _loggerFactory;

        static LogManager()
        {
            _loggingLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);
            // Enum.TryParse is case-sensitive here, so a value like "debug" fails and the level
            // stays at Information.
            if (Enum.TryParse<LogEventLevel>(NamedValueCache.Instance.GetValueOrDefault("presenter_log_level", "Information"), out var minimumLevel))
            {
                _loggingLevelSwitch.MinimumLevel = minimumLevel;
            }

            Serilog.Log.Logger = new Serilog.LoggerConfiguration()
                .MinimumLevel.ControlledBy(_loggingLevelSwitch)
                .Enrich.WithThreadId()
                .Enrich.WithProcessId()
                .Enrich.FromLogContext()
                .WriteTo.File(
                    Path.Combine(PathResolver.RootStoragePath, "IXRIVIA.Presenter-.log"),
                    LogEventLevel.Verbose,
                    loggerTemplate,
                    null,
                    RuntimeConfiguration.Instance.MaxLogSizeBytes,
                    _loggingLevelSwitch,
                    false,
                    true,
                    null,
                    RollingInterval.Day,
                    false,
                    7
                )
                .CreateLogger();

            _loggerFactory = new LoggerFactory();
            // Passing false leaves the Serilog logger undisposed by the factory; Shutdown flushes
            // it instead.
            _loggerFactory.AddSerilog(Serilog.Log.Logger, false);
        }

        public static ILoggerFactory Factory => _loggerFactory;

        public static void Shutdown()
        {
            // Must run at exit, or events still buffered may never get to the file.
            Serilog.Log.CloseAndFlush();
        }
    }
}
