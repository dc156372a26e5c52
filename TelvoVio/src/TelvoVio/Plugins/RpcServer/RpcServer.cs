/*
 * Hosts the RPC service as a background service. It collects callable delegates from every
 * registered plugin, listens on a named pipe and answers each JSON request. ExecuteAsync builds
 * the shared marshaller and method table once, starts the pipe server with an ACL, then idles
 * until cancelled. OnMessageReceivedEvent deserializes each message and dispatches on MessageType;
 * for InvokeMethod it calls InvokeServiceContractMethod, which matches positional arguments to the
 * delegate's parameters and converts types through the marshaller. Every outcome, decode errors
 * included, becomes an RpcResponse sent back through the server that raised the event.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using IXRIVIA.Reflection.Proxies.Marshalling;
using TelvoVio.Core;
using TelvoVio.Plugins.RpcServer.Messages;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace TelvoVio.Plugins.RpcServer
{
    internal class RpcServer : BackgroundService, IRasPlugin
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _container;
        private readonly ILoggerFactory _loggerFactory;

        /// <summary>
        /// Static, as are _marshaller and _methods, so the one-time setup is shared by every
        /// RpcServer instance in the process.
        /// </summary>
        private static readonly object _lock = new object();
        
        private static TypeMarshaller _marshaller = null;
        private static Dictionary<string, Delegate> _methods = null;

        private ICommunicationServer _server;

        public RpcServer(
            ILoggerFactory loggerFactory,
            IServiceProvider container
        )
        {
            _logger = loggerFactory.CreateLogger<RpcServer>();
            _container = container;
            _loggerFactory = loggerFactory;
        }
        
        public string Name => "RpcServer";

        public Version Version => new(1, 0, 0, 0);

        public IEnumerable<Delegate> QueryInvocableMethods()
        {
            
            // The delegate targets GetDefinedMethodList itself, so its MethodInfo keeps the
            // parameter defaults and a caller may omit both arguments.
            yield return new Func<bool, string, string>(GetDefinedMethodList);
        }
        
        /// <summary>
        /// Returns an empty string until ExecuteAsync has built the table. Example: for a method
        /// Foo(int a) returning string, fullyAnnotate gives "String Foo(Int32 a)", otherwise just
        /// "Foo"; entries are joined by separator.
        /// </summary>
        public string GetDefinedMethodList(bool fullyAnnotate = false, string separator = "\n")
        {
            if (_methods != null)
            {
                return string.Join(separator, _methods.Select(method =>
                {
                    if (fullyAnnotate)
                    {
                        var args = string.Join(", ", method.Value.Method.GetParameters().Select(param => param.ParameterType.Name + " " + param.Name));
                        return $"{method.Value.Method.ReturnType.Name} {method.Key}({args})";
                    }
                    else
                        return method.Key;
                }));
            }
            return "";
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Guards the static setup so two instances starting together do not both build it.
            lock (_lock)
            {
                if (_marshaller == null)
                {
                    _marshaller = new TypeMarshaller();
                    _marshaller.AutoloadMarshallers();
                }

                if (_methods == null)
                {
                    // Each delegate is keyed by its method's name, so two plugins exposing methods
                    // with the same name make ToDictionary throw and stop setup.
                    _methods = _container.GetServices<IRasPlugin>().SelectMany(plugin => plugin.QueryInvocableMethods()).ToDictionary(method => method.Method.Name);
                }
            }

            _logger.LogInformation("found methods: " + string.Join(", ", _methods.Keys));
            
            // Clients connect by this fixed pipe name; each connection gets its own pipe instance,
            // whose id appears as e.ClientId in the handlers below.
            _server = new NamedPipeCommunicationServer("RAS-RPC-Service", _loggerFactory)
            {
                CreatePipeSecurity = () =>
                {
                    var ps = new PipeSecurity();
                    // Clients only read and write; the service's own account keeps full control to
                    // create the further pipe instances.
                    ps.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                    ps.AddAccessRule(new PipeAccessRule("Authenticated Users", PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    // Deny entries are placed ahead of allow entries in the ACL, so network logons
                    // are refused even when they are authenticated users.
                    ps.AddAccessRule(new PipeAccessRule("NT AUTHORITY\\NETWORK", PipeAccessRights.FullControl, AccessControlType.Deny));
                    return ps;
                }
            };
            _server.ClientConnectedEvent += (sender, e) =>
            {
                _logger.LogInformation("RAS client connected with id " + e.ClientId);
            };
            _server.ClientDisconnectedEvent += (sender, e) =>
            {
                _logger.LogInformation("RAS client (id=" + e.ClientId + ") disconnected");
            };
            // Called on the context captured by NamedPipeCommunicationServer's constructor, not on
            // the pipe thread.
            _server.MessageReceivedEvent += OnMessageReceivedEvent;
            _server.Start();

            while (!stoppingToken.IsCancellationRequested)
            {
                // all work is done on server ClientConnected and MessageReceived events
                await Task.Delay(1000, stoppingToken);
            }

            _server.Stop();
        }
        

        private object InvokeServiceContractMethod(string methodName, object[] parameters)
        {
            // An unknown name throws; the caller turns this into an InvokeMethod response with
            // IsException set.
            if (!_methods.ContainsKey(methodName))
            {
                throw new Exception($"no definition found for method named '{methodName}'");
            }

            parameters = parameters ?? new object[] { }; // turn null into a zero-length array

            var method = _methods[methodName];
            var methodDef = _methods[methodName].Method;
            var convertedParameters = new List<object>();

            var argIndex = 0; // this tracks where we are reading input params positionaly (even with action arg in loop)
            foreach (var argDef in methodDef.GetParameters())
            {
                object argVal;
                // Example: for Foo(int a, int b = 5) with parameters ["3"], index 0 takes "3" and
                // index 1 takes the default 5; with no parameters at all, a is missing and this
                // throws.
                if (parameters.Length <= argIndex && !argDef.HasDefaultValue)
                {
                    throw new ArgumentException($"argument '{argDef.Name}' of type {argDef.ParameterType.Name} at index {argIndex} was not provided and does not have a default value");
                }

                // use the default arg value if they didn't provide one at this position
                argVal = parameters.Length > argIndex ? parameters[argIndex] : argDef.DefaultValue;

                if (argVal == null)
                {
                    // Null is kept as is for reference and Nullable types; for a non-nullable
                    // value type it goes on to the GetType call below, which throws, and the
                    // caller reports that as an exception response.
                    if (!argDef.ParameterType.IsValueType || Nullable.GetUnderlyingType(argDef.ParameterType) != null)
                    {
                        // use the passed null/default value as is
                        convertedParameters.Add(null);
                        argIndex++;
                        continue;
                    }
                }

                // An exact type match passes through; otherwise, for example, a JSON string "7"
                // for an int parameter is converted by StringToIntMarshaller.
                if (argDef.ParameterType != argVal.GetType())
                {
                    // When no registered marshaller matches the pair, TypeMarshaller falls back to
                    // JSON conversion and throws if that fails.
                    _marshaller.TryMarshalObject(argVal.GetType(), argVal, argDef.ParameterType, out object argValConv);
                    convertedParameters.Add(argValConv);
                }
                else
                {
                    convertedParameters.Add(argVal);
                }

                argIndex++;
            }

            // DynamicInvoke wraps exceptions thrown by the target in TargetInvocationException,
            // which is why the caller reports InnerException's message.
            return method.DynamicInvoke(convertedParameters.ToArray());
        }
        
        
        private void OnMessageReceivedEvent(object sender, MessageReceivedEventArgs e)
        {
            _logger.LogDebug($"message received from client {e.ClientId}");


            RpcResponse response;
            try
            {
                // Goes through RpcMessageConverter, so malformed JSON or an unsupported
                // MessageType lands in the outer catch.
                var message = JsonConvert.DeserializeObject<RpcMessage>(e.Message);
                _logger.LogInformation($"{message.MessageType} message received from client (id={e.ClientId})");


                try
                {
                    switch (message.MessageType)
                    {
                        case RpcMessageType.NoOp:
                            response = new NoOpRpcResponse(message.CorrelationId);
                            break;

                        case RpcMessageType.InvokeMethod:
                            try
                            {
                                var msg = message as InvokeMethodRpcMessage;
                                var responseMsg = new InvokeMethodRpcResponse(message.CorrelationId){ Result = InvokeServiceContractMethod(msg.MethodName, msg.Parameters) };

                                // if result is not a simple datatype, probably some object, serialize it and let the sender deserialize it
                                if (responseMsg.Result != null)
                                {
                                    var resultType = responseMsg.Result.GetType();
                                    // Example: an int or DateTime result is sent as is, and so is
                                    // a string, while a List<string> becomes its JSON text, which
                                    // the client must parse again.
                                    if (!resultType.IsPrimitive && !resultType.IsValueType && resultType != typeof(string))
                                    {
                                        responseMsg.Result = JsonConvert.SerializeObject(responseMsg.Result);
                                    }
                                }

                                response = responseMsg;

                            }
                            catch (Exception x)
                            {
                                // Failures from argument checks, marshalling or the target itself
                                // are reported here; using InnerException when present unwraps
                                // DynamicInvoke's wrapper.
                                response = new InvokeMethodRpcResponse(message.CorrelationId){ Result = null, IsException = true, ExceptionMessage = x.InnerException == null ? x.Message : x.InnerException.Message };
                            }
                            break;

                        default:
                            response = new ErrorRpcResponse(message.CorrelationId){ ExceptionMessage = $"invalid MessageType '{message.MessageType.ToString()}'" };
                            break;
                    }
                }
                catch (Exception x)
                {
                    // Reached for anything thrown outside the per-case try; the correlation id
                    // still ties the error to its request.
                    response = new ErrorRpcResponse(message.CorrelationId){ ExceptionMessage = x.Message };
                }

            }
            catch (Exception x)
            {
                _logger.LogWarning($"failed to decode RPC message from client (id={e.ClientId}); reason={x.Message}, payload={e.Message}");
                // The request could not be read, so no correlation id is known and Guid.Empty is
                // sent instead.
                response = new ErrorRpcResponse(Guid.Empty){ ExceptionMessage = x.Message };
            }

            
            // The sender is the NamedPipeCommunicationServer, which posts the send and routes it
            // by e.ClientId to the instance that received the request.
            var server = sender as ICommunicationServer;
            var payload = JsonConvert.SerializeObject(response);

            _logger.LogInformation($"sending RPC response to client (id={e.ClientId}); payload={payload}");
            server.SendMessage(e.ClientId, payload);
        }
    }
}
