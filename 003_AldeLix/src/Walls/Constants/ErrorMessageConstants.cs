/*
 * Holds the fixed error texts that the walls code writes to its log and puts into the exceptions
 * it throws. Each one is a read-only static string for one failing operation.
 */
namespace AldeLix.Walls.Constants
{
    public class ErrorMessageConstants
    {
        public static readonly string SavePresetError = "Error while trying to save preset.";
        public static readonly string SaveExtendedGroupError = "Error while trying to save extended group of monitors.";
        public static readonly string SaveMonitorGroupsError = "Error while trying to save monitor groups.";
        public static readonly string GetPresetError = "Error while trying to get preset from registry.";
        public static readonly string GetMonitorsFromRegistryError = "Error while getting monitors from registry.";
        public static readonly string WritePresetsError = "Error while writing presets.";
        public static readonly string WriteLastPresetError = "Error while writing last preset.";
        public static readonly string ApplyPresetError = "Error while applying the preset.";
        /// <summary>
        /// The {0} slot is a composite-format placeholder for the registry key name, so this text
        /// must go through string.Format before it is shown.
        /// </summary>
        public static readonly string OpeningRegistryKeyError = "Registry key wasn't read correctly. Key name: {0}";
        public static readonly string NoActiveDevices = "No active devices were found. Please connect a supported device and run the application again.";
    }
}
