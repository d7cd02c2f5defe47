/*
 * Holds registry paths, value names and numeric markers for a Windows service and its video-wall
 * settings, plus the Win32 action code for setting the desktop wallpaper.
 */
namespace AldeLix.Walls.Constants
{
    public static class SpacedeskConstants
    {
        /// <summary>
        /// The first four names join into SYSTEM\CurrentControlSet\Services\ followed by the
        /// service key name, which is where Windows keeps a service's configuration.
        /// </summary>
        public static readonly string SystemKeyName = "SYSTEM";
        public static readonly string CurrentControlSetKeyName = "CurrentControlSet";
        public static readonly string ServicesKeyName = "Services";
        public static readonly string SpacedeskServiceKeyName = "spacedeskService";

        public static readonly string BaseSettingsKey = "SOFTWARE\\datronicsoft\\spacedesk";
        /// <summary>
        /// WallInfo and VolatileSubKey hold the same text.
        /// </summary>
        public static readonly string WallInfo = "Volatile";
        public static readonly string WallPaperKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Wallpapers";
        public static readonly string EnumSubKey = "SOFTWARE\\datronicsoft\\v3DDK\\Enum";
        
        public static readonly string ConnectorsAdapter0Key = "SOFTWARE\\datronicsoft\\spcdsk\\ConnectorsAdapter0";
        public static readonly string EnumCreativeWallsSubKey = "SOFTWARE\\datronicsoft\\spcdsk\\EnumCreativeWalls";
        public static readonly string WallName = "Wall";
        public static readonly string VolatileSubKey = "Volatile";
        public static readonly string VideoWallEnabled = "VideoWallEnabled";
        public static readonly string VideoPresentTargetKey = "VideoPresentTargetID";
        public static readonly string DisplaySettingsWasSet = "DisplaySettingsWasSet";
        public static readonly string VideoWallDisconnectDelay = "VideoWallDisconnectDelay";
        /// <summary>
        /// The value 1 is the on or set marker for the video-wall, display-settings and
        /// monitor-connected registry flags named above.
        /// </summary>
        public static readonly int VideoWallEnabledIndicator = 1;
        public static readonly int DisplaySettingsWasSetIndicator = 1;
        public static readonly int MonitorConnectedIndicator = 1;
        /// <summary>
        /// SPI_SETDESKWALLPAPER is the SystemParametersInfo action code that sets the desktop
        /// wallpaper.
        /// </summary>
        public static readonly uint SPI_SETDESKWALLPAPER = 0x0014;
        public static readonly string DefaultWallpaperCoefficient = "0";
    }
}
