/*
 * Sends ADB and spacedesk commands to a desktop through the real-time sender, stores the spacedesk
 * package on disk and keeps device keys in the AdbDevices table. Almost every command goes through
 * Send, which targets the group named by the machine's physical address and puts the caller's user
 * id before the command's own arguments. The desktop's answers come back through NotifyUser, which
 * forwards them to the group named by the user id. The argument order of each call has to match
 * what the desktop's handler for that method expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Dapper;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.RealtimeInteraction.Notifications;
using Maw.Domain.Core.ViewModels.AdbViewModels;
using Maw.Infrastructure.Interfaces;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Services.Interfaces;
using Maw.Web.Data;

namespace Maw.Services
{
    /// <summary>
    /// ADB and spacedesk commands: each goes to the machine's desktop (its group) with the caller's user id first, and
    /// the desktop answers on api/ADB/notify-user-adb, passed on to the user's web clients as "NotifyUserAdb". The
    /// spacedesk package is kept in App_Data/Spacedesk (the uploaded one is the latest version), the devices' keys in
    /// table AdbDevices. The default configuration is made by the desktop from the server address and the device key,
    /// so no configuration file goes with it.
    /// </summary>
    public class AdbService : IAdbService
    {
        /// <summary>
        /// This is the client method name under which NotifyUser delivers answers to the user's
        /// group.
        /// </summary>
        public const string NotifyUserAdb = "NotifyUserAdb";

        private readonly IRealTimeSender _sender;
        private readonly ICurrentUserDataService _currentUser;
        private readonly IUnitOfWork _unitOfWork;

        public AdbService(IRealTimeSender sender, ICurrentUserDataService currentUser, IUnitOfWork unitOfWork)
        {
            _sender = sender;
            _currentUser = currentUser;
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// The folder lies under the application's base directory, so it isn't served from a URL of
        /// its own.
        /// </summary>
        public static string SpacedeskFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Spacedesk");

        /// <summary>
        /// There are two fixed names: the uploaded latest package and spacedesk.apk, which nothing
        /// here writes.
        /// </summary>
        private static string SpacedeskFile(bool isLatestVersion) => Path.Combine(SpacedeskFolder, isLatestVersion ? "spacedesk_latest.apk" : "spacedesk.apk");

        /// <summary>
        /// The physical address is both the target group and the argument, so the desktop can name
        /// itself in its answer.
        /// </summary>
        public void GetConnectedDevices(string physicalAddress) => Send(physicalAddress, SignalRApiConstants.AdbGetConnectedDevices, physicalAddress);

        public void EnableWirelessAccess(string physicalAddress, string device) => Send(physicalAddress, SignalRApiConstants.AdbEnableWirelessAccess, device);

        public void ConnectDevice(string physicalAddress, string ipAddress) => Send(physicalAddress, SignalRApiConstants.AdbConnectDevice, ipAddress);

        public void DisconnectDevice(string physicalAddress, string ipAddress) => Send(physicalAddress, SignalRApiConstants.AdbDisconnectDevice, ipAddress);

        /// <summary>
        /// Reconnecting carries the device key as a third argument after the user id and address.
        /// </summary>
        public void ReconnectDevice(string physicalAddress, string ipAddress, string deviceKey) => Send(physicalAddress, SignalRApiConstants.AdbReconnectDevice, ipAddress, deviceKey);

        public void RebootDevice(string physicalAddress, string ipAddress) => Send(physicalAddress, SignalRApiConstants.AdbRebootDevice, ipAddress);

        public void StopSpacedesk(string physicalAddress, string ipAddress) => Send(physicalAddress, SignalRApiConstants.AdbStopSpacedesk, ipAddress);

        public void StartSpacedesk(string physicalAddress, string ipAddress) => Send(physicalAddress, SignalRApiConstants.AdbStartSpacedesk, ipAddress);

        public void RestartSpacedesk(string physicalAddress, string ipAddress) => Send(physicalAddress, SignalRApiConstants.AdbRestartSpacedesk, ipAddress);

        /// <summary>
        /// The whole address list goes to the desktop as one argument, followed by the isDefault
        /// flag.
        /// </summary>
        public void UpdateSpacedesk(string physicalAddress, List<string> ipAddresses, bool isDefault) => Send(physicalAddress, SignalRApiConstants.AdbUpdateSpacedesk, ipAddresses, isDefault);

        /// <summary>Keeps the uploaded package as the latest version; false when no file came.</summary>
        public bool UploadSpacedeskFile()
        {
            // Only the first uploaded file is used, and an empty file counts as no file.
            var files = HttpContext.Current.Request.Files;
            if (files.Count == 0 || files[0].ContentLength == 0) return false;
            // Creating the folder does nothing when it already exists. SaveAs replaces any earlier
            // latest package.
            Directory.CreateDirectory(SpacedeskFolder);
            files[0].SaveAs(SpacedeskFile(true));
            return true;
        }

        public void UpdateSpacedeskConfiguration(string physicalAddress, string ipAddress, string configFile) =>
            Send(physicalAddress, SignalRApiConstants.AdbUpdateSpacedeskConfiguration, ipAddress, configFile);

        public void UpdateDefaultSpacedeskConfiguration(string physicalAddress, string ipAddress, string serverIp, Guid deviceKey) =>
            Send(physicalAddress, SignalRApiConstants.AdbUpdateDefaultSpacedeskConfiguration, ipAddress, serverIp, null, deviceKey);

        public void UpdateMultipleSpacedeskConfiguration(string physicalAddress, List<string> deviceIps, string serverIp, List<Guid> deviceKeys) =>
            Send(physicalAddress, SignalRApiConstants.AdbUpdateMultipleSpacedeskConfiguration, deviceIps, serverIp, null, deviceKeys);

        public void GetSpacedeskConfiguration(string physicalAddress, string ipAddress) => Send(physicalAddress, SignalRApiConstants.AdbGetSpacedeskConfiguration, ipAddress);

        public void GetLocalIpAddress(string physicalAddress) => Send(physicalAddress, SignalRApiConstants.AdbGetLocalIpAddress, physicalAddress);

        public void GetSpacedeskStatus(string physicalAddress, string ipAddress) => Send(physicalAddress, SignalRApiConstants.AdbGetSpacedeskStatus, ipAddress);

        public Stream DownloadSpacedeskFile(bool isLatestVersion)
        {
            string path = SpacedeskFile(isLatestVersion);
            // A missing package gives null rather than an exception, and the caller must dispose
            // the returned stream.
            return File.Exists(path) ? File.OpenRead(path) : null;
        }

        /// <summary>Asks every machine of the caller's company for its address, under the machine's title.</summary>
        public async Task GetConnectedClientsInfo()
        {
            string userId = _currentUser.UserId.Value;
            // The machines are asked one after another, each send awaited. The title goes with
            // each request so that answers can be told apart.
            foreach (var machine in await _unitOfWork.MachinesRepository.GetByCompanyAsync(_currentUser.CompanyId.Value))
                await _sender.SendToGroupsAsync(new[] { machine.PhysicalAddress }, SignalRApiConstants.AdbGetClientInfo, userId, machine.Title);
        }

        public void UpdateSpacedeskConfigurationForAllDevices(string physicalAddress, string serverIp, List<UpdateConfigurationDeviceViewModel> devices) =>
            Send(physicalAddress, SignalRApiConstants.AdbUpdateSpacedeskConfigurationForAllDevices, serverIp, null, devices);

        public void GetAllConnectedDevices(List<string> physicalAddresses)
        {
            // A null list sends nothing. Each address becomes its own GetConnectedDevices command.
            foreach (string physicalAddress in physicalAddresses ?? new List<string>()) GetConnectedDevices(physicalAddress);
        }

        public void CheckDeviceAvailable(string physicalAddress, string ipAddress) => Send(physicalAddress, SignalRApiConstants.AdbCheckDeviceAvailable, ipAddress);

        /// <summary>Forgets the device at the address (its key registration).</summary>
        public void RemoveDeviceFromList(string ipAddress, List<string> physicalAddresses)
        {
            using (var db = new ApplicationDbContext())
                db.Database.Connection.Execute("DELETE FROM \"AdbDevices\" WHERE \"IpAddress\" = @ipAddress", new { ipAddress });
        }

        /// <summary>Registers the device's key (a GUID) for its address; false for a key that is no GUID.</summary>
        public bool RegisterDeviceKey(string deviceKey, string ipAddress)
        {
            // The key must parse as a GUID and an address must be given. Otherwise nothing is
            // written and false is returned.
            if (!Guid.TryParse(deviceKey, out var key) || string.IsNullOrEmpty(ipAddress)) return false;
            using (var db = new ApplicationDbContext())
                db.Database.Connection.Execute(
                    "INSERT INTO \"AdbDevices\" (\"DeviceKey\", \"IpAddress\") VALUES (@key, @ipAddress) ON CONFLICT (\"DeviceKey\") DO UPDATE SET \"IpAddress\" = excluded.\"IpAddress\"",
                    new { key = key.ToString(), ipAddress });
            return true;
        }

        public void RemoveDeviceKeysDuplicates(string physicalAddress, List<string> deviceKeys) => Send(physicalAddress, SignalRApiConstants.AdbRemoveDeviceKeysDuplicates, deviceKeys);

        public void NotifyUser(AdbNotification notification)
        {
            // A notification without a user can't be routed, so it is refused with
            // ArgumentException.
            if (string.IsNullOrEmpty(notification?.UserId)) throw new ArgumentException("The notification has no user");
            // The send is started and not awaited, so the method returns before delivery finishes.
            _sender.SendToGroupsAsync(new[] { notification.UserId }, NotifyUserAdb, notification);
        }

        private void Send(string physicalAddress, string method, params object[] args)
        {
            _sender.SendToGroupsAsync(new[] { physicalAddress }, method, new object[] { _currentUser.UserId.Value }.Concat(args).ToArray());
        }
    }
}
