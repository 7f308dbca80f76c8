/*
 * Why a connection ended; AltServerAborted comes first, so it is the default value.
 */
namespace AltTesterDesktop.Operations.Runtime
{
    public enum ConnectionLostReason
    {
        AltServerAborted,
        GameInBackground,
        Other,
        UserDisconnect,
        AltTesterDesktopDestroyed
    }
}
