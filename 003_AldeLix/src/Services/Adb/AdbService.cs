using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using AldeLix.Constants;
using AldeLix.Walls.Managers;
using log4net;
using Newtonsoft.Json.Linq;

namespace AldeLix.Services.Adb
{
    public enum ConnectAdbStatus
    {
        Connected,
        AlreadyConnected,
        InvalidCommand
    }

    /// <summary>
    /// Android devices of spacedesk walls, driven through the adb program: wireless access,
    /// connection, the spacedesk viewer (start, stop, install, configuration), reboot.
    /// Devices on the network are addressed as "ip:5555".
    /// </summary>
    public static class AdbService
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(AdbService));

        public class AdbResult
        {
            public int ExitCode { get; set; }
            public string Output { get; set; }
        }

        /// <summary>Runs adb with the arguments and waits for it; exit code -1 when adb cannot be started.</summary>
        public static AdbResult RunAdb(string arguments, int timeoutMilliseconds = 60000)
        {
            try
            {
                var startInfo = new ProcessStartInfo(AdbConstants.AdbFileName, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(startInfo))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    var output = process.StandardOutput.ReadToEnd();
                    if (!process.WaitForExit(timeoutMilliseconds))
                    {
                        process.Kill();
                        return new AdbResult { ExitCode = -1, Output = output };
                    }
                    return new AdbResult { ExitCode = process.ExitCode, Output = (output + error.Result).Trim() };
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"adb {arguments} could not run", ex);
                return new AdbResult { ExitCode = -1, Output = ex.Message };
            }
        }

        private static string Address(string ip) => ip.Contains(":") ? ip : $"{ip}:{AdbConstants.AdbTcpPort}";

        private static AdbResult OnDevice(string ip, string arguments) => RunAdb($"-s {Address(ip)} {arguments}");

        /// <summary>The devices adb knows, with their state ("device", "offline", "unauthorized") and model.</summary>
        public static object GetConnectedDevices()
        {
            var result = RunAdb("devices -l");
            if (result.ExitCode != 0) throw new InvalidOperationException(result.Output);
            return result.Output.Split('\n').Skip(1)
                .Select(line => line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(parts => parts.Length >= 2)
                .Select(parts => new
                {
                    Device = parts[0],
                    State = parts[1],
                    Model = parts.Skip(2).FirstOrDefault(p => p.StartsWith("model:"))?.Substring("model:".Length)
                }).ToList();
        }

        /// <summary>Lets a USB-attached device accept adb over the network; 0 when done.</summary>
        public static int EnableWirelessAccess(string device)
        {
            return RunAdb($"-s {device} tcpip {AdbConstants.AdbTcpPort}").ExitCode;
        }

        public static ConnectAdbStatus ConnectDevice(string ip)
        {
            var result = RunAdb($"connect {Address(ip)}");
            if (result.Output.IndexOf("already connected", StringComparison.OrdinalIgnoreCase) >= 0) return ConnectAdbStatus.AlreadyConnected;
            if (result.ExitCode == 0 && result.Output.IndexOf("connected to", StringComparison.OrdinalIgnoreCase) >= 0) return ConnectAdbStatus.Connected;
            return ConnectAdbStatus.InvalidCommand;
        }

        public static int DisconnectDevice(string ip)
        {
            return RunAdb($"disconnect {Address(ip)}").ExitCode;
        }

        /// <summary>Connected devices whose viewer carries one of the keys get a fresh key each, so no key is held twice.</summary>
        public static void AdbRemoveDeviceKeysDuplicates(List<string> deviceKeys)
        {
            var keys = new HashSet<string>(deviceKeys ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var devices = ((IEnumerable<object>)GetConnectedDevices()).Select(d => (string)d.GetType().GetProperty("Device").GetValue(d));
            foreach (var device in devices)
            {
                var config = ReadConfiguration(device);
                var key = (string)config?["DeviceKey"];
                if (key != null && keys.Contains(key))
                {
                    config["DeviceKey"] = Guid.NewGuid().ToString();
                    PushConfiguration(device, config.ToString());
                }
            }
        }

        public static int StartSpacedesk(string ip)
        {
            return OnDevice(ip, $"shell monkey -p {AdbConstants.SpacedeskPackageName} -c android.intent.category.LAUNCHER 1").ExitCode;
        }

        public static int StopSpacedesk(string ip)
        {
            return OnDevice(ip, $"shell am force-stop {AdbConstants.SpacedeskPackageName}").ExitCode;
        }

        public static int RestartSpacedesk(string ip)
        {
            var stopped = StopSpacedesk(ip);
            return stopped != 0 ? stopped : StartSpacedesk(ip);
        }

        /// <summary>-1 once the device has taken the reboot (it leaves the connection); adb's exit code otherwise.</summary>
        public static int RebootDevice(string ip)
        {
            var code = OnDevice(ip, "reboot").ExitCode;
            return code == 0 ? -1 : code;
        }

        public static bool ReconnectDevice(string ip, string deviceKey)
        {
            DisconnectDevice(ip);
            var status = ConnectDevice(ip);
            _logger.Info($"Device {ip} ({deviceKey}) reconnected: {status}");
            return status != ConnectAdbStatus.InvalidCommand;
        }

        /// <summary>The gateway's default viewer package unless the latest is asked for.</summary>
        public static Task<bool> DownloadSpacedeskFileFromServer(bool isDefault)
        {
            return WallsServerInteractionManager.DownloadSpacedeskFileAsync(!isDefault);
        }

        /// <summary>Installs the downloaded viewer package on the device.</summary>
        public static Task<bool> UpdateSpacedesk(string ip)
        {
            return Task.Run(() => OnDevice(ip, $"install -r \"{AdbConstants.SpacedeskApkFile}\"").ExitCode == 0);
        }

        public static object GetSpacedeskConfiguration(string ip)
        {
            var result = OnDevice(ip, $"shell cat {AdbConstants.SpacedeskConfigurationPath}");
            if (result.ExitCode != 0) throw new InvalidOperationException(result.Output);
            return result.Output;
        }

        private static JObject ReadConfiguration(string device)
        {
            var result = RunAdb($"-s {device} shell cat {AdbConstants.SpacedeskConfigurationPath}");
            try
            {
                return result.ExitCode == 0 ? JObject.Parse(result.Output) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static int PushConfiguration(string device, string configFile)
        {
            var local = Path.GetTempFileName();
            try
            {
                File.WriteAllText(local, configFile);
                return RunAdb($"-s {device} push \"{local}\" {AdbConstants.SpacedeskConfigurationPath}").ExitCode == 0 ? 0 : -1;
            }
            finally
            {
                File.Delete(local);
            }
        }

        /// <summary>Writes the configuration to the device; -1 on failure.</summary>
        public static int UpdateSpacedeskConfiguration(string ip, string configFile)
        {
            return PushConfiguration(Address(ip), configFile);
        }

        /// <summary>The given configuration pointed at the server and carrying the device's key, written to the device; -1 on failure.</summary>
        public static int UpdateDefaultSpacedeskConfiguration(string ip, string serverIp, string configFile, Guid deviceKey)
        {
            JObject config;
            try
            {
                config = string.IsNullOrWhiteSpace(configFile) ? new JObject() : JObject.Parse(configFile);
            }
            catch (Exception ex)
            {
                _logger.Error("The spacedesk configuration is not JSON", ex);
                return -1;
            }
            config["ServerIp"] = serverIp;
            config["DeviceKey"] = deviceKey.ToString();
            return PushConfiguration(Address(ip), config.ToString());
        }

        public static object GetSpacedeskStatus(string ip)
        {
            var result = OnDevice(ip, $"shell pidof {AdbConstants.SpacedeskPackageName}");
            return new { IsRunning = result.ExitCode == 0 && result.Output.Length > 0 };
        }

        /// <summary>This machine's first IPv4 address on a working network card.</summary>
        public static string GetLocalIpAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString();
        }

        public static bool PingDevice(string ip)
        {
            try
            {
                using (var ping = new Ping())
                {
                    return ping.Send(ip, 2000).Status == IPStatus.Success;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
