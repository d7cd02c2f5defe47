namespace Maw.Domain.Core.Entities
{
    // Entities that the parts only pass through as request bodies or payloads.

    public class Launcher
    {
        public int Id { get; set; }

        public string LauncherTitle { get; set; }

        /// <summary>The program the desktop starts.</summary>
        public string LauncherPath { get; set; }

        public string ImageFileName { get; set; }

        /// <summary>Set for a machine's local launcher; empty for a generic one.</summary>
        public string MachinePhysicalAddress { get; set; }

        public int CompanyId { get; set; }
    }

    /// <summary>A named setting of a launcher for one playlist item.</summary>
    public class LauncherFeature
    {
        public int LauncherId { get; set; }

        public int PlaylistItemId { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }
    }

    /// <summary>A playlist shared with a user who does not own it.</summary>
    public class UserPlaylistRelation
    {
        public string UserId { get; set; }

        public int PlaylistId { get; set; }
    }

    /// <summary>When the machine is switched on and off, day by day: the web sets it, the agent keeps it in MachineSchedules.xml.</summary>
    public class MachineSchedule
    {
        public System.Collections.Generic.List<MachineScheduleDay> Days { get; set; }
    }

    /// <summary>A week day's switch-on and switch-off times, "HH:mm"; empty: not switched that day.</summary>
    public class MachineScheduleDay
    {
        public System.DayOfWeek Day { get; set; }

        public string TurnOn { get; set; }

        public string TurnOff { get; set; }
    }
}
