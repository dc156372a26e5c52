/*
 * Entry point that sets up Serilog logging and then runs a generic host, as a Windows service when
 * started by the service manager. Plugin types come from PluginLoader. Each plugin that derives
 * from BackgroundService is registered as a hosted service, and each interface the plugin adds
 * beyond those of its base type is registered as a singleton mapped to the plugin. Main blocks in
 * Run until the host shuts down, then flushes the logs.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using IXRIVIA.Core;
using IXRIVIA.DigitalSignage.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;
using TelvoVio.Helpers;

namespace TelvoVio
{
    static class Program
    {
        public static int Main(string[] args)
        {
            // A single switch controls the minimum level for the logger and both sinks, starting
            // from the configured level.
            LoggingLevelSwitch levelSwitch = new LoggingLevelSwitch(RuntimeConfiguration.Instance.RasLogLevel);
            // The file sink rolls daily, so Serilog inserts the date into the file name before the
            // extension. It also caps the file size and keeps seven files. Setting shared lets
            // more than one process write to the same log.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(levelSwitch)
                .Enrich.WithThreadId()
                .Enrich.WithProcessId()
                .Enrich.FromLogContext()
                .WriteTo.File(path: Path.Combine(PathResolver.RootStoragePath, "IXRIVIA.RAS-.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u4}]<{ProcessId}/{ThreadId}> [{SourceContext:l}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: RuntimeConfiguration.Instance.MaxLogSizeBytes,
                    levelSwitch: levelSwitch,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 7)
                .WriteTo.Console(
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u4}]<{ProcessId}/{ThreadId}> [{SourceContext:l}] {Message:lj}{NewLine}{Exception}",
                    levelSwitch: levelSwitch,
                    theme: AnsiConsoleTheme.Literate
                )
                .CreateLogger();

            // The service name is used when the host runs under the Windows service manager.
            Host.CreateDefaultBuilder(args)
                .UseWindowsService(options =>
                {
                    options.ServiceName = "RASvc";
                })
                .UseSerilog()
                .ConfigureServices((context, services) =>
                {
                     var backgroundServiceType = typeof(BackgroundService);
                    foreach(var pluginType in PluginLoader.LoadAndEnumeratePluginTypes())
                    {
                        if(backgroundServiceType.IsAssignableFrom(pluginType))
                        {
                            // The plugin type is known only at run time, so the generic
                            // AddHostedService overload that takes just the service collection is
                            // found by reflection and closed over that type.
                            var addHostedService = typeof(ServiceCollectionHostedServiceExtensions).GetMethod(
                                "AddHostedService",
                                BindingFlags.Public | BindingFlags.Static,
                                null,
                                new Type[]{ typeof(IServiceCollection) },
                                null
                            ).MakeGenericMethod(pluginType);
                                
                            addHostedService.Invoke(null, new object[]{ services });
                        }

                        // Only interfaces added by the plugin class are registered, so for example
                        // a class deriving from BackgroundService does not register IHostedService
                        // or IDisposable here, but does register IRasPlugin.
                        foreach(var serviceInterface in pluginType.GetInterfaces().Except(pluginType.BaseType.GetInterfaces()))
                        {
                            services.AddSingleton(serviceInterface, pluginType);
                        }
                    }
                })
                .Build()
                .Run();

            // Run returns only after the host stops, so the flush here writes any buffered log
            // events before the process exits.
            Log.CloseAndFlush();

            return 0;
        }
    }
}
