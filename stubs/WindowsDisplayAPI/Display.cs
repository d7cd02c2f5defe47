// Stand-in for the WindowsDisplayAPI library: only Display.GetDisplays() with the members the agent
// reads. Each display is one screen the windowing system reports (System.Windows.Forms.Screen);
// its device path carries "UID<n>", n counted from 1 in screen order.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace WindowsDisplayAPI
{
    public class Display
    {
        public string DisplayName { get; private set; }
        public string DevicePath { get; private set; }
        public bool IsGDIPrimary { get; private set; }

        public static IEnumerable<Display> GetDisplays()
        {
            return Screen.AllScreens.Select((screen, index) => new Display
            {
                DisplayName = screen.DeviceName,
                DevicePath = "\\\\?\\DISPLAY#DEFAULT_MONITOR#UID" + (index + 1),
                IsGDIPrimary = screen.Primary
            }).ToList();
        }
    }
}
