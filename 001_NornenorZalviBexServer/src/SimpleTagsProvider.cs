/*
 * Builds app and driver details from the query string of a WebSocket handshake, and checks whether
 * an app may serve a given tag list. Each Extract method reads one parameter and falls back to a
 * static default when the parameter is missing or empty. ExtractAppDetails and
 * ExtractDriverDetails combine these values into the details objects that the connection handlers
 * use. The two Check methods compare an app handler's details against a tag list the caller
 * supplies and return pass or fail without changing any state.
 */
using System;
using System.Linq;
using AltServerWebSocketSharp.Net.WebSockets;

namespace Nornenor.ZalviBex.Server
{
    public class SimpleTagsProvider : ITagsProvider<WebSocketContext>
    {
        /// <summary>
        /// Unlike the other defaults this is not unknown. Tags.IsMatchingTags skips only the
        /// unknown fields of its argument, so it still compares a defaulted name: an argument named
        /// __default__ matches only names that contain that text.
        /// </summary>
        public static string DefaultAppName = "__default__";
        /// <summary>
        /// These defaults are public and writable, so a change alters every later extraction in the
        /// process.
        /// </summary>
        public static string DefaultPlatform = "unknown";
        public static string DefaultPlatformVersion = "unknown";
        public static string DefaultDeviceInstanceId = "unknown";
        public static string DefaultAppId = "unknown";
        public static string DefaultDriverType = "unknown";

        public string ExtractAppName(WebSocketContext context)
        {
            string appName = context.QueryString.Get("appName");
            if (!string.IsNullOrEmpty(appName))
            {
                return appName;
            }
            return DefaultAppName;
        }

        public string ExtractPlatform(WebSocketContext context)
        {
            string platform = context.QueryString.Get("platform");
            if (!string.IsNullOrEmpty(platform))
            {
                return platform;
            }
            return DefaultPlatform;
        }

        public string ExtractPlatformVersion(WebSocketContext context)
        {
            string platformVersion = context.QueryString.Get("platformVersion");
            if (!string.IsNullOrEmpty(platformVersion))
            {
                return platformVersion;
            }
            return DefaultPlatformVersion;
        }

        public string ExtractDeviceInstanceId(WebSocketContext context)
        {
            string deviceInstanceId = context.QueryString.Get("deviceInstanceId");
            if (!string.IsNullOrEmpty(deviceInstanceId))
            {
                return deviceInstanceId;
            }
            return DefaultDeviceInstanceId;
        }

        public string ExtractAppId(WebSocketContext context)
        {
            string appId = context.QueryString.Get("appId");
            if (!string.IsNullOrEmpty(appId))
            {
                return appId;
            }
            return DefaultAppId;
        }

        public string ExtractDriverType(WebSocketContext context)
        {
            string driverType = context.QueryString.Get("driverType");
            if (!string.IsNullOrEmpty(driverType))
            {
                return driverType;
            }
            return DefaultDriverType;
        }

        /// <summary>
        /// Splits on ^: a^b^c gives three tags, a value with no ^ gives one, and a missing or empty
        /// parameter gives an empty array rather than null.
        /// </summary>
        public string[] ExtractCapabilityTags(WebSocketContext context)
        {
            var capabilityTags = context.QueryString.Get("capabilityTags");
            if (!string.IsNullOrEmpty(capabilityTags))
            {
                return capabilityTags.Split('^');
            }
            return new string[] { };
        }

        /// <summary>
        /// The app is marked unoccupied with an unknown engine; no engine is read from the query.
        /// </summary>
        public AppDetails ExtractAppDetails(WebSocketContext context)
        {
            string appName = ExtractAppName(context);
            string platform = ExtractPlatform(context);
            string platformVersion = ExtractPlatformVersion(context);
            string deviceInstanceId = ExtractDeviceInstanceId(context);
            string appId = ExtractAppId(context);
            string[] capabilityTags = ExtractCapabilityTags(context);
            return new AppDetails(appName, platform, platformVersion, deviceInstanceId, appId, capabilityTags, false, GameEngine.UNKNOWN);
        }

        /// <summary>
        /// Each call builds a new DriverDetails, and so a new DriverId, even for the same context.
        /// </summary>
        public DriverDetails ExtractDriverDetails(WebSocketContext context)
        {
            string appName = ExtractAppName(context);
            string platform = ExtractPlatform(context);
            string platformVersion = ExtractPlatformVersion(context);
            string deviceInstanceId = ExtractDeviceInstanceId(context);
            string appId = ExtractAppId(context);
            string driverType = ExtractDriverType(context);
            return new DriverDetails(appName, platform, platformVersion, deviceInstanceId, appId, driverType);
        }

        /// <summary>
        /// Passes when every app capability tag is in capabilityTags; the app's tags must not be
        /// null. The count check only cuts work short, but it also rejects repeated app tags, such
        /// as a,a against a. Examples: app x,y against y,x,z passes; app x,w against x,z fails on
        /// w.
        /// </summary>
        public bool CheckCapabilityTagsConditions(AppWebSocketHandler appWebSocketHandler, string[] capabilityTags)
        {
            if (appWebSocketHandler.AppDetails.CapabilityTags.Count() > capabilityTags.Count())
            {
                return false;
            }

            foreach (string appTag in appWebSocketHandler.AppDetails.CapabilityTags)
            {
                if (!capabilityTags.Contains(appTag))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Restricts only an app whose Platform or PlatformVersion exactly matches the
        /// case-sensitive literals below. Such an app passes only when tags holds the matching
        /// literal tag; every other app passes.
        /// </summary>
        public bool CheckPlatformConditions(AppWebSocketHandler handler, string[] tags)
        {
            string platform = handler.AppDetails.Tags.Platform;
            string platformVersion = handler.AppDetails.Tags.PlatformVersion;

            bool isSwitchRequest = platform.Equals("Switch") || platformVersion.Equals("Nintendo Switch");
            bool acceptSwitchRequest = tags.Contains("NINTENDO");

            return !isSwitchRequest || acceptSwitchRequest;
        }
    }
}
