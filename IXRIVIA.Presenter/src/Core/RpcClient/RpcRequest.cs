using Newtonsoft.Json;
using System;
using System.Threading;

namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// Represents a request that can be sent over the <see cref="ICommunicationClient"/>
    /// implementations
    /// </summary>
    /// <typeparam name="RequestType">The type of request being sent</typeparam>
    /// <typeparam name="ResponseType">The type of response that will be received</typeparam>
    public class RpcRequest<RequestType, ResponseType> where RequestType : class where ResponseType : class
    {
        private readonly ICommunicationClient _Client;
        private readonly RequestType _Request;
        private readonly ManualResetEvent _ResponseReceived;
        private bool _Sent;

        /// <summary>
        /// Creates a new instance of <see cref="RpcRequest{RequestType, ResponseType}"/> using
        /// the provided <see cref="ICommunicationClient"/>
        /// </summary>
        /// <param name="client">
        /// The client that will be used to send the Request
        /// </param>
        /// <param name="request">
        /// The request to send to the <see cref="RpcServer{ApplicationObject}"/>
        /// </param>
        public RpcRequest(ICommunicationClient client, RequestType request)
        {
            _Client = client;
            _Request = request;
            _ResponseReceived = new ManualResetEvent(false);
        }

        /// <summary>
        /// Sent when a <see cref="RpcResponse"/> has been received that corresponds to the
        /// <see cref="RpcRequest{RequestType, ResponseType}"/>
        /// </summary>
        public event EventHandler<ResponseType> ResponseReceived;

        /// <summary>
        /// Sends the request without waiting for a response
        /// </summary>
        /// <seealso cref="WaitForResponse()"/>
        public void Send()
        {
            // The handler is subscribed before sending, so a fast reply cannot arrive before
            // anyone is listening.
            _Client.MessageReceivedEvent += Client_MessageReceivedEvent;
            string json = JsonConvert.SerializeObject(_Request);
            // Waits for the write, so a write failure is thrown to the caller instead of showing up
            // as a timeout.
            _Client.SendMessage(json).GetAwaiter().GetResult();
            _Sent = true;
        }

        /// <summary>
        /// Waits (indefinitely) for a response from the underlying <see cref="RpcServer{ApplicationObject}"/>
        /// </summary>
        /// <returns>
        /// The response that was received from the <see cref="RpcServer{ApplicationObject}"/>
        /// </returns>
        public ResponseType WaitForResponse()
        {
            return WaitForResponse(-1);
        }

        /// <summary>
        /// Waits, for the specified amount of time, for a response from the underlying <see cref="RpcServer{ApplicationObject}"/>
        /// </summary>
        /// <param name="timeout">The time that must lapse before this method returns</param>
        /// <returns>
        /// The response that was received from the <see cref="RpcServer{ApplicationObject}"/>
        /// if it was received before the <paramref name="timeout"/>
        /// </returns>
        /// <exception cref="TimeoutException">
        /// If no response was received before the <paramref name="timeout"/>
        /// </exception>
        public ResponseType WaitForResponse(int timeout)
        {
            if (!_Sent)
            {
                Send();
            }
            // A timeout of -1 waits forever.
            if (_ResponseReceived.WaitOne(timeout))
            {
                return Response;
            }
            throw new TimeoutException();
        }

        /// <summary>
        /// The response that was returned from a call to <see cref="WaitForResponse()"/>
        /// </summary>
        public ResponseType Response { get; private set; }

        /// <summary>
        /// The event called when the <see cref="PipeClient"/> responsible for the underlying
        /// <see cref="_Client"/> receives a message
        /// </summary>
        /// <param name="sender">Unused</param>
        /// <param name="e">The arguments that contain the message to deserialize</param>
        private void Client_MessageReceivedEvent(object sender, MessageReceivedEventArgs e)
        {
            try
            {
                // Every message on the client reaches every pending request. Replies that are not
                // JSON or do not match are ignored by the empty catch.
                var response = JsonConvert.DeserializeObject<ResponseType>(e.Message);

                var rpcResponse = (response as RpcResponse);
                var rpcRequest = (_Request as RpcMessage);
                // If ResponseType is not an RpcResponse, the cast gives null and the null
                // reference is swallowed, so no response ever matches.
                if (rpcResponse.CorrelationId == rpcRequest.CorrelationId)
                {
                    Response = response;
                    // Unsubscribes once the reply matches, so later messages are no longer looked
                    // at.
                    _Client.MessageReceivedEvent -= Client_MessageReceivedEvent;
                    ResponseReceived?.Invoke(_Client, Response);
                    _ResponseReceived.Set();
                }
            }
            catch (Exception ex) { }
        }
    }
}
