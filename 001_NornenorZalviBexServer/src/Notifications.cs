/*
 * Holds the two string names used for driver-connected and driver-disconnected notifications.
 */
namespace Nornenor.ZalviBex.Server
{
    public class Notifications
    {
        public static readonly string DriverConnected = "DriverConnectedNotification";
        public static readonly string DriverDisconnected = "DriverDisconnectedNotification";
    }
}
