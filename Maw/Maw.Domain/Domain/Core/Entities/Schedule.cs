namespace Maw.Domain.Core.Entities
{
    public class Schedule
    {
        public int Id { get; set; }

        public string MonitorHandler { get; set; }

        public Playlist Playlist { get; set; }
    }
}
