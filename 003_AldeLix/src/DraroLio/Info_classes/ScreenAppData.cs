using System.Collections.Generic;

namespace AldeLix.DraroLio.Info_classes
{
    /// <summary>One screen and the rows of its applications.</summary>
    public class ScreenAppData
    {
        public List<ApplicationInfo> ApplicationsData = new List<ApplicationInfo>();

        public ScreenInfo ScreenInfo { get; set; }

        public ScreenAppData(ScreenInfo screenInfo)
        {
            ScreenInfo = screenInfo;
        }
    }
}
