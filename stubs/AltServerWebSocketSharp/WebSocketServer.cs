// Stand-in for the outside WebSocket library (AltServerWebSocketSharp) that no registry serves:
// the server, which accepts TCP (or TLS) connections, answers the WebSocket handshake itself and
// hands each connection to System.Net.WebSockets.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using WebSocketContext = AltServerWebSocketSharp.Net.WebSockets.WebSocketContext;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;

namespace AltServerWebSocketSharp.Server
{
    public class ServerSslConfiguration
    {
        public X509Certificate2 ServerCertificate { get; set; }
        public SslProtocols EnabledSslProtocols { get; set; }
        public bool CheckCertificateRevocation { get; set; }
        public bool ClientCertificateRequired { get; set; }
    }

    public class WebSocketServer
    {
        private const string AcceptKeyGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private const int MaxRequestBytes = 16384;

        private readonly IPAddress _address;
        private readonly int _port;
        private readonly bool _secure;
        private readonly Dictionary<string, Func<WebSocketContext, WebSocketBehavior>> _services = new Dictionary<string, Func<WebSocketContext, WebSocketBehavior>>();
        private readonly ConcurrentDictionary<WebSocketBehavior, Thread> _connections = new ConcurrentDictionary<WebSocketBehavior, Thread>();
        private TcpListener _listener;

        public WebSocketServer(string url)
        {
            // This stub ignores the scheme, so a wss URL still serves plain connections; the
            // library turns on TLS for a wss URL.
            var uri = new Uri(url);
            _address = uri.Host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(uri.Host);
            _port = uri.Port;
        }

        public WebSocketServer(int port, bool secure) : this(IPAddress.Any, port, secure)
        {
        }

        public WebSocketServer(IPAddress address, int port, bool secure)
        {
            _address = address;
            _port = port;
            _secure = secure;
        }

        public Logger Log { get; } = new Logger();
        public ServerSslConfiguration SslConfiguration { get; } = new ServerSslConfiguration();

        public void AddWebSocketService<TBehavior>(string path, Action<WebSocketContext, TBehavior> initializer)
            where TBehavior : WebSocketBehavior, new()
        {
            _services[path] = context =>
            {
                var behavior = new TBehavior();
                initializer(context, behavior);
                return behavior;
            };
        }

        public void Start()
        {
            _listener = new TcpListener(_address, _port);
            _listener.Start();
            var listener = _listener;
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener?.Stop();
            foreach (var behavior in _connections.Keys)
            {
                behavior.CloseConnection(1001, "The server is going away.");
            }
            foreach (var thread in _connections.Values)
            {
                thread.Join(TimeSpan.FromSeconds(5));
            }
        }

        private void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (_secure)
                    {
                        var ssl = new SslStream(stream, false);
                        ssl.AuthenticateAsServer(SslConfiguration.ServerCertificate, SslConfiguration.ClientCertificateRequired,
                            SslConfiguration.EnabledSslProtocols, SslConfiguration.CheckCertificateRevocation);
                        stream = ssl;
                    }
                    WebSocketBehavior behavior = Handshake(stream);
                    if (behavior == null)
                    {
                        return;
                    }
                    _connections[behavior] = Thread.CurrentThread;
                    try
                    {
                        behavior.Run(WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true }), Log);
                    }
                    finally
                    {
                        _connections.TryRemove(behavior, out _);
                    }
                }
                catch (Exception e)
                {
                    Log.Write(LogLevel.Error, $"Connection from {client.Client.RemoteEndPoint}: {e.Message}");
                }
            }
        }

        // Reads the HTTP upgrade request; answers it, and returns the new handler when it is a
        // WebSocket request on a registered path.
        private WebSocketBehavior Handshake(Stream stream)
        {
            string[] lines = ReadRequestHead(stream).Split("\r\n");
            string[] requestLine = lines[0].Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }
            string target = requestLine.Length == 3 ? requestLine[1] : "";
            int query = target.IndexOf('?');
            string path = query < 0 ? target : target.Substring(0, query);

            headers.TryGetValue("Sec-WebSocket-Key", out string key);
            bool upgrade = requestLine[0] == "GET" && !string.IsNullOrEmpty(key)
                && headers.TryGetValue("Upgrade", out string upgradeTo) && upgradeTo.Equals("websocket", StringComparison.OrdinalIgnoreCase)
                && headers.TryGetValue("Connection", out string connection) && connection.Contains("upgrade", StringComparison.OrdinalIgnoreCase)
                && headers.TryGetValue("Sec-WebSocket-Version", out string version) && version == "13";
            if (!upgrade)
            {
                Answer(stream, "400 Bad Request");
                return null;
            }
            if (!_services.TryGetValue(path, out var create))
            {
                Log.Write(LogLevel.Warn, $"No WebSocket service on {path}.");
                Answer(stream, "404 Not Found");
                return null;
            }

            var context = new WebSocketContext(HttpUtility.ParseQueryString(query < 0 ? "" : target.Substring(query + 1)));
            WebSocketBehavior behavior = create(context);
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + AcceptKeyGuid)));
            Answer(stream, "101 Switching Protocols", $"Upgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n");
            return behavior;
        }

        private static string ReadRequestHead(Stream stream)
        {
            var head = new StringBuilder();
            while (head.Length < 4 || head[head.Length - 1] != '\n' || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
            {
                int b = stream.ReadByte();
                if (b < 0 || head.Length > MaxRequestBytes)
                {
                    throw new IOException("The connection closed before a whole request was read.");
                }
                head.Append((char)b);
            }
            return head.ToString(0, head.Length - 4);
        }

        private static void Answer(Stream stream, string status, string headers = "Connection: close\r\nContent-Length: 0\r\n")
        {
            byte[] answer = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\n{headers}\r\n");
            stream.Write(answer, 0, answer.Length);
            stream.Flush();
        }
    }
}
