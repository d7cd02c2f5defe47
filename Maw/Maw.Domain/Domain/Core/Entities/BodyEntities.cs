namespace Maw.Domain.Core.Entities
{
    // Entities that the parts only pass through as request bodies or payloads.

    public class Launcher
    {
        public int Id { get; set; }

        public string LauncherTitle { get; set; }
    }

    public class LauncherFeature
    {
    }

    public class UserPlaylistRelation
    {
    }

    public class MachineSchedule
    {
    }
}
