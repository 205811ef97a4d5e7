// Stand-in for the outside WebSocket library (AltServerWebSocketSharp) that no registry serves:
// one connection's handler, on the framework's System.Net.WebSockets.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace AltServerWebSocketSharp.Server
{
    public abstract class WebSocketBehavior
    {
        // How long a client has to answer the close frame of Close before the connection is dropped.
        private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(1);
        private const int MaxReasonBytes = 123;

        private readonly object _sendLock = new object();
        private readonly CancellationTokenSource _receiveCancel = new CancellationTokenSource();
        private WebSocket _socket;
        private Logger _log;
        private CloseEventArgs _closing;

        public string ID { get; } = Guid.NewGuid().ToString("N");

        protected bool IsAlive
        {
            get
            {
                lock (_sendLock)
                {
                    return _closing == null && _socket.State == WebSocketState.Open;
                }
            }
        }

        protected virtual void OnOpen()
        {
        }

        protected virtual void OnClose(CloseEventArgs e)
        {
        }

        protected virtual void OnMessage(MessageEventArgs e)
        {
        }

        protected void Send(string data)
        {
            Send(Encoding.UTF8.GetBytes(data), WebSocketMessageType.Text);
        }

        protected void Send(byte[] data)
        {
            Send(data, WebSocketMessageType.Binary);
        }

        protected void Close(ushort code, string reason)
        {
            lock (_sendLock)
            {
                if (!IsAlive)
                {
                    return;
                }
                _closing = new CloseEventArgs(code, reason);
                try
                {
                    _socket.CloseOutputAsync((WebSocketCloseStatus)code, Fit(reason), CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception e) when (e is WebSocketException || e is IOException || e is ObjectDisposedException)
                {
                    _log.Write(LogLevel.Warn, $"Connection {ID}: the close frame could not be sent: {e.Message}");
                }
            }
            _receiveCancel.CancelAfter(CloseTimeout);
        }

        internal void CloseConnection(ushort code, string reason)
        {
            Close(code, reason);
        }

        /// <summary>
        /// Runs the connection on the calling thread: OnOpen, then each whole message in order, then
        /// OnClose once.
        /// </summary>
        internal void Run(WebSocket socket, Logger log)
        {
            _socket = socket;
            _log = log;
            Invoke(OnOpen);
            CloseEventArgs closed = Receive();
            socket.Dispose();
            Invoke(() => OnClose(closed));
        }

        private CloseEventArgs Receive()
        {
            var buffer = new byte[16384];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _receiveCancel.Token).GetAwaiter().GetResult();
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return Closed(result);
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    var args = new MessageEventArgs(message.ToArray());
                    message.SetLength(0);
                    if (IsAlive)
                    {
                        Invoke(() => OnMessage(args));
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException || e is IOException || e is OperationCanceledException || e is ObjectDisposedException)
            {
                lock (_sendLock)
                {
                    return _closing ??= new CloseEventArgs(1006, "");
                }
            }
        }

        // The client closed, or answered our close: the first close frame gives the code and reason.
        private CloseEventArgs Closed(WebSocketReceiveResult result)
        {
            lock (_sendLock)
            {
                if (_closing != null)
                {
                    return _closing;
                }
                _closing = new CloseEventArgs((ushort)(result.CloseStatus ?? WebSocketCloseStatus.Empty), result.CloseStatusDescription ?? "");
                try
                {
                    _socket.CloseOutputAsync(result.CloseStatus ?? WebSocketCloseStatus.Empty, result.CloseStatusDescription, CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception e) when (e is WebSocketException || e is IOException || e is ObjectDisposedException)
                {
                }
                return _closing;
            }
        }

        private void Send(byte[] data, WebSocketMessageType type)
        {
            lock (_sendLock)
            {
                if (!IsAlive)
                {
                    throw new InvalidOperationException($"Connection {ID} is not open.");
                }
                try
                {
                    _socket.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception e) when (e is WebSocketException || e is IOException || e is ObjectDisposedException)
                {
                    throw new InvalidOperationException($"Connection {ID} is not open.", e);
                }
            }
        }

        private void Invoke(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception e)
            {
                _log.Write(LogLevel.Error, $"Connection {ID}: {e}");
            }
        }

        // A close frame's reason holds at most 123 bytes of UTF-8.
        private static string Fit(string reason)
        {
            reason ??= "";
            while (Encoding.UTF8.GetByteCount(reason) > MaxReasonBytes)
            {
                reason = reason.Substring(0, reason.Length - 1);
            }
            return reason;
        }
    }
}
