/*
 * Serves one client on one named-pipe instance. It reads message-mode frames asynchronously and
 * raises events when the client connects, sends a message or disconnects. Start begins an
 * asynchronous wait for a connection. Its callback raises the connect event and starts a read
 * chain: each completed read appends decoded text to a per-message Info, then either reads again
 * until the frame is complete or raises the message event and starts a fresh Info. A zero-byte
 * read means the peer closed its end, so the instance raises the disconnect event and stops
 * itself. Every event reports Id, a GUID made per instance, as the client id.
 */
using System;
using System.IO.Pipes;
using System.Text;

namespace TelvoVio.Plugins.RpcServer
{
    internal class InternalPipeServer : ICommunicationServer
    {
        private readonly NamedPipeServerStream _pipeServer;
        /// <summary>
        /// Taken by the connect callback and the disconnect branch, so their second _isStopping
        /// check and the work after it are not interleaved.
        /// </summary>
        private readonly object _lockingObject = new object();
        /// <summary>
        /// Size of each read chunk; a longer message arrives across several reads and is joined in
        /// Info.StringBuilder.
        /// </summary>
        private const int BufferSize = 2048;
        /// <summary>
        /// Set by Stop and checked both before and inside the lock in the callbacks, so a callback
        /// that fires after Stop has begun returns without touching the pipe.
        /// </summary>
        private bool _isStopping;

        public event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;
        public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnectedEvent;
        public event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;


        /// <summary>
        /// Generated once per instance; NamedPipeCommunicationServer keys this instance by it, and
        /// all events report it as ClientId.
        /// </summary>
        public readonly string Id;

        public string ServerId => Id;


        public InternalPipeServer(string pipeName, int maxNumberOfServerInstances, PipeSecurity pipeSecurity)
        {
            // Without a security descriptor the overload without buffer sizes is used; otherwise 1
            // MiB in and out buffers are requested along with the ACL.
            if (pipeSecurity == null)
            {
                _pipeServer = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous);
            }
            else
            {
                _pipeServer = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous,
                    1024 * 1024,
                    1024 * 1024,
                    pipeSecurity);
            }

            Id = Guid.NewGuid().ToString();
        }

        public void Start()
        {
            try
            {
                // Returns at once; WaitForConnectionCallBack runs when a client connects, and this
                // instance never waits for a second client.
                _pipeServer.BeginWaitForConnection(WaitForConnectionCallBack, null);
            }
            catch (Exception)
            {
                throw;
            }
        }


        public void Stop()
        {
            // Set before touching the pipe so callbacks completed by Disconnect or Close see it
            // and return.
            _isStopping = true;

            try
            {
                if (_pipeServer.IsConnected)
                {
                    _pipeServer.Disconnect();
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Close and Dispose run even when Disconnect throws, so the pipe handle is
                // released either way.
                _pipeServer.Close();
                _pipeServer.Dispose();
            }
        }

        private void BeginRead(Info info)
        {
            try
            {
                // Always reads into the start of info.Buffer; the text decoded so far is kept in
                // info.StringBuilder, so the buffer can be reused for each chunk.
                _pipeServer.BeginRead(info.Buffer, 0, BufferSize, EndReadCallBack, info);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void WaitForConnectionCallBack(IAsyncResult result)
        {
            // Checked once without the lock to return cheaply and again inside it, since Stop may
            // set the flag in between.
            if (_isStopping)
                return;

            lock (_lockingObject)
            {
                if (_isStopping)
                    return;

                _pipeServer.EndWaitForConnection(result);
                // The connect event is raised before reading starts; NamedPipeCommunicationServer
                // reacts by opening the next listening instance.
                OnConnected();

                BeginRead(new Info());
            }
        }

        private void EndReadCallBack(IAsyncResult result)
        {
            // EndRead returns 0 once the client has closed its end, and that is the only path here
            // that leads to the disconnect event.
            var readBytes = _pipeServer.EndRead(result);
            if (readBytes > 0)
            {
                var info = (Info)result.AsyncState;
                info.StringBuilder.Append(Encoding.UTF8.GetString(info.Buffer, 0, readBytes));
                // In message mode a 5000-byte message arrives as reads of 2048, 2048 and 904
                // bytes; the first two leave IsMessageComplete false and read again into the same
                // Info.
                if (!_pipeServer.IsMessageComplete)
                {
                    BeginRead(info);
                    return;
                }

                // Trailing NUL characters are trimmed from the joined text before it is handed on.
                var message = info.StringBuilder.ToString().TrimEnd('\0');
                OnMessageReceived(message);

                // A new Info per message so the next message starts with an empty StringBuilder.
                BeginRead(new Info());
            }
            else
            {
                if (_isStopping)
                    return;

                lock (_lockingObject)
                {
                    if (_isStopping)
                        return;

                    // Handlers of the disconnect event run synchronously here, inside the lock,
                    // before this instance stops itself.
                    OnDisconnected();
                    Stop();
                }
            }
        }

        /// <summary>
        /// clientId is not used; the bytes go to the single client of this instance as one message
        /// frame, and EndWrite completes the write in the callback.
        /// </summary>
        public void SendMessage(string clientId, string message)
        {
            var messageBytes = Encoding.UTF8.GetBytes(message);
            _pipeServer.BeginWrite(
                messageBytes,
                0,
                messageBytes.Length,
                s =>
                {
                    _pipeServer.EndWrite(s);
                    return;
                },
                null);
        }

        private void OnMessageReceived(string message)
        {
            MessageReceivedEvent?.Invoke(this, new MessageReceivedEventArgs { ClientId = Id, Message = message });
        }

        private void OnConnected()
        {
            ClientConnectedEvent?.Invoke(this, new ClientConnectedEventArgs() { ClientId = Id});
        }

        private void OnDisconnected()
        {
            ClientDisconnectedEvent?.Invoke(this, new ClientDisconnectedEventArgs() { ClientId = Id });
        }

        /// <summary>
        /// Per-message read state: a chunk buffer reused for every read plus the text gathered so
        /// far.
        /// </summary>
        private class Info
        {
            public readonly byte[] Buffer;
            public readonly StringBuilder StringBuilder;

            public Info()
            {
                Buffer = new byte[BufferSize];
                StringBuilder = new StringBuilder();
            }
        }
    }
}
