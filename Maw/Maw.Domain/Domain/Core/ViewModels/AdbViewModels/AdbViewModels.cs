/*
 * Holds the request bodies for device work: keys with IPs, one device's key and IP, a bulk
 * configuration update for a machine with its server IP, and removal of an IP from several
 * machines' lists.
 */
using System.Collections.Generic;

namespace Maw.Domain.Core.ViewModels.AdbViewModels
{
    /// <summary>Device keys and IPs, paired by position.</summary>
    public class DeviceKeysAndIP
    {
        public List<string> DeviceKeys { get; set; }

        public List<string> DeviceIPs { get; set; }
    }

    public class UpdateConfigurationDeviceViewModel
    {
        /// <summary>A Guid as text.</summary>
        public string DeviceKey { get; set; }

        public string IpAddress { get; set; }
    }

    public class UpdateConfigurationForAllDevicesViewModel
    {
        public string PhysicalAddress { get; set; }

        public string ServerIp { get; set; }

        /// <summary>
        /// Each entry pairs one device key with its IP.
        /// </summary>
        public List<UpdateConfigurationDeviceViewModel> Devices { get; set; }
    }

    public class RemoveDeviceFromListViewModel
    {
        public string IpAddress { get; set; }

        /// <summary>
        /// One IP goes with a list of machine addresses.
        /// </summary>
        public List<string> PhysicalAddresses { get; set; }
    }
}
