using System.Linq;
using System.Net.NetworkInformation;
using AldeLix.Walls.Constants;

namespace AldeLix.Walls.Helpers
{
    /// <summary>This machine's MAC address, the key the gateway knows it by.</summary>
    public static class PhysicalAddressHelper
    {
        /// <summary>
        /// The address of the first working network card that has one, as 12 upper-case hex digits
        /// without separators; cards that are up come first. Empty when no card has an address.
        /// </summary>
        public static string GetLocalPhysicalAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderBy(nic => nic.OperationalStatus == OperationalStatus.Up ? 0 : 1)
                .Select(nic => nic.GetPhysicalAddress().ToString().ToUpperInvariant())
                .FirstOrDefault(address => address.Length >= ValueConstants.MinimalMacAddressLengthFromSystem
                    && address.Any(c => c != '0')) ?? string.Empty;
        }
    }
}
