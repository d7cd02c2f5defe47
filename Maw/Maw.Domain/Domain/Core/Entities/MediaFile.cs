using System;

namespace Maw.Domain.Core.Entities
{
    /// <summary>
    /// An uploaded media file. Named MediaFile so that files importing both System.IO and this
    /// namespace keep meaning System.IO.File by "File".
    /// </summary>
    public class MediaFile
    {
        public string Id { get; set; }

        public bool IsActive { get; set; }

        public string UserId { get; set; }

        public TimeSpan? Duration { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Stored name, "&lt;title&gt;___&lt;id&gt;&lt;extension&gt;"; the agent saves downloads under it.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Size in kilobytes.
        /// </summary>
        public double Size { get; set; }
    }
}
