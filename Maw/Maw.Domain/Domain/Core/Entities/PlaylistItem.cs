using System;

namespace Maw.Domain.Core.Entities
{
    /// <summary>
    /// One application of a playlist. The launch settings carry the names of the agent's
    /// ApplicationInfo, which the agent builds from the item.
    /// </summary>
    public class PlaylistItem
    {
        public int Id { get; set; }

        /// <summary>
        /// One of the <see cref="Entities.PlaylistItemType"/> values.
        /// </summary>
        public int PlaylistItemType { get; set; }

        public string FileId { get; set; }

        public MediaFile File { get; set; }

        public string Title { get; set; }

        /// <summary>Path of the program that shows the item.</summary>
        public string FullPath { get; set; }

        public string Parameters { get; set; }

        /// <summary>How long the item shows before the next one.</summary>
        public TimeSpan TimeDuration { get; set; }

        public int PositionInPlaylist { get; set; }

        public bool WindowStateMaximized { get; set; }

        public bool IsAppWatchdogEnabled { get; set; }

        public bool HideIconInTaskbar { get; set; }

        public bool SkipIfNoInternet { get; set; }
    }
}
