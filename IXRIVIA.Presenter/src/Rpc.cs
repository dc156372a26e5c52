/*
 * Bridges method calls to an RPC service over a named pipe, including calls from JavaScript in
 * CEF. The singleton creates the pipe client and starts connecting at once. TryStartClient lets
 * only one connection attempt run at a time and retries every five seconds after a failure. Each
 * invoke method first checks the connection and, when disconnected, starts a new attempt and fails
 * immediately. Otherwise it sends an InvokeMethodRpcMessage and reports the response either as a
 * task result or through JavaScript callbacks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using Microsoft.Extensions.Logging;
using IXRIVIA.Core.RpcClient;
using IXRIVIA.Helpers;

namespace IXRIVIA
{
    public class Rpc
    {
        private readonly ILogger _logger = LogManager.Factory.CreateLogger<Rpc>();
        private readonly ICommunicationClient _Client;
        /// <summary>
        /// True while a Start attempt is running; it is read and set under the lock and cleared by
        /// the attempt's finally block.
        /// </summary>
        private volatile bool _Connecting;

        private static readonly Rpc _instance = new Rpc();

        public static Rpc Instance
        {
            get { return _instance; }
        }

        private Rpc()
        {
            _logger.LogDebug("creating PipeClient for server RAS-RPC-Service");
            _Client = new PipeClient("RAS-RPC-Service");
            TryStartClient();
        }

        private void TryStartClient()
        {
            lock (this)
            {
                // The flag together with the lock keeps overlapping callers from starting a second
                // attempt.
                if (!_Connecting && _Client?.Connected == false)
                {
                    _logger.LogDebug("attempting to connect to RPC server");
                    _Connecting = true;

                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            _logger.LogDebug("starting RPC communication channel");
                            _Client?.Start();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning("failed to connect to RPC server; [" + ex.GetType().Name + "]: " + ex.Message);

                            // The retry runs as a separate task, so the failed attempt finishes
                            // and clears _Connecting before TryStartClient is called again; this
                            // repeats until Start succeeds.
                            Task.Factory.StartNew(() =>
                            {
                                // wait 5 seconds before retrying
                                Thread.Sleep(5000);
                                TryStartClient();
                            });
                        }
                        finally
                        {
                            _Connecting = false;
                        }
                    });
                }
                else
                {
                    _logger.LogDebug("a RPC client start request was made but the RPC client is already attempting to connect");
                }
            }
        }

        public bool WaitUntilConnected(int waitInSeconds)
        {
            if (!_Client.Connected)
            {
                TryStartClient();
            }

            // Polls once a second: with 3 the caller waits at most about three seconds, and with 0
            // or less it returns the current state at once.
            while (!_Client.Connected && waitInSeconds > 0)
            {
                waitInSeconds--;

                // Wait up to the given number of seconds in aggregate for client to connect (otherwise fail gracefully)
                Thread.Sleep(1000);
            }

            return _Client.Connected;
        }

        public Task<dynamic> InvokeMethodAsync(string method, object[] parameters)
        {
            _logger.LogDebug("InvokeMethodAsync called with method " + method);

            if (!_Client.Connected)
            {
                _logger.LogDebug("RPC is not connected, starting connection attempt and throw not connected exception");
                TryStartClient();
                // Returns an already faulted task instead of throwing, so callers see the failure
                // when they await it.
                return TaskHelper.FromException<dynamic>(new Exception("RPC service not connected"));
            }

            return Task<dynamic>.Factory.StartNew(() =>
            {
                var request = new RpcRequest<InvokeMethodRpcMessage, InvokeMethodRpcResponse>(_Client, new InvokeMethodRpcMessage
                {
                    MethodName = method,
                    Parameters = parameters
                });

                _logger.LogDebug("sending RPC request");

                // WaitForResponse runs inside the task, off the caller's thread.
                var response = request.WaitForResponse();

                if (response.IsException)
                {
                    _logger.LogDebug("RPC server return an exception: " + response.ExceptionMessage);
                    // A server-side exception faults the task with the server's message.
                    throw new Exception(response.ExceptionMessage);
                }

                _logger.LogDebug("RPC server returned a result of type " + response.Result?.GetType().Name);
                return response.Result;
            });
        }

        public void InvokeMethodAsyncWithCallbacks(string method, object[] parameters, IJavascriptCallback onSuccess, IJavascriptCallback onFailure)
        {
            _logger.LogDebug("InvokeMethodAsyncWithCallbacks called with method " + method);

            if (!_Client.Connected)
            {
                _logger.LogDebug("RPC is not connected, starting connection attempt and throw not connected exception");
                TryStartClient();
                // Exactly one of the two callbacks is executed per call, and both are disposed
                // afterwards on every path.
                onFailure.ExecuteAsync("RPC service not connected");
                onSuccess.Dispose();
                onFailure.Dispose();
                return;
            }

            var request = new RpcRequest<InvokeMethodRpcMessage, InvokeMethodRpcResponse>(_Client, new InvokeMethodRpcMessage
            {
                MethodName = method,
                Parameters = parameters
            });

            // Attached before Send so that the handler is in place when the response arrives.
            request.ResponseReceived += (sender, response) =>
            {
                if (response.IsException)
                {
                    _logger.LogDebug("RPC server return an exception: " + response.ExceptionMessage);
                    onFailure.ExecuteAsync(response.ExceptionMessage);
                }
                else
                {
                    _logger.LogDebug("RPC server returned a result of type " + response.Result?.GetType().Name);
                    onSuccess.ExecuteAsync(response.Result);
                }

                onSuccess.Dispose();
                onFailure.Dispose();
            };

            _logger.LogDebug("sending RPC request");
            request.Send();
        }
    }
}
