using System.Collections.Generic;
using System.Linq;

namespace Maw.Common.Domain.Models.WallsModels
{
    /// <summary>
    /// A machine's whole monitor arrangement: the extended desktop, the walls and the mirror groups.
    /// </summary>
    public class Preset
    {
        public int? Quality { get; set; }

        public ExtendedGroup ExtendedGroup { get; set; } = new ExtendedGroup();

        public List<Wall> Walls { get; set; } = new List<Wall>();

        public List<MirrorGroup> MirrorGroups { get; set; } = new List<MirrorGroup>();

        /// <summary>The monitor with this handler in any group of the preset, or null.</summary>
        public WallMonitor GetMonitorByMonitorHandler(string monitorHandler)
        {
            var groups = new MonitorsGroup[] { ExtendedGroup }.Concat(Walls).Concat(MirrorGroups);
            return groups.Where(group => group?.Monitors != null)
                .SelectMany(group => group.Monitors)
                .FirstOrDefault(monitor => monitor.MonitorHandler == monitorHandler);
        }
    }
}
