namespace Maw.Common.Domain.Models.WallsModels
{
    /// <summary>The position a monitor is locked to inside its group.</summary>
    public class LockedCoordinates
    {
        public int MonitorGroupId { get; set; }

        public string MonitorHandler { get; set; }

        public int TopPoint { get; set; }

        public int LeftPoint { get; set; }
    }
}
