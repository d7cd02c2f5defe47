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

    /// <summary>A playlist shared with a user who does not own it.</summary>
    public class UserPlaylistRelation
    {
        public string UserId { get; set; }

        public int PlaylistId { get; set; }
    }

    public class MachineSchedule
    {
    }
}
