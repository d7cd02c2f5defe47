using System;
using System.Diagnostics;
using System.Linq;
using AldeLix.Walls.Constants;
using Maw.Common.Domain.Enums.Walls;
using Microsoft.Win32;

namespace AldeLix.Walls.Helpers
{
    /// <summary>The OSBASE USB display driver: installed (its uninstall entry), its version, running (its host process).</summary>
    public static class OsBaseHelper
    {
        public static bool CheckIsAppInstalled()
        {
            return GetDisplayVersion() != null;
        }

        public static OSBASEVersionType GetAppVersion()
        {
            var version = GetDisplayVersion();
            if (version != null && Version.TryParse(version, out var parsed))
            {
                if (parsed.Major == 3 && parsed.Minor == 4) return OSBASEVersionType.V3_4;
                if (parsed.Major == 3 && parsed.Minor == 5) return OSBASEVersionType.V3_5;
            }
            return default(OSBASEVersionType);
        }

        /// <summary>The driver runs in the user-mode driver host, which exists only while a device is served.</summary>
        public static bool IsOSBaseRunning()
        {
            return CheckIsAppInstalled() && Process.GetProcessesByName(ValueConstants.WudfhostServiceName).Any();
        }

        /// <summary>DisplayVersion of the uninstall entry named OSBASE (either registry view), or null.</summary>
        private static string GetDisplayVersion()
        {
            foreach (var keyName in new[] { OsBaseConstants.InstalledInWindowsAppsKey, OsBaseConstants.InstalledInWindows64AppsKey })
            {
                using (var uninstall = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    if (uninstall == null) continue;
                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        using (var app = uninstall.OpenSubKey(name))
                        {
                            if (string.Equals(app?.GetValue(OsBaseConstants.ApplicationNameRegistryKey) as string,
                                OsBaseConstants.OsbaseApplicationName, StringComparison.OrdinalIgnoreCase))
                            {
                                return app.GetValue(OsBaseConstants.ApplicationVersionRegistryKey) as string ?? string.Empty;
                            }
                        }
                    }
                }
            }
            return null;
        }
    }
}
