using System;
using Maw.Domain.Core.Enumerations;

namespace Maw.Domain.Core.RealtimeInteraction.ReceivedDataModels
{
    /// <summary>
    /// The state of one screen pushed to the web viewers, with the URL of its cached snapshot.
    /// </summary>
    public class ScreenFrame
    {
        public int SnapshotInterval { get; set; }

        public string ImageUrl { get; set; }

        public ScreenContentMode ScreenContentMode { get; set; }

        public string ScreenContentStatus { get; set; }

        public bool IsPrimary { get; set; }

        public bool IsSplashEnabled { get; set; }

        public string MachinePhysicalAddress { get; set; }

        public string MachineName { get; set; }

        public string MonitorHandler { get; set; }

        public int? PlaylistId { get; set; }

        public string PlaylistTitle { get; set; }

        public string ApplicationTitle { get; set; }

        public int? ApplicationId { get; set; }

        public double? AppPercentProgress { get; set; }

        public TimeSpan? AppTimeLeft { get; set; }
    }
}
