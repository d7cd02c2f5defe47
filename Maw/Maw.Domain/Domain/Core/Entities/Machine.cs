using System.Collections.Generic;

namespace Maw.Domain.Core.Entities
{
    /// <summary>
    /// A desktop machine running the agent, keyed by its network physical address (12 hex digits).
    /// </summary>
    public class Machine
    {
        public string PhysicalAddress { get; set; }

        public string UserId { get; set; }

        public string Version { get; set; }

        public string Title { get; set; }

        /// <summary>Whether the primary screen is shown among the machine's screens.</summary>
        public bool ShowPrimary { get; set; }

        public List<Monitor> Monitors { get; set; }
    }
}
