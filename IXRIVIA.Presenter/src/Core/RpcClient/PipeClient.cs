using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace IXRIVIA.Core.RpcClient
{
    /// <summary>
    /// The implementation for a <see cref="ICommunicationClient"/> that will be used over
    /// a Windows <see cref="NamedPipeServerStream"/>.
    /// It is the client-side API for the <see cref="RpcContext"/>
    /// </summary>
    public class PipeClient : ICommunicationClient, ICommunication
    {
        private NamedPipeClientStream _pipeClient;
        /// <summary>
        /// Gathers the bytes of one message across several reads, until a read reports completion.
        /// </summary>
        private MemoryStream _memStream = new MemoryStream();
        /// <summary>
        /// Connected also requires the pipe itself to report a connection, because the server can
        /// drop without this flag being cleared.
        /// </summary>
        private volatile bool _Connected;
        private readonly string _ServerId;

        /// <summary>
        /// Creates a new instance of <see cref="PipeClient"/>
        /// </summary>
        /// <param name="serverId">
        /// The name of the <see cref="NamedPipeServerStream"/> to connect to
        /// </param>
        public PipeClient(string serverId)
        {
            _ServerId = serverId;
        }

        /// <inheritdoc />
        public event EventHandler<Core.RpcClient.MessageReceivedEventArgs> MessageReceivedEvent;

        /// <inheritdoc />
        public event EventHandler<EventArgs> ServerDisconnectedEvent;


        /// <inheritdoc />
        public bool Connected
        {
            get
            {
                return _Connected && (_pipeClient?.IsConnected == true);
            }
        }

        /// <inheritdoc />
        public void Start()
        {
            _pipeClient = new NamedPipeClientStream(".", _ServerId, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Throws TimeoutException if the server does not accept within 5 seconds.
            _pipeClient.Connect(5000);
            // The server's pipe is in message mode; reading in message mode keeps its message
            // boundaries, which IsMessageComplete reports.
            _pipeClient.ReadMode = PipeTransmissionMode.Message;
            _Connected = true;
            BeginRead();

        }

        /// <summary>
        /// Triggers the <see cref="MessageReceivedEvent"/> with the correct arguments
        /// </summary>
        /// <param name="message">
        /// The message received
        /// </param>
        private void OnMessageReceived(string message)
        {
            MessageReceivedEvent?.Invoke(this, new Core.RpcClient.MessageReceivedEventArgs() { Message = message });
        }

        /// <summary>
        /// Begins the read for the <see cref="_pipeClient"/>
        /// </summary>
        private void BeginRead()
        {
            // A new 1 MB buffer is used for each read, so the callback never shares a buffer with
            // the next read.
            byte[] readBuffer = new byte[1024 * 1024 * 1]; // 1 MB
            // The callback keeps the pipe it read from, as Stop clears the field.
            var pipeClient = _pipeClient;
            pipeClient.BeginRead(readBuffer, 0, readBuffer.Length, (result) =>
            {
                int bytesRead;
                try { bytesRead = pipeClient.EndRead(result); } catch (Exception) { bytesRead = 0; }

                // A read of zero bytes means the server closed the pipe, and a read that failed
                // because the pipe broke or was closed reads as zero: both are treated as a
                // disconnect.
                if (bytesRead > 0)
                {
                    _memStream.Write(readBuffer, 0, bytesRead);

                    if (pipeClient.IsMessageComplete)
                    {
                        // Incoming text is UTF-8, as SendMessage and the server encode it.
                        OnMessageReceived(Encoding.UTF8.GetString(_memStream.ToArray()));
                        _memStream = new MemoryStream();
                    }
                    // Starts the next read at once so that the pipe is always being read.
                    BeginRead();
                    return;
                }
                else
                {
                    try { Stop(); } catch (Exception ex) { }
                    ServerDisconnectedEvent?.Invoke(this, new EventArgs());
                }
            }, null);
        }

        /// <inheritdoc />
        public void Stop()
        {
            try
            {
                // Close and Dispose run in finally even if draining throws because the pipe is
                // already broken.
                _pipeClient?.WaitForPipeDrain();
            }
            finally
            {
                _pipeClient?.Close();
                _pipeClient?.Dispose();
                _pipeClient = null;
                _Connected = false;
            }
        }

        /// <inheritdoc />
        public Task<TaskResult> SendMessage(string message)
        {
            var taskCompletionSource = new TaskCompletionSource<TaskResult>();

            // When there is no connection, sending first connects again and then calls itself. If
            // Start throws, the exception reaches the caller.
            if (_Connected && _pipeClient.IsConnected)
            {
                var messageBytes = Encoding.UTF8.GetBytes(message);

                _pipeClient.BeginWrite(messageBytes, 0, messageBytes.Length, (asyncResult) =>
                {
                    try
                    {
                        // Any exception from EndWrite or Flush faults the returned task instead of
                        // being thrown on the callback thread.
                        taskCompletionSource.SetResult(EndWriteCallBack(asyncResult));
                    }
                    catch (Exception ex)
                    {
                        taskCompletionSource.SetException(ex);
                    }
                }, null);
            }
            else
            {
                Start();
                return SendMessage(message);
            }

            return taskCompletionSource.Task;
        }

        /// <summary>
        /// Called when the write to the pipe has finished. Will relay events and information to the underying
        /// <see cref="TaskCompletionSource{TResult}"/>
        /// </summary>
        /// <param name="asyncResult">
        /// The result of the asynchronous operation
        /// </param>
        /// <returns>
        /// A successful <see cref="TaskResult"/> once the write has been completed and flushed
        /// </returns>
        /// <seealso cref="SendMessage"/>
        private TaskResult EndWriteCallBack(IAsyncResult asyncResult)
        {
            _pipeClient.EndWrite(asyncResult);
            _pipeClient.Flush();

            return new TaskResult { IsSuccess = true };
        }
    }
}
