// Stand-in for the LicenceMe package's internet helper: asks the OS whether any network is up.
using System.Linq;
using System.Net.NetworkInformation;

namespace OPS.LicenceMe.Helper
{
    public static class InternetHelper
    {
        public static bool CheckForInternetConnection()
        {
            try
            {
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    return false;
                }
                return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            }
            catch (NetworkInformationException)
            {
                return false;
            }
        }
    }
}
