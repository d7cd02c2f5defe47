using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AldeLix.Helpers.MonitorInfo
{
    /// <summary>Size of a screen as the windowing system reports it, and its scaling against its physical width.</summary>
    public static class MonitorInfoHelper
    {
        /// <summary>The screen's bounds, found by its device name (the part before a space); empty when no screen has that name.</summary>
        public static Rectangle GetBounds(string windowsName)
        {
            var screen = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == windowsName || s.DeviceName.Split(' ', '\0')[0] == windowsName);
            return screen?.Bounds ?? Rectangle.Empty;
        }

        /// <summary>Physical width over the logical width given; 1 when the screen is not found.</summary>
        public static float GetScalingFactor(int width, string windowsName)
        {
            var bounds = GetBounds(windowsName);
            if (bounds.IsEmpty || width <= 0) return 1f;
            return (float)bounds.Width / width;
        }
    }
}
