/*
 * Runs a WebSocket relay that pairs instrumented apps with drivers by app id, and also carries
 * live-update channels and desktop listeners. The constructor chooses TLS or plain transport and
 * registers one service per URL path. Each path's Init overload pulls connection details from the
 * handshake context and hands the new handler this server, which the handler later calls through
 * OnConnect, OnMessage and OnDisconnect. Registered apps live in concurrent dictionaries keyed by
 * app id, while per-app driver lists are reached through WebSocketHandlerLocal and are locked on
 * the list itself. Text from an app fans out to its drivers. Driver commands get the driver's id
 * stamped in and, for older SDKs, find-object paths rewritten into condition lists. License limits
 * and capability tags are stored here, and events report connections and limit breaches to the
 * hosting code.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using AltServerWebSocketSharp;
using AltServerWebSocketSharp.Net.WebSockets;
using AltServerWebSocketSharp.Server;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
namespace Nornenor.AltTester.Server
{
    public class AltServer
    {
        /// <summary>
        /// Callback shapes for the events below; the limit-exceeded ones carry no data and only
        /// signal that a limit was hit.
        /// </summary>
        public delegate void PlatformConnected(string appId, string platform, String gameEngine);
        public delegate void CommandTrackingEvent(Dictionary<string, int> commands);
        public delegate void AppConnected(int totalApps);
        public delegate void DriverConnected(int totalDrivers);
        public delegate void DriverConnectionLimitExceeded();
        public delegate void ConnectionLimitExceeded();
        public delegate void MCPDriverConnectionLimitExceeded();
        public delegate void CLIDriverConnectionLimitExceeded();
        public delegate void EngineVersionConnected(String engineVersion);
        public delegate void TypeOfSDKConnected(String appSDKType);

        /// <summary>
        /// Instance events fire only for this server, while the static events from
        /// MCPDriverConnectionLimitExceededHandler onward are shared, so a subscriber there hears
        /// from every AltServer instance.
        /// </summary>
        public event PlatformConnected OnPlatformConnected;
        public event AppConnected AppConnectedHandler;
        public event CommandTrackingEvent CommandTrackingHandler;
        public event ConnectionLimitExceeded ConnectionLimitExceededHandler;
        public event DriverConnectionLimitExceeded DriverConnectionLimitExceededHandler;
        public event DriverConnected DriverConnectedHandler;
        public static event MCPDriverConnectionLimitExceeded MCPDriverConnectionLimitExceededHandler;
        public static event CLIDriverConnectionLimitExceeded CLIDriverConnectionLimitExceededHandler;
        public static event EngineVersionConnected EngineVersionConnectedHandler;
        public static event TypeOfSDKConnected TypeOfSDKConnectedHandler;

        /// <summary>
        /// Built in the constructor as either a TLS or a plain server, and left null when the
        /// license type is NONE.
        /// </summary>
        private readonly WebSocketServer _wsServer;

        private readonly int _port;
        private readonly string _host;
        /// <summary>
        /// Not readonly because the constructor resets it to false when secure setup fails, and
        /// Start and the Get*Uri methods read it to pick the scheme.
        /// </summary>
        private bool _isSecure;
        private readonly string _certificatePath;
        private readonly string _certificatePassword;

        /// <summary>
        /// Static and shared by the three throttled limit events, so firing any one of them
        /// restarts the 300-second quiet window for all three.
        /// </summary>
        private static DateTime _lastConditionMetTime;


        /// <summary>
        /// Static, so an instance built with its own logger replaces the logger used by every
        /// instance and by the static Logger property.
        /// </summary>
        private static Action<string> _logger;

        /// <summary>
        /// Each path is registered as its own service in the constructor, and both desktop paths
        /// use the same handler type.
        /// </summary>
        private readonly string _appPath = "/altws/app";
        private readonly string _driverPath = "/altws";
        private readonly string _liveUpdateAppPath = "/altws/live-update/app";
        private readonly string _liveUpdateDriverPath = "/altws/live-update";
        private readonly string _connectedAppPath = "/altws/connected-app";
        private readonly string _connectedAppPathCLI = "/altws/connected-app-cli";

        private LicenseType _licenseType;
        private GameEngine _gameEngine;
        private string[] _licenseCapabilitiesTags;

        /// <summary>
        /// These three limits are static, so setting them through one instance's property changes
        /// them for all instances, unlike the CLI limit below.
        /// </summary>
        private static int _maxNoOfConnectionsDrivers;
        private static int _maxNoOfConnections;
        private static int _maxNoOfMCPDrivers;
        private int _maxNoOfCLIDrivers;

        SimpleTagsProvider _tagsProvider;
        WebSocketHandlerLocal _webSocketHandlerLocal;

        /// <summary>
        /// Desktop listeners that receive the broadcasts of pause-notification activation.
        /// </summary>
        public List<DesktopWebSocketHandler> _desktopWebSocketHandlers;
        /// <summary>
        /// Registered apps keyed by their AppId tag; at most one handler per id is kept.
        /// </summary>
        public ConcurrentDictionary<string, AppWebSocketHandler> _appWsHandlers;
        public ConcurrentDictionary<string, List<DriverWebSocketHandler>> _driverWsHandlers;

        /// <summary>
        /// Live-update app and driver registries, also keyed by app id; an app's live-update driver
        /// list is dropped when that app disconnects.
        /// </summary>
        public ConcurrentDictionary<string, LiveUpdateAppWebSocketHandler> _liveUpdateAppWsHandlers;
        public ConcurrentDictionary<string, List<LiveUpdateDriverWebSocketHandler>> _liveUpdateDriverWsHandlers;
        /// <summary>
        /// Driver id lists are guarded by locking on the list itself, and the counts behind the
        /// public Count properties come from them.
        /// </summary>
        public List<String> _connectedDriversIDs;
        public List<String> _connectedMCPDriversIDs;
        public List<String> _connectedCLIDriversIDs;

        /// <summary>
        /// Close reasons sent to an app whose detected engine is not allowed by the configured
        /// GameEngine.
        /// </summary>
        private const string UnityUnsupportedMessage = "Your subscription doesn't allow you to connect Unity apps. Upgrade your plan: https://vendor.example/tools/#pricing.";
        private const string UnrealUnsupportedMessage = "Your subscription doesn't allow you to connect Unreal apps. Upgrade your plan: https://vendor.example/tools/#pricing.";
        private const string GameEngineUnsupportedMessage = "Unsupported game engine. Upgrade your plan: https://vendor.example/tools/#pricing.";

        private string[] _allowedDriverTypes;
        /// <summary>
        /// Used when serializing error responses back to drivers; the invariant culture keeps
        /// numbers and dates formatted the same on any machine locale.
        /// </summary>
        protected JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Culture = CultureInfo.InvariantCulture
        };
        /// <summary>
        /// Read-only view of the shared static logger, which is a no-op until some instance
        /// supplies one.
        /// </summary>
        public static Action<string> Logger { get => _logger; }

        /// <summary>
        /// Any license other than FREEMIUM and NONE counts as premium.
        /// </summary>
        public bool IsPremium()
        {
            return _licenseType != LicenseType.FREEMIUM && _licenseType != LicenseType.NONE;
        }
        public bool IsSecure { get => _isSecure; }

        public LicenseType LicenseType { get => _licenseType; set => _licenseType = value; }
        public GameEngine GameEngine { get => _gameEngine; set => _gameEngine = value; }
        /// <summary>
        /// Counts read the live collections, so they change as handlers connect and disconnect.
        /// </summary>
        public int AppHandlersCount { get => _appWsHandlers.Count; }

        public int DriverConnectedCount { get => _connectedDriversIDs.Count; }
        public int MCPDriverConnectedCount { get => _connectedMCPDriversIDs.Count; }
        public int CLIDriverConnectedCount { get => _connectedCLIDriversIDs.Count; }
        public int LiveUpdateAppHandlersCount { get => _liveUpdateAppWsHandlers.Count; }
        /// <summary>
        /// The setters write the static fields, so the new limits apply to every instance.
        /// </summary>
        public int MaxNoOfConnectionsDrivers { get => _maxNoOfConnectionsDrivers; set => _maxNoOfConnectionsDrivers = value; }
        public int MaxNoOfMCPDrivers { get => _maxNoOfMCPDrivers; set => _maxNoOfMCPDrivers = value; }
        public int MaxNoOfConnections { get => _maxNoOfConnections; set => _maxNoOfConnections = value; }

        public WebSocketHandlerLocal WebSocketHandlerLocal { get => _webSocketHandlerLocal; set => _webSocketHandlerLocal = value; }
        public string[] LicenseCapabilitiesTags { get => _licenseCapabilitiesTags; set => _licenseCapabilitiesTags = value; }
        public int MaxNoOfCLIDrivers { get => _maxNoOfCLIDrivers; set => _maxNoOfCLIDrivers = value; }
        public string[] AllowedDriverTypes { get => _allowedDriverTypes; set => _allowedDriverTypes = value; }

        /// <summary>
        /// Installs a no-op logger so Logger can be invoked before any instance supplies one.
        /// </summary>
        static AltServer()
        {
            _logger = (m) => { };
        }

        /// <summary>
        /// The defaults give a plain server on all interfaces at port 13000 with one app and one
        /// driver allowed.
        /// </summary>
        public AltServer(string host = "0.0.0.0", int port = 13000, Action<string> logger = null,
            LicenseType licenseType = LicenseType.FREEMIUM, GameEngine gameEngine = GameEngine.UNITY, int maxNoOfConnections = 1, int maxNoOfConnectionsDrivers = 1,
            string[] capabilitiesTags = null, int maxNoOfMCPDrivers = 1, int maxNoOfCLIDrivers = 1, bool isSecure = false, string certificatePath = null, string certificatePassword = null, string[] allowedDriverTypes = null)
        {
            // Wraps the caller's logger so each line gets a local timestamp to ten-thousandths of
            // a second, followed by a pipe.
            if (logger != null)
            {
                _logger = (m) => logger(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + "| " + m);
            }

            // Returns before any other field is set, so transport, limits and handler collections
            // all stay unset for this instance.
            if (licenseType == LicenseType.NONE)
            {
                Logger("License type is NONE. Cannot start server.");
                return;
            }

            _host = host;
            _port = port;
            this._isSecure = isSecure;
            _certificatePath = certificatePath;
            _certificatePassword = certificatePassword;


            // Any exception in this block, including a license without SECURE_SERVER or a bad
            // certificate, is caught below and downgrades the server to plain WS.
            if (_isSecure)
            {
                try
                {
                    if (capabilitiesTags == null || !capabilitiesTags.Contains("SECURE_SERVER"))
                    {
                        throw new InvalidOperationException("License does not support secure connections");
                    }

                    if (_host == "0.0.0.0")
                    {
                        _wsServer = new WebSocketServer(_port, true);
                    }
                    else
                    {
                        if (System.Net.IPAddress.TryParse(_host, out var ip))
                        {
                            _wsServer = new WebSocketServer(ip, _port, true);
                        }
                        else
                        {
                            throw new Exception($"Invalid host IP address: {_host}");
                        }
                    }

                    // Has to run after the secure server exists, because it writes to that
                    // server's SslConfiguration.
                    ConfigureSslSecurity();
                }
                catch (Exception ex)
                {
                    // Clearing the flag makes the block below replace any partly configured secure
                    // server with a plain one.
                    _isSecure = false;
                    Logger($"Failed to initialize secure WebSocket server: {ex.Message}. Falling back to non-secure (WS) connection.");
                }
            }

            if (!_isSecure)
            {
                _wsServer = new WebSocketServer(GetServerUri(host, port, false).ToString());
            }

            // Routes the library's own log lines, tagged with their level, through the shared
            // logger.
            _wsServer.Log.Output = (logData, output) => Logger($"[{logData.Level}] {logData.Message}");

            _licenseType = licenseType;
            _gameEngine = gameEngine;
            _maxNoOfConnections = maxNoOfConnections;
            _maxNoOfConnectionsDrivers = maxNoOfConnectionsDrivers;
            _maxNoOfMCPDrivers = maxNoOfMCPDrivers;
            _maxNoOfCLIDrivers = maxNoOfCLIDrivers;

            _allowedDriverTypes = allowedDriverTypes;
            // FREEMIUM always gets an MCP driver limit of zero, whatever maxNoOfMCPDrivers was
            // passed.
            if (this._licenseType == LicenseType.FREEMIUM)
            {
                _maxNoOfMCPDrivers = 0;
            }
            // A null tag list becomes a one-element array holding an empty string, so later
            // Contains checks need no null test.
            this._licenseCapabilitiesTags = capabilitiesTags ?? new[] { "" };

            // WebSocketHandlerLocal receives this server and is the route through which the code
            // below reaches per-app driver lists and app handlers.
            _webSocketHandlerLocal = new WebSocketHandlerLocal(this);
            _tagsProvider = new SimpleTagsProvider();

            _appWsHandlers = new ConcurrentDictionary<string, AppWebSocketHandler>();
            _driverWsHandlers = new ConcurrentDictionary<string, List<DriverWebSocketHandler>>();
            _liveUpdateAppWsHandlers = new ConcurrentDictionary<string, LiveUpdateAppWebSocketHandler>();
            _liveUpdateDriverWsHandlers = new ConcurrentDictionary<string, List<LiveUpdateDriverWebSocketHandler>>();
            _desktopWebSocketHandlers = new List<DesktopWebSocketHandler>();
            _connectedDriversIDs = new List<String>();
            _connectedMCPDriversIDs = new List<String>();
            _connectedCLIDriversIDs = new List<String>();

            // Starting ten minutes in the past means the first limit-exceeded call passes the
            // 300-second throttle at once.
            _lastConditionMetTime = DateTime.Now.AddMinutes(-10);

            // Overload resolution picks the Init whose handler type matches each service, and that
            // Init runs as the initializer for every new session on the path.
            _wsServer.AddWebSocketService<AppWebSocketHandler>(_appPath, Init);
            _wsServer.AddWebSocketService<DriverWebSocketHandler>(_driverPath, Init);
            _wsServer.AddWebSocketService<LiveUpdateAppWebSocketHandler>(_liveUpdateAppPath, Init);
            _wsServer.AddWebSocketService<LiveUpdateDriverWebSocketHandler>(_liveUpdateDriverPath, Init);
            _wsServer.AddWebSocketService<DesktopWebSocketHandler>(_connectedAppPath, Init);
            _wsServer.AddWebSocketService<DesktopWebSocketHandler>(_connectedAppPathCLI, Init);

        }



        public void Start()
        {
            _wsServer.Start();

            var protocol = _isSecure ? "wss" : "ws";
            Logger($"Security: {(_isSecure ? "Enabled (WSS)" : "Disabled (WS)")}");
            Logger($"Waiting for instrumented app on {protocol}://{_host}:{_port}{_appPath}");
            Logger($"Waiting for driver on {protocol}://{_host}:{_port}{_driverPath}");
            Logger($"AltTester(R) Server version: {typeof(AltServer).Assembly.GetName().Version}");
            Logger($"License type: {UtilsMethods.GetLicenseName(_licenseType)}");
            Logger($"Game engine: {_gameEngine}");
        }

        /// <summary>
        /// Stops the underlying library server and closes its sessions.
        /// </summary>
        public void Stop()
        {
            _wsServer.Stop();
        }

        /// <summary>
        /// Configure SSL/TLS security for the WebSocket server
        /// </summary>
        private void ConfigureSslSecurity()
        {
            // Returns early so the method does nothing unless secure mode is still selected.
            if (!_isSecure) return;

            try
            {
                // Load the server certificate
                var certificate = LoadCertificate() ?? throw new InvalidOperationException("SSL/TLS certificate is required for secure connections but no valid certificate was found");

                // Configure SSL/TLS settings
                _wsServer.SslConfiguration.ServerCertificate = certificate;
                // Only TLS 1.2 is offered, so clients limited to other protocol versions fail the
                // handshake.
                _wsServer.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                // Revocation lists are not consulted, and the next setting means clients are not
                // asked for a certificate.
                _wsServer.SslConfiguration.CheckCertificateRevocation = false;

                _wsServer.SslConfiguration.ClientCertificateRequired = false;

                Logger("SSL/TLS configuration completed successfully");
            }
            catch (Exception ex)
            {
                Logger($"Error configuring SSL/TLS: {ex.Message}");
                // Rethrowing lets the constructor's catch fall back to plain WS instead of running
                // a secure server without a certificate.
                throw new InvalidOperationException("Failed to configure SSL/TLS", ex);
            }
        }


        /// <summary>
        /// Load certificate from file path
        /// </summary>
        private X509Certificate2 LoadCertificate()
        {
            // Every failure here is logged and returns null rather than throwing, and
            // ConfigureSslSecurity turns that null into an exception.
            var certPath = _certificatePath;
            var certPassword = _certificatePassword;

            // Check if certificate path is configured
            if (string.IsNullOrEmpty(certPath))
            {
                Logger("No certificate path provided. SSL/TLS requires a certificate file.");
                return null;
            }

            // Check if certificate file exists
            if (!File.Exists(certPath))
            {
                Logger($"Certificate file not found: {certPath}");
                return null;
            }

            try
            {
                Logger($"Loading certificate from: {certPath}");

                X509Certificate2 certificate;
                // An empty or null password loads the file without one; otherwise the password is
                // passed on, which is needed for protected PFX files.
                if (string.IsNullOrEmpty(certPassword))
                {
                    certificate = new X509Certificate2(certPath);
                }
                else
                {
                    certificate = new X509Certificate2(certPath, certPassword);
                }
                return certificate;
            }
            catch (Exception ex)
            {
                Logger($"Failed to load certificate from {certPath}: {ex.Message}");
                return null;
            }
        }
        public static Uri GetServerUri(string host, int port, bool isSecure = false)
        {
            string protocol = isSecure ? "wss" : "ws";

            if (!Uri.TryCreate($"{protocol}://{host}:{port}/", UriKind.Absolute, out Uri result))
                throw (new Exception($"Invalid host or port {host}:{port}."));

            return result;
        }
        /// <summary>
        /// The Get*Uri helpers always use localhost whatever host was configured, and the scheme
        /// follows whether secure setup actually worked.
        /// </summary>
        public Uri GetDriverUri()
        {
            return GetServerUri("localhost", _port, _driverPath, _isSecure);
        }
        public Uri GetAppUri()
        {
            return GetServerUri("localhost", _port, _appPath, _isSecure);
        }
        public Uri GetDesktopUri()
        {
            return GetServerUri("localhost", _port, _connectedAppPath, _isSecure);
        }
        private Uri GetServerUri(string host, int port, string path, bool isSecure)
        {
            if (!Uri.TryCreate(GetServerUri(host, port, isSecure), path, out Uri serverUri))
                throw (new Exception("An unexpected error occurred."));

            return serverUri;
        }

        /// <summary>
        /// Ids are not checked for duplicates, so one id added twice counts twice; the event
        /// receives the new count while the lock is still held.
        /// </summary>
        public void AddDriverConnected(string driverId)
        {
            lock (_connectedDriversIDs)
            {
                _connectedDriversIDs.Add(driverId);
                DriverConnectedHandler?.Invoke(_connectedDriversIDs.Count);
            }
        }

        /// <summary>
        /// Plain pass-throughs that raise the matching events for the hosting code.
        /// </summary>
        public void SendPlatformConnected(string appId, string platform, String gameEngine)
        {
            OnPlatformConnected?.Invoke(appId, platform, gameEngine);
        }

        public void SendCommandTracking(Dictionary<string, int> commands)
        {
            CommandTrackingHandler?.Invoke(commands);
        }

        /// <summary>
        /// Reports the current size of the app dictionary, not a running count of connections.
        /// </summary>
        public void AddAppConnected()
        {
            AppConnectedHandler?.Invoke(_appWsHandlers.Count);
        }

        /// <summary>
        /// Unlike the driver-level events, this one is raised on every call with no throttle.
        /// </summary>
        public void InvokeConnectionLimitExceeded()
        {
            ConnectionLimitExceededHandler?.Invoke();
        }
        /// <summary>
        /// Throttled to once per 300 seconds: after a fire at t, a call at t+120 s is dropped and a
        /// call at t+300 s fires, and the MCP and CLI variants share the same timestamp.
        /// </summary>
        public void InvokeDriverConnectionLimitExceeded()
        {
            if ((DateTime.Now - _lastConditionMetTime).TotalSeconds >= 300)
            {
                DriverConnectionLimitExceededHandler?.Invoke();
                _lastConditionMetTime = DateTime.Now;
            }
        }

        /// <summary>
        /// App details come from the handshake context through SimpleTagsProvider and are attached
        /// before the handler's own connection logic runs.
        /// </summary>
        void Init(WebSocketContext context, AppWebSocketHandler appWebSocketHandler)
        {
            AppDetails appDetails = _tagsProvider.ExtractAppDetails(context);
            Logger($"Init app {appDetails}.");
            appWebSocketHandler.Init(this, appDetails);
        }

        void Init(WebSocketContext context, DriverWebSocketHandler driverWebSocketHandler)
        {
            DriverDetails driverDetails = _tagsProvider.ExtractDriverDetails(context);
            Logger($"Init driver {driverDetails}.");
            driverWebSocketHandler.Init(this, driverDetails);
        }

        void Init(WebSocketContext context, LiveUpdateAppWebSocketHandler appWebSocketHandler)
        {
            AppDetails appDetails = _tagsProvider.ExtractAppDetails(context);
            Logger($"Init for live update {appDetails}.");
            appWebSocketHandler.Init(this, appDetails);
        }

        void Init(WebSocketContext context, LiveUpdateDriverWebSocketHandler driverWebSocketHandler)
        {

            DriverDetails driverDetails = _tagsProvider.ExtractDriverDetails(context);
            Logger($"Init driver for liveupdate {driverDetails}.");
            driverWebSocketHandler.Init(this, driverDetails);
        }
        /// <summary>
        /// Desktop sessions carry no app or driver details and only get the server reference.
        /// </summary>
        void Init(WebSocketContext context, DesktopWebSocketHandler desktopHandler)
        {
            desktopHandler.Init(this);
        }

        #region AppWebSocketHandler
        /// <summary>
        /// Returns whether the app was accepted and the close code to use, with 0 on success;
        /// checks run in order: duplicate id, capability tags, then platform.
        /// </summary>
        public Tuple<bool, ushort> OnConnect(AppWebSocketHandler appWebSocketHandler)
        {

            if (_appWsHandlers.ContainsKey(appWebSocketHandler.AppDetails.Tags.AppId))
            {
                return new Tuple<bool, ushort>(false, CloseStatusCodes.InvalidAppName);
            }

            if (!_tagsProvider.CheckCapabilityTagsConditions(appWebSocketHandler, LicenseCapabilitiesTags))
            {
                return new Tuple<bool, ushort>(false, CloseStatusCodes.UnsupportedSDK);
            }

            if (!_tagsProvider.CheckPlatformConditions(appWebSocketHandler, LicenseCapabilitiesTags))
            {
                return new Tuple<bool, ushort>(false, CloseStatusCodes.UnsupportedPlatform);
            }

            // TryAdd can still fail if another connection with the same id registered after the
            // ContainsKey check, and that case also yields InvalidAppName.
            bool tryAddResult = _appWsHandlers.TryAdd(appWebSocketHandler.AppDetails.Tags.AppId, appWebSocketHandler);

            ushort status = tryAddResult == true ? (ushort)0 : CloseStatusCodes.InvalidAppName;


            if (tryAddResult)
            {
                // Once registered, the app is sent its id, told about the first driver already
                // waiting for this id, if any, and checked for its engine.
                _webSocketHandlerLocal.SendAppIdToApp(appWebSocketHandler);
                if (_webSocketHandlerLocal.GetDriverHandlersCount(appWebSocketHandler.AppDetails.Tags.AppId) > 0)
                {
                    _webSocketHandlerLocal.NotifyAppThatDriverConnected(_webSocketHandlerLocal.GetDriverHandlers(appWebSocketHandler.AppDetails.Tags.AppId)[0]);
                }
                _webSocketHandlerLocal.VerifyIfGameEngineIsUnity(appWebSocketHandler);
            }
            // Raised on every path that got past the three checks, including a lost TryAdd race,
            // and it reports the dictionary size.
            AddAppConnected();
            return new Tuple<bool, ushort>(tryAddResult, status);
        }

        /// <summary>
        /// Drivers are attached to the list of the app id they asked for, which may belong to an
        /// app that has not connected yet; registering the same handler instance twice throws.
        /// </summary>
        public bool OnConnect(DriverWebSocketHandler driverWebSocketHandler)
        {
            List<DriverWebSocketHandler> driverHandlers =
                _webSocketHandlerLocal.GetDriverHandlers(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);

            if (driverHandlers.Contains(driverWebSocketHandler))
            {
                // Same driver instance is already registered!
                throw new InvalidOperationException("Same driver instance already registered.");
            }

            // The list is shared with message-forwarding threads, which snapshot it under this
            // same lock.
            lock (driverHandlers)
            {
                driverHandlers.Add(driverWebSocketHandler);
            }
            _webSocketHandlerLocal.NotifyAppThatDriverConnected(driverWebSocketHandler);
            // Takes the text before the first underscore and lowercases it, so a DriverType of
            // MCP_x becomes mcp, and a type without an underscore is used whole.
            string driverType = driverWebSocketHandler.DriverDetails.DriverType.Split('_')[0].ToLowerInvariant();

            if (driverType.Equals("mcp"))
            {
                lock (_connectedMCPDriversIDs)
                {
                    _connectedMCPDriversIDs.Add(driverWebSocketHandler.DriverDetails.DriverId);
                    Logger($"MCP Driver connected. Current MCP drivers connected: {_connectedMCPDriversIDs.Count}");
                }
            }
            if (driverType.Equals("cli"))
            {
                lock (_connectedCLIDriversIDs)
                {
                    _connectedCLIDriversIDs.Add(driverWebSocketHandler.DriverDetails.DriverId);
                    Logger($"CLI Driver connected. Current CLI drivers connected: {_connectedCLIDriversIDs.Count}");
                }
            }
            // Only drivers that are not desktop, mcp or cli mark their target app as occupied.
            if (!driverType.Equals("desktop") && !driverType.Equals("mcp") && !driverType.Equals("cli"))
            {
                _webSocketHandlerLocal.SetAppOccupied(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);
            }
            // Every driver type, mcp and cli included, is also added to the general
            // connected-driver list.
            AddDriverConnected(driverWebSocketHandler.DriverDetails.DriverId);
            return true;
        }

        /// <summary>
        /// Differs from the normal app path: a failed capability check returns UnsupportedPlatform,
        /// and no separate platform check is made.
        /// </summary>
        public Tuple<bool, ushort> OnConnect(LiveUpdateAppWebSocketHandler liveUpdateAppWebSocketHandler)
        {
            Logger("Register LiveUpdate App " + liveUpdateAppWebSocketHandler.AppDetails.Tags.AppId + " ");
            if (_liveUpdateAppWsHandlers.ContainsKey(liveUpdateAppWebSocketHandler.AppDetails.Tags.AppId))
            {
                return new Tuple<bool, ushort>(false, CloseStatusCodes.InvalidAppName);
            }

            if (!_tagsProvider.CheckCapabilityTagsConditions(liveUpdateAppWebSocketHandler, LicenseCapabilitiesTags))
            {
                return new Tuple<bool, ushort>(false, CloseStatusCodes.UnsupportedPlatform);
            }

            bool tryAddResult =
                _liveUpdateAppWsHandlers.TryAdd(liveUpdateAppWebSocketHandler.AppDetails.Tags.AppId, liveUpdateAppWebSocketHandler);
            ushort status = 0;
            if (!tryAddResult)
            {
                status = CloseStatusCodes.InvalidAppName;
            }
            else if (_webSocketHandlerLocal.GetLiveUpdateDriverHandlersCount(liveUpdateAppWebSocketHandler.AppDetails.Tags.AppId) > 0)
            {
                _webSocketHandlerLocal.NotifyAppThatDriverConnected(_webSocketHandlerLocal.GetLiveUpdateDriverHandlers(liveUpdateAppWebSocketHandler.AppDetails.Tags.AppId)[0]);
            }
            return new Tuple<bool, ushort>(tryAddResult, status);
        }

        /// <summary>
        /// Returns false for a driver that named no target app; registering the same handler
        /// instance twice throws.
        /// </summary>
        public bool OnConnect(LiveUpdateDriverWebSocketHandler driverWebSocketHandler)
        {
            Logger("Register LiveUpdate Driver " + driverWebSocketHandler.DriverDetails.DriverId + " ");
            if (driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected == null)
            {
                return false;
            }

            List<LiveUpdateDriverWebSocketHandler> liveUpdateDriverHandlers =
                _webSocketHandlerLocal.GetLiveUpdateDriverHandlers(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);

            if (liveUpdateDriverHandlers.Contains(driverWebSocketHandler))
            {
                // Same driver instance is already registered!
                throw new InvalidOperationException("Same driver instance already registered.");
            }

            lock (liveUpdateDriverHandlers)
            {
                liveUpdateDriverHandlers.Add(driverWebSocketHandler);
            }
            // This comparison is exact and case-sensitive on the whole type, unlike the prefix
            // matching used for normal drivers.
            if (!driverWebSocketHandler.DriverDetails.DriverType.Equals("Desktop"))
            {
                _webSocketHandlerLocal.SetAppOccupied(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);
            }
            return true;
        }

        /// <summary>
        /// Each new desktop listener triggers a broadcast that turns on pause notifications in
        /// every connected app.
        /// </summary>
        public void OnConnect(DesktopWebSocketHandler desktopWebSocketHandler)
        {
            _desktopWebSocketHandlers.Add(desktopWebSocketHandler);
            ActivatePauseNotificationInApps();

        }

        /// <summary>
        /// Sent as a plain command with isNotification false and no driver id, using notification
        /// type 3.
        /// </summary>
        public void ActivatePauseNotificationInApps()
        {
            string activatePauseNotificationMessage = JsonConvert.SerializeObject(new PauseNotificationMessage
            {
                isNotification = false,
                commandName = "activateNotification",
                driverId = null,
                NotificationType = 3
            });
            // Iterates the concurrent dictionary's values, so apps that join or leave during the
            // loop may or may not receive the message.
            foreach (var appWebSocketHandler in _appWsHandlers.Values)
            {

                appWebSocketHandler.Send(activatePauseNotificationMessage);
            }

        }

        /// <summary>
        /// Removes the entry only if it still points at this handler instance, so the closing of an
        /// older session cannot unregister a newer app that reused the id.
        /// </summary>
        public bool OnDisconnect(AppWebSocketHandler appWebSocketHandler)
        {
            Logger("Unregister the following App: " + appWebSocketHandler.AppDetails.Tags.AppId);
            if (_appWsHandlers.ContainsKey(appWebSocketHandler.AppDetails.Tags.AppId) == false)
            {
                return true;
            }
            if (_appWsHandlers[appWebSocketHandler.AppDetails.Tags.AppId] != appWebSocketHandler)
            {
                // App was already closed
                return true;
            }
            return _appWsHandlers.TryRemove(appWebSocketHandler.AppDetails.Tags.AppId, out _);
        }

        /// <summary>
        /// Order matters: the app hears about the disconnect first, then the id lists are trimmed,
        /// and the handler leaves the per-app list last; the result says whether it was in that
        /// list.
        /// </summary>
        public bool OnDisconnect(DriverWebSocketHandler driverWebSocketHandler)
        {
            //Inform app that driver has disconnected
            Message msg = new Message()
            {
                commandName = Notifications.DriverDisconnected,
                messageId = null,
                driverId = driverWebSocketHandler.DriverDetails.DriverId,
                isNotification = true
            };
            _webSocketHandlerLocal.SendMessageToApp(driverWebSocketHandler, msg);

            Logger("Unregister Driver " + driverWebSocketHandler.DriverDetails.DriverId +
                " from " + driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);
            _webSocketHandlerLocal.RemoveDriverConnected(driverWebSocketHandler.DriverDetails.DriverId);

            if (driverWebSocketHandler.IsMcpDriver())
            {
                lock (_connectedMCPDriversIDs)
                {
                    _connectedMCPDriversIDs.Remove(driverWebSocketHandler.DriverDetails.DriverId);
                    Logger($"MCP Driver disconnected. Current MCP drivers connected: {_connectedMCPDriversIDs.Count}");
                }
            }
            if (driverWebSocketHandler.IsCLIDriver())
            {
                lock (_connectedCLIDriversIDs)
                {
                    _connectedCLIDriversIDs.Remove(driverWebSocketHandler.DriverDetails.DriverId);
                    Logger($"CLI Driver disconnected. Current CLI drivers connected: {_connectedCLIDriversIDs.Count}");
                }
            }
            List<DriverWebSocketHandler> driverHandlers =
                _webSocketHandlerLocal.GetDriverHandlers(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);
            lock (driverHandlers)
            {
                return driverHandlers.Remove(driverWebSocketHandler);
            }
        }

        /// <summary>
        /// The same instance check as for normal apps applies, and a successful unregister also
        /// drops the live-update driver list kept for that app id.
        /// </summary>
        public bool OnDisconnect(LiveUpdateAppWebSocketHandler appWebSocketHandler)
        {
            Logger("Unregister LiveUpdate App " + appWebSocketHandler.AppDetails.Tags.AppId + " ");
            if (_liveUpdateAppWsHandlers.ContainsKey(appWebSocketHandler.AppDetails.Tags.AppId) == false)
            {
                return true;
            }
            if (_liveUpdateAppWsHandlers[appWebSocketHandler.AppDetails.Tags.AppId] != appWebSocketHandler)
            {
                // App was already closed
                return true;
            }
            _liveUpdateDriverWsHandlers.TryRemove(appWebSocketHandler.AppDetails.Tags.AppId, out _);
            return _liveUpdateAppWsHandlers.TryRemove(appWebSocketHandler.AppDetails.Tags.AppId, out _);
        }

        /// <summary>
        /// Frees the app unless the driver is Desktop, and sends Stop to the app before removal; if
        /// no app can be found, that send path closes this driver instead.
        /// </summary>
        public bool OnDisconnect(LiveUpdateDriverWebSocketHandler driverWebSocketHandler)
        {
            Logger("Unregister LiveUpdate Driver " + driverWebSocketHandler.DriverDetails.DriverId + " ");

            if (!driverWebSocketHandler.DriverDetails.DriverType.Equals("Desktop"))
            {
                _webSocketHandlerLocal.SetAppFree(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);
            }

            OnMessage(driverWebSocketHandler, "Stop");
            List<LiveUpdateDriverWebSocketHandler> liveUpdateDriverHandlers =
                _webSocketHandlerLocal.GetLiveUpdateDriverHandlers(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);
            if (liveUpdateDriverHandlers == null)
            {
                return true;
            }
            lock (liveUpdateDriverHandlers)
            {
                return liveUpdateDriverHandlers.Remove(driverWebSocketHandler);
            }
        }

        /// <summary>
        /// Desktop listeners are kept in a plain list that is not locked here.
        /// </summary>
        public void OnDisconnect(DesktopWebSocketHandler desktopWebSocketHandler)
        {
            _desktopWebSocketHandlers.Remove(desktopWebSocketHandler);
        }

        // The driver lists are changed under their own lock by the connecting and closing threads.
        private static T[] CopyUnderLock<T>(List<T> handlers)
        {
            // Returns a snapshot so sends happen outside the lock, and handlers added or removed
            // meanwhile cannot break the enumeration.
            lock (handlers)
            {
                return handlers.ToArray();
            }
        }

        /// <summary>
        /// Every app message is read as JSON for its messageId, driverId, isNotification and
        /// commandName fields before the raw text is forwarded unchanged.
        /// </summary>
        public void OnMessage(AppWebSocketHandler appWebSocketHandler, string message)
        {
            JObject data = JObject.Parse(message);
            string messageId = data["messageId"].Value<string>();
            string driverId = data["driverId"].Value<string>();
            bool isNotification = data["isNotification"].Value<bool>();


            // A driverId equal to the app's own id marks a reply to one of the server's own
            // probes, used to detect the engine while it is still UNKNOWN.
            if (String.Equals(driverId, appWebSocketHandler.AppDetails.Tags.AppId))
            {
                if (appWebSocketHandler.AppDetails.GameEngine.Equals(GameEngine.UNKNOWN))
                {
                    HandleEngineVerification(appWebSocketHandler, data);
                }
            }

            // The getServerVersion reply carries the SDK version, which
            // HandleFindObjectPathValidation later uses to decide whether to rewrite find
            // commands.
            if (data["commandName"].Value<string>().Equals("getServerVersion"))
            {
                appWebSocketHandler.sdkVersion = data["data"].Value<string>();
            }

            if (isNotification)
            {
                HandleNotification(data, appWebSocketHandler);
            }


            // Notifications go to every driver of the app, while other messages go only to the
            // driver whose ID equals driverId; drivers that closed in the meantime are logged and
            // skipped.
            foreach (var driverWebSocketHandler in CopyUnderLock(_webSocketHandlerLocal.GetDriverHandlers(appWebSocketHandler.AppDetails.Tags.AppId)))
            {
                if (isNotification || driverWebSocketHandler.ID == driverId)
                {

                    try
                    {
                        driverWebSocketHandler.Send(message);
                    }
                    catch (InvalidOperationException)
                    {
                        Logger("Driver " + driverWebSocketHandler.ID + " was closed before we could send the message");
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// A getObjectComponentProperty probe with a result means GameEngine.UNITY, and without one
        /// the Unreal probe is sent instead; callComponentMethodForObject with a result means
        /// GameEngine.UNREAL, and without one the app is closed.
        /// </summary>
        private void HandleEngineVerification(AppWebSocketHandler appWebSocketHandler, JObject data)
        {
            var commandName = data["commandName"].Value<string>();
            if (string.Equals(commandName, "getObjectComponentProperty"))
            {
                if (IsGameEngineProvided(data))
                {
                    appWebSocketHandler.AppDetails.GameEngine = GameEngine.UNITY;
                    SendTypeOfSDKConnected(appWebSocketHandler.AppDetails);
                    // An engine that the server's setting does not allow, unless that setting is
                    // ALL, closes the app but still falls through to the tagging below.
                    if (!_gameEngine.Equals(GameEngine.UNITY) && !_gameEngine.Equals(GameEngine.ALL))
                    {
                        appWebSocketHandler.Close(CloseStatusCodes.UnsupportedGameEngine, UnityUnsupportedMessage);
                    }
                }
                else
                {
                    _webSocketHandlerLocal.VerifyIfGameEngineIsUnreal(appWebSocketHandler);
                    return;
                }
            }
            else if (string.Equals(commandName, "callComponentMethodForObject"))
            {
                if (IsGameEngineProvided(data))
                {
                    appWebSocketHandler.AppDetails.GameEngine = GameEngine.UNREAL;
                    SendTypeOfSDKConnected(appWebSocketHandler.AppDetails);
                    if (!_gameEngine.Equals(GameEngine.UNREAL) && !_gameEngine.Equals(GameEngine.ALL))
                    {
                        appWebSocketHandler.Close(CloseStatusCodes.UnsupportedGameEngine, UnrealUnsupportedMessage);
                    }
                }
                else
                {
                    appWebSocketHandler.Close(CloseStatusCodes.UnsupportedGameEngine, GameEngineUnsupportedMessage);
                    return;
                }
            }
            
            // Any other command name reaches here with the engine still UNKNOWN, which is then
            // written into the tags and reported unchanged.
            appWebSocketHandler.AppDetails.Tags.GameEngine = appWebSocketHandler.AppDetails.GameEngine.ToString();
            SendPlatformConnected(appWebSocketHandler.AppDetails.Tags.AppId, appWebSocketHandler.AppDetails.Tags.Platform, appWebSocketHandler.AppDetails.GameEngine.ToString());
        }

        /// <summary>
        /// Reports the SDK flavour; a UNITY app whose capability tags include NONGPL is reported as
        /// the NONGPL variant, and other engines raise nothing.
        /// </summary>
        private void SendTypeOfSDKConnected(AppDetails appDetails)
        {
            if (appDetails.GameEngine == GameEngine.UNREAL)
            {
                TypeOfSDKConnectedHandler?.Invoke("UnrealSDK");
            }
            else if (appDetails.GameEngine == GameEngine.UNITY)
            {
                if (appDetails.CapabilityTags.Length != 0 && appDetails.CapabilityTags.Contains("NONGPL"))
                {
                    TypeOfSDKConnectedHandler?.Invoke("UnitySDKNONGPL");
                }
                else
                {
                    TypeOfSDKConnectedHandler?.Invoke("UnitySDK");
                }
            }
        }
        /// <summary>
        /// Only applicationPausedNotification is acted on: its boolean data becomes IsInBackground,
        /// and desktop listeners get the refreshed app list.
        /// </summary>
        private void HandleNotification(JObject data, AppWebSocketHandler appWebSocketHandler)
        {

            var notificationType = data["commandName"].Value<string>();

            if (notificationType == "applicationPausedNotification")
            {
                var isInBackground = data["data"].Value<bool>();
                appWebSocketHandler.AppDetails.Tags.IsInBackground = isInBackground;
                this.WebSocketHandlerLocal.SendUpdatedListToDesktop();
            }

        }

        /// <summary>
        /// Overwrites any driverId the driver sent with its own ID, so the app's reply can be
        /// routed back to this driver by the ID match in the app OnMessage.
        /// </summary>
        public void OnMessage(DriverWebSocketHandler driverWebSocketHandler, JObject data)
        {
            // Include driverId for all messages
            data["driverId"] = driverWebSocketHandler.ID;

            AppWebSocketHandler appWebSocketHandler = _webSocketHandlerLocal.GetAppHandler(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);
            // An app that is absent or already closing gets no message, and the driver is closed
            // with AppConnectionClosed instead.
            if (appWebSocketHandler != null && !appWebSocketHandler.ClosedWasCalled)
            {
                // A false result means an error was already sent to the driver, so nothing is
                // forwarded.
                if (!HandleFindObjectPathValidation(driverWebSocketHandler, appWebSocketHandler, ref data))
                {
                    return;
                }
                appWebSocketHandler.Send(data.ToString());

            }
            else
            {
                driverWebSocketHandler.Close(CloseStatusCodes.AppConnectionClosed,
                    "The app closed the connection or unexpectedly disconnected.");
            }
        }

        /// <summary>
        /// Rewrites the four find commands only when either SDK version check on sdkVersion holds,
        /// and other commands and newer SDKs pass through unchanged.
        /// </summary>
        private bool HandleFindObjectPathValidation(DriverWebSocketHandler driverWebSocketHandler, AppWebSocketHandler appWebSocketHandler, ref JObject data)
        {
            string findObject = "findObject";
            string findObjects = "findObjects";
            string getAllLoadedScenesAndObjects = "getAllLoadedScenesAndObjects";
            string findObjectsLight = "findObjectsLight";
            string commandName = data["commandName"].Value<string>();
            if (commandName != findObject && commandName != findObjects && commandName != findObjectsLight && commandName != getAllLoadedScenesAndObjects)
            {
                return true;
            }
            if (!UtilsMethods.IsVersionOlder(appWebSocketHandler.sdkVersion, "2.1.1") &&
                !UtilsMethods.IsMajorVersionOne(appWebSocketHandler.sdkVersion))
            {
                return true;
            }
            var xpathObject = data["path"].Value<string>();
            var xpathCamera = data["cameraPath"].Value<string>();
            try
            {
                List<Utils.BoundCondition> objectConditions = new Utils.PathSelector(xpathObject).BoundConditions;
                if (xpathCamera.Equals("//") || xpathCamera.Equals("")) { xpathCamera = "//*"; }
                List<Utils.BoundCondition> cameraConditions = new Utils.PathSelector(xpathCamera).BoundConditions;
                // The path strings are replaced by parsed condition lists, and the command is
                // renamed to its game-prefixed form, so findObjects becomes gameFindObjects.
                data.Remove("cameraBy");
                data.Remove("path");
                data.Remove("cameraPath");
                if (commandName == findObject)
                {
                    data["commandName"] = "gameFindObject";
                }
                else if (commandName == findObjects)
                {
                    data["commandName"] = "gameFindObjects";
                }
                else if (commandName == findObjectsLight)
                {
                    data["commandName"] = "gameFindObjectsLight";
                }
                else if (commandName == getAllLoadedScenesAndObjects)
                {
                    data["commandName"] = "gameGetAllLoadedScenesAndObjects";
                }
                data.Add("objectConditions", JToken.FromObject(objectConditions));
                data.Add("cameraConditions", JToken.FromObject(cameraConditions));
                return true;
            }
            catch (Exception e)
            {
                // Parsing fails before the rename, so the invalidPath error echoes the original
                // command name and messageId back to this driver alone.
                Logger("Path Selector exception: " + e.Message);
                Message response = new CommandResponse
                {
                    messageId = data["messageId"].Value<string>(),
                    commandName = data["commandName"].Value<string>(),
                    driverId = data["driverId"].Value<string>(),
                    data = null,
                    isNotification = false,
                    error = new CommandError
                    {
                        type = "invalidPath",
                        message = e.Message,
                        trace = e.StackTrace
                    }

                };
                driverWebSocketHandler.Send(JsonConvert.SerializeObject(response, JsonSerializerSettings));
                return false;
            }
        }

        /// <summary>
        /// Binary frames from a live-update app are copied to every live-update driver of that app
        /// that has not started closing.
        /// </summary>
        public void OnMessage(LiveUpdateAppWebSocketHandler appWsHandler, byte[] message)
        {

            foreach (var driverWebSocketHandler in CopyUnderLock(_webSocketHandlerLocal.GetLiveUpdateDriverHandlers(appWsHandler.AppDetails.Tags.AppId)))
            {
                if (!driverWebSocketHandler.ClosedWasCalled)
                {
                    driverWebSocketHandler.Send(message);
                }
            }
        }

        /// <summary>
        /// When no live-update app is registered under the driver's target id, the first registered
        /// app id containing Old is tried instead.
        /// </summary>
        public void OnMessage(LiveUpdateDriverWebSocketHandler driverWebSocketHandler, string message)
        {

            LiveUpdateAppWebSocketHandler appWebSocketHandler =
              _webSocketHandlerLocal.GetLiveUpdateAppHandler(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);
            if (appWebSocketHandler == null)
            {
                string lastAppId = _webSocketHandlerLocal.GetLiveUpdateAppWebSocketHandlersAppIds().Where(appId => appId.Contains("Old")).FirstOrDefault();
                appWebSocketHandler = _webSocketHandlerLocal.GetLiveUpdateAppHandler(lastAppId);
            }
            // With no usable app the driver is closed with AppConnectionClosed, so the sender
            // learns that the app disconnected.
            if (appWebSocketHandler != null && !appWebSocketHandler.ClosedWasCalled)
            {
                appWebSocketHandler.Send(message);

            }
            else
            {
                driverWebSocketHandler.Close(
                    CloseStatusCodes.AppConnectionClosed,
                    "The app closed the connection or unexpectedly disconnected.");
            }
        }

        /// <summary>
        /// The content of any desktop message is ignored, and every message is answered with the
        /// current list of connected apps as JSON.
        /// </summary>
        public void OnMessage(DesktopWebSocketHandler desktopHandler, String message)
        {
            desktopHandler.Send(JsonConvert.SerializeObject(_webSocketHandlerLocal.GetConnectedApps()));
        }

        #endregion

        #region EngineVerification
        ///<param name="data">All the data sent from the app</param>
        ///<returns>Returns the status of the operation</returns>
        public static bool IsGameEngineProvided(JObject data)
        {
            // Returns false only when data is empty and the error type is componentNotFound; a
            // non-empty version is also reported through EngineVersionConnectedHandler.
            string engineVersion = data["data"].Value<string>();

            if (string.IsNullOrEmpty(engineVersion) && string.Equals(
                data["error"].Value<JToken>()["type"].Value<string>(), "componentNotFound"))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(engineVersion))
            {
                EngineVersionConnectedHandler?.Invoke(engineVersion);
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Same 300-second throttle and shared timestamp as InvokeDriverConnectionLimitExceeded, so
        /// a recent driver-limit event also suppresses this one.
        /// </summary>
        internal void InvokeMCPDriverConnectionLimitExceeded()
        {
            if ((DateTime.Now - _lastConditionMetTime).TotalSeconds >= 300)
            {
                MCPDriverConnectionLimitExceededHandler?.Invoke();
                _lastConditionMetTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Shares the same timestamp as the other two throttled events, so only one of the three
        /// fires within any 300-second window.
        /// </summary>
        internal void InvokeCLIDriverConnectionLimitExceeded()
        {
            if ((DateTime.Now - _lastConditionMetTime).TotalSeconds >= 300)
            {
                CLIDriverConnectionLimitExceededHandler?.Invoke();
                _lastConditionMetTime = DateTime.Now;
            }
        }
    }
}
