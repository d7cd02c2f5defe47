/*
 * Collects registry key and value names under BaseRegistryKey, the wall property names, numeric
 * and character markers, hex formatting strings, a helper executable name and the Windows
 * uninstall-key locations. Nearly every member is read-only. CheckIfFirstTimeUsage is the one
 * writable field, so it acts as state shared by the whole process.
 */
using System.Collections.Generic;

namespace AldeLix.Walls.Constants
{
    public static class OsBaseConstants
    {
        public static readonly string BaseRegistryKey = "SOFTWARE\\OSBASE";
        public static readonly string IDisplayKeyName = "iDisplay";
        public static readonly string MDisplayKeyName = "MDISPLAY";
        public static readonly string WDisplayKeyName = "WDISPLAY";
        public static readonly string DeviceMapKeyName = "DeviceMap";
        public static readonly string QualityKeyName = "Quality";
        public static readonly string WallCountKeyName = "WallCount";
        /// <summary>
        /// Composite format string whose {0} slot takes a wall number, so formatting it with 3
        /// gives "Wall3".
        /// </summary>
        public static readonly string WallKeyName = "Wall{0}";
        public static readonly string WallKeyPrefix = "wall";
        public static readonly string WallName = "Wall";
        public static readonly string ScreenCountKeyName = "ScreenCount";
        public static readonly string WallDisplayHeight = "WallDisplayHeight";
        public static readonly string WallDisplayWidth = "WallDisplayWidth";
        public static readonly string WallHeight = "WallHeight";
        public static readonly string WallWidth = "WallWidth";
        public static readonly string WallAngle = "WallAngle";
        public static readonly string WallDisplayCol = "WallDisplayCol";
        public static readonly string WallDisplayRow = "WallDisplayRow";
        public static readonly string BezelWidth = "BezelWidth";
        public static readonly string BezelHeight = "BezelHeight";
        public static readonly string Width = "Width";
        public static readonly string Height = "Height";
        public static readonly string Rotation = "Rotation";
        public static readonly string OriginX = "OriginX";
        public static readonly string OriginY = "OriginY";
        /// <summary>
        /// Groups eight of the wall value names above into one sequence. Static initializers run in
        /// the order they are written, so the fields it lists already hold their values when it is
        /// built.
        /// </summary>
        public static readonly IEnumerable<string> WallPropertyNames = new List<string>()
        {
            WallDisplayHeight,
            WallDisplayWidth,
            WallHeight,
            WallWidth,
            WallDisplayCol,
            WallDisplayRow,
            BezelWidth,
            BezelHeight
        };

        /// <summary>
        /// 1073741824 is 2 to the 30th power, which is 0x40000000 in hex.
        /// </summary>
        public static readonly uint BaseGroupId = 1073741824;
        public static readonly int QualityDefaultValue = 90;
        public static readonly int MonitorsInGroupCount = 26;
        public static readonly int RotationCharacterIndex = 4;
        /// <summary>
        /// -1 follows the usual .NET convention for a not-found index, the value IndexOf returns.
        /// </summary>
        public static readonly int NotExistingIndex = -1;
        public static readonly int ZeroType = 0;
        public static readonly int FirstCharIndex = 0;
        public static readonly int FirstCharCount = 1;
        public static readonly int MinWallOrMirrorGroupLength = 2;
        public static readonly int MaxLoopCountForRetrieveScreensProcess = 120;

        public static readonly char RotationCharacter = '2';
        public static readonly char MirrorTypeCharacter = '4';
        public static readonly char WallTypeCharacter = '8';
        /// <summary>
        /// Upper-case hex: 0x40000000 formats as "40000000". TrailingZeros has the same
        /// eight-digit length.
        /// </summary>
        public static readonly string DwordToStringFormat = "X";
        public static readonly string TrailingZeros = "00000000";

        public static readonly string ScreenListReaderExe = "GetDeviceList.exe";

        /// <summary>
        /// These are the standard Windows uninstall lists. The Wow6432Node variant holds entries
        /// that 32-bit installers register on 64-bit Windows. The DisplayName and DisplayVersion
        /// values of each entry give the product name and version.
        /// </summary>
        public static readonly string InstalledInWindowsAppsKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        public static readonly string InstalledInWindows64AppsKey = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        public static readonly string ApplicationNameRegistryKey = "DisplayName";
        public static readonly string ApplicationVersionRegistryKey = "DisplayVersion";
        public static readonly string OsbaseApplicationName = "OSBASE";

        /// <summary>
        /// This field is not readonly. Any code can change it, and every reader in the process sees
        /// the change.
        /// </summary>
        public static bool CheckIfFirstTimeUsage = true;
    }
}
