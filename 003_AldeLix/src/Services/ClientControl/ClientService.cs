using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using AldeLix.DraroLio.Util;
using log4net;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Entities;
using Newtonsoft.Json;

namespace AldeLix.Services.ClientControl
{
    /// <summary>
    /// This machine and this agent: version, machine data and power schedule for the gateway,
    /// shut-down and restart, and running the installer of an update.
    /// </summary>
    public static class ClientService
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ClientService));

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>The machine's power schedule, where the machine's service reads it.</summary>
        public static string MachineSchedulesPath
        {
            get
            {
                var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
                return Path.Combine(string.IsNullOrEmpty(system) ? DirectoryHelper.GetAppDataPath() : system, "MachineSchedules.xml");
            }
        }

        public static void OnClient()
        {
            _logger.Info($"Agent {GetClientVersion()} started on {Environment.MachineName}, process {Process.GetCurrentProcess().Id}");
        }

        public static string GetClientVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>This machine's data as a JSON string literal holding the JSON document.</summary>
        public static string GetData()
        {
            var data = new
            {
                MachineName = Environment.MachineName,
                OperatingSystem = Environment.OSVersion.VersionString,
                Is64Bit = Environment.Is64BitOperatingSystem,
                UserName = Environment.UserName,
                ProcessorCount = Environment.ProcessorCount,
                UpTimeMinutes = (int)TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue).TotalMinutes,
                ClientVersion = GetClientVersion(),
                Screens = Screen.AllScreens.Select(s => new { s.DeviceName, s.Primary, s.Bounds.Width, s.Bounds.Height }).ToList()
            };
            return JsonConvert.SerializeObject(JsonConvert.SerializeObject(data));
        }

        /// <summary>The stored power schedule (an empty one when none is stored) as a JSON string literal holding the JSON document.</summary>
        public static string GetSchedule()
        {
            return JsonConvert.SerializeObject(JsonConvert.SerializeObject(ReadMachineSchedule() ?? new MachineSchedule()));
        }

        public static MachineSchedule ReadMachineSchedule()
        {
            if (!File.Exists(MachineSchedulesPath)) return null;
            using (var stream = File.OpenRead(MachineSchedulesPath))
            {
                return (MachineSchedule)new XmlSerializer(typeof(MachineSchedule)).Deserialize(stream);
            }
        }

        public static void SetMachineSchedule(MachineSchedule machineSchedule)
        {
            DirectoryHelper.EnsurePath(Path.GetDirectoryName(MachineSchedulesPath));
            using (var stream = File.Create(MachineSchedulesPath))
            {
                new XmlSerializer(typeof(MachineSchedule)).Serialize(stream, machineSchedule);
            }
        }

        public static void ShutDown()
        {
            RunPowerCommand(IsWindows ? "/s /t 0" : "-h now");
        }

        public static void Restart()
        {
            RunPowerCommand(IsWindows ? "/r /t 0" : "-r now");
        }

        private static void RunPowerCommand(string arguments)
        {
            _logger.Info("Power command: shutdown " + arguments);
            Process.Start(new ProcessStartInfo("shutdown", arguments) { UseShellExecute = false, CreateNoWindow = true });
        }

        /// <summary>Runs the installer that was downloaded, then leaves it the field.</summary>
        public static void UpdateClient()
        {
            var installer = DesktopConstants.UpdateClientInstallerPath;
            _logger.Info("Running the agent's installer " + installer);
            var startInfo = installer.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                ? new ProcessStartInfo("msiexec", $"/i \"{installer}\" /qn")
                : new ProcessStartInfo(installer);
            startInfo.UseShellExecute = false;
            Process.Start(startInfo);
            Application.Exit();
        }
    }
}
