/*
 * Groups what is known about one screen at snapshot time: its id, index and primary flag, its
 * content mode and status, and the playlist and application that are playing, with their progress.
 */
using System;
using Maw.Domain.Core.Enumerations;

namespace Maw.Domain.Core.RealtimeInteraction.ReceivedDataModels
{
    /// <summary>
    /// The snapshot and state of one screen, as the agent posts it.
    /// </summary>
    public class ScreenFrameData
    {
        /// <summary>The snapshot, base64 encoded.</summary>
        public string Image { get; set; }

        public string ScreenId { get; set; }

        public int ScreenIndex { get; set; }

        public bool ToDecreaseSnapshot { get; set; }

        public ScreenContentMode ScreenContentMode { get; set; }

        /// <summary>
        /// The status is free text, unlike the mode, which is an enum.
        /// </summary>
        public string ScreenContentStatus { get; set; }

        public bool IsPrimary { get; set; }

        public bool IsSplashEnabled { get; set; }

        /// <summary>
        /// The playlist, application, progress and time-left fields are nullable, so a frame can
        /// carry none of them.
        /// </summary>
        public int? PlaylistId { get; set; }

        public string PlaylistTitle { get; set; }

        public string ApplicationTitle { get; set; }

        public int? ApplicationId { get; set; }

        public double? AppPercentProgress { get; set; }

        public TimeSpan? AppTimeLeft { get; set; }
    }
}
