/*
 * Holds shared index ranges, delays in milliseconds, and application and Windows service names. It
 * also holds the publisher, folder and file names that PresetReaderWriter combines into preset
 * file paths.
 */
namespace AldeLix.Walls.Constants
{
    public static class ValueConstants
    {
        /// <summary>
        /// Mirror indices run from 0 to 15 and wall indices from 16 to 31, sixteen slots each, with
        /// no overlap.
        /// </summary>
        public static readonly int MinMirrorIndex = 0;
        public static readonly int MaxMirrorIndex = 15;
        public static readonly int MinWallIndex = 16;
        public static readonly int MaxWallIndex = 31;
        /// <summary>
        /// WindowsServiceHelper gives every service the 30000 ms budget, except the one named by
        /// DdmgrServiceName, which gets 50000 ms.
        /// </summary>
        public static readonly int TimeoutMilliseconds = 30000;
        public static readonly int OSBASETimeoutMilliseconds = 50000;
        public static readonly int DelayAfterServiceRestart = 5000;
        public static readonly int DelayBetweenEnablingVideoWall = 5000;
        /// <summary>
        /// Twelve characters is a 48-bit MAC address written as hex digits with no separators.
        /// </summary>
        public static readonly int MinimalMacAddressLengthFromSystem = 12;

        public static readonly string SpaceWallApplicationName = "SpaceWall";
        public static readonly string UsbWallApplicationName = "UsbWall";
        public static readonly string NoWallApplicationName = "None";

        public static readonly string SpacedeskServiceName = "spacedeskService";
        public static readonly string DdmgrServiceName = "ddmgr";
        public static readonly string WudfhostServiceName = "WUDFHost";

        public static readonly string PublisherName = "Northwind Labs";
        public static readonly string SpaceWallProfilesFolder = "SpaceWallPresets";
        public static readonly string USBWallProfilesFolder = "USBWallPresets";

        public static readonly string StoredPresetsFileName = "StoredPresets.json";
        public static readonly string LastPresetFileName = "LastPreset.json";

        public static readonly string LicenseKeysRegistryName = "DeviceKeys";
    }
}
