/*
 * Covers live-update streams. An app already registered opens a second connection at
 * /altws/live-update/app with its appId. Viewers at /altws/live-update are paired with it by that
 * appId. Text from a viewer is forwarded to the stream, and binary frames from the stream reach
 * the viewer unchanged. The first test checks this relay and the "Stop" sent to the stream
 * whenever a viewer leaves. The second test checks the limit on streams, streams whose appId
 * matches no app, and a viewer with no matching app.
 */
using System.Net.WebSockets;
using System.Threading.Tasks;
using Xunit;

namespace AltServerTests
{
    public class LiveUpdateTests : ServerTest
    {
        private async Task<(string AppId, TestClient Stream)> AppWithLiveUpdate()
        {
            Start();
            var (_, appId) = await ConnectApp("appName=Game");
            TestClient stream = await Connect($"/altws/live-update/app?appName=Game&appId={appId}");
            // The stream handler isn't counted the moment the connection opens, so the helper
            // polls the count.
            await WaitUntil(() => Server.LiveUpdateAppHandlersCount == 1);
            return (appId, stream);
        }

        [Fact]
        public async Task ViewerAndLiveUpdateAppExchangeFramesAndText()
        {
            var (appId, stream) = await AppWithLiveUpdate();
            TestClient viewer = await Connect($"/altws/live-update?appId={appId}&driverType=Desktop");

            await viewer.Send("Start");
            // The viewer's text reaches the stream exactly as sent.
            Assert.Equal("Start", (await stream.Next()).Text);
            // Bytes 255 and 254 are not valid UTF-8, so receiving them intact shows the frame
            // travels as binary rather than as text.
            byte[] frame = { 0, 1, 2, 255, 254 };
            await stream.SendBytes(frame);
            TestClient.Frame received = await viewer.Next();
            Assert.Equal(WebSocketMessageType.Binary, received.Type);
            Assert.Equal(frame, received.Data);

            await viewer.Close();
            // A leaving viewer makes the server send "Stop" to the stream.
            Assert.Equal("Stop", (await stream.Next()).Text);

            // A viewer of another type occupies the app while it watches, and frees it when it leaves.
            await (await Connect($"/altws/live-update?appId={appId}")).Close();
            Assert.Equal("Stop", (await stream.Next()).Text);
            await (await Connect($"/altws?appId={appId}")).Expect("driverRegistered");
        }

        [Fact]
        public async Task CommunityLimitOldPrefixAndViewerWithoutApp()
        {
            var (appId, stream) = await AppWithLiveUpdate();
            // While one stream is open, a stream for another appId is refused with 4004.
            Assert.Equal(4004, await (await Connect("/altws/live-update/app?appName=Game&appId=other")).ExpectClose());

            await stream.Close();
            await WaitUntil(() => Server.LiveUpdateAppHandlersCount == 0);
            TestClient old = await Connect("/altws/live-update/app?appName=Game&appId=gone");
            // With the first stream closed, a stream for appId "gone", which matches no registered
            // app, is accepted and kept under the key "Oldgone".
            await WaitUntil(() => Server.WebSocketHandlerLocal.GetLiveUpdateAppHandler("Oldgone") != null);
            TestClient viewer = await Connect($"/altws/live-update?appId={appId}&driverType=Desktop");
            await viewer.Send("Start");
            // A viewer of the registered app is now served by that old stream, as the "Start" text
            // arriving on it shows.
            Assert.Equal("Start", (await old.Next()).Text);

            // No app has the id "none", so the viewer is refused with 4001.
            Assert.Equal(4001, await (await Connect("/altws/live-update?appId=none&driverType=Desktop")).ExpectClose());
        }
    }
}
