/*
 * Declares commands that manage a machine's devices reached through ADB and their spacedesk
 * installs: listing, connecting, rebooting and checking devices, starting, stopping, updating and
 * configuring spacedesk, and handling device keys. Almost every command names the machine by its
 * physical address and the device by its IP. Besides the fire-and-forget commands, it uploads the
 * spacedesk package with a bool result, downloads it as a stream, registers device keys, gathers
 * client information as a task, and sends notifications to the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Maw.Domain.Core.RealtimeInteraction.Notifications;
using Maw.Domain.Core.ViewModels.AdbViewModels;

namespace Maw.Services.Interfaces
{
    /// <summary>
    /// ADB and spacedesk commands for the devices of a machine. The void commands are only sent;
    /// their results come back later as an AdbNotification.
    /// </summary>
    public interface IAdbService
    {
        void GetConnectedDevices(string physicalAddress);
        void EnableWirelessAccess(string physicalAddress, string device);
        void ConnectDevice(string physicalAddress, string ipAddress);
        void DisconnectDevice(string physicalAddress, string ipAddress);
        void ReconnectDevice(string physicalAddress, string ipAddress, string deviceKey);
        void RebootDevice(string physicalAddress, string ipAddress);
        void StopSpacedesk(string physicalAddress, string ipAddress);
        void StartSpacedesk(string physicalAddress, string ipAddress);
        void RestartSpacedesk(string physicalAddress, string ipAddress);
        /// <summary>
        /// Takes a list of IPs and an isDefault flag instead of a single IP.
        /// </summary>
        void UpdateSpacedesk(string physicalAddress, List<string> ipAddresses, bool isDefault);
        bool UploadSpacedeskFile();
        void UpdateSpacedeskConfiguration(string physicalAddress, string ipAddress, string configFile);
        /// <summary>
        /// Here the device key arrives as a Guid, while the other members take keys as strings.
        /// </summary>
        void UpdateDefaultSpacedeskConfiguration(string physicalAddress, string ipAddress, string serverIp, Guid deviceKey);
        /// <summary>
        /// Takes the device IPs and the device keys as two separate lists.
        /// </summary>
        void UpdateMultipleSpacedeskConfiguration(string physicalAddress, List<string> deviceIps, string serverIp, List<Guid> deviceKeys);
        void GetSpacedeskConfiguration(string physicalAddress, string ipAddress);
        void GetLocalIpAddress(string physicalAddress);
        void GetSpacedeskStatus(string physicalAddress, string ipAddress);
        /// <summary>The spacedesk package, or null when there is none.</summary>
        Stream DownloadSpacedeskFile(bool isLatestVersion);
        Task GetConnectedClientsInfo();
        /// <summary>
        /// Takes one server IP for the machine and a key and IP for each device, as
        /// UpdateConfigurationForAllDevicesViewModel carries them.
        /// </summary>
        void UpdateSpacedeskConfigurationForAllDevices(string physicalAddress, string serverIp, List<UpdateConfigurationDeviceViewModel> devices);
        /// <summary>
        /// Works across several machines at once, as RemoveDeviceFromList does.
        /// </summary>
        void GetAllConnectedDevices(List<string> physicalAddresses);
        void CheckDeviceAvailable(string physicalAddress, string ipAddress);
        void RemoveDeviceFromList(string ipAddress, List<string> physicalAddresses);
        /// <summary>
        /// Returns its bool result at once instead of through a later notification.
        /// </summary>
        bool RegisterDeviceKey(string deviceKey, string ipAddress);
        /// <summary>
        /// Works on one machine and a list of keys, with no IP.
        /// </summary>
        void RemoveDeviceKeysDuplicates(string physicalAddress, List<string> deviceKeys);
        void NotifyUser(AdbNotification notification);
    }
}
