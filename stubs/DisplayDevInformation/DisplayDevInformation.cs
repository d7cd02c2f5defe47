// Stand-in for the DisplayDevInformation library: the list of monitors attached to each display
// device. Built here from the screens the windowing system reports (System.Windows.Forms.Screen),
// one monitor per screen, named "<device>\Monitor0" with a registry key ending in "UID<n>".
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DisplayDevInformation
{
    public class DisplayDevInformation
    {
        public struct MONITOR_INFORMATION
        {
            public string Device_Name;
            public string Device_ID;
            public string Device_String;
            public string Hardware_ID;
            public string Registry_Key;
        }

        public List<MONITOR_INFORMATION> AllMonitors { get; }

        public DisplayDevInformation()
        {
            AllMonitors = Screen.AllScreens.Select((screen, index) => new MONITOR_INFORMATION
            {
                Device_Name = screen.DeviceName + "\\Monitor0",
                Device_ID = "MONITOR\\DEFAULT_MONITOR\\" + index.ToString("D4"),
                Device_String = "Generic monitor",
                Hardware_ID = "MONITOR\\DEFAULT_MONITOR",
                Registry_Key = "\\Registry\\Machine\\System\\CurrentControlSet\\Enum\\DISPLAY\\DEFAULT_MONITOR\\UID" + (index + 1)
            }).ToList();
        }
    }
}
