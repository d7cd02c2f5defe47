using System;
using Maw.Domain.Core.Enumerations;

namespace Maw.Domain.Core.Entities
{
    /// <summary>
    /// A playlist that a screen plays from Start to End, again each day or week when it recurs,
    /// until RecurrenceEnd.
    /// </summary>
    public class Schedule
    {
        public int Id { get; set; }

        public string Title { get; set; }

        public string MachinePhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }

        public Playlist Playlist { get; set; }

        public bool IsActive { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public ScheduleRecurrence Recurrence { get; set; }

        public DateTime? RecurrenceEnd { get; set; }
    }
}
