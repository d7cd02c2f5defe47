/*
 * Static helpers for remote client maintenance. The first checks whether a client update may
 * proceed before asking HttpManager to download the installer. The second renames the location in
 * the local JSON config and sends it to the server. The third kills running processes by name. Any
 * stop sends a warning through HttpManager.
 */
using Maw.Common.Comparers;
using Maw.Common.Domain.Enums;
using Maw.Services.Constants;
using AldeLix.DraroLio.HttpManagement;
using AldeLix.Services.ClientControl;
using AldeLix.Services.Singletones.SettingsService;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Maw.Common.Helpers;
using Environment = System.Environment;

namespace AldeLix.DraroLio.SystemManagement
{
    public static class SystemManager
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly VersionComparer _versionComparer = new VersionComparer();

        /// <summary>
        /// On a 32-bit system this folder call returns the ordinary Program Files path.
        /// </summary>
        public static readonly string ProgramFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        /// <summary>
        /// The shared config file under ProgramData, which RenameLocationAsync overwrites whole.
        /// </summary>
        public static readonly string ClientConfigFile =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies", "maw-client", "configs.json");

        public static async Task UpdateClientAsync(string serverVersion, ClientInstallerSources sourceType, string source)
        {
            var webConfigPath = Path.Combine(ProgramFilesPath, @"Monitors AnyWhere\WEB.Server\Web.config");

            // A server's Web.config on this machine blocks the update entirely; only a warning
            // goes out.
            if (File.Exists(webConfigPath))
            {
                await HttpManager.SendNotificationToWebClient("Server installed on that machine. " +
                    "Only Agent can be updated remotelly.", ApplicationNotificationTypes.Warning);
            }
            else
            {
                // new Version throws on a malformed string, so a bad serverVersion or client
                // version ends the method with an exception and no notification.
                var newVersion = new Version(serverVersion);
                var oldVersion = new Version(ClientService.GetClientVersion());

                var result = _versionComparer.Compare(newVersion, oldVersion);

                // The update goes on only when Compare returns 1 or more. Any other result sends
                // the warning and returns.
                if (result < 1)
                {
                    await HttpManager.SendNotificationToWebClient("Agent version " +
                        "should be less than server version.", ApplicationNotificationTypes.Warning);
                    return;
                }

                // Connectivity is checked for every source type but matters only for InternetLink.
                // Other sources go on to download even when offline.
                var hasInternet = HttpHelper.CheckInternetConnection();

                if (sourceType == ClientInstallerSources.InternetLink && !hasInternet)
                {
                    await HttpManager.SendNotificationToWebClient("Desktop have not internet connection, please upload installer.", ApplicationNotificationTypes.Warning);
                    return;
                }

                await HttpManager.DownloadClientInstallerAsync(source, sourceType);
            }
        }

        public static async Task RenameLocationAsync(string locationName)
        {
            var settings = SettingsService.Instance.Config;

            // The shared Config instance is changed in place, so the new name is visible in memory
            // even if the file write below throws.
            settings.LocationName = locationName;

            var data = JsonConvert.SerializeObject(settings);
            // The file is written before the server is told. If the write throws, SendDataToServer
            // is never reached.
            File.WriteAllText(SystemManager.ClientConfigFile, data);

            await SettingsService.SendDataToServer(settings);
        }

        public static void RelaunchAldeLix()
        {
            // Despite the name, this only kills. Every process with this name is killed, which can
            // include the caller. An exception from one Kill stops the loop before the rest.
            var processes = Process.GetProcessesByName(StringConstants.AldeLixProcessName);

            foreach (var process in processes)
            {
                process.Kill();
            }
        }
    }
}
