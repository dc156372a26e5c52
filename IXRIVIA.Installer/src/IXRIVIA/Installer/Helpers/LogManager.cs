/*
 * Sets up one Serilog logger for the whole process in the static constructor. It writes every
 * level to a file under the common application data folder and to the console. The logger is then
 * wrapped in a Microsoft.Extensions.Logging factory, which other classes reach through Factory to
 * create typed loggers. Shutdown flushes and closes it.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;

namespace IXRIVIA.Installer.Helpers;

/// <summary>
///   An internal logging abstraction built on Microsoft.Extensions.Logging's ILogger abstraction (being a wrapping of
///   the Serilog log functionality).
/// </summary>
internal class LogManager
{
  private static readonly ILoggerFactory _loggerFactory;
  public static ILoggerFactory Factory => _loggerFactory;

  static LogManager()
  {
    var logDir = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
      "IXRIVIA Media Network");
    // Ensure that the application's log directory exists;
    if (!Directory.Exists(logDir))
      try
      {
        // If creation fails the error is swallowed, and the file sink below is still configured
        // with this path.
        Directory.CreateDirectory(logDir);
      }
      catch (Exception _)
      {
        // the log directory could not be created; carry on without failing
      }

    // The date in the file name is fixed when this runs, so a long-running process keeps one file.
    // The file size limit is 1 GiB (1024^3 bytes), and shared lets other processes write the same
    // file. The console shows Information and above unless any command-line argument contains
    // "verbose".
    Log.Logger = new LoggerConfiguration()
     .MinimumLevel.Verbose()
     .Enrich.WithThreadId()
     .Enrich.WithProcessId()
     .Enrich.FromLogContext()
     .WriteTo.File(
        Path.Combine(
          logDir,
          $"IXRIVIA.Installer-{DateTime.Now:yyyyMMdd}.log"),
        LogEventLevel.Verbose,
        "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u4}]<{ProcessId}/{ThreadId}> [{SourceContext:l}] {Message:lj}{NewLine}{Exception}",
        null,
        1024 * 1024 * 1024,
        new LoggingLevelSwitch(LogEventLevel.Verbose),
        shared: true)
     .WriteTo
     .Console(
        LogEventLevel.Verbose,
        "{Message:lj}{NewLine}{Exception}",
        levelSwitch: new LoggingLevelSwitch(
          Environment.GetCommandLineArgs().Any(arg => arg.Contains("verbose")) ? LogEventLevel.Verbose : LogEventLevel.Information),
        theme: AnsiConsoleTheme.Literate)
     .CreateLogger();

    _loggerFactory = new LoggerFactory();
    _loggerFactory
     .AddSerilog(Log.Logger);
  }

  public static void Shutdown() { Log.CloseAndFlush(); }
}
