/*
 * Gives the connection handlers one place to find each other by app id and to send protocol
 * messages. It keeps no state of its own: it reads and changes the handler collections and
 * _connectedDriversIDs held by the AltServer it wraps. A driver is matched to the first open app
 * whose tags fit its own, skipping occupied apps for test drivers. An app can be told when a
 * driver joins, sent its registered id, and sent probes that ask for the Unity or Unreal engine
 * version. Desktop handlers receive the serialized tags of all connected apps.
 */
using System.Collections.Generic;
using System.Linq;
using Nornenor.AltTester.Cloud;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nornenor.AltTester.Server
{
    /// <summary>
    /// Looks up and messages the connections that the server keeps in its collections.
    /// </summary>
    public class WebSocketHandlerLocal
    {
        private readonly AltServer _server;

        public WebSocketHandlerLocal(AltServer server)
        {
            _server = server;
        }

        public AppWebSocketHandler GetAppHandler(string appId)
        {
            AppWebSocketHandler appHandler = null;
            // The null check matters because TryGetValue throws on a null key. Both a null id and
            // an unknown id give null.
            if (appId != null)
            {
                _server._appWsHandlers.TryGetValue(appId, out appHandler);
            }
            return appHandler;
        }

        public LiveUpdateAppWebSocketHandler GetLiveUpdateAppHandler(string appId)
        {
            LiveUpdateAppWebSocketHandler appHandler = null;
            if (appId != null)
            {
                _server._liveUpdateAppWsHandlers.TryGetValue(appId, out appHandler);
            }
            return appHandler;
        }

        /// <summary>
        /// GetOrAdd stores an empty list for an unknown id, so even a lookup leaves an entry
        /// behind. The caller gets the stored list itself, so adding to it changes the server's
        /// state. No null check is made here, so a null appId reaches GetOrAdd, which throws
        /// ArgumentNullException.
        /// </summary>
        public List<DriverWebSocketHandler> GetDriverHandlers(string appId)
        {
            return _server._driverWsHandlers.GetOrAdd(appId, id => new List<DriverWebSocketHandler>());
        }

        public List<LiveUpdateDriverWebSocketHandler> GetLiveUpdateDriverHandlers(string appId)
        {
            if (appId == null)
            {
                return null;
            }
            return _server._liveUpdateDriverWsHandlers.GetOrAdd(appId, id => new List<LiveUpdateDriverWebSocketHandler>());
        }

        /// <summary>
        /// Reads the count without adding an entry and gives 0 for an unknown id.
        /// </summary>
        public int GetDriverHandlersCount(string appId)
        {
            return _server._driverWsHandlers.TryGetValue(appId, out var driverHandlers) ? driverHandlers.Count : 0;
        }

        public int GetLiveUpdateDriverHandlersCount(string appId)
        {
            return _server._liveUpdateDriverWsHandlers.TryGetValue(appId, out var driverHandlers) ? driverHandlers.Count : 0;
        }

        public ICollection<string> GetAppWebSocketHandlersAppIds()
        {
            return _server._appWsHandlers.Keys;
        }

        public ICollection<string> GetLiveUpdateAppWebSocketHandlersAppIds()
        {
            return _server._liveUpdateAppWsHandlers.Keys;
        }

        public void SetAppOccupied(string appId)
        {
            SetOccupied(GetAppHandler(appId), true);
        }

        public void SetAppFree(string appId)
        {
            SetOccupied(GetAppHandler(appId), false);
        }

        /// <summary>
        /// A null or unknown id leaves every app unchanged.
        /// </summary>
        private static void SetOccupied(AppWebSocketHandler appHandler, bool isOccupied)
        {
            if (appHandler != null)
            {
                appHandler.AppDetails.IsOccupied = isOccupied;
            }
        }

        /// <summary>
        /// Desktop, MCP and CLI drivers (by the part of the type before the first '_', ignoring case)
        /// share an app; any other driver is a test driver and occupies it.
        /// </summary>
        public static bool IsTestDriver(string driverType)
        {
            // "MCP_Python" becomes "mcp" and is not a test driver, "Desktop" is not one either,
            // and "python" is one. A type with no '_' is compared whole.
            string type = driverType.Split('_')[0].ToLowerInvariant();
            return !type.Equals("desktop") && !type.Equals("mcp") && !type.Equals("cli");
        }

        public string GetMatchingAppCommunication(DriverWebSocketHandler driverHandler)
        {
            bool isTestDriver = IsTestDriver(driverHandler.DriverDetails.DriverType);
            foreach (var appHandler in _server._appWsHandlers.Values)
            {
                // Returns the first app found in enumeration order. Closed apps are skipped, and
                // occupied apps are skipped only for test drivers, so desktop, MCP and CLI drivers
                // can share an occupied app.
                if (!appHandler.ClosedWasCalled && !(isTestDriver && appHandler.AppDetails.IsOccupied)
                    && appHandler.AppDetails.Tags.IsMatchingTags(driverHandler.DriverDetails.Tags))
                {
                    return appHandler.AppDetails.Tags.AppId;
                }
            }
            // Null when no open app's tags fit the driver's tags.
            return null;
        }

        public void RemoveDriverConnected(string driverId)
        {
            // Locks the collection itself, so this removal doesn't overlap other code that locks
            // the same object.
            lock (_server._connectedDriversIDs)
            {
                _server._connectedDriversIDs.Remove(driverId);
            }
        }

        public void SendMessageToApp(DriverWebSocketHandler driverHandler, Message message)
        {
            // Goes to the app the driver is linked to. If that app is gone or no longer alive, the
            // message is dropped without error.
            SendIfOpen(GetAppHandler(driverHandler.DriverDetails.AppIdToWhichIsConnected), message.ToJson());
        }

        public void NotifyAppThatDriverConnected(DriverWebSocketHandler driverHandler)
        {
            string appId = driverHandler.DriverDetails.AppIdToWhichIsConnected;
            // A live-update driver notifies the live-update app handler with the same id; any
            // other driver notifies the regular app handler.
            AppWebSocketHandler appHandler = driverHandler is LiveUpdateDriverWebSocketHandler ? GetLiveUpdateAppHandler(appId) : GetAppHandler(appId);
            Message message = new Message
            {
                commandName = Notifications.DriverConnected,
                driverId = driverHandler.DriverDetails.DriverId,
                isNotification = true
            };
            SendIfOpen(appHandler, message.ToJson());
        }

        private static void SendIfOpen(AltWebSocketHandler handler, string message)
        {
            // A missing or dead handler is skipped silently rather than failing.
            if (handler != null && handler.IsAlive)
            {
                handler.Send(message);
            }
        }

        /// <summary>
        /// Tells a newly registered app the id it is registered under, in the driverId field.
        /// </summary>
        public void SendAppIdToApp(AppWebSocketHandler appHandler)
        {
            // Sent without the IsAlive check, so appHandler must be non-null.
            appHandler.Send(JsonConvert.SerializeObject(new Message
            {
                commandName = "appId",
                driverId = appHandler.AppDetails.Tags.AppId,
                isNotification = false
            }));
        }

        /// <summary>
        /// Asks the app for UnityEngine.Application.unityVersion. The reply is handled by the
        /// server, not here.
        /// </summary>
        public void VerifyIfGameEngineIsUnity(AppWebSocketHandler appHandler)
        {
            SendEngineProbe(appHandler, "getObjectComponentProperty", new JObject
            {
                ["component"] = "UnityEngine.Application",
                ["property"] = "unityVersion",
                ["assembly"] = "UnityEngine.CoreModule"
            });
        }

        public void VerifyIfGameEngineIsUnreal(AppWebSocketHandler appHandler)
        {
            SendEngineProbe(appHandler, "callComponentMethodForObject", new JObject
            {
                ["component"] = "KismetSystemLibrary",
                ["method"] = "GetEngineVersion",
                ["parameters"] = new JArray()
            });
        }

        // The probe carries the app's own id as driverId, so its answer reaches
        // AltServer.HandleEngineVerification and no driver.
        private static void SendEngineProbe(AppWebSocketHandler appHandler, string commandName, JObject command)
        {
            // The caller's JObject is filled in place. Each probe gets a fresh messageId, so two
            // probes to one app never share an id.
            command["messageId"] = UniqueNumberGenerator.GenerateUniqueId();
            command["commandName"] = commandName;
            command["driverId"] = appHandler.AppDetails.Tags.AppId;
            command["isNotification"] = false;
            // Formatting.None sends the JSON compact, on one line.
            appHandler.Send(command.ToString(Formatting.None));
        }

        public List<Tags> GetConnectedApps()
        {
            // Builds a new list on every call; the Tags objects in it are the handlers' own
            // instances.
            return _server._appWsHandlers.Values.Select(appHandler => appHandler.AppDetails.Tags).ToList();
        }

        public void SendUpdatedListToDesktop()
        {
            // Serialized once and sent identically to every desktop handler.
            string connectedApps = JsonConvert.SerializeObject(GetConnectedApps());
            // Iterates a copy, so a desktop handler added or removed during the loop doesn't
            // disturb the enumeration.
            foreach (var desktopHandler in _server._desktopWebSocketHandlers.ToArray())
            {
                SendIfOpen(desktopHandler, connectedApps);
            }
        }
    }
}
