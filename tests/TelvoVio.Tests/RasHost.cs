/*
 * Builds one host shared by all tests, in a static constructor. It sets up logging that copies
 * every message into Log, a service provider holding each plugin, and an RpcServer started once.
 * Send drives a raw message through the server's private handler and returns the parsed answer.
 * Invoke first packs a method name and its arguments into an InvokeMethod message. WaitFor lets
 * tests poll for effects that plugins produce on other threads.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelvoVio.Core;
using TelvoVio.Helpers;
using TelvoVio.Plugins.RpcServer;

namespace TelvoVio.Tests
{
    /// <summary>
    /// The service's plugins registered as Program registers them, and its RpcServer started once
    /// (it keeps its method table in static fields). Requests go to the server's own message
    /// handler; the answer it sends back is caught by a client stand-in.
    /// </summary>
    static class RasHost
    {
        /// <summary>
        /// Concurrent, because plugins log from background threads while tests read the queue.
        /// </summary>
        public static readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        public static readonly ServiceProvider Services;
        public static readonly RpcServer Rpc;
        /// <summary>
        /// Calling this private handler directly feeds a message to the server without any pipe
        /// connection.
        /// </summary>
        private static readonly MethodInfo OnMessage = typeof(RpcServer).GetMethod("OnMessageReceivedEvent", BindingFlags.Instance | BindingFlags.NonPublic);

        static RasHost()
        {
            var services = new ServiceCollection();
            // Trace level, together with a capture that accepts every level, puts every log line
            // into Log.
            services.AddLogging(builder => builder.SetMinimumLevel(LogLevel.Trace).AddProvider(new LogCapture()));
            // Only the interfaces a plugin adds beyond its base class are registered, each as a
            // singleton of the plugin type. With the default provider, two such interfaces on one
            // type give two separate instances.
            foreach (var pluginType in PluginLoader.TryLoadPluginAssembly(typeof(RpcServer).Assembly.Location))
                foreach (var serviceInterface in pluginType.GetInterfaces().Except(pluginType.BaseType.GetInterfaces()))
                    services.AddSingleton(serviceInterface, pluginType);
            Services = services.BuildServiceProvider();

            Rpc = new RpcServer(Services.GetRequiredService<ILoggerFactory>(), Services);
            // Wait throws AggregateException when the start fails, and returns after ten seconds
            // if the start has not finished; either way the constructor goes on.
            try
            {
                // Off Windows the pipe cannot be opened and the start fails after the method
                // table is built.
                Rpc.StartAsync(CancellationToken.None).Wait(10000);
            }
            catch (AggregateException) { }
        }

        public static JObject Send(string message)
        {
            var client = new Client();
            // The handler answers through the client passed as sender. Send relies on that answer
            // being set before Invoke returns, since JObject.Parse throws on a null answer.
            OnMessage.Invoke(Rpc, new object[] { client, new MessageReceivedEventArgs { ClientId = "test", Message = message } });
            return JObject.Parse(client.Answer);
        }

        /// <summary>
        /// Parameters are sent in order as a JSON array, and every call gets a fresh CorrelationId.
        /// </summary>
        public static JObject Invoke(string method, params object[] parameters) =>
            Send(JsonConvert.SerializeObject(new { MessageType = "InvokeMethod", CorrelationId = Guid.NewGuid(), MethodName = method, Parameters = parameters }));

        /// <summary>
        /// Polls every 50 ms until the condition holds and returns false once timeoutMs has passed;
        /// with the default 10000 ms that is about 200 checks.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Only SendMessage matters here: it keeps the last message sent to it, and its events are
        /// never raised.
        /// </summary>
        private class Client : ICommunicationServer
        {
            public string Answer;
            public string ServerId => "test";
            public void Start() { }
            public void Stop() { }
            public void SendMessage(string clientId, string message) => Answer = message;
            public event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;
            public event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;
            public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnectedEvent;
        }

        /// <summary>
        /// One logger serves every category; only the text from the formatter is kept, while level,
        /// category and event id are dropped.
        /// </summary>
        private class LogCapture : ILoggerProvider, ILogger
        {
            public ILogger CreateLogger(string categoryName) => this;
            public void Dispose() { }
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
                RasHost.Log.Enqueue(formatter(state, exception));
        }
    }
}
