/*
 * Wraps an AltServer and reads and updates its handler registries: apps, live-update apps, per-app
 * driver lists, connected driver ids and desktop connections. Drivers are matched to apps by tags,
 * and a test driver skips apps already marked occupied. Marking an app occupied sets both its
 * regular and its live-update handler, while freeing is done per connection. Engine probes are
 * built as raw JSON commands that carry the app's own id as driver id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nornenor.ZalviBex.Server
{
    /// <summary>
    /// Lookups and messages over the server's registered apps and drivers.
    /// </summary>
    public class WebSockerHandlerLocal
    {
        /// <summary>
        /// Every lookup reads the server's collections directly, so changes made here show in the
        /// server's own state.
        /// </summary>
        private readonly AltServer _server;

        public WebSockerHandlerLocal(AltServer server)
        {
            _server = server;
        }

        public AppWebSocketHandler GetAppHandler(string appId)
        {
            // A null id and an unregistered id both give null.
            return appId != null && _server._appWsHandlers.TryGetValue(appId, out var handler) ? handler : null;
        }

        public LiveUpdateAppWebSocketHandler GetLiveUpdateAppHandler(string appId)
        {
            return appId != null && _server._liveUpdateAppWsHandlers.TryGetValue(appId, out var handler) ? handler : null;
        }

        /// <summary>
        /// The live list of the app's drivers, created on first use; null for a null app id.
        /// </summary>
        public List<DriverWebSocketHandler> GetDriverHandlers(string appId)
        {
            // GetOrAdd registers an empty list for an id not seen before, so even a count query
            // adds an entry.
            return appId == null ? null : _server._driverWsHandlers.GetOrAdd(appId, id => new List<DriverWebSocketHandler>());
        }

        public List<LiveUpdateDriverWebSocketHandler> GetLiveUpdateDriverHandlers(string appId)
        {
            return appId == null ? null : _server._liveUpdateDriverWsHandlers.GetOrAdd(appId, id => new List<LiveUpdateDriverWebSocketHandler>());
        }

        /// <summary>
        /// Goes through GetDriverHandlers, so it also creates the empty list; a null id gives 0.
        /// </summary>
        public int GetDriverHandlersCount(string appId) => GetDriverHandlers(appId)?.Count ?? 0;

        public int GetLiveUpdateDriverHandlersCount(string appId) => GetLiveUpdateDriverHandlers(appId)?.Count ?? 0;

        /// <summary>
        /// ToList copies the keys, so the caller gets a snapshot that later registrations don't
        /// change.
        /// </summary>
        public List<string> GetAppWebSocketHandlersAppIds() => _server._appWsHandlers.Keys.ToList();

        public List<string> GetLiveUpdateAppWebSocketHandlersAppIds() => _server._liveUpdateAppWsHandlers.Keys.ToList();

        /// <summary>
        /// Desktop and MCP drivers share an app; every other driver type occupies it.
        /// </summary>
        public static bool IsTestDriver(string driverType)
        {
            // Only the text before the first underscore counts, compared in lower case:
            // 'Desktop_2' and 'MCP' are not test drivers, 'python_3' is.
            string type = driverType.Split('_')[0].ToLowerInvariant();
            return !type.Equals("desktop") && !type.Equals("mcp");
        }

        public string GetMatchingAppCommunication(DriverWebSocketHandler driverHandler) => GetMatchingApp(_server._appWsHandlers.Values, driverHandler);

        public string GetMatchingAppLiveUpdate(LiveUpdateDriverWebSocketHandler driverHandler) => GetMatchingApp(_server._liveUpdateAppWsHandlers.Values, driverHandler);

        private static string GetMatchingApp(IEnumerable<AppWebSocketHandler> apps, DriverWebSocketHandler driverHandler)
        {
            // A python driver skips an occupied app that matches its tags, while a desktop driver
            // can still take it. The first match in enumeration order wins, and null means no app
            // matched.
            bool isTestDriver = IsTestDriver(driverHandler.DriverDetails.DriverType);
            return apps.FirstOrDefault(app => app.AppDetails.Tags.IsMatchingTags(driverHandler.DriverDetails.Tags) && !(isTestDriver && app.AppDetails.IsOccupied))?.AppDetails.Tags.AppId;
        }

        public void SetAppOccupied(string appId)
        {
            SetOccupied(GetAppHandler(appId), true);
            SetOccupied(GetLiveUpdateAppHandler(appId), true);
        }

        public void SetAppFree(string appId) => SetOccupied(GetAppHandler(appId), false);

        public void SetLiveUpdateAppFree(string appId) => SetOccupied(GetLiveUpdateAppHandler(appId), false);

        private static void SetOccupied(AppWebSocketHandler appHandler, bool isOccupied)
        {
            // An unknown app id gives a null handler and is ignored.
            if (appHandler != null)
            {
                appHandler.AppDetails.IsOccupied = isOccupied;
            }
        }

        public void RemoveDriverConected(string driverId)
        {
            // Locks on the id collection itself, so the removal is serialized only with code that
            // takes the same lock.
            lock (_server._connectedDriversIDs)
            {
                _server._connectedDriversIDs.Remove(driverId);
            }
        }

        /// <summary>
        /// Sends to the app the driver is on: the live-update app for a live-update driver.
        /// </summary>
        public void SendMessageToApp(DriverWebSocketHandler driverHandler, Message message)
        {
            string appId = driverHandler.DriverDetails.AppIdToWhichIsConnected;
            // A live-update driver is routed to the live-update app with the same id, and any
            // other driver to the regular app.
            AppWebSocketHandler appHandler = driverHandler is LiveUpdateDriverWebSocketHandler ? GetLiveUpdateAppHandler(appId) : GetAppHandler(appId);
            try
            {
                // An app id with no handler sends nothing.
                appHandler?.Send(message.ToJson());
            }
            catch (InvalidOperationException)
            {
                // A send to a closed app throws InvalidOperationException, which is logged here
                // and not rethrown.
                AltServer.Logger("App " + appId + " was closed before we could send the message");
            }
        }

        public void NotifyAppThatDriverConnected(DriverWebSocketHandler driverHandler)
        {
            SendMessageToApp(driverHandler, new Message { commandName = Notifications.DriverConnected, driverId = driverHandler.DriverDetails.DriverId, isNotification = true });
        }

        public void SendAppIdToApp(AppWebSocketHandler appHandler)
        {
            // The app learns the id the server gave it through a notification.
            appHandler.Send(JsonConvert.SerializeObject(new CommandResponse { commandName = "appId", data = appHandler.AppDetails.Tags.AppId, isNotification = true }));
        }

        /// <summary>
        /// Asks for a property only Unity has; the answer goes to AltServer.HandleEngineVerification.
        /// </summary>
        public void VerifyIfGameEngineIsUnity(AppWebSocketHandler appHandler)
        {
            SendEngineProbe(appHandler, new { commandName = "getObjectComponentProperty", component = "UnityEngine.Application", property = "unityVersion", assembly = "UnityEngine.CoreModule", maxDepth = 1 });
        }

        public void VerifyIfGameEngineIsUnreal(AppWebSocketHandler appHandler)
        {
            SendEngineProbe(appHandler, new { commandName = "callComponentMethodForObject", component = "KismetSystemLibrary", method = "GetEngineVersion", parameters = new string[0], typeOfParameters = new string[0], assembly = "" });
        }

        private static void SendEngineProbe(AppWebSocketHandler appHandler, object command)
        {
            JObject message = JObject.FromObject(command);
            // Each probe gets a new message id, and the app's own id fills driverId.
            message["messageId"] = UniqueNumberGenerator.GenerateUniqueId();
            message["driverId"] = appHandler.AppDetails.Tags.AppId;
            message["isNotification"] = false;
            appHandler.Send(message.ToString(Formatting.None));
        }

        /// <summary>
        /// Tags of the connected apps, with live-update apps that have no regular connection marked as older.
        /// </summary>
        public List<Tags> GetConnectedApps()
        {
            List<Tags> apps = _server._appWsHandlers.Values.Select(app => app.AppDetails.Tags).ToList();
            // Only live-update apps whose id starts with 'Old' are added; the flag is set on the
            // handler's own Tags object, so it stays set after this call.
            foreach (LiveUpdateAppWebSocketHandler app in _server._liveUpdateAppWsHandlers.Values.Where(app => app.AppDetails.Tags.AppId.StartsWith("Old")))
            {
                app.AppDetails.Tags.OlderVersion = true;
                apps.Add(app.AppDetails.Tags);
            }
            return apps;
        }

        public void SendUpdatedListToDesktop()
        {
            string list = JsonConvert.SerializeObject(GetConnectedApps());
            // The list is serialized once and the same text is sent to each desktop; ToList takes
            // a snapshot of the handlers before sending.
            foreach (DesktopWebSocketHandler desktopHandler in _server._desktopWebSocketHandlers.ToList())
            {
                desktopHandler.Send(list);
            }
        }
    }
}
