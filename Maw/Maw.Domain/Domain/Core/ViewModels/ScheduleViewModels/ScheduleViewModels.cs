namespace Maw.Domain.Core.ViewModels.ScheduleViewModels
{
    // Request bodies read by the schedule and client services.

    public class ScheduleRequestParameters
    {
    }

    public class TimelineRequestParameters
    {
    }

    public class CreateScheduleDTO
    {
    }

    public class CreateSheduleForListOfMonitorDTO
    {
    }

    public class UpdateScheduleDTO
    {
    }

    public class ScheduleData
    {
    }
}
