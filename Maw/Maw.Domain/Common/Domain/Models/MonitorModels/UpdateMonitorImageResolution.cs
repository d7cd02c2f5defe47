namespace Maw.Common.Domain.Models.MonitorModels
{
    /// <summary>The size that snapshots of a screen are scaled to.</summary>
    public class UpdateMonitorImageResolution
    {
        public string ScreenId { get; set; }

        public int ImageResolutionWidth { get; set; }

        public int ImageResolutionHeight { get; set; }
    }
}
