/*
 * Exposes each ADB and Spacedesk operation as a static async entry point. Each one runs the
 * matching AdbService call on a thread-pool task and reports the outcome to the requesting user
 * through WallsServerInteractionManager. Every method follows one pattern: call the service, turn
 * a failing status into an exception where the service returns one, and send an AdbNotification
 * whose Sender is that operation's SignalR constant. Success sends a payload with a null Error,
 * while a caught exception sends a null Message with the exception text as Error. The batch
 * methods walk several devices with a pause between them, and they differ in whether one failure
 * ends the walk.
 */
using AldeLix.Constants;
using AldeLix.Services.Adb;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.RealtimeInteraction.Notifications;
using Maw.Domain.Core.ViewModels.AdbViewModels;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Ionic.Zip;
using System.IO;
using Microsoft.Win32;

namespace AldeLix.Walls.Managers
{
    public static class AdbSignalRInteractionManager
    {
        #region PrivateMethods

        /// <summary>
        /// Packs the values into an AdbNotification and awaits its delivery. physicalAddress
        /// defaults to an empty string, and only the connected-devices reply and its error pass a
        /// real one.
        /// </summary>
        private static async Task SendNotification(string userId, string sender, object message, string error, string physicalAddress = "")
        {
            await WallsServerInteractionManager.SendAdbNotificationAsync(new AdbNotification()
            {
                UserId = userId,
                Sender = sender,
                Message = message,
                Error = error,
                PhysicalAddress = physicalAddress
            });
        }

        #endregion

        #region PublicMethods

        public static async Task AdbGetConnectedDevices(string userId, string physicalAddress)
        {
            // Task.Run moves the synchronous AdbService call off the caller's thread. The outer
            // await means the returned task completes only after the notification has been sent.
            await Task.Run(async () =>
            {
                try
                {
                    var result = AdbService.GetConnectedDevices();
                    await SendNotification(userId, SignalRApiConstants.AdbGetConnectedDevices, result, null, physicalAddress);
                }
                catch (Exception ex)
                {
                    // Unlike the error paths of the other methods, this failure notification still
                    // carries the physical address.
                    await SendNotification(userId, SignalRApiConstants.AdbGetConnectedDevices, null, ex.Message, physicalAddress);
                }
            });
        }

        public static async Task AdbEnableWirelessAccess(string userId, string device)
        {
            await Task.Run(async () =>
            {
                try
                {
                    var result = AdbService.EnableWirelessAccess(device);
                    // EnableWirelessAccess signals success only with 0. Any other code is turned
                    // into an exception, so the single catch below sends the error notification.
                    if (result != 0)
                    {
                        throw new Exception("Invalid command");
                    }

                    // The success payload is the literal "Success" and carries no physical
                    // address.
                    await SendNotification(userId, SignalRApiConstants.AdbEnableWirelessAccess, "Success", null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbEnableWirelessAccess, null, ex.Message);
                }
            });
        }

        public static async Task AdbConnectDevice(string userId, string ipadress)
        {
            await Task.Run(async () =>
            {
                try
                {
                    var result = AdbService.ConnectDevice(ipadress);
                    // Only Connected and AlreadyConnected count as success, and each sends its own
                    // message text.
                    switch (result)
                    {
                        case ConnectAdbStatus.Connected:
                            await SendNotification(userId, SignalRApiConstants.AdbConnectDevice, "The device was successfully connected", null);
                            break;
                        case ConnectAdbStatus.AlreadyConnected:
                            await SendNotification(userId, SignalRApiConstants.AdbConnectDevice, "Device already connected", null);
                            break;
                        case ConnectAdbStatus.InvalidCommand:
                        // InvalidCommand and any status not listed fall through to default and
                        // raise the same exception.
                        default:
                            throw new Exception("Invalid command");
                    }
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbConnectDevice, null, ex.Message);
                }
            });
        }

        public static async Task AdbDisconnectDevice(string userId, string ipadress)
        {
            await Task.Run(async () =>
            {
                try
                {
                    var value = AdbService.DisconnectDevice(ipadress);

                    // As with wireless access, 0 is the only success code.
                    if (value != 0)
                    {
                        throw new Exception("Invalid command");
                    }

                    await SendNotification(userId, SignalRApiConstants.AdbDisconnectDevice, "Success", null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbDisconnectDevice, null, ex.Message);
                }
            });
        }

        public static async Task AdbRemoveDeviceKeysDuplicates(string userId, List<string> deviceKeys)
        {
            await Task.Run(async () =>
            {
                try
                {
                    // The service returns no status here, so success is reported whenever the call
                    // does not throw.
                    AdbService.AdbRemoveDeviceKeysDuplicates(deviceKeys);
                    await SendNotification(userId, SignalRApiConstants.AdbRemoveDeviceKeysDuplicates, "Success", null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbRemoveDeviceKeysDuplicates, null, ex.Message);
                }
            });
        }

        public static async Task AdbStartSpacedesk(string userId, string ipadress)
        {
            await Task.Run(async () =>
            {
                try
                {
                    // Start, stop and restart share the same rule: any code other than 0 is
                    // reported as "Invalid command".
                    var value = AdbService.StartSpacedesk(ipadress);

                    if (value != 0)
                    {
                        throw new Exception("Invalid command");
                    }

                    await SendNotification(userId, SignalRApiConstants.AdbStartSpacedesk, "Success", null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbStartSpacedesk, null, ex.Message);
                }
            });
        }

        public static async Task AdbStopSpacedesk(string userId, string ipadress)
        {
            await Task.Run(async () =>
            {
                try
                {
                    var value = AdbService.StopSpacedesk(ipadress);

                    if (value != 0)
                    {
                        throw new Exception("Invalid command");
                    }

                    await SendNotification(userId, SignalRApiConstants.AdbStopSpacedesk, "Success", null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbStopSpacedesk, null, ex.Message);
                }
            });
        }

        public static async Task AdbRestartSpacedesk(string userId, string ipadress)
        {
            await Task.Run(async () =>
            {
                try
                {
                    var value = AdbService.RestartSpacedesk(ipadress);

                    if (value != 0)
                    {
                        throw new Exception("Invalid command");
                    }

                    await SendNotification(userId, SignalRApiConstants.AdbRestartSpacedesk, "Success", null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbRestartSpacedesk, null, ex.Message);
                }
            });
        }

        public static async Task AdbRebootDevice(string userId, string ipadress)
        {
            await Task.Run(async () =>
            {
                try
                {
                    var value = AdbService.RebootDevice(ipadress);

                    // Unlike the other commands, a reboot counts as successful only when
                    // RebootDevice returns -1. A return of 0, or any other value, is reported as
                    // "Invalid command".
                    if (value != -1)
                    {
                        throw new Exception("Invalid command");
                    }

                    await SendNotification(userId, SignalRApiConstants.AdbRebootDevice, "Success", null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbRebootDevice, null, ex.Message);
                }
            });
        }

        public static async Task AdbReconnectDevice(string userId, string ipadress, string deviceKey)
        {
            await Task.Run(async () =>
            {
                try
                {
                    var value = AdbService.ReconnectDevice(ipadress, deviceKey);
                    // ReconnectDevice returns a bool, and false is turned into the same error as a
                    // bad status code.
                    if (!value)
                    {
                        throw new Exception("Invalid command");
                    }

                    await SendNotification(userId, SignalRApiConstants.AdbReconnectDevice, "Success", null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbReconnectDevice, null, ex.Message);
                }
            });
        }

        public static async Task AdbUpdateSpacedesk(string userId, List<string> ipaddresses, bool isDefault)
        {
            await Task.Run(async () =>
            {
                try
                {
                    // The Spacedesk file is downloaded once, before any device is touched. If the
                    // download fails, no device is updated and only the error is sent.
                    var result = await AdbService.DownloadSpacedeskFileFromServer(isDefault);
                    if (!result)
                    {
                        throw new Exception("File was not downloaded");
                    }

                    // Devices are updated in list order, and the first false result or exception
                    // ends the loop. For example, with three addresses and a failure on the
                    // second, the user receives a success carrying the first address, then one
                    // error, and the third device is never tried.
                    foreach (var ipaddress in ipaddresses)
                    {
                        var value = await AdbService.UpdateSpacedesk(ipaddress);
                        if (!value)
                        {
                            throw new Exception("Invalid command");
                        }

                        await SendNotification(userId, SignalRApiConstants.AdbUpdateSpacedesk, ipaddress, null);
                        // A one-second pause follows each successful device before the next one
                        // starts.
                        await Task.Delay(1000);
                    }

                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbUpdateSpacedesk, null, ex.Message);
                }
            });
        }

        public static async Task AdbGetSpacedeskConfiguration(string userId, string ipadress)
        {
            await Task.Run(async () =>
            {
                try
                {
                    var result = AdbService.GetSpacedeskConfiguration(ipadress);
                    // The configuration is wrapped in an anonymous object under the name config
                    // rather than sent bare.
                    await SendNotification(userId, SignalRApiConstants.AdbGetSpacedeskConfiguration, new { config = result }, null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbGetSpacedeskConfiguration, null, ex.Message);
                }
            });
        }

        public static async Task AdbUpdateSpacedeskConfiguration(string userId, string ipadress, string configFile)
        {
            await Task.Run(async () =>
            {
                try
                {
                    var value = AdbService.UpdateSpacedeskConfiguration(ipadress, configFile);
                    // Here only -1 means failure, and 0 or any other value counts as success. This
                    // is a looser rule than the 0-only checks used by the start and stop commands.
                    if (value == -1)
                    {
                        throw new Exception("Invalid command");
                    }

                    await SendNotification(userId, SignalRApiConstants.AdbUpdateSpacedeskConfiguration, "Success", null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbUpdateSpacedeskConfiguration, null, ex.Message);
                }
            });
        }

        public static async Task AdbUpdateDefaultSpacedeskConfiguration(string userId, string ipadress, string serverIp, string configFile, Guid deviceKey)
        {
            await Task.Run(async () =>
            {
                try
                {
                    var value = AdbService.UpdateDefaultSpacedeskConfiguration(ipadress, serverIp, configFile, deviceKey);
                    if (value == -1)
                    {
                        throw new Exception("Invalid command");
                    }

                    // The success payload is the device address, the same shape the multi-device
                    // method sends under this sender constant.
                    await SendNotification(userId, SignalRApiConstants.AdbUpdateDefaultSpacedeskConfiguration, new { ip = ipadress }, null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbUpdateDefaultSpacedeskConfiguration, null, ex.Message);
                }
            });
        }

        public static async Task AdbUpdateMultipleSpacedeskConfiguration(string userId, List<string> devicesIp, string serverIp, string configFile, List<Guid> deviceKeys)
        {
            await Task.Run(async () =>
            {
                // Each device is handled in its own try, so a failure sends an error notification
                // and the loop moves on. The two-second delay runs after either outcome.
                foreach (var device in devicesIp)
                {
                    try
                    {
                        // The key is looked up by the address's position in devicesIp. IndexOf
                        // returns the first match, so a repeated address always takes the key of
                        // its first occurrence. If deviceKeys is shorter than devicesIp, the
                        // lookup throws inside the try and is reported as that device's error.
                        var value = AdbService.UpdateDefaultSpacedeskConfiguration(device, serverIp, configFile, deviceKeys[devicesIp.IndexOf(device)]);
                        if (value == -1)
                        {
                            throw new Exception("Invalid command");
                        }

                        await SendNotification(userId, SignalRApiConstants.AdbUpdateDefaultSpacedeskConfiguration, new { ip = device }, null);
                    }
                    catch (Exception ex)
                    {
                        // The error notification carries only the message, not the device address.
                        await SendNotification(userId, SignalRApiConstants.AdbUpdateDefaultSpacedeskConfiguration, null, ex.Message);
                    }

                    await Task.Delay(2000);
                }
            });
        }

        public static async Task AdbUpdateSpacedeskConfigurationForAllDevices(string userId, string serverIp, string configFile, List<UpdateConfigurationDeviceViewModel> devices)
        {
            await Task.Run(async () =>
            {
                try
                {
                    // Results are keyed by IP address and sent once after the loop as a single map
                    // of address to true or false. Add throws on a repeated IpAddress, and the
                    // outer catch then sends one error notification with no results.
                    var results = new Dictionary<string, bool>();
                    foreach (var device in devices)
                    {
                        // A DeviceKey that Guid.Parse rejects, whether null or malformed, is
                        // silently ignored, and Guid.Empty is passed to the service instead.
                        var deviceKey = Guid.Empty;
                        try
                        {
                            deviceKey = Guid.Parse(device.DeviceKey);
                        }
                        catch
                        {
                        }

                        var value = AdbService.UpdateDefaultSpacedeskConfiguration(device.IpAddress, serverIp, configFile, deviceKey);
                        // A return of -1 marks the device false, and any other value marks it
                        // true. An exception from the service, unlike a -1 return, aborts the
                        // whole loop through the outer catch.
                        if (value == -1)
                        {
                            results.Add(device.IpAddress, false);
                        }
                        else
                        {
                            results.Add(device.IpAddress, true);
                        }
                    }

                    await SendNotification(userId, SignalRApiConstants.AdbUpdateSpacedeskConfigurationForAllDevices, new { result = results }, null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbUpdateSpacedeskConfigurationForAllDevices, null, ex.Message);
                }
            });
        }

        public static async Task AdbGetSpacedeskStatus(string userId, string ipadress)
        {
            await Task.Run(async () =>
            {
                try
                {
                    var result = AdbService.GetSpacedeskStatus(ipadress);
                    // The status is wrapped under the name config, the same shape as the
                    // configuration reply.
                    await SendNotification(userId, SignalRApiConstants.AdbGetSpacedeskStatus, new { config = result }, null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbGetSpacedeskStatus, null, ex.Message);
                }
            });
        }

        public static async Task AdbGetLocalIpAddress(string userId, string physicalAddress)
        {
            await Task.Run(async () =>
            {
                try
                {
                    var result = AdbService.GetLocalIpAddress();
                    // The caller's physical address is echoed beside the IP in the success
                    // payload, but the error path omits it.
                    await SendNotification(userId, SignalRApiConstants.AdbGetLocalIpAddress, new { ip = result, physicaladdress = physicalAddress }, null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbGetLocalIpAddress, null, ex.Message);
                }
            });
        }

        public static async Task AdbGetClientInfo(string userId, string machineTitle)
        {
            await Task.Run(async () =>
            {
                try
                {
                    // This is the same lookup as AdbGetLocalIpAddress, paired with the
                    // caller-supplied machine title instead of a physical address.
                    var result = AdbService.GetLocalIpAddress();
                    await SendNotification(userId, SignalRApiConstants.AdbGetClientInfo, new { title = machineTitle, ip = result }, null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbGetClientInfo, null, ex.Message);
                }
            });
        }

        public static async Task AdbCheckDeviceAvailable(string userId, string ipadress)
        {
            await Task.Run(async () =>
            {
                try
                {
                    var result = AdbService.PingDevice(ipadress);
                    // The pinged address is echoed beside the result, so the reply names the
                    // device it concerns.
                    await SendNotification(userId, SignalRApiConstants.AdbCheckDeviceAvailable, new { ip = ipadress, available = result }, null);
                }
                catch (Exception ex)
                {
                    await SendNotification(userId, SignalRApiConstants.AdbCheckDeviceAvailable, null, ex.Message);
                }
            });
        }

        #endregion
    }
}
