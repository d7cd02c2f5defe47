using System;
using Maw.Domain.Core.Enumerations;

namespace Maw.Domain.Core.ViewModels.ScheduleViewModels
{
    // Request bodies read by the schedule and client services.

    /// <summary>The schedules of one screen that occur between From and To.</summary>
    public class ScheduleRequestParameters : Common.MonitorKey.MonitorKey
    {
        public DateTime From { get; set; }

        public DateTime To { get; set; }
    }

    /// <summary>The schedules that occur between From and To on the machines (all the caller may reach when none is named).</summary>
    public class TimelineRequestParameters
    {
        public DateTime From { get; set; }

        public DateTime To { get; set; }

        public string[] PhysicalAddresses { get; set; }
    }

    /// <summary>A playlist played on a screen from Start to End, recurring until RecurrenceEnd.</summary>
    public class CreateScheduleDTO : Common.MonitorKey.MonitorKey
    {
        public string Title { get; set; }

        public int PlaylistId { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public ScheduleRecurrence Recurrence { get; set; }

        public DateTime? RecurrenceEnd { get; set; }
    }

    /// <summary>The same schedule on each of the monitors (its own key is not used).</summary>
    public class CreateScheduleForListOfMonitorDTO : CreateScheduleDTO
    {
        public Common.MonitorKey.MonitorKey[] Monitors { get; set; }
    }

    public class UpdateScheduleDTO : CreateScheduleDTO
    {
        public int Id { get; set; }
    }

    /// <summary>The power schedule a machine reports as kept, for the viewer who asked.</summary>
    public class ScheduleData : Entities.MachineSchedule
    {
    }
}
