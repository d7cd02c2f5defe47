/*
 * Stores display schedules in SQL through Dapper and keeps each machine informed of them. Every
 * read goes through QueryAsync, which selects the shared column list, orders by start and attaches
 * each row's playlist in one batch load. Reads that name a machine or an id first check the
 * caller's access to that machine, and list reads go through the company join in ReachableAsync.
 * Writes are validated by CheckAsync, run one statement, read the row back through FindAsync and
 * push it to the machine's group, so each notice carries the stored state with its playlist.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Enumerations;
using Maw.Domain.Core.Exceptions;
using Maw.Domain.Core.RealtimeInteraction.Enumerations;
using Maw.Domain.Core.ViewModels.MachineViewModels;
using Maw.Domain.Core.ViewModels.ScheduleViewModels;
using Maw.Infrastructure.Interfaces;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Infrastructure.Repositories;
using Maw.Services.Interfaces;
using Maw.Web.Data;

namespace Maw.Services
{
    /// <summary>
    /// Schedules: a playlist on a screen from Start to End, once or daily or weekly until RecurrenceEnd. A user schedules
    /// on the machines he may reach, with playlists he may use. A schedule is active while it is turned on and not over;
    /// the active ones go to the machine in its sync package, and each change goes to the machine as ScheduleUpdated.
    /// </summary>
    public class ScheduleService : IScheduleService
    {
        /// <summary>
        /// Every column has the alias s, so any clause passed to QueryAsync must keep Schedules
        /// aliased as s; it may add joins under other aliases.
        /// </summary>
        private const string Columns = "s.\"Id\", s.\"Title\", s.\"MachinePhysicalAddress\", s.\"MonitorHandler\", s.\"PlaylistId\", s.\"IsActive\", " +
            "s.\"Start\", s.\"End\", s.\"Recurrence\", s.\"RecurrenceEnd\"";

        private readonly ICurrentUserDataService _currentUser;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRealTimeSender _sender;

        public ScheduleService(ICurrentUserDataService currentUser, IUnitOfWork unitOfWork, IRealTimeSender sender)
        {
            _currentUser = currentUser;
            _unitOfWork = unitOfWork;
            _sender = sender;
        }

        /// <summary>True while the schedule is turned on and its last showing has not ended.</summary>
        public static bool IsRunning(Schedule schedule, DateTime now) =>
            schedule.IsActive && (schedule.Recurrence == ScheduleRecurrence.Once ? schedule.End > now : schedule.RecurrenceEnd == null || schedule.RecurrenceEnd > now);

        /// <summary>True when a showing of the schedule overlaps [from, to).</summary>
        public static bool OccursBetween(Schedule schedule, DateTime from, DateTime to)
        {
            // Every showing lasts End minus Start and repeats every step: one week for weekly, one
            // day otherwise. A one-off schedule never uses step, because the do loop then runs
            // only once.
            var length = schedule.End - schedule.Start;
            var step = TimeSpan.FromDays(schedule.Recurrence == ScheduleRecurrence.Weekly ? 7 : 1);
            var start = schedule.Start;
            // Jumps forward a whole number of steps to the last showing that could still reach
            // from; integer division floors the count. Example: daily 10:00–11:00 starting day 1,
            // from day 10 10:30. From minus length is day 10 09:30, which is 8 days 23.5 hours
            // after start; that floors to 8 days, so the check begins at day 9 10:00.
            if (schedule.Recurrence != ScheduleRecurrence.Once && from - length > start)
                start += TimeSpan.FromTicks((from - length - start).Ticks / step.Ticks * step.Ticks);
            // Continuing the example with to at 10:45: day 9 10:00–11:00 ends before from, so it
            // fails. The next step gives day 10 10:00, which starts before to and ends after from,
            // so the result is true. A showing that ends exactly at from does not count.
            do
            {
                if (start < to && start + length > from) return true;
                start += step;
            }
            while (schedule.Recurrence != ScheduleRecurrence.Once && start < to && (schedule.RecurrenceEnd == null || start <= schedule.RecurrenceEnd));
            return false;
        }

        /// <summary>
        /// What the machine's agent runs offline: its active schedules and its screens (those given), each with its
        /// playlist, the items in order and their files.
        /// </summary>
        public static async Task<MachineSynchPackage> BuildSynchPackageAsync(string physicalAddress, List<Monitor> monitors)
        {
            var now = DateTime.Now;
            using (var db = new ApplicationDbContext())
            {
                var connection = db.Database.Connection;
                // SQL keeps only the machine's turned-on schedules; IsRunning then drops those
                // past their end, using one now for all of them.
                var schedules = await QueryAsync(connection, "WHERE s.\"MachinePhysicalAddress\" = @physicalAddress AND s.\"IsActive\"", new { physicalAddress });
                // Loads the playlists of all given monitors at once and sets each monitor object
                // in place. A monitor with no assigned id, or whose playlist is not returned, gets
                // null.
                var assigned = await PlaylistRepository.LoadAsync(connection, monitors.Where(m => m.IdAssignedPlaylist != null).Select(m => m.IdAssignedPlaylist.Value));
                foreach (var monitor in monitors)
                    monitor.AssignedPlaylist = assigned.FirstOrDefault(p => p.Id == monitor.IdAssignedPlaylist);
                return new MachineSynchPackage { ActiveSchedules = schedules.Where(s => IsRunning(s, now)).ToList(), MonitorProfiles = monitors };
            }
        }

        public async Task<object> GetScheduleByScheduleRequestAsync(ScheduleRequestParameters parameters)
        {
            // Checks access to the requested machine, then keeps that screen's schedules that have
            // a showing in [From, To). Turned-off schedules are kept.
            await CheckMachineAsync(parameters.MachinePhysicalAddress);
            using (var db = new ApplicationDbContext())
                return (await QueryAsync(db.Database.Connection, "WHERE s.\"MachinePhysicalAddress\" = @MachinePhysicalAddress AND s.\"MonitorHandler\" = @MonitorHandler",
                    new { parameters.MachinePhysicalAddress, parameters.MonitorHandler })).Where(s => OccursBetween(s, parameters.From, parameters.To)).ToList();
        }

        public async Task<object> GetByTimelineRequestAsync(TimelineRequestParameters parameters)
        {
            // A null or empty address list means every reachable machine. IsActive is not checked
            // here.
            var schedules = await ReachableAsync();
            return schedules.Where(s => (parameters.PhysicalAddresses == null || parameters.PhysicalAddresses.Length == 0 || parameters.PhysicalAddresses.Contains(s.MachinePhysicalAddress))
                && OccursBetween(s, parameters.From, parameters.To)).ToList();
        }

        public async Task<object> GetSchedulesByMachineAsync(string physicalAddress, bool includeInactive)
        {
            // Without includeInactive, only schedules that IsRunning at this moment come back;
            // with it, every schedule of the machine comes back, including ones that are over.
            await CheckMachineAsync(physicalAddress);
            var now = DateTime.Now;
            using (var db = new ApplicationDbContext())
                return (await QueryAsync(db.Database.Connection, "WHERE s.\"MachinePhysicalAddress\" = @physicalAddress", new { physicalAddress }))
                    .Where(s => includeInactive || IsRunning(s, now)).ToList();
        }

        /// <summary>The schedules that show on the day (today when none is given) on the machines the caller may reach.</summary>
        public async Task<object> GetAllSchedulesByDateAsync(DateTime? date)
        {
            // Date drops the time, so the window runs from that midnight to the next. A one-off
            // showing from 23:00 to 01:00 the night before also counts, because it overlaps the
            // window.
            var day = (date ?? DateTime.Now).Date;
            return (await ReachableAsync()).Where(s => s.IsActive && OccursBetween(s, day, day.AddDays(1))).ToList();
        }

        /// <summary>
        /// FindAsync throws both for a missing id and for a machine the caller may not reach.
        /// </summary>
        public async Task<object> GetScheduleByIdAsync(int id) => await FindAsync(id);

        public async Task AddScheduleAsync(CreateScheduleDTO model)
        {
            await CheckAsync(model);
            await InsertAsync(model, model.MachinePhysicalAddress, model.MonitorHandler);
        }

        public async Task AddScheduleForListOfMonitorsAsync(CreateScheduleForListOfMonitorDTO model)
        {
            // Every monitor is checked before any row is inserted, so one refused machine or
            // playlist stops the whole call. Each check copies only the machine, playlist and
            // times from the shared model.
            if (model.Monitors == null || model.Monitors.Length == 0) throw new ArgumentException("No monitors were given.");
            foreach (var key in model.Monitors)
                await CheckAsync(new CreateScheduleDTO { MachinePhysicalAddress = key.MachinePhysicalAddress, PlaylistId = model.PlaylistId, Start = model.Start, End = model.End });
            // Each monitor gets its own row, id and ScheduleCreated notice, sent as soon as that
            // row is inserted.
            foreach (var key in model.Monitors)
                await InsertAsync(model, key.MachinePhysicalAddress, key.MonitorHandler);
        }

        public Task TurnOnScheduleAsync(int id) => SwitchAsync(id, true, ScheduleActionType.ScheduleRestored);

        public Task TurnOffScheduleAsync(int id) => SwitchAsync(id, false, ScheduleActionType.ScheduleDisabled);

        public async Task UpdateScheduleAsync(UpdateScheduleDTO model)
        {
            // Reading the old row first checks that it exists and that the caller may reach its
            // current machine. CheckAsync then checks the new machine and playlist.
            var old = await FindAsync(model.Id);
            await CheckAsync(model);
            // IsActive and the owning user are not in the SET list, so an update keeps them.
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync(
                    "UPDATE \"Schedules\" SET \"Title\" = @Title, \"MachinePhysicalAddress\" = @MachinePhysicalAddress, \"MonitorHandler\" = @MonitorHandler, " +
                    "\"PlaylistId\" = @PlaylistId, \"Start\" = @Start, \"End\" = @End, \"Recurrence\" = @Recurrence, \"RecurrenceEnd\" = @RecurrenceEnd WHERE \"Id\" = @Id",
                    new { model.Title, model.MachinePhysicalAddress, model.MonitorHandler, model.PlaylistId, model.Start, model.End, Recurrence = (int)model.Recurrence, model.RecurrenceEnd, model.Id });
            // If the schedule moved to another machine or screen, the old place gets
            // ScheduleDisabled with the old row so it drops the schedule. The edited row, read
            // back afterwards, goes to the new place.
            if (old.MachinePhysicalAddress != model.MachinePhysicalAddress || old.MonitorHandler != model.MonitorHandler)
                await NotifyAsync(old, ScheduleActionType.ScheduleDisabled);
            await NotifyAsync(await FindAsync(model.Id), ScheduleActionType.ScheduleEdited);
        }

        public async Task RemoveScheduleAsync(int id)
        {
            // Loaded before the delete so the notice can still carry the row and its machine
            // address; loading also checks access.
            var schedule = await FindAsync(id);
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync("DELETE FROM \"Schedules\" WHERE \"Id\" = @id", new { id });
            await NotifyAsync(schedule, ScheduleActionType.ScheduleDisabled);
        }

        private async Task SwitchAsync(int id, bool isActive, ScheduleActionType action)
        {
            // This read serves only the existence and access checks. The row is read again after
            // the update so the notice carries the new IsActive.
            await FindAsync(id);
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync("UPDATE \"Schedules\" SET \"IsActive\" = @isActive WHERE \"Id\" = @id", new { id, isActive });
            await NotifyAsync(await FindAsync(id), action);
        }

        private async Task InsertAsync(CreateScheduleDTO model, string physicalAddress, string monitorHandler)
        {
            int id;
            using (var db = new ApplicationDbContext())
                id = await db.Database.Connection.ExecuteScalarAsync<int>(
                    "INSERT INTO \"Schedules\" (\"Title\", \"MachinePhysicalAddress\", \"MonitorHandler\", \"PlaylistId\", \"UserId\", \"Start\", \"End\", \"Recurrence\", \"RecurrenceEnd\") " +
                    "VALUES (@Title, @physicalAddress, @monitorHandler, @PlaylistId, @userId, @Start, @End, @Recurrence, @RecurrenceEnd) RETURNING \"Id\"",
                    new { model.Title, physicalAddress, monitorHandler, model.PlaylistId, userId = _currentUser.UserId.Value, model.Start, model.End, Recurrence = (int)model.Recurrence, model.RecurrenceEnd });
            await NotifyAsync(await FindAsync(id), ScheduleActionType.ScheduleCreated);
        }

        /// <summary>The schedule must end after it starts, on a machine the caller may reach, with a playlist he may use.</summary>
        private async Task CheckAsync(CreateScheduleDTO model)
        {
            // Equal times are refused too, which keeps every showing's length positive for
            // OccursBetween.
            if (model.End <= model.Start) throw new ArgumentException("The schedule must end after it starts.");
            await CheckMachineAsync(model.MachinePhysicalAddress);
            using (var db = new ApplicationDbContext())
                if (!await PlaylistRepository.CanUseAsync(db.Database.Connection, _currentUser.UserId.Value, model.PlaylistId))
                    throw new AccessForbiddenException("The playlist is not yours or shared with you.");
        }

        private async Task CheckMachineAsync(string physicalAddress)
        {
            // A refused machine throws here, which stops every caller before any write or send.
            if (!await _unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(_currentUser.UserId.Value, physicalAddress))
                throw new AccessForbiddenException("The machine is not of your company.");
        }

        private async Task<Schedule> FindAsync(int id)
        {
            Schedule schedule;
            using (var db = new ApplicationDbContext())
                schedule = (await QueryAsync(db.Database.Connection, "WHERE s.\"Id\" = @id", new { id })).FirstOrDefault();
            // The id lookup has no access filter in SQL, so this machine check is what stops a
            // caller from reading a schedule on a machine they may not reach.
            if (schedule == null) throw new RecordNotFoundException($"Schedule {id} not found.");
            await CheckMachineAsync(schedule.MachinePhysicalAddress);
            return schedule;
        }

        /// <summary>The schedules on the machines of the caller's company.</summary>
        private async Task<List<Schedule>> ReachableAsync()
        {
            // Joins each schedule's machine to its owner o and to the caller u. A row matches when
            // the caller owns the machine or has the owner's CompanyId.
            using (var db = new ApplicationDbContext())
                return await QueryAsync(db.Database.Connection,
                    "JOIN \"Machines\" m ON m.\"PhysicalAddress\" = s.\"MachinePhysicalAddress\" JOIN \"AspNetUsers\" o ON o.\"Id\" = m.\"UserId\" " +
                    "JOIN \"AspNetUsers\" u ON u.\"Id\" = @userId WHERE o.\"Id\" = u.\"Id\" OR o.\"CompanyId\" = u.\"CompanyId\"", new { userId = _currentUser.UserId.Value });
        }

        private static async Task<List<Schedule>> QueryAsync(IDbConnection connection, string clause, object parameters)
        {
            // Rows map to ScheduleRow so the PlaylistId column has a place to go. Playlists for
            // all rows come in one load and are matched by id, so a row whose playlist is not
            // returned gets null. Cast keeps the same objects, typed as Schedule.
            var rows = (await connection.QueryAsync<ScheduleRow>($"SELECT {Columns} FROM \"Schedules\" s {clause} ORDER BY s.\"Start\", s.\"Id\"", parameters)).ToList();
            var playlists = await PlaylistRepository.LoadAsync(connection, rows.Select(r => r.PlaylistId));
            foreach (var row in rows)
                row.Playlist = playlists.FirstOrDefault(p => p.Id == row.PlaylistId);
            return rows.Cast<Schedule>().ToList();
        }

        /// <summary>
        /// Machines listen on groups named by physical address. The payload carries the screen, the
        /// whole schedule with its playlist, the action, and a title and text for the notification.
        /// </summary>
        private Task NotifyAsync(Schedule schedule, ScheduleActionType action) => _sender.SendToGroupsAsync(new[] { schedule.MachinePhysicalAddress },
            SignalRApiConstants.ScheduleUpdated, new { ScreenId = schedule.MonitorHandler, Schedule = schedule, ScheduleActionType = action, NotifyIconTitle = schedule.Title, NotifyIconText = "Schedule: " + action });

        /// <summary>
        /// Adds the PlaylistId column that QueryAsync reads to find each row's playlist.
        /// </summary>
        public class ScheduleRow : Schedule
        {
            public int PlaylistId { get; set; }
        }
    }
}
