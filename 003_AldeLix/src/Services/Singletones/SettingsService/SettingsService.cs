/*
 * Keeps one process-wide settings object backed by a JSON file in the machine-wide common
 * application data folder. Each read of Config takes the shared lock and reloads that file. If the
 * file is missing or unreadable, the settings are built from the application configuration file,
 * or left empty if that fails, and defaults built with no file on disk are saved at once.
 * ReWriteConfig saves the file, replaces the in-memory copy, copies the gateway port into a
 * separate development config, and pushes a new snapshot interval to SetupService only when the
 * gateway IP and port are unchanged. SendDataToServer reports the location name and snapshot
 * interval when a token exists.
 */
using AldeLix.Services.Auth;
using AldeLix.Walls.Helpers;
using Maw.Domain.Core.Constants.Desktop;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;

namespace AldeLix.Services.Singletones.SettingsService
{
    /// <summary>Class for work with configuration.</summary>
    public class SettingsService
    {
        /// <summary>Path to folder with configuration.</summary>
        private static readonly string AppFolderPath;

        /// <summary>Configuration filepath.</summary>
        private static readonly string ConfigFilename;

        /// <summary>Padlock for cross thread locking.</summary>
        private static readonly object padlock;

        /// <summary>Configuration object.</summary>
        private AppSettings _config;

        /// <summary>
        /// Initializes static members of the <see cref="SettingsService"/> class.
        /// </summary>
        static SettingsService()
        {
            // CommonApplicationData is shared by all users of the machine, so every account reads
            // and writes the same settings file.
            AppFolderPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Bravavan Technologies",
                "maw-client");

            ConfigFilename = Path.Combine(AppFolderPath, "configs.json");

            padlock = new object();

            lock (padlock)
            {
                // Only the instance is created here; _config stays null until the first Config
                // read or ReWriteConfig call.
                Instance = new SettingsService();
            }
        }

        /// <summary>Gets singleton instance.</summary>
        public static SettingsService Instance { get; }

        /// <summary>Gets reference to configuration object.</summary>
        public AppSettings Config
        {
            get
            {
                lock (padlock)
                {
                    // Every read reloads the file, so edits made on disk appear on the next read,
                    // and unsaved edits to an object returned earlier are replaced.
                    // RefreshConfigFromFile may call ReWriteConfig, which takes padlock again;
                    // Monitor locks are re-entrant on the same thread, so this does not deadlock.
                    RefreshConfigFromFile();

                    // Returns the shared object itself, not a copy; AppSettings.Clone gives a
                    // shallow copy for callers that want to edit.
                    return _config;
                }
            }
        }

        /// <summary>Change configuration and save it to foldder.</summary>
        public static void ReWriteConfig(AppSettings config)
        {
            // Compares against the last loaded object and does not reload the file first.
            var currentConfig = Instance._config;
            var needRestartClient = currentConfig is null
                                    || currentConfig.GatewayIp != config.GatewayIp
                                    || currentConfig.GatewayPort != config.GatewayPort;

            // This is only read when needRestartClient is false, so its null branch never causes a
            // push.
            var snapshotIntervalChanged = currentConfig is null || currentConfig.SnapshotInterval != config.SnapshotInterval;

            if (!Directory.Exists(AppFolderPath))
            {
                Directory.CreateDirectory(AppFolderPath);
            }

            var jsonConfig = JsonConvert.SerializeObject(config);
            // The file is written before the in-memory copy is replaced, so an exception here
            // leaves the old settings in effect. Both happen under the readers' lock, so no reader
            // meets a half-written file.
            lock (padlock)
            {
                File.WriteAllText(ConfigFilename, jsonConfig);
                // The caller's object becomes the shared config, so the caller's later edits show
                // through until the next reload replaces it.
                Instance._config = config;
            }

            // Runs on every save, outside the lock and after the main file is written. An
            // exception here reaches the caller with the new settings already stored.
            ReWriteDevelopmentConfig(config.GatewayPort, config.UseHttpsConnection);

            if (!needRestartClient)
            {
                if (snapshotIntervalChanged)
                {
                    SetupService.Instance.ChangeSnapshotInterval(config.SnapshotInterval, true);
                }
            }
        }

        /// <summary>Change development configuration and save it to foldder.</summary>
        public static void ReWriteDevelopmentConfig(int gatewayPort, bool isHttpsConnection)
        {
            string applicationSettingsFilePath;

            // The development config path depends on whether the operating system is 64-bit.
            if (Environment.Is64BitOperatingSystem)
            {
                applicationSettingsFilePath = DesktopConstants.DevelopmentConfigFilePath;
            }
            else
            {
                applicationSettingsFilePath = DesktopConstants.DevelopmentConfig32BitFilePath;
            }

            if (!File.Exists(applicationSettingsFilePath))
            {
                // With no development config file, nothing is changed and no error is raised.
                return;
            }

            string result;
            using (var streamReader = new StreamReader(applicationSettingsFilePath))
            {
                result = streamReader.ReadToEnd();
                streamReader.Close();
            }

            // The non-generic DeserializeObject returns a Json.NET token, and dynamic lets
            // serverPort be read and set by name, with the comparison resolved at run time.
            dynamic appSettings = JsonConvert.DeserializeObject(result);

            // Example: serverPort 5000 and gatewayPort 5000 writes nothing; gatewayPort 5001
            // rewrites the port.
            if (appSettings.serverPort != gatewayPort)
            {
                if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                {
                    // Without admin rights, a hidden PowerShell process started with the runas
                    // verb asks Windows for elevation. The path sits in a single-quoted PowerShell
                    // string, where a quote is written twice, hence the Replace. -Depth 100 keeps
                    // nested values from being cut at ConvertTo-Json's default depth.
                    var process = new Process
                    {
                        StartInfo =
                        {
                            WindowStyle = ProcessWindowStyle.Hidden,
                            FileName = DesktopConstants.PowerShellFilePath,
                            Verb = "runas",
                            Arguments = "$pathToJson = '" + applicationSettingsFilePath.Replace("'", "''") + "'; $a = Get-Content $pathToJson | ConvertFrom-Json; " +
                                        $"$a.serverPort = {gatewayPort}; $a | ConvertTo-Json -Depth 100 | set-content $pathToJson"
                        }
                    };

                    // The method does not wait for the process or check its result, so the file
                    // may change after this method returns.
                    process.Start();
                }
                else
                {
                    // With admin rights the port is changed in process and the file is rewritten
                    // without indentation.
                    appSettings.serverPort = gatewayPort;
                    var json = JsonConvert.SerializeObject(appSettings, Formatting.None);

                    using (var writer = new StreamWriter(applicationSettingsFilePath))
                    {
                        writer.Write(json);
                        writer.Flush();
                        writer.Close();
                    }
                }
            }
        }

        /// <summary>Send new configuration to server.</summary>
        /// <param name="appSettings">New app settings.</param>
        /// <returns>Status of operation.</returns>
        public static async Task SendDataToServer(AppSettings appSettings)
        {
            var tokenManager = new TokenManager();
            if (tokenManager.Token == null)
            {
                // Fails before any server call when no token is available.
                throw new UnauthorizedAccessException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            // Only the location name and snapshot interval are sent; the other settings stay
            // local.
            await ServerInteractionProvider.ReportMachineTitleAsync(
                appSettings.LocationName,
                appSettings.SnapshotInterval);
        }

        /// <summary>Refresh settings with new values form file.</summary>
        public static void RefreshConfigFromFile()
        {
            // If the file is missing, _config keeps whatever was loaded earlier, so defaults are
            // built only while nothing is loaded.
            if (File.Exists(ConfigFilename))
            {
                try
                {
                    // A file holding only JSON null also yields null and leads to the defaults.
                    Instance._config = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(ConfigFilename));
                }
                catch (Exception)
                {
                    // Any read or parse error falls through to the defaults below.
                    Instance._config = null;
                }
            }

            if (Instance._config == null)
            {
                // Setup default configuration from application configuration file
                var config = new AppSettings();

                try
                {
                    // ConfigurationManager.AppSettings returns null for a missing key, so string
                    // settings may stay null. A null GatewayIp or LocationName would fail
                    // AppSettings.Validate, which is not called here.
                    config.GatewayBackup = ConfigurationManager.AppSettings[
                        "GatewayBackup"];

                    config.GeneralGatewayIp = ConfigurationManager.AppSettings[
                        "GeneralGatewayIp"];

                    config.GatewayIp = ConfigurationManager.AppSettings[
                        "GatewayIp"];

                    config.LocationName = ConfigurationManager.AppSettings[
                        "LocationName"];

                    config.PotPlayerPath = ConfigurationManager.AppSettings[
                        "PotPlayerPath"];

                    config.SignalRPath = ConfigurationManager.AppSettings[
                        "SignalRPath"];

                    config.HubName = ConfigurationManager.AppSettings[
                        "HubName"];

                    config.HostName = ConfigurationManager.AppSettings[
                        "HostName"];

                    config.ClientSettingsProviderServiceUri = ConfigurationManager.AppSettings[
                        "ClientSettingsProvider.ServiceUri"];

                    config.AppsNeedingSync = ConfigurationManager.AppSettings[
                        "AppsNeedingSync"];

                    config.AppsNeeding1SecDelay = ConfigurationManager.AppSettings[
                        "AppsNeeding1SecDelay"];

                    // Example: a missing or non-numeric value such as "abc" gives 30 when
                    // OsBaseHelper.CheckIsAppInstalled returns true, and 0 otherwise.
                    if (int.TryParse(ConfigurationManager.AppSettings[
                        "StartPlayingDelay"], out int startPlayingDelay))
                    {
                        config.StartPlayingDelay = startPlayingDelay;
                    }
                    else
                    {
                        if (OsBaseHelper.CheckIsAppInstalled())
                        {
                            config.StartPlayingDelay = 30;
                        }
                        else
                        {
                            config.StartPlayingDelay = 0;
                        }
                    }

                    if (bool.TryParse(ConfigurationManager.AppSettings[
                        "HasProxy"], out bool hasProxy))
                    {
                        config.HasProxy = hasProxy;
                    }
                    else
                    {
                        config.HasProxy = false;
                    }

                    // No key is read for this; the default interval is always 1.
                    config.SnapshotInterval = 1;

                    if (int.TryParse(ConfigurationManager.AppSettings[
                        "ReconnectInterval"], out int reconnectInterval))
                    {
                        config.ReconnectInterval = reconnectInterval;
                    }
                    else
                    {
                        // A missing or non-numeric ReconnectInterval gives 60.
                        config.ReconnectInterval = 60;
                    }

                    if (int.TryParse(ConfigurationManager.AppSettings[
                        "SplashTimeoutInSeconds"], out int splashTimeoutInSeconds))
                    {
                        config.SplashTimeoutInSeconds = splashTimeoutInSeconds;
                    }
                    else
                    {
                        // A missing or non-numeric SplashTimeoutInSeconds gives 5.
                        config.SplashTimeoutInSeconds = 5;
                    }

                    // Gateway port
                    if (int.TryParse(ConfigurationManager.AppSettings[
                                     "GatewayPort"], out int gatewayPort))
                    {
                        config.GatewayPort = gatewayPort;
                    }
                    else
                    {
                        // The fallback port 0 passes the 0-65535 range check in
                        // AppSettings.Validate.
                        config.GatewayPort = default(int);
                    }

                    // Https
                    if (bool.TryParse(ConfigurationManager.AppSettings[
                                     "UseHttpsConnection"], out bool useHttpsConnection))
                    {
                        config.UseHttpsConnection = useHttpsConnection;
                    }
                    else
                    {
                        config.UseHttpsConnection = default(bool);
                    }

                    Instance._config = config;
                }
                catch (Exception)
                {
                    // If reading the application configuration throws, every field keeps its type
                    // default: null strings, zero numbers and false flags.
                    Instance._config = new AppSettings();
                }

                // The defaults are saved at once when there is no file, so the next read finds it;
                // a file that could not be read is kept for the next read. Because this runs when
                // no config is loaded, the write is treated as needing a restart and the snapshot
                // interval is not pushed.
                if (!File.Exists(ConfigFilename))
                {
                    // Instance._config is passed as both the current and the new value, so
                    // ReWriteConfig finds the IP, port and snapshot interval unchanged and calls
                    // no SetupService method. It still writes the file and may update the
                    // development config port.
                    ReWriteConfig(Instance._config);
                }
            }
        }
    }
}
