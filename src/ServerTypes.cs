/*
 * Provides the data types shared across the server. SimpleTagsProvider reads a WebSocket
 * handshake's query string into AppDetails or DriverDetails, and fills missing values with
 * placeholders such as "unknown". When a driver's tags are compared with an app's,
 * Tags.IsMatchingTags treats those placeholders as wildcards. The file also holds the message and
 * error shapes sent as JSON, the custom close codes used to refuse connections, and helpers for
 * comparing versions and naming licence types.
 */
using System;
using System.Linq;
using Nornenor.AltTester.Cloud;
using AltServerWebSocketSharp.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nornenor.AltTester.Server {
    public class AltServerCloud {
        public AltServerCloud() {
        }
    }

    /// <summary>
    /// The table name is read from the TABLE_NAME environment variable once, when the type
    /// initializes. It becomes an empty string when the variable is unset.
    /// </summary>
    public static class Database {
        const string TABLE_NAME_ENV = "TABLE_NAME";
        public const string ConnectionIdField = "connectionId";
        public const string  ClientTypeField = "clientType";
        public const string  AppNameField = "appName";
        public static string ConnectionIdsTable = Environment.GetEnvironmentVariable(TABLE_NAME_ENV) ?? "";
    }

    /// <summary>
    /// Each Extract method reads one query parameter. A parameter that is missing or empty falls
    /// back to the matching static default.
    /// </summary>
    public class SimpleTagsProvider:ITagsProvider<AltServerWebSocketSharp.Net.WebSockets.WebSocketContext> {
        /// <summary>
        /// The app name default differs from the others, which are "unknown". IsMatchingTags treats
        /// both values as wildcards for the name.
        /// </summary>
        public static string DefaultAppName = "__default__";
        public static string DefaultPlatform = "unknown";
        public static string DefaultPlatformVersion = "unknown";
        public static string DefaultDeviceInstanceId  = "unknown";
        public static string DefaultAppId = "unknown";
        public static string DefaultDriverType = "unknown";

        public string ExtractAppName(AltServerWebSocketSharp.Net.WebSockets.WebSocketContext context) {
                string appName = context.QueryString.Get("appName");
                if (!string.IsNullOrEmpty(appName)) {
                    return appName;
                }
                return DefaultAppName;
        }

        public string ExtractPlatform (AltServerWebSocketSharp.Net.WebSockets.WebSocketContext context) {
                string platform = context.QueryString.Get("platform");
                if (!string.IsNullOrEmpty(platform)) {
                    return platform;
                }
                return DefaultPlatform;
        }

        public string ExtractPlatformVersion(AltServerWebSocketSharp.Net.WebSockets.WebSocketContext context) {
                string platformVersion = context.QueryString.Get("platformVersion");
                if (!string.IsNullOrEmpty(platformVersion)) {
                    return platformVersion;
                }
                return DefaultPlatformVersion;
        }

        public string ExtractDeviceInstanceId(AltServerWebSocketSharp.Net.WebSockets.WebSocketContext context) {
                string deviceInstanceId = context.QueryString.Get("deviceInstanceId");
                if (!string.IsNullOrEmpty(deviceInstanceId)) {
                    return deviceInstanceId;
                }
                return DefaultDeviceInstanceId;
        }

        public string ExtractAppId(AltServerWebSocketSharp.Net.WebSockets.WebSocketContext context) {
                string appId = context.QueryString.Get("appId");
                if (!string.IsNullOrEmpty(appId)) {
                    return appId;
                }
                return DefaultAppId;
        }

        public string ExtractDriverType(AltServerWebSocketSharp.Net.WebSockets.WebSocketContext context) {
                string driverType = context.QueryString.Get("driverType");
                if (!string.IsNullOrEmpty(driverType)) {
                    return driverType;
                }
                return DefaultDriverType;
        }

        /// <summary>
        /// The value is split on '^', so "a^b" gives ["a", "b"]. A missing parameter gives an empty
        /// array, not null.
        /// </summary>
        public string[] ExtractCapabilityTags(AltServerWebSocketSharp.Net.WebSockets.WebSocketContext context) {
            string capabilityTags = context.QueryString.Get("capabilityTags");
            if (!string.IsNullOrEmpty(capabilityTags)) {
                return capabilityTags.Split('^');
            }
            return new string[] {};
        }

        public AppDetails ExtractAppDetails(AltServerWebSocketSharp.Net.WebSockets.WebSocketContext context) {
            var appName = this.ExtractAppName(context);
            var platform = this.ExtractPlatform(context);
            var platformVersion = this.ExtractPlatformVersion(context);
            var deviceInstanceId = this.ExtractDeviceInstanceId(context);
            var appId = this.ExtractAppId(context);
            var capabilityTags = this.ExtractCapabilityTags(context);
            return new AppDetails(appName, platform, platformVersion, deviceInstanceId, appId, capabilityTags);
        }

        public DriverDetails ExtractDriverDetails(AltServerWebSocketSharp.Net.WebSockets.WebSocketContext context) {
            var appName = this.ExtractAppName(context);
            var platform = this.ExtractPlatform(context);
            var platformVersion = this.ExtractPlatformVersion(context);
            var deviceInstanceId = this.ExtractDeviceInstanceId(context);
            var appId = this.ExtractAppId(context);
            var driverType = this.ExtractDriverType(context);
            return new DriverDetails(appName, platform, platformVersion, deviceInstanceId, appId, driverType);
        }
        /// <summary>
        /// Passes when every capability tag of the app appears in the given list. The length
        /// comparison rejects early: an app with three tags fails against a list of two. An app
        /// with no tags always passes.
        /// </summary>
        public bool CheckCapabilityTagsConditions(AppWebSocketHandler appWebSocketHandler, string[] capabilityTags) {
            if (appWebSocketHandler.AppDetails.CapabilityTags.Length > capabilityTags.Length) {
                return false;
            }
            foreach (var tag in appWebSocketHandler.AppDetails.CapabilityTags) {
                if (!capabilityTags.Contains(tag)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only apps that report the platform "Switch" or the version "Nintendo Switch" need
        /// "NINTENDO" in the tags. For example, a Switch app with tags [] fails, and with
        /// ["NINTENDO"] it passes; every other platform passes.
        /// </summary>
        public bool CheckPlatformConditions(AppWebSocketHandler handler, string[] tags) {
            var platform = handler.AppDetails.Tags.Platform;
            var platformVersion = handler.AppDetails.Tags.PlatformVersion;
            var isAppFromSwitch = platform.Equals("Switch") || platformVersion.Equals("Nintendo Switch");
            var isCapabilityTagNintendo = tags.Contains("NINTENDO");
            return !isAppFromSwitch || isCapabilityTagNintendo;
            }
    }

    public class Tags {
        public string Name { get; set; }
        public string  Platform  { get; set; }
        public string  PlatformVersion  { get; set; }
        public string  DeviceInstanceId  { get; set; }
        public string  GameEngine  { get; set; }
        public string  AppId  { get; set; }
        public bool  OlderVersion  { get; set; }
        public bool  IsInBackground  { get; set; }

        /// <summary>
        /// GameEngine starts as "unknown" and both flags start false; the caller sets only the five
        /// identity fields.
        /// </summary>
        public Tags(string name, string platform, string platformVersion, string deviceInstanceId, string appId) {
            this.Name = name;
            this.Platform = platform;
            this.PlatformVersion = platformVersion;
            this.DeviceInstanceId = deviceInstanceId;
            this.AppId = appId;
            this.OlderVersion = false;
            this.IsInBackground = false;
            this.GameEngine = "unknown";
        }

        public override string ToString() {
            return $"Name: {this.Name}, Platform: {this.Platform}, Platform version: {this.PlatformVersion}, Device instance id: {this.DeviceInstanceId}, App id: {this.AppId}";
        }

        public virtual string ToStringSeparateWithApostrophe() {
            return $"'{this.Name}', '{this.Platform}', '{this.PlatformVersion}', '{this.DeviceInstanceId}' and '{this.AppId}'";
        }

        /// <summary>
        /// Equality compares the five identity fields. GameEngine, OlderVersion and IsInBackground
        /// are ignored.
        /// </summary>
        public override bool Equals(object obj) {
            var tagsDetails = obj as Tags;

            return (tagsDetails != null && this.Name == tagsDetails.Name && this.Platform == tagsDetails.Platform
            && this.PlatformVersion == tagsDetails.PlatformVersion && this.DeviceInstanceId == tagsDetails.DeviceInstanceId && this.AppId == tagsDetails.AppId);
        }
        /// <summary>
        /// The argument holds the requested tags and this holds the candidate's tags. A requested
        /// value of "unknown" (or "__default__" for the name) matches anything. Name, platform and
        /// version match by case-insensitive substring, while device id and app id must be exactly
        /// equal. For example, a requested name "shop" matches "MyShopApp".
        /// </summary>
        public bool IsMatchingTags(Tags appDetails) {
            if (!appDetails.Name.Equals("__default__") && !appDetails.Name.Equals("unknown") && !this.Name.ToLower().Contains(appDetails.Name.ToLower())) return false;
            if (!appDetails.Platform.Equals("unknown") && !this.Platform.ToLower().Contains(appDetails.Platform.ToLower())) return false;
            if (!appDetails.PlatformVersion.Equals("unknown") && !this.PlatformVersion.ToLower().Contains(appDetails.PlatformVersion.ToLower())) return false;
            if (!appDetails.DeviceInstanceId.Equals("unknown") && !this.DeviceInstanceId.Equals(appDetails.DeviceInstanceId)) return false;
            if (!appDetails.AppId.Equals("unknown") && !this.AppId.Equals(appDetails.AppId)) return false;
            return true;
        }
    }

    public class AltException : Exception {
        public AltException() {
        }
        
        public AltException(string message) : base(message) {
        }
        
        public AltException(string message, Exception inner) : base(message, inner) {
        }
    }

    public class InvalidPathException : AltException {
        /// <summary>
        /// When wrapping another exception, the message is always the fixed text "invalidPath".
        /// </summary>
        public InvalidPathException(Exception innerException) : base("invalidPath", innerException) {
        }

        public InvalidPathException(string message): base(message) {
        }
    }

    /// <summary>
    /// With no arguments every tag is "unknown", CapabilityTags is null and the engine is UNKNOWN.
    /// </summary>
    public class AppDetails : BaseDetails {
        public string[] CapabilityTags { get; set; }
        public bool IsOccupied { get; set; }
        public GameEngine GameEngine { get; set; }

        public AppDetails(string name = "unknown", string platform = "unknown",
        string platformVersion = "unknown", string deviceInstanceId = "unknown", string appId = "unknown", string[] capabilityTags = null, bool isOccupied = false, GameEngine gameEngine = GameEngine.UNKNOWN) {
            this.Tags = new Tags(name,  platform, platformVersion, deviceInstanceId, appId);
            this.IsOccupied = isOccupied;
            this.CapabilityTags = capabilityTags;
            this.GameEngine = gameEngine;
        }

        public override string ToString() {
            return $"{this.Tags},  Game Engine: {this.GameEngine}";
        }
    }
    
    /// <summary>
    /// Equals succeeds only when the other object is an AppDetails with equal Tags, whatever type
    /// this instance is. DriverDetails overrides it with its own rule.
    /// </summary>
    public class BaseDetails {
        public Tags Tags;
        
        public override bool Equals(object obj) {
            var appDetails = obj as AppDetails;

            return (appDetails != null && this.Tags.Equals(appDetails.Tags));
        }

        public virtual string ToStringSeparateWithApostrophe() {
            return this.Tags.ToStringSeparateWithApostrophe();
        }
    }

    /// <summary>
    /// The error part of a command response: its kind, a message and a trace.
    /// </summary>
    public class CommandError {
        public string type;
        public string message;
        public string trace;
    }

    public class CommandResponse : Message {
        public string messageId;
        public string driverId;
        public string commandName;
        public CommandError error;
        public string data;
        public bool isNotification;
    }

    public class CustomException : Exception {
        public CustomException() {
        }
        
        public CustomException(string message) : base(message) {
        }

        public CustomException(string message, Exception innerException) : base(message, innerException) {
        }
    }

    /// <summary>
    /// Each instance gets a fresh DriverId when it is constructed. Equality ignores DriverId and
    /// AppIdToWhichIsConnected and adds DriverType to the tag comparison.
    /// </summary>
    public class DriverDetails : BaseDetails {
        public string DriverType { get; set; }
        /// <summary>
        /// Set by the driver handler when it opens. It holds the matched app's id, or null when no
        /// app matched.
        /// </summary>
        public string AppIdToWhichIsConnected { get; set; }
        public string DriverId { get; set; }
        
        public DriverDetails(string name, string platform, string platformVersion, string deviceInstanceId,
        string appId, string driverType) {
            this.Tags = new Tags(name, platform, platformVersion, deviceInstanceId, appId);
            this.DriverType = driverType;
            this.DriverId = UniqueNumberGenerator.GenerateUniqueId();
        }

        public override bool Equals(object obj) {
            var driverDetails = obj as DriverDetails;

            return (driverDetails != null && this.Tags.Equals(driverDetails.Tags) && this.DriverType == driverDetails.DriverType);
        }
        public override string ToString() {
            return $"{this.Tags}, Driver type: {this.DriverType}";
        }
        public string ToStringSeparateWithApostrophe() {
            return $"{this.Tags.ToStringSeparateWithApostrophe()} and '{this.DriverType}'";
        }
    }
    
    public class Message {
        public string messageId;
        public string driverId;
        public string commandName;
        public bool isNotification;

        /// <summary>
        /// The JSON is built by hand. It always writes a null messageId and isNotification true,
        /// whatever those fields hold, and it inserts driverId and commandName as they are between
        /// quotes.
        /// </summary>
        public string ToJson() {
            return "{\"messageId\": null," + "\"driverId\": \"" + driverId + "\"," + "\"commandName\": \"" + commandName + "\"," + "\"isNotification\": true}";
        }
    }

    public class PauseNotificationMessage : Message {
        public int NotificationType;
    }

    public class Notifications {
        public static readonly string DriverConnected = "DriverConnectedNotification";
        public static readonly string DriverDisconnected = "DriverDisconnectedNotification";
    }

    /// <summary>
    /// All codes fall between 4000 and 4999, the range the WebSocket protocol leaves to
    /// applications. The handlers both close with them and test them in OnClose.
    /// </summary>
    public class CloseStatusCodes {
        public static readonly ushort NoAppConnected = 4001;
        public static readonly ushort AppConnectionClosed = 4002;
        public static readonly ushort InvalidAppName = 4003;
        public static readonly ushort MultipleApps = 4004;
        public static readonly ushort MultipleDrivers = 4005;
        public static readonly ushort UnsupportedPlatform = 4006;
        public static readonly ushort MultipleDriverTryingToConnect = 4007;
        public static readonly ushort MaxNoOfConnectionsExceeded = 4008;
        public static readonly ushort MaxNoOfConnectionsDriversExceeded = 4009;
        public static readonly ushort UnsupportedGameEngine = 4010;
        public static readonly ushort UnsupportedSDK = 4011;
        public static readonly ushort MaxNoOfMCPDriversExceeded = 4012;
        public static readonly ushort MaxNoOfCLIDriversExceeded = 4013;
        public static readonly ushort DriverTypeNotAllowed = 4014;
    }

    public static class UtilsMethods {

        /// <summary>
        /// Returns true only when version1 is strictly greater than version2. Quotes are stripped
        /// first, missing parts count as 0, and a non-numeric part makes int.Parse throw. For
        /// example, "2.1" against "2.0.5" compares 2 with 2 and then 1 with 0, so it returns true;
        /// "2.0" against "2.0.0" returns false.
        /// </summary>
        public static bool IsVersionOlder(string version1, string version2) {
            version1 = version1.Replace("\"", "");
            version2 = version2.Replace("\"", "");
            int[] version1Parts = Array.ConvertAll(version1.Split('.'), int.Parse);
            int[] version2Parts = Array.ConvertAll(version2.Split('.'), int.Parse);

            for (int i = 0; i < Math.Max(version1Parts.Length, version2Parts.Length); i++) {
                int part1 = i < version1Parts.Length ? version1Parts[i] : 0;
                int part2 = i < version2Parts.Length ? version2Parts[i] : 0;

                if (part1 < part2) {
                    return false;
                }
                if (part1 > part2) {
                    return true;
                }
            }
            // Versions are equal
            return false;
        }
        /// <summary>
        /// Checks only the first dot-separated part after the quotes are stripped. "1.4.2" and
        /// "\"1.0\"" give true, while "10.1" and "v1" give false.
        /// </summary>
        public static bool IsMajorVersionOne(string version) {
            version = version.Replace("\"", "");
            var versionParts = version.Split('.');

            return versionParts.Length > 0 && int.TryParse(versionParts[0], out var major) && major == 1;
        }
        /// <summary>
        /// Any licence type not listed here yields an empty name.
        /// </summary>
        public static string GetLicenseName(LicenseType licenseType) {
            string license = "";
            switch (licenseType) {
                case LicenseType.FREEMIUM:
                    license = "Community";
                    break;
                case LicenseType.PREMIUM:
                    license = "Pro";
                    break;
                case LicenseType.ENTERPRISE:
                    license = "Enterprise";
                    break;
            }

            return license;
        }
    }
}
