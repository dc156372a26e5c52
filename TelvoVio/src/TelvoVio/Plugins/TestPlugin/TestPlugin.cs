/*
 * Sample plugin that runs as a hosted background service and also exposes four callable methods
 * through the plugin interface. QueryInvocableMethods hands out delegates bound to this instance,
 * so callers reach Add, ThrowException, Echo and Ping on the running object. OnStart and OnStop do
 * no work. ExecuteAsync loops once a second and writes a debug line about once a minute until the
 * host stops it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelvoVio.Core;

namespace TelvoVio.Plugins.TestPlugin
{
    class TestPlugin : BackgroundService, IRasPlugin
    {
        private readonly ILogger _logger;

        public TestPlugin(ILogger<TestPlugin> logger)
        {
            _logger = logger;
        }

        public string Name => "TestPlugin";
        public Version Version => new Version(1, 0, 0, 0);

        public Task OnStart()
        {
            return Task.CompletedTask;
        }

        public Task OnStop()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The delegate types fix each method's signature; for example, Add is exposed as taking
        /// two longs and returning a long.
        /// </summary>
        public IEnumerable<Delegate> QueryInvocableMethods()
        {
            return new Delegate[]
            {
                new Func<long, long, long>(this.Add),
                new Action(this.ThrowException),
                new Func<string, string>(this.Echo),
                new Func<string>(this.Ping)
            };
        }

        public long Add(long x, long y) => x + y;
        public void ThrowException()
        {
            throw new Exception("an error doth appeared");
        }
        public string Echo(string message) => message;
        public string Ping()
        {
            return "PONG";
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            long iterCounter = 0;
            while (!stoppingToken.IsCancellationRequested)
            {
                // Because the counter is incremented before the modulo, the first log comes on the
                // 60th pass, which is about one minute at one-second delays.
                if(++iterCounter % 60 == 0)
                {
                    _logger.LogDebug("plugin still running");
                }
                // Passing the token makes the delay throw on shutdown, which ends the loop without
                // waiting out the full second.
                await Task.Delay(1000, stoppingToken);
            }
        }
    }
}
