/*
 * Serves machine data to web users and relays agent reports to them. Reads are scoped either by
 * the given company or by the caller's own user id. Updates go straight to the Machines,
 * UserLocations and Errors tables by physical address. Replies go to the one web connection that
 * asked, while error reports are first stored and then sent to every user group that the monitor
 * repository links to the machine. The sync package for an agent is built by ScheduleService from
 * the machine's monitors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.RealtimeInteraction.Notifications;
using Maw.Domain.Core.ViewModels.LauncherViewModels;
using Maw.Domain.Core.ViewModels.MachineViewModels;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Infrastructure.Interfaces.Repositories;
using Maw.Infrastructure.Repositories;
using Maw.Services.Interfaces;
using Maw.Web.Data;

namespace Maw.Services
{
    /// <summary>The machines of the caller or of a company, and the agents' reports passed on to the web users.</summary>
    public class MachineService : IMachineService
    {
        // Web client methods (the web client is not part of this repository).
        public const string LocalDataFetched = "LocalDataFetched";
        public const string MonitorErrorOnDesktop = "MonitorErrorOnDesktop";
        public const string MachineErrorOnDesktop = "MachineErrorOnDesktop";
        public const string NotifyUserWithInfo = "NotifyUserWithInfo";

        private readonly ICurrentUserDataService _currentUser;
        private readonly IMachineRepository _machines;
        private readonly IMonitorRepository _monitors;
        private readonly IRealTimeSender _sender;

        public MachineService(ICurrentUserDataService currentUser, IMachineRepository machines, IMonitorRepository monitors, IRealTimeSender sender)
        {
            _currentUser = currentUser;
            _machines = machines;
            _monitors = monitors;
            _sender = sender;
        }

        /// <summary>
        /// The company is taken from the argument, not from the caller.
        /// </summary>
        public async Task<object> GetMachinesByCompanyAsync(int companyId) => await _machines.GetByCompanyAsync(companyId);

        /// <summary>
        /// Returns only the caller's own active machines; UserId.Value throws
        /// UnauthorizedAccessException when the request has no user.
        /// </summary>
        public async Task<object> GetActiveMachinesByOwnerAsync() =>
            await MachineRepository.QueryWithMonitorsAsync("WHERE m.\"UserId\" = @userId AND m.\"IsActive\"", new { userId = _currentUser.UserId.Value });

        /// <summary>
        /// Sent to the single connection that asked, not to a group.
        /// </summary>
        public Task NotifyWebLocalDataFetchedAsync(string contextId, List<LocalLauncherViewModel> launchers) =>
            _sender.SendToConnectionAsync(contextId, LocalDataFetched, launchers);

        public Task NotifyWebAboutMonitorErrorOnDesktopAsync(string physicalAddress, string monitorHandler, ErrorReport report) =>
            ReportErrorAsync(physicalAddress, monitorHandler, report, MonitorErrorOnDesktop);

        public Task NotifyWebAboutMachineErrorOnDesktopAsync(string physicalAddress, ErrorReport report) =>
            ReportErrorAsync(physicalAddress, null, report, MachineErrorOnDesktop);

        /// <summary>
        /// The notification's UserId doubles as the name of that user's group.
        /// </summary>
        public Task NotifyWebUserWithInfoAsync(Notification notification) =>
            _sender.SendToGroupsAsync(new[] { notification.UserId }, NotifyUserWithInfo, notification.Message);

        public async Task<MachineSynchPackage> GetSynchDataAsync(string physicalAddress)
        {
            var machine = await _machines.GetOneAsync(physicalAddress);
            // An unknown machine still gets a package, built from an empty monitor list.
            return await ScheduleService.BuildSynchPackageAsync(physicalAddress, machine?.Monitors ?? new List<Monitor>());
        }

        public async Task UpdateMachineTitleAsync(MachineTitleReportViewModel model)
        {
            // Dapper binds Title and PhysicalAddress from the model's properties; an unknown
            // address updates no row.
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync("UPDATE \"Machines\" SET \"Title\" = @Title WHERE \"PhysicalAddress\" = @PhysicalAddress", model);
        }

        public async Task<string> GetLocationNameByPhysicalAddressAsync(string physicalAddress)
        {
            // Falls back to the title when no location name is set, and returns null when the
            // machine does not exist.
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.QueryFirstOrDefaultAsync<string>(
                    "SELECT COALESCE(\"LocationName\", \"Title\") FROM \"Machines\" WHERE \"PhysicalAddress\" = @physicalAddress", new { physicalAddress });
        }

        public async Task UpdateMachineShowPrimaryFlagAsync(MachineShowPrimaryFlagViewModel model)
        {
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync("UPDATE \"Machines\" SET \"ShowPrimary\" = @ShowPrimary WHERE \"PhysicalAddress\" = @PhysicalAddress", model);
        }

        public async Task SetUserLocationAsync(UpdateUserLocationViewModel model)
        {
            // One location per user, so a second call overwrites the first; an empty UserId in the
            // model means the caller.
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync(
                    "INSERT INTO \"UserLocations\" (\"UserId\", \"LocationName\") VALUES (@userId, @LocationName) " +
                    "ON CONFLICT (\"UserId\") DO UPDATE SET \"LocationName\" = EXCLUDED.\"LocationName\"",
                    new { userId = string.IsNullOrEmpty(model.UserId) ? _currentUser.UserId.Value : model.UserId, model.LocationName });
        }

        public async Task<object> GetUserLocationAsync(string userId)
        {
            // Null when the user has no stored location.
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.QueryFirstOrDefaultAsync<string>("SELECT \"LocationName\" FROM \"UserLocations\" WHERE \"UserId\" = @userId", new { userId });
        }

        /// <summary>
        /// Only a command to the agent; nothing is stored.
        /// </summary>
        public Task StopAllPlaylists(string physicalAddress) => _sender.SendToGroupsAsync(new[] { physicalAddress }, SignalRApiConstants.StopAllContent);

        /// <summary>Stores the error and tells the users who may see the machine.</summary>
        private async Task ReportErrorAsync(string physicalAddress, string monitorHandler, ErrorReport report, string method)
        {
            // The error is stored before anyone is told. The enum is kept as its integer, and the
            // exception as its full ToString text, or null when there is none.
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync(
                    "INSERT INTO \"Errors\" (\"PhysicalAddress\", \"MonitorHandler\", \"ErrorType\", \"Message\", \"Details\") VALUES (@physicalAddress, @monitorHandler, @type, @Message, @details)",
                    new { physicalAddress, monitorHandler, type = (int)report.ErrorType, report.Message, details = report.Exception?.ToString() });
            var users = await _monitors.GetUsersRelatedToMachineAsync(physicalAddress, true);
            // Distinct removes repeated user ids, so each group is addressed only once.
            await _sender.SendToGroupsAsync(users.Distinct().ToList(), method, report);
        }
    }
}
