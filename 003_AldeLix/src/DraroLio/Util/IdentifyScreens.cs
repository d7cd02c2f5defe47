using System.Linq;
using MonitorInformation = DisplayDevInformation.DisplayDevInformation.MONITOR_INFORMATION;

namespace AldeLix.DraroLio.Util
{
    /// <summary>
    /// A screen's lasting identity: the monitor attached to a display ("\\.\DISPLAY1" ->
    /// "\\.\DISPLAY1\Monitor0"), named by the UID of its registry key and its device ID, so the
    /// same monitor keeps its ID when Windows numbers the displays differently. The monitors are
    /// listed afresh on each call, so a monitor plugged in later is found.
    /// </summary>
    public static class IdentifyScreens
    {
        private static string UniqueId(MonitorInformation monitor)
        {
            var key = monitor.Registry_Key ?? string.Empty;
            var uid = key.IndexOf("UID") >= 0 ? key.Substring(key.IndexOf("UID")) : key;
            return uid + "\\" + monitor.Device_ID;
        }

        /// <summary>The unique ID of the monitor on the display; the display name itself when no monitor is listed for it.</summary>
        public static string GetUniqueIdByScreenName(string windowsName)
        {
            var monitors = new DisplayDevInformation.DisplayDevInformation().AllMonitors;
            var monitor = monitors.Where(m => m.Device_Name != null && m.Device_Name.StartsWith(windowsName + "\\"))
                .Concat(monitors.Where(m => m.Device_Name != null && m.Device_Name.StartsWith(windowsName)))
                .Select(m => (MonitorInformation?)m).FirstOrDefault();
            return monitor.HasValue ? UniqueId(monitor.Value) : windowsName;
        }

        /// <summary>The monitor's device name for the unique ID; the ID itself when no monitor has it.</summary>
        public static string GetScreenNameByUniqueId(string uniqueId)
        {
            var monitor = new DisplayDevInformation.DisplayDevInformation().AllMonitors.Select(m => (MonitorInformation?)m)
                .FirstOrDefault(m => UniqueId(m.Value) == uniqueId);
            return monitor?.Device_Name ?? uniqueId;
        }
    }
}
