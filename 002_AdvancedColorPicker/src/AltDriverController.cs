using AltTester.AltTesterSDK.Driver.Communication;
using AltTesterDesktop.Operations.Runtime;

/// <summary>
/// The desktop's own driver connection to the selected app, made through the server's driver
/// endpoint with the driver type "Desktop".
/// </summary>
public class AltDriverController
{
    private const int CONNECT_TIMEOUT_SECONDS = 5;
    private GetConnectedAppDriver driver;
    private bool isConnected;

    /// <summary>
    /// Returns once the server has registered the driver; throws ConnectionException with the
    /// server's reason when it refuses, and ConnectionTimeoutException on timeout.
    /// </summary>
    public void Connect(string host, int port, string appName, string appId, bool secure)
    {
        var newDriver = new GetConnectedAppDriver("/altws");
        newDriver.OnCloseEvent += (sender, e) =>
        {
            // A close that Stop did not ask for means the server ended the connection.
            if (driver == newDriver && isConnected)
            {
                isConnected = false;
                UiEvents.Instance.OnConnectionLost(ConnectionLostReason.AltServerAborted);
            }
        };
        newDriver.Connect(host, port, CONNECT_TIMEOUT_SECONDS, appName, "unknown", "unknown", "unknown", appId, "Desktop", secure);
        driver = newDriver;
        isConnected = true;
    }

    public void Stop(ConnectionLostReason reason)
    {
        bool wasConnected = isConnected;
        isConnected = false;
        if (driver != null && driver.IsAlive)
        {
            driver.Close();
        }
        if (wasConnected)
        {
            UiEvents.Instance.OnConnectionLost(reason);
        }
    }
}
