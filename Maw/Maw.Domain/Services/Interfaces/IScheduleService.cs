/*
 * Declares schedule reads by request, timeline, machine, date or id, adding a schedule for one
 * target or for a list of monitors, turning schedules on or off, and updating and removing them.
 */
using System;
using System.Threading.Tasks;
using Maw.Domain.Core.ViewModels.ScheduleViewModels;

namespace Maw.Services.Interfaces
{
    public interface IScheduleService
    {
        Task<object> GetScheduleByScheduleRequestAsync(ScheduleRequestParameters parameters);
        Task<object> GetByTimelineRequestAsync(TimelineRequestParameters parameters);
        Task<object> GetSchedulesByMachineAsync(string physicalAddress, bool includeInactive);
        /// <summary>
        /// The date is nullable.
        /// </summary>
        Task<object> GetAllSchedulesByDateAsync(DateTime? date);
        Task<object> GetScheduleByIdAsync(int id);
        Task AddScheduleAsync(CreateScheduleDTO model);
        Task AddScheduleForListOfMonitorsAsync(CreateScheduleForListOfMonitorDTO model);
        /// <summary>
        /// A schedule is turned on or off by id alone.
        /// </summary>
        Task TurnOnScheduleAsync(int id);
        Task TurnOffScheduleAsync(int id);
        Task UpdateScheduleAsync(UpdateScheduleDTO model);
        Task RemoveScheduleAsync(int id);
    }
}
