using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ALNEVIO.RSProduction.Utils.Net
{
    public static class EthernetHelpers
    {
        /// <summary>
        /// The IPv4 addresses of the interfaces of that type that are up.
        /// </summary>
        public static string[] GetAllLocalIPv4(NetworkInterfaceType type)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.NetworkInterfaceType == type && x.OperationalStatus == OperationalStatus.Up)
                .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(x => x.Address.ToString())
                .ToArray();
        }
    }
}
