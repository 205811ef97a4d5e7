/*
 * Provides the harness for the server tests. TestClient wraps a ClientWebSocket and starts a
 * background Pump loop. The loop joins fragments into whole messages and pushes each message, and
 * then the close, into an unbounded channel. Next, NextJson, Expect and ExpectClose read that
 * channel in arrival order, each with a timeout. ServerTest picks a free port, builds and starts
 * the server with its log going into a queue, and records every client it opens. Its Dispose stops
 * the server and aborts every recorded client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nornenor.AltTester.Server;
using Xunit;

// The server keeps static state (the logger, limits, handler counters, the driver open flag).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AltServerTests
{
    /// <summary>A WebSocket client on 127.0.0.1 that queues every message and close it receives.</summary>
    public sealed class TestClient : IDisposable
    {
        /// <summary>
        /// CloseCode is set only for a close frame, whose Data is empty.
        /// </summary>
        public record Frame(WebSocketMessageType Type, byte[] Data, int? CloseCode)
        {
            public string Text => Encoding.UTF8.GetString(Data);
        }

        private readonly ClientWebSocket _socket = new ClientWebSocket();
        /// <summary>
        /// Unbounded, so the pump never waits for a reader and messages that arrive early are kept
        /// until read.
        /// </summary>
        private readonly Channel<Frame> _frames = Channel.CreateUnbounded<Frame>();

        public static async Task<TestClient> Connect(int port, string pathAndQuery, bool secure = false)
        {
            var client = new TestClient();
            if (secure)
            {
                // Accepts any server certificate, so a self-signed one works for wss tests.
                client._socket.Options.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }
            await client._socket.ConnectAsync(new Uri($"{(secure ? "wss" : "ws")}://127.0.0.1:{port}{pathAndQuery}"), new CancellationTokenSource(5000).Token);
            // The pump is started and not awaited, so it keeps receiving for the client's whole
            // life.
            _ = client.Pump();
            return client;
        }

        private async Task Pump()
        {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    // One 64 KiB buffer is reused. A larger message, for example 100000 bytes,
                    // arrives over several receives and is gathered in the stream until
                    // EndOfMessage, then queued as a single frame.
                    var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // The close code is queued first, then the client answers the close so
                        // that the handshake completes.
                        _frames.Writer.TryWrite(new Frame(result.MessageType, Array.Empty<byte>(), (int?)result.CloseStatus));
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        _frames.Writer.TryWrite(new Frame(result.MessageType, message.ToArray(), null));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
            {
            }
            // Completing the channel makes a later read fail at once instead of waiting for its
            // timeout.
            _frames.Writer.TryComplete();
        }

        public async Task<Frame> Next(int milliseconds = 5000)
        {
            // If nothing arrives in time, the token cancels the read and the exception fails the
            // test.
            return await _frames.Reader.ReadAsync(new CancellationTokenSource(milliseconds).Token);
        }

        public async Task<JToken> NextJson()
        {
            Frame frame = await Next();
            // Getting a close where a message was expected fails the test here.
            Assert.Null(frame.CloseCode);
            return JToken.Parse(frame.Text);
        }

        /// <summary>Skips messages up to the first with this commandName.</summary>
        public async Task<JObject> Expect(string commandName)
        {
            while (true)
            {
                // Messages that are not JSON objects, such as the list arrays, and objects with
                // other command names are skipped.
                if (await NextJson() is JObject message && (string)message["commandName"] == commandName)
                {
                    return message;
                }
            }
        }

        /// <summary>Skips messages up to the close, and returns its code.</summary>
        public async Task<int?> ExpectClose()
        {
            while (true)
            {
                Frame frame = await Next();
                // Ordinary messages are skipped; if the channel ends without a close, Next throws.
                if (frame.Type == WebSocketMessageType.Close)
                {
                    return frame.CloseCode;
                }
            }
        }

        public Task Send(string text)
        {
            return _socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        public Task Send(JObject message)
        {
            return Send(message.ToString(Formatting.None));
        }

        public Task SendBytes(byte[] data)
        {
            return _socket.SendAsync(data, WebSocketMessageType.Binary, true, CancellationToken.None);
        }

        public Task Close()
        {
            // Only sends the close; the server's reply reaches the pump, which queues it and
            // stops.
            return _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
        }

        public void Dispose()
        {
            // Aborting first keeps Dispose from waiting on a close handshake.
            _socket.Abort();
            _socket.Dispose();
        }
    }

    /// <summary>A server on 127.0.0.1 at a free port, its log, and the clients a test opens.</summary>
    public abstract class ServerTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own port and log.
        /// </summary>
        protected readonly int Port = FreePort();
        protected readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        protected AltServer Server;
        private readonly List<TestClient> _clients = new List<TestClient>();

        /// <summary>
        /// By default the server gets a FREEMIUM license, one app, one driver and one CLI driver.
        /// </summary>
        protected AltServer Start(LicenseType license = LicenseType.FREEMIUM, GameEngine engine = GameEngine.UNITY,
            int apps = 1, int drivers = 1, string[] tags = null, int cli = 1, string[] allowedDriverTypes = null)
        {
            Server = new AltServer("127.0.0.1", Port, Log.Enqueue, license, engine, apps, drivers, tags,
                maxNoOfCLIDrivers: cli, allowedDriverTypes: allowedDriverTypes);
            Server.Start();
            return Server;
        }

        protected async Task<TestClient> Connect(string pathAndQuery, bool secure = false)
        {
            TestClient client = await TestClient.Connect(Port, pathAndQuery, secure);
            _clients.Add(client);
            return client;
        }

        /// <summary>Connects an app and returns it with the id the server gave it, past the engine probe.</summary>
        protected async Task<(TestClient App, string AppId)> ConnectApp(string query)
        {
            TestClient app = await Connect("/altws/app?" + query);
            JObject registered = await app.Expect("appId");
            Assert.False((bool)registered["isNotification"]);
            // Skips the engine probe, so callers start right after registration; EngineCheck
            // answers that probe itself.
            await app.Expect("getObjectComponentProperty");
            return (app, (string)registered["driverId"]);
        }

        /// <summary>
        /// driverId defaults to an empty string, null data becomes JSON null and each call gets a
        /// new messageId.
        /// </summary>
        protected static JObject Command(string commandName, object driverId = null, object data = null, bool isNotification = false)
        {
            return new JObject
            {
                ["messageId"] = Guid.NewGuid().ToString(),
                ["commandName"] = commandName,
                ["driverId"] = JToken.FromObject(driverId ?? ""),
                ["isNotification"] = isNotification,
                ["data"] = data == null ? JValue.CreateNull() : JToken.FromObject(data)
            };
        }

        protected static async Task WaitUntil(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms, about five seconds, and then asserts the final
            // state.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(condition());
        }

        protected bool Logged(string text)
        {
            return Log.Any(line => line.Contains(text));
        }

        // A free port below the range the system hands out to outgoing connections, so that no
        // client can take it before the server binds it.
        private static int FreePort()
        {
            while (true)
            {
                // Next's upper bound is exclusive, so ports 20000 to 31999 are tried. A port that
                // can't be bound throws SocketException, and the loop tries another.
                var listener = new TcpListener(IPAddress.Loopback, Random.Shared.Next(20000, 32000));
                try
                {
                    listener.Start();
                    return ((IPEndPoint)listener.LocalEndpoint).Port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    // The listener is stopped even on success, so the port is free when the server
                    // binds it.
                    listener.Stop();
                }
            }
        }

        public void Dispose()
        {
            // Server is null when a test never assigned it.
            Server?.Stop();
            foreach (TestClient client in _clients)
            {
                client.Dispose();
            }
        }
    }
}
