/*
 * Handles each kind of WebSocket client the server accepts: apps, desktop viewers, test drivers,
 * and the live-update variants of apps and drivers. Each handler gets its AltServer through Init
 * before its callbacks run. On open it asks the server to register it. If a limit, allow-list or
 * matching check fails, it closes the socket with one of the codes from CloseStatusCodes. Static
 * locks and flags are shared by every instance of a class, so opens of the same kind are checked
 * one at a time. Most open and close paths end by asking the server's local handler to push a
 * fresh connection list to the desktop.
 */
using System.Collections.Generic;
using System.Timers;
using Nornenor.AltTester.Cloud;
using AltServerWebSocketSharp;
using AltServerWebSocketSharp.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nornenor.AltTester.Server {
    /// <summary>
    /// Wraps WebSocketBehavior to keep a reference to the owning server and to make Send, Close and
    /// IsAlive public, so server code outside the behaviour can drive the socket. Init must run
    /// before any callback that reads Server.
    /// </summary>
    public class AltWebSocketHandler : WebSocketBehavior {
        private AltServer _server;
        public AltServer Server {
            get { return _server; }
        }

        public bool IsAlive {
            get { return base.IsAlive; }
        }

        public virtual void Init(AltServer server) {
            _server = server;
        }

        public void Send(string message) {
            base.Send(message);
        }
        public void Send(byte[] message) {
            base.Send(message);
        }
        public void Close(ushort code, string reason) {
            base.Close(code, reason);
        }

        /// <summary>
        /// The message is serialized with Json.NET, so messageId stays null and the notification
        /// carries a null driverId.
        /// </summary>
        protected void SendDriverRegistrationNotification() {
            Message driverRegistrationMessage = new Message{
                isNotification = true,
                commandName = "driverRegistered",
                driverId = null
            };

            Send(JsonConvert.SerializeObject(driverRegistrationMessage));
        }
    }

    /// <summary>
    /// App connection: keeps the AppDetails parsed from the handshake and counts open app sockets
    /// in a static counter shared by every app handler.
    /// </summary>
    public class AppWebSocketHandler : AltWebSocketHandler {
        private AppDetails _appDetails;
        /// <summary>
        /// Set by OnClose and reset by Init, so it shows whether this socket has already gone
        /// through its close callback.
        /// </summary>
        public bool ClosedWasCalled;
        public string sdkVersion;
        public AppDetails AppDetails {
            get { return _appDetails; }
        }
        /// <summary>
        /// The lock guards the counter and also wraps the whole open sequence, so concurrent app
        /// opens run their limit check one after another.
        /// </summary>
        private static readonly object  _lockOnOpen = new object();
        private static int _currentlyConnectedApps = 0;

        /// <summary>
        /// An app that arrived without an id carries the placeholder "unknown"
        /// (SimpleTagsProvider.DefaultAppId). It gets a generated id here so two such apps can be
        /// told apart.
        /// </summary>
        public void Init(AltServer server, AppDetails appDetails) {
            base.Init(server);
            this._appDetails = appDetails;
            this.ClosedWasCalled = false;
            if(this._appDetails.Tags.AppId.Equals("unknown")){
                this._appDetails.Tags.AppId =  UniqueNumberGenerator.GenerateUniqueId();
            }
        }

        protected override void OnOpen() {
                lock(_lockOnOpen){
                    // The counter goes up before any check, so it includes this socket even when
                    // OnOpenAppLogic closes it below.
                    _currentlyConnectedApps++;
                    this.OnOpenAppLogic();
                }
            }

            private void OnOpenAppLogic() {
            AltServer.Logger($"App {this._appDetails.ToStringSeparateWithApostrophe()} trying to connect.");
            // The check uses the server's count of registered app handlers. For example, with
            // MaxNoOfConnections 2 and two apps registered, a third app raises the limit event and
            // is closed with code 4008.
            if(this.Server.AppHandlersCount >= this.Server.MaxNoOfConnections) {
                    AltServer.Logger("Too many apps connected.");
                    this.Server.InvokeConnectionLimitExceeded();

                    Close(CloseStatusCodes.MaxNoOfConnectionsExceeded, $"Limit exceeded, your license supports max. {this.Server.MaxNoOfConnections} apps at a time. Get more: https://tools-vendor.example/tools/#pricing");
                    return;
                }

                    // Item1 is the success flag. Item2 is the close code to use when registration
                    // failed.
                    var result = this.Server.OnConnect(this);

                    if (result.Item1 == false) {
                        // Only three codes get a text. Any other failing code closes the socket
                        // with an empty reason.
                        string message = "";
                        if(result.Item2 == CloseStatusCodes.InvalidAppName) {
                            message = $"Another app with the name {this._appDetails.Tags.Name} is connected.";
                        }
                        if(result.Item2 == CloseStatusCodes.UnsupportedPlatform) {
                            message = $"Your subscription doesn't support this platform. Contact us for details.";
                        }

                        if (result.Item2 == CloseStatusCodes.UnsupportedSDK)
                        {
                            message = $"Your subscription doesn't support this SDK. Contact us for details.";
                        }

                        AltServer.Logger(message);
                        Close(result.Item2, message);
                        return;
                    }

                    // The desktop list is refreshed only after a successful registration; the
                    // early returns above skip it.
                    Server.WebSocketHandlerLocal.SendUpdatedListToDesktop();
                    AltServer.Logger($"App {this._appDetails.ToStringSeparateWithApostrophe()} connected.");
                    // The logged count is the static counter, not the server's AppHandlersCount,
                    // so the two can differ.
                    AltServer.Logger($"{_currentlyConnectedApps}/{this.Server.MaxNoOfConnections} app connections active");
            }

        /// <summary>
        /// The counter is lowered under the same lock OnOpen uses. The desktop list is refreshed
        /// even when unregistering fails.
        /// </summary>
        protected override void OnClose(CloseEventArgs e) {
            this.ClosedWasCalled = true;
            lock(_lockOnOpen){
                _currentlyConnectedApps--;
            }
            AltServer.Logger($"App {this._appDetails.ToStringSeparateWithApostrophe()} disconnected.");
            AltServer.Logger($"{_currentlyConnectedApps}/{this.Server.MaxNoOfConnections} app connections active");
            if (!this.Server.OnDisconnect(this)) {
                AltServer.Logger($"App {this._appDetails.ToStringSeparateWithApostrophe()} was not successfully unregistered");
            }

            Server.WebSocketHandlerLocal.SendUpdatedListToDesktop();
        }

       
        /// <summary>
        /// The text payload goes to the server unparsed.
        /// </summary>
        protected override void OnMessage(AltServerWebSocketSharp.MessageEventArgs e) {
            Server.OnMessage(this, e.Data);
        }
    }

    /// <summary>
    /// Desktop connection: registers with the server and at once sends the driverRegistered
    /// notification. No limit is checked and the result of OnConnect is not used.
    /// </summary>
    public class DesktopWebSocketHandler : AltWebSocketHandler {
        protected override void OnOpen() {
            AltServer.Logger("AltTester(R) Desktop trying to connect.");
            // AltWebSocketHandler does not override OnOpen, so this reaches WebSocketBehavior's
            // own OnOpen.
            base.OnOpen();
            Server.OnConnect(this);
            AltServer.Logger("AltTester(R) Desktop connected.");
            SendDriverRegistrationNotification();
        }

        protected override void OnClose(CloseEventArgs e) {
            Server.OnDisconnect(this);
            AltServer.Logger($"AltTester(R) Desktop disconnected.{e.Code}-{e.Reason}");
            base.OnClose(e);
        }

        protected override void OnMessage(AltServerWebSocketSharp.MessageEventArgs e) {
            Server.OnMessage(this, e.Data);
        }
    }

    /// <summary>
    /// Kept as its own type. Its overrides only forward to the desktop behaviour and add nothing of
    /// their own.
    /// </summary>
    public class GetAppsConnectedWebSocketHandler : DesktopWebSocketHandler {
        protected override void OnOpen() {
            base.OnOpen();
        }

        protected override void OnClose(CloseEventArgs e) {
            base.OnClose(e);
        }

        protected override void OnMessage(AltServerWebSocketSharp.MessageEventArgs e) {
            Server.OnMessage(this, e.Data);
        }
    }

    /// <summary>
    /// Test-driver connection: it must match a connected app and pass the driver-type allow-list
    /// and the licence limits before it registers. It also tallies the commands it sends.
    /// </summary>
    public class DriverWebSocketHandler : AltWebSocketHandler {
        private DriverDetails _driverDetails;
        public bool ClosedWasCalled;

        public DriverDetails DriverDetails {
            get { return _driverDetails; }
        }

        /// <summary>
        /// Counts per command name, with the driver type appended. The tally is sent to the server
        /// on close and whenever the message counter passes commandCounterLimit.
        /// </summary>
        public Dictionary<string, int> commandsCalled;
        private int commandCounter;

        public void Init(AltServer server, DriverDetails driverDetails) {
            base.Init(server);
            this._driverDetails = driverDetails;
            this.commandsCalled = new Dictionary<string, int>();
        }

        /// <summary>
        /// These are static, so they are shared by every driver handler. isOpenUsed lets only one
        /// driver run the open sequence at a time, and lockOnOpen guards only its test-and-set.
        /// Every exit path below has to clear the flag; otherwise all later drivers are refused
        /// with code 4007.
        /// </summary>
        private static object lockOnClose = new object();
        private static bool isOpenUsed = false;
        private static object lockOnOpen = new object();
        protected override void OnOpen() {
             try {

                this.ClosedWasCalled = false;

                AltServer.Logger($"Driver #{this._driverDetails.DriverId} trying to connect to app: {this._driverDetails.ToStringSeparateWithApostrophe()}.");
                lock (lockOnOpen) {
                    if(isOpenUsed) {
                        Close(CloseStatusCodes.MultipleDriverTryingToConnect, "Another driver is trying to connect.");
                        return;
                    }

                    isOpenUsed = true;
                }

                // The result is the id of the matching app, or null when no connected app has the
                // driver's tags.
                this.DriverDetails.AppIdToWhichIsConnected = this.Server.WebSocketHandlerLocal.GetMatchingAppCommunication(this);

                if (this.DriverDetails.AppIdToWhichIsConnected == null) {
                    Close(CloseStatusCodes.NoAppConnected, "No app connected that has the given tags.");
                    isOpenUsed = false;
                    return;
                }
                
                // When a limit is hit, IsDriverLimitsExceeded has already cleared the flag and
                // closed the socket.
                if (IsDriverLimitsExceeded()) {
                    return;
                }

                if (!this.Server.OnConnect(this)) {
                    Close(CloseStatusCodes.NoAppConnected, $"No {this.DriverDetails.ToStringSeparateWithApostrophe()} app connected.");
                    isOpenUsed = false;
                    return;
                }

                AltServer.Logger($"Driver #{this._driverDetails.DriverId} connected to app: {this._driverDetails.AppIdToWhichIsConnected}.");
                AltServer.Logger($"{this.Server.DriverConnectedCount}/{this.Server.MaxNoOfConnectionsDrivers} driver connections active");
                // The flag is cleared before the notifications are sent, so the next driver can
                // start opening while this one is still being set up.
                isOpenUsed = false;
                SendDriverRegistrationNotification();
                // Only CLI and MCP drivers also get the driverConnected confirmation that carries
                // their own id.
                if (IsCLIDriver() || IsMcpDriver())
                {
                    SendDriverRegistrationConfirmation();
                }
            } catch (System.Exception e) {
                AltServer.Logger("Got the following error when trying to connect" + e.Message);
                isOpenUsed = false;
            }
        }

        /// <summary>
        /// Unlike SendDriverRegistrationNotification, this is a non-notification reply and it
        /// carries the driver's id.
        /// </summary>
        private void SendDriverRegistrationConfirmation()
        {
            Message driverRegistrationMessage = new Message{
                isNotification = false,
                commandName = "driverConnected",
                driverId = _driverDetails.DriverId
            };

            AltServer.Logger($"Sending driver registration confirmation to driver #{_driverDetails.DriverId} for app: {_driverDetails.AppIdToWhichIsConnected}.");
            Send(JsonConvert.SerializeObject(driverRegistrationMessage));
        }

        /// <summary>
        /// The checks run in this order: allowed type, overall driver limit, MCP limit, CLI limit.
        /// The first one that fails closes the socket with its own code and returns true. For
        /// example, with MaxNoOfMCPDrivers 1 and one MCP driver connected, a new driver of type
        /// "mcp_x" is closed with 4012.
        /// </summary>
        private bool IsDriverLimitsExceeded() {
            if (!IsDriverTypeAllowed())
            {
                AltServer.Logger($"Driver type '{DriverDetails.DriverType}' is not allowed.");
                isOpenUsed = false;
                Close(CloseStatusCodes.DriverTypeNotAllowed, $"Driver type '{DriverDetails.DriverType}' is not allowed to connect.");
                return true;
            }
            
            if (this.Server.DriverConnectedCount >= this.Server.MaxNoOfConnectionsDrivers) {
                TooManyDriverConnected(
                    "",
                    this.Server.InvokeDriverConnectionLimitExceeded,
                    
                    CloseStatusCodes.MaxNoOfConnectionsDriversExceeded,
                    
                    this.Server.MaxNoOfConnectionsDrivers);

                return true;
            }

            if (IsMcpDriver() && this.Server.MCPDriverConnectedCount >= this.Server.MaxNoOfMCPDrivers)
            {
                TooManyDriverConnected(
                    "MCP",
                    this.Server.InvokeMCPDriverConnectionLimitExceeded,

                    CloseStatusCodes.MaxNoOfMCPDriversExceeded,
                   
                    this.Server.MaxNoOfMCPDrivers);

                return true;
            }

            if (IsCLIDriver() && this.Server.CLIDriverConnectedCount >= this.Server.MaxNoOfCLIDrivers)
            {
                TooManyDriverConnected(
                    "CLI",
                    this.Server.InvokeCLIDriverConnectionLimitExceeded,

                    CloseStatusCodes.MaxNoOfCLIDriversExceeded,

                    this.Server.MaxNoOfCLIDrivers);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Fires the server's limit event when one is given, clears the open flag and closes the
        /// socket. The driverType text goes into both the log and the close reason.
        /// </summary>
        private void TooManyDriverConnected(string driverType, System.Action action, ushort closeStatusCode, int maxNoOfConnectionsDrivers = 0) {
            AltServer.Logger($"Too many {driverType} drivers connected.");

            if(action != null) {
                action();
            }

            isOpenUsed = false;
            Close(closeStatusCode, $"Limit exceeded, your license supports max. {maxNoOfConnectionsDrivers} {driverType} drivers at a time. Get more: https://tools-vendor.example/tools/#pricing");
        }
        /// <summary>
        /// A static lock serializes every driver close. The command tally is flushed first. The
        /// listed codes are the ones used when an open was refused, so for them nothing is
        /// unregistered and no app is released. Only test drivers free their app. The desktop list
        /// is refreshed in every case.
        /// </summary>
        protected override void OnClose(CloseEventArgs e) {
            lock (lockOnClose){
                Server.SendCommandTracking(commandsCalled);
                this.ClosedWasCalled = true;
                AltServer.Logger($"Driver #{this._driverDetails.DriverId} disconnected from app: {this._driverDetails.AppIdToWhichIsConnected}.");
                AltServer.Logger($"Driver #{this._driverDetails.DriverId} disconnected because: {e.Code}-{e.Reason}.");
                if (e.Code != CloseStatusCodes.NoAppConnected && e.Code != CloseStatusCodes.MultipleDriverTryingToConnect &&
                    e.Code != CloseStatusCodes.MaxNoOfConnectionsDriversExceeded && e.Code != CloseStatusCodes.MaxNoOfCLIDriversExceeded &&
                    e.Code != CloseStatusCodes.MaxNoOfMCPDriversExceeded && e.Code != CloseStatusCodes.DriverTypeNotAllowed) {
                    if(WebSocketHandlerLocal.IsTestDriver(this.DriverDetails.DriverType))
                    {
                        Server.WebSocketHandlerLocal.SetAppFree(this._driverDetails.AppIdToWhichIsConnected);
                    }
                    Server.OnDisconnect(this);
                    AltServer.Logger($"{this.Server.DriverConnectedCount}/{this.Server.MaxNoOfConnectionsDrivers} driver connections active");
                }

                Server.WebSocketHandlerLocal.SendUpdatedListToDesktop();
            }
        }

        protected override void OnMessage(AltServerWebSocketSharp.MessageEventArgs e) {
            // The payload is parsed once here and the parsed object is passed to the server, not
            // the raw text.
            var jsonMessage = JObject.Parse(e.Data);

            string command = jsonMessage["commandName"].Value<string>();

            // For example, command "tap" from driver type "cli_v1" is counted as "tap_cli_v1". A
            // driver with no type in its query has the type "unknown", so its commands are counted
            // as "tap_unknown".
            if(this.DriverDetails.DriverType!= "") {
                command += "_" + this.DriverDetails.DriverType;
            }
            
            if (commandsCalled.ContainsKey(command)) {
                commandsCalled[command]++;
            } else {
                commandsCalled.Add(command, 1);
            }
            commandCounter++;

            // The check is strictly greater than, so the tally is sent and reset on message 501.
            // Tracking reaches the server in batches as well as on close.
            if (commandCounter > commandCounterLimit) {
                Server.SendCommandTracking(commandsCalled);
                commandsCalled.Clear();
                commandCounter = 0;
            }

            Server.OnMessage(this, jsonMessage);
        }
        private int commandCounterLimit = 500;

        /// <summary>
        /// Only the part before the first underscore is compared, ignoring case: "MCP_client"
        /// counts as MCP and "mcpx" does not.
        /// </summary>
        public bool IsMcpDriver() {
            string driverType = DriverDetails.DriverType.Split('_')[0];
            return driverType.ToLower().Equals("mcp");
        }

        public bool IsCLIDriver() {
            string driverType = DriverDetails.DriverType.Split('_')[0];
            return driverType.ToLower().Equals("cli");
        }


        /// <summary>
        /// A null or empty allow-list lets every driver type in. Otherwise the type prefix before
        /// the first underscore must equal one entry, ignoring case.
        /// </summary>
        public bool IsDriverTypeAllowed() {

            if (Server.AllowedDriverTypes == null || Server.AllowedDriverTypes.Length == 0)
            {
                return true;
            }

            var driverType = DriverDetails.DriverType.Split('_')[0];

            foreach (var allowedType in Server.AllowedDriverTypes)
            {

                if (allowedType.ToLower() == driverType.ToLower())
                {
                    return true;
                }
            }

            return false;

        }
    }

    /// <summary>
    /// Live-update app connection. It has its own static lock, separate from the normal app lock,
    /// and it never touches the normal app counter. Without a premium licence, only one live-update
    /// app may be connected at a time.
    /// </summary>
    public class LiveUpdateAppWebSocketHandler : AppWebSocketHandler {
        private static readonly object  _lockOnOpen = new object();

        protected override void OnOpen() {
            lock(_lockOnOpen){
                this.OnOpenAppLogic();
            }
        }

        private void OnOpenAppLogic() {
            AltServer.Logger($"App  {this.AppDetails.ToStringSeparateWithApostrophe()} trying to connect for live update.");
            if(!this.Server.IsPremium() && this.Server.LiveUpdateAppHandlersCount >= 1) {
                AltServer.Logger("Another app is connected for live update.");
                Close(CloseStatusCodes.MultipleApps, "Multiple apps detected. Free accounts are limited to a single app connection at a time. For more connections check out https://tools-vendor.example/tools/#pricing");
                return;
            }

            // An app id that no normal app handler currently holds is given the prefix "Old"
            // before registering.
            if (!this.Server.WebSocketHandlerLocal.GetAppWebSocketHandlersAppIds().Contains(this.AppDetails.Tags.AppId))
                this.AppDetails.Tags.AppId = "Old" + this.AppDetails.Tags.AppId;
            // Only the success flag of OnConnect's result is used here.
            if(!this.Server.OnConnect(this).Item1) {
                Close(CloseStatusCodes.NoAppConnected, $"No {this.AppDetails.Tags.Name} app connected.");
                return;
            }
            AltServer.Logger($"App {this.AppDetails.ToStringSeparateWithApostrophe()} connected for live update.");
            this.Server.WebSocketHandlerLocal.SendUpdatedListToDesktop();
        }
        protected override void OnClose(CloseEventArgs e) {

            AltServer.Logger($"App {this.AppDetails.ToStringSeparateWithApostrophe()} disconnected from live update.");
            if(!this.Server.OnDisconnect(this)) {
                AltServer.Logger($"App for Live Update: {this.AppDetails.ToStringSeparateWithApostrophe()} was not successfully unregistered");
            }

            this.Server.WebSocketHandlerLocal.SendUpdatedListToDesktop();
        }

        /// <summary>
        /// Live-update frames are forwarded as raw bytes, unlike the other handlers, which pass
        /// text.
        /// </summary>
        protected override void OnMessage(AltServerWebSocketSharp.MessageEventArgs e) {
            Server.OnMessage(this, e.RawData);
        }
    }

    /// <summary>
    /// Every callback is overridden, so none of DriverWebSocketHandler's command tally, app release
    /// or desktop list refresh happens for this driver. Messages go straight to the server as text.
    /// </summary>
    public class LiveUpdateDriverWebSocketHandler : DriverWebSocketHandler {
        /// <summary>
        /// A live-update viewer attaches to the app that matches its tags and is fed by that app's
        /// live-update connection. The test-driver limits and the open flag of
        /// DriverWebSocketHandler do not apply to it.
        /// </summary>
        protected override void OnOpen() {
            this.ClosedWasCalled = false;
            AltServer.Logger($"Driver #{this.DriverDetails.DriverId} trying to connect for live update to app: {this.DriverDetails.ToStringSeparateWithApostrophe()}.");
            // A null match is passed on unchecked; the only rejection comes from OnConnect's
            // result.
            this.DriverDetails.AppIdToWhichIsConnected = this.Server.WebSocketHandlerLocal.GetMatchingAppCommunication(this);
            if (!this.Server.OnConnect(this)) {
                Close(CloseStatusCodes.NoAppConnected, $"No {this.DriverDetails.ToStringSeparateWithApostrophe()} app connected.");
                return;
            }
            AltServer.Logger($"Driver #{this.DriverDetails.DriverId} connected for live update to app: {this.DriverDetails.AppIdToWhichIsConnected}.");
        }

        protected override void OnClose(CloseEventArgs e) {
            this.ClosedWasCalled = true;
            if (!this.Server.OnDisconnect(this)) {
                AltServer.Logger($"Driver #{this.DriverDetails.DriverId} for live update was not successfully unregistered");
            }
            AltServer.Logger($"Driver #{this.DriverDetails.DriverId} disconnected from live update because: {e.Code}-{e.Reason}.");
        }

        protected override void OnMessage(AltServerWebSocketSharp.MessageEventArgs e) {
            Server.OnMessage(this, e.Data);
        }
    }
}
