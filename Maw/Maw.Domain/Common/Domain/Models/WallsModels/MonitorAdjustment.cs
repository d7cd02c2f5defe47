namespace Maw.Common.Domain.Models.WallsModels
{
    /// <summary>
    /// New picture settings for one monitor. Every property but MonitorHandler is an adjustment:
    /// the agent writes it under its own name to the registry and to the WallMonitor.
    /// </summary>
    public class MonitorAdjustment
    {
        public string MonitorHandler { get; set; }

        public int Brightness { get; set; }

        public int Contrast { get; set; }

        public int CompressionSubSampling { get; set; }

        public int CompressionQuality { get; set; }
    }
}
