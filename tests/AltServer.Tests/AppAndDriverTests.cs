/*
 * Runs the server end to end over real WebSocket connections. Apps register at /altws/app, drivers
 * join at /altws and a list client connects at /altws/connected-app. Each test checks the
 * messages, close codes and events that result. Every test calls Start with the limits it needs
 * and subscribes to events before connecting. It then reads each client's queue in order, so the
 * order of Expect calls follows the order in which the server sends. Handlers on static AltServer
 * events are removed in finally blocks so that they can't fire in later tests.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Nornenor.AltTester.Server;
using Xunit;

namespace AltServerTests
{
    public class AppAndDriverTests : ServerTest
    {
        [Fact]
        public async Task AppRegistrationAndItsRefusals()
        {
            // Two apps are allowed, so the third app connection below is over the limit.
            Start(apps: 2);
            var connected = new List<int>();
            int limitExceeded = 0;
            // Collects the value the event reports when an app connects; the first app's value is
            // 1.
            Server.AppConnectedHandler += connected.Add;
            Server.ConnectionLimitExceededHandler += () => limitExceeded++;

            TestClient app = await Connect("/altws/app?appName=Game&platform=Android");
            // The registration message carries the app's own id in driverId. The engine probe that
            // follows is addressed with the same id and is not a notification.
            JObject registered = await app.Expect("appId");
            string appId = (string)registered["driverId"];
            JObject probe = await app.Expect("getObjectComponentProperty");
            Assert.Equal(appId, (string)probe["driverId"]);
            Assert.False((bool)probe["isNotification"]);

            await ConnectApp("appName=Other&appId=a1");
            Assert.Equal(1, connected[0]);
            // A third app with two already connected is closed with 4008 and raises the limit
            // event once.
            Assert.Equal(4008, await (await Connect("/altws/app?appName=Third")).ExpectClose());
            Assert.Equal(1, limitExceeded);

            // Raising the limit lets the next connections pass the count check, so each one is
            // refused by a different check. The reused appId a1 gets 4003, the capability tag gets
            // 4011 and the platform value gets 4006.
            Server.MaxNoOfConnections = 3;
            Assert.Equal(4003, await (await Connect("/altws/app?appName=Third&appId=a1")).ExpectClose());
            Assert.Equal(4011, await (await Connect("/altws/app?appName=Third&capabilityTags=NONGPL")).ExpectClose());
            Assert.Equal(4006, await (await Connect("/altws/app?appName=Third&platform=Switch")).ExpectClose());
            // None of the refused connections is counted, so only the first two apps remain.
            Assert.Equal(2, Server.AppHandlersCount);
        }

        [Fact]
        public async Task DriverPairsWithTheAppOfItsTags()
        {
            Start(drivers: 2);
            var driversConnected = new List<int>();
            Server.DriverConnectedHandler += driversConnected.Add;
            // The driver below asks for "game", which differs in case from this app's name and is
            // only part of it, yet it is paired with this app.
            var (app, _) = await ConnectApp("appName=MyGame-Dev&platform=Android");

            TestClient driver = await Connect("/altws?appName=game&driverType=python");
            await driver.Expect("driverRegistered");
            JObject connected = await app.Expect("DriverConnectedNotification");
            Assert.Equal(new[] { 1 }, driversConnected);
            // The first driver occupies the app, so a second python driver is refused with 4001
            // even though two drivers are allowed.
            Assert.Equal(4001, await (await Connect("/altws?appName=game&driverType=python")).ExpectClose());

            // A CLI driver can still join the occupied app. It gets a driverConnected confirmation
            // whose id matches the app's notification and differs from the first driver's id.
            TestClient cli = await Connect("/altws?appName=game&driverType=CLI");
            await cli.Expect("driverRegistered");
            JObject confirmation = await cli.Expect("driverConnected");
            JObject cliConnected = await app.Expect("DriverConnectedNotification");
            Assert.Equal((string)cliConnected["driverId"], (string)confirmation["driverId"]);
            Assert.NotEqual((string)connected["driverId"], (string)cliConnected["driverId"]);
        }

        [Fact]
        public async Task DriverRefusals()
        {
            // CLI drivers are limited to zero. The query values "MCP", "CLI" and "Desktop" are
            // accepted against the lowercase allow list, while "java" is not in it and gets 4014.
            Start(drivers: 2, cli: 0, allowedDriverTypes: new[] { "python", "cli", "mcp", "desktop" });
            int mcpLimitExceeded = 0;
            AltServer.MCPDriverConnectionLimitExceededHandler += McpLimitExceeded;
            // A named local function, so that the finally block removes the same delegate from the
            // static event.
            void McpLimitExceeded() => mcpLimitExceeded++;
            var (app, _) = await ConnectApp("appName=Game");

            try
            {
                // No app is named Other, so the driver is refused with 4001.
                Assert.Equal(4001, await (await Connect("/altws?appName=Other")).ExpectClose());
                Assert.Equal(4014, await (await Connect("/altws?appName=Game&driverType=java")).ExpectClose());
                // MCP passes the type list but is refused by its own limit, with 4012 and one
                // limit event.
                Assert.Equal(4012, await (await Connect("/altws?appName=Game&driverType=MCP")).ExpectClose());
                Assert.Equal(1, mcpLimitExceeded);

                // A CLI driver refused at its limit never connected, so the app hears nothing of it:
                // its next message is the next driver's connection. The desktop list comes last in
                // the refused driver's OnClose.
                TestClient desktop = await Connect("/altws/connected-app");
                await desktop.Expect("driverRegistered");
                Assert.Equal(4013, await (await Connect("/altws?appName=Game&driverType=CLI")).ExpectClose());
                await desktop.NextJson();
                await (await Connect("/altws?appName=Game&driverType=Desktop")).Expect("driverRegistered");
                // This activateNotification is the one the list client's connection causes, as the
                // desktop list test also shows.
                await app.Expect("activateNotification");
                Assert.Equal("DriverConnectedNotification", (string)(await app.NextJson())["commandName"]);

                // Lowering the driver limit to 1 with one driver already counted makes the next
                // driver fail with 4009, and the count stays at 1.
                Server.MaxNoOfConnectionsDrivers = 1;
                Assert.Equal(4009, await (await Connect("/altws?appName=Game&driverType=python")).ExpectClose());
                Assert.Equal(1, Server.DriverConnectedCount);
            }
            finally
            {
                // Detaches the static handler so that later tests with new servers don't increment
                // this test's counter.
                AltServer.MCPDriverConnectionLimitExceededHandler -= McpLimitExceeded;
            }
        }

        [Fact]
        public async Task RelayBetweenDriversAndTheirApp()
        {
            Start(drivers: 2);
            var tracked = new TaskCompletionSource<Dictionary<string, int>>();
            // Keeps only the first non-empty report, as a copy, because TrySetResult ignores any
            // later report.
            Server.CommandTrackingHandler += commands => { if (commands.Count > 0) tracked.TrySetResult(new Dictionary<string, int>(commands)); };
            var (app, _) = await ConnectApp("appName=Game");
            TestClient driver = await Connect("/altws?appName=Game&driverType=python");
            await driver.Expect("driverRegistered");
            TestClient viewer = await Connect("/altws?appName=Game&driverType=Desktop");
            await viewer.Expect("driverRegistered");

            // The driver sends an empty driverId; the server fills in the driver's id before
            // forwarding, as the assertion below checks.
            await driver.Send(Command("tapElement", data: "button"));
            JObject command = await app.Expect("tapElement");
            string driverId = (string)command["driverId"];
            Assert.False(string.IsNullOrEmpty(driverId));

            // The app's reply carries that driverId, and the server routes it back to that driver
            // only.
            await app.Send(Command("tapElement", driverId, "tapped"));
            Assert.Equal("tapped", (string)(await driver.Expect("tapElement"))["data"]);
            // A notification from the app reaches both the Desktop viewer and the python driver.
            await app.Send(Command("sceneLoadedNotification", data: "Menu", isNotification: true));
            Assert.Equal("sceneLoadedNotification", (string)(await viewer.NextJson())["commandName"]);
            await driver.Expect("sceneLoadedNotification");

            await driver.Close();
            // Closing the driver produces the tracking report: one tapElement from a python driver
            // is counted under the key "tapElement_python" with the value 1.
            Assert.Equal(new Dictionary<string, int> { ["tapElement_python"] = 1 }, await tracked.Task.WaitAsync(System.TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task EngineCheck()
        {
            Start(apps: 3);
            var versions = new List<string>();
            var sdkTypes = new List<string>();
            var platforms = new List<string>();
            // These two events are static, so they are removed in the finally block.
            AltServer.EngineVersionConnectedHandler += versions.Add;
            AltServer.TypeOfSDKConnectedHandler += sdkTypes.Add;
            Server.OnPlatformConnected += (appId, platform, engine) => platforms.Add($"{appId} {platform} {engine}");
            try
            {
                var (unity, unityId) = await ConnectApp("appName=Game&platform=Android");
                // The app answers the engine probe with a version string in data. The server then
                // reports that version, the SDK type and a platform event of the form "id platform
                // engine".
                await unity.Send(Command("getObjectComponentProperty", unityId, "2022.3.1f1"));
                // The events are raised asynchronously after the message is handled, so the test
                // polls before asserting.
                await WaitUntil(() => platforms.Count == 1);
                Assert.Equal(new[] { "2022.3.1f1" }, versions);
                Assert.Equal(new[] { "UnitySDK" }, sdkTypes);
                Assert.Equal($"{unityId} Android UNITY", platforms[0]);

                // With the server set to a different engine, an app that answers the first probe
                // with a version is closed with 4010.
                Server.GameEngine = GameEngine.UNREAL;
                var (refused, refusedId) = await ConnectApp("appName=Second");
                await refused.Send(Command("getObjectComponentProperty", refusedId, "2022.3.1f1"));
                Assert.Equal(4010, await refused.ExpectClose());

                var (other, otherId) = await ConnectApp("appName=Third");
                JObject notFound = Command("getObjectComponentProperty", otherId);
                // An error of type componentNotFound on the first probe makes the server send a
                // second probe, callComponentMethodForObject.
                notFound["error"] = new JObject { ["type"] = "componentNotFound" };
                await other.Send(notFound);
                JObject unrealProbe = await other.Expect("callComponentMethodForObject");
                Assert.Equal(otherId, (string)unrealProbe["driverId"]);
                // The same object is resent with only commandName changed, so the error answers
                // the second probe too and the app is closed with 4010.
                notFound["commandName"] = "callComponentMethodForObject";
                await other.Send(notFound);
                Assert.Equal(4010, await other.ExpectClose());
            }
            finally
            {
                AltServer.EngineVersionConnectedHandler -= versions.Add;
                AltServer.TypeOfSDKConnectedHandler -= sdkTypes.Add;
            }
        }

        [Fact]
        public async Task DisconnectsFreeTheAppAndCloseTheDriversOfAClosedApp()
        {
            Start(drivers: 2);
            var (app, _) = await ConnectApp("appName=Game");
            TestClient first = await Connect("/altws?appName=Game&driverType=python");
            await first.Expect("driverRegistered");
            string firstId = (string)(await app.Expect("DriverConnectedNotification"))["driverId"];

            await first.Close();
            // Closing a driver makes the server tell the app, using the same driver id it
            // announced on connect.
            Assert.Equal(firstId, (string)(await app.Expect("DriverDisconnectedNotification"))["driverId"]);
            // The app is free again, so a second python driver registers instead of getting 4001
            // as in the pairing test.
            TestClient next = await Connect("/altws?appName=Game&driverType=python");
            await next.Expect("driverRegistered");

            await app.Close();
            // Polls until the server has dropped the app's handler before the remaining driver
            // acts.
            await WaitUntil(() => Server.AppHandlersCount == 0);
            await next.Send(Command("tapElement"));
            // Once its app is gone the driver's connection ends with 4002; ExpectClose skips
            // anything sent before the close.
            Assert.Equal(4002, await next.ExpectClose());
        }

        [Fact]
        public async Task DesktopGetsTheListOfConnectedApps()
        {
            Start(apps: 2);
            var (first, _) = await ConnectApp("appName=First");
            TestClient desktop = await Connect("/altws/connected-app");
            await desktop.Expect("driverRegistered");
            // Connecting the list client sends activateNotification to the connected app.
            await first.Expect("activateNotification");

            // The raw text "list", not JSON, asks for the list. The reply is an array with one
            // object per app, holding Name, AppId and IsInBackground.
            await desktop.Send("list");
            Assert.Equal("First", (string)((JArray)await desktop.NextJson()).Single()["Name"]);

            var (second, secondId) = await ConnectApp("appName=Second");
            // A new app connection pushes a fresh list without being asked, now with two entries.
            Assert.Equal(2, ((JArray)await desktop.NextJson()).Count);
            // A paused notification with data true marks that app as in the background in the next
            // pushed list.
            await second.Send(Command("applicationPausedNotification", data: true, isNotification: true));
            JArray paused = (JArray)await desktop.NextJson();
            Assert.True((bool)paused.Single(tags => (string)tags["AppId"] == secondId)["IsInBackground"]);

            await second.Close();
            // Closing an app pushes a list without it.
            Assert.Equal("First", (string)((JArray)await desktop.NextJson()).Single()["Name"]);
        }
    }
}
