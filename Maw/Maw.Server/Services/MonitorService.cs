/*
 * Manages the monitors of the caller's company's machines and sends screen commands to their
 * agents, each machine's group being named by its physical address. Settings changes follow one
 * order: the Monitors row is written, then SendScreenProfileAsync rereads it, attaches the
 * assigned playlist and pushes the whole profile to the agent. Commands that cover several screens
 * are grouped by machine, so each agent gets one message. The full-screen key is static, shared by
 * every instance and request, and is mirrored into ImageCompressHelper.HasZoomed. Company queries
 * fill in the caller's company id, or 0 when there is none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Maw.Common.Domain.Models.MonitorModels;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.ViewModels.MonitorViewModels;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Infrastructure.Interfaces.Repositories;
using Maw.Infrastructure.Repositories;
using Maw.Services.Helpers;
using Maw.Services.Interfaces;
using Maw.Web.Data;

namespace Maw.Services
{
    /// <summary>The monitors of the caller's company's machines, their settings, and the screen commands to their agents.</summary>
    public class MonitorService : IMonitorService
    {
        /// <summary>The screen that a viewer shows full screen (its snapshots are then sent at full quality), or null.</summary>
        private static MonitorKey fullscreen;

        private const string CompanyMonitors =
            "SELECT mo.* FROM \"Monitors\" mo JOIN \"Machines\" m ON m.\"PhysicalAddress\" = mo.\"MachinePhysicalAddress\" " +
            "JOIN \"AspNetUsers\" o ON o.\"Id\" = m.\"UserId\" WHERE o.\"CompanyId\" = @companyId";

        private readonly ICurrentUserDataService _currentUser;
        private readonly IMonitorRepository _monitors;
        private readonly IRealTimeSender _sender;
        /// <summary>
        /// Resolved only when first used, by AssignPlaylistToMonitorsAndPlayAsync.
        /// </summary>
        private readonly Lazy<IPlayerService> _player;

        public MonitorService(ICurrentUserDataService currentUser, IMonitorRepository monitors, IRealTimeSender sender, Lazy<IPlayerService> player)
        {
            _currentUser = currentUser;
            _monitors = monitors;
            _sender = sender;
            _player = player;
        }

        public async Task<List<Monitor>> GetActiveMonitorsByUserAsync() =>
            await QueryAsync(CompanyMonitors + " AND m.\"IsActive\" AND mo.\"IsActive\" ORDER BY 1, 2", null);

        public async Task<object> GetMonitorsByCurrentUserAsync() => await QueryAsync(CompanyMonitors + " ORDER BY 1, 2", null);

        public async Task AssignPlaylistToMonitorsAsync(PluralAssignment assignments)
        {
            // All the rows are updated first and the profiles are sent afterwards, so each profile
            // read back already holds the new playlist. An unknown key updates nothing and sends
            // nothing.
            using (var db = new ApplicationDbContext())
                foreach (var key in assignments.Keys)
                    await db.Database.Connection.ExecuteAsync(
                        "UPDATE \"Monitors\" SET \"IdAssignedPlaylist\" = @PlaylistId WHERE \"MachinePhysicalAddress\" = @MachinePhysicalAddress AND \"MonitorHandler\" = @MonitorHandler",
                        new { assignments.PlaylistId, key.MachinePhysicalAddress, key.MonitorHandler });
            foreach (var key in assignments.Keys)
                await SendScreenProfileAsync(key.MachinePhysicalAddress, key.MonitorHandler);
        }

        /// <summary>The screen's profile (title, start option, assigned playlist) as it now stands, to its agent.</summary>
        private async Task SendScreenProfileAsync(string machinePhysicalAddress, string monitorHandler)
        {
            using (var db = new ApplicationDbContext())
            {
                // Rereads the row so that the agent receives what is now stored, not what the
                // caller sent.
                var screen = await db.Database.Connection.QueryFirstOrDefaultAsync<Monitor>(
                    "SELECT * FROM \"Monitors\" WHERE \"MachinePhysicalAddress\" = @machinePhysicalAddress AND \"MonitorHandler\" = @monitorHandler",
                    new { machinePhysicalAddress, monitorHandler });
                // No row means no message.
                if (screen == null) return;
                if (screen.IdAssignedPlaylist != null)
                    screen.AssignedPlaylist = await PlaylistRepository.LoadOneAsync(db.Database.Connection, screen.IdAssignedPlaylist.Value);
                await _sender.SendToGroupsAsync(new[] { machinePhysicalAddress }, SignalRApiConstants.ChangeScreen,
                    new { ScreenId = monitorHandler, Screen = screen, NotifyIconTitle = screen.MonitorTitle, NotifyIconText = "The screen's settings changed" });
            }
        }

        /// <summary>The monitors that the caller's agent finds connected, with their place on its desktop.</summary>
        public Task AddActualMonitorsAsync(IEnumerable<AddActualMonitorsInput> monitors) =>
            ExecuteAsync("INSERT INTO \"ActualMonitors\" (\"UserId\", \"MonitorUniqueKey\", \"BoundX\", \"BoundY\") VALUES (@UserId, @MonitorUniqueKey, @BoundX, @BoundY) " +
                "ON CONFLICT (\"UserId\", \"MonitorUniqueKey\") DO UPDATE SET \"BoundX\" = EXCLUDED.\"BoundX\", \"BoundY\" = EXCLUDED.\"BoundY\", \"Updated\" = now()",
                monitors.Select(m => new { UserId = _currentUser.UserId.Value, m.MonitorUniqueKey, m.BoundX, m.BoundY }).ToList());

        public async Task AssignPlaylistToMonitorsAndPlayAsync(PluralAssignment assignments)
        {
            // The assignment is stored and pushed to the agents before playback starts.
            await AssignPlaylistToMonitorsAsync(assignments);
            await _player.Value.StartAssignedPlaylistAsync(0, assignments.Keys);
        }

        /// <summary>The agent's own registration of its monitors, under the caller as owner.</summary>
        public async Task RegisterNewMonitorsAsync(Machine machine)
        {
            // The owner is set before each refresh, so every monitor is stored under the caller.
            machine.UserId = _currentUser.UserId.Value;
            foreach (var monitor in machine.Monitors)
                await _monitors.RefreshAsync(machine, monitor);
        }

        public async Task UpdateMonitorTitleAsync(UpdateMonitorTitleViewModel model)
        {
            // Write first, then push the reread profile.
            await ExecuteAsync("UPDATE \"Monitors\" SET \"MonitorTitle\" = @MonitorTitle WHERE \"MachinePhysicalAddress\" = @MachinePhysicalAddress AND \"MonitorHandler\" = @MonitorHandler", model);
            await SendScreenProfileAsync(model.MachinePhysicalAddress, model.MonitorHandler);
        }

        public async Task UpdateMonitorStartOptionsAsync(UpdateMonitorStartOptionsViewModel model)
        {
            // StartOptions is stored as its integer value.
            await ExecuteAsync("UPDATE \"Monitors\" SET \"StartOptions\" = @StartOptions WHERE \"MachinePhysicalAddress\" = @MachinePhysicalAddress AND \"MonitorHandler\" = @MonitorHandler",
                new { StartOptions = (int)model.StartOptions, model.MachinePhysicalAddress, model.MonitorHandler });
            await SendScreenProfileAsync(model.MachinePhysicalAddress, model.MonitorHandler);
        }

        public async Task EnableIdentifyScreensAsync(MonitorKey[] keys)
        {
            // Grouping sends one message per machine. Example: keys (A,1), (A,2) and (B,1) send
            // [1, 2] to A and [1] to B.
            foreach (var machine in keys.GroupBy(k => k.MachinePhysicalAddress))
                await _sender.SendToGroupsAsync(new[] { machine.Key }, SignalRApiConstants.EnableIdentifyScreens, (object)machine.Select(k => k.MonitorHandler).ToArray());
        }

        public async Task DisableIdentifyScreensAsync()
        {
            // Goes to every company machine that has monitors, whichever of them had
            // identification enabled; Distinct sends to each machine once.
            var machines = (await QueryAsync(CompanyMonitors, null)).Select(m => m.MachinePhysicalAddress).Distinct().ToList();
            await _sender.SendToGroupsAsync(machines, SignalRApiConstants.DisableIdentifyScreens);
        }

        /// <summary>
        /// Only the target machine gets the new size, and the flag is passed on unchanged.
        /// </summary>
        public Task ChangeImageResolutionAsync(UpdateMonitorImageResolutionViewModel model, bool isToDecreaseResolutionForScreensExceptFullScreen) =>
            _sender.SendToGroupsAsync(new[] { model.MachinePhysicalAddress }, SignalRApiConstants.ChangeScreenImageResolution,
                new UpdateMonitorImageResolution { ScreenId = model.ScreenId, ImageResolutionWidth = model.ImageResolutionWidth, ImageResolutionHeight = model.ImageResolutionHeight },
                isToDecreaseResolutionForScreensExceptFullScreen);

        public async Task ResetImageResolutionAsync(IEnumerable<ResetMonitorImageResolutionViewModel> models)
        {
            // Grouped by machine, as in EnableIdentifyScreensAsync.
            foreach (var machine in models.GroupBy(k => k.MachinePhysicalAddress))
                await _sender.SendToGroupsAsync(new[] { machine.Key }, SignalRApiConstants.ResetScreensImageResolution, (object)machine.Select(k => k.MonitorHandler).ToArray());
        }

        /// <summary>
        /// The method is not async, so the exception is thrown at the call rather than stored in a
        /// returned task.
        /// </summary>
        public Task ConnectedToWebMonitorGroupAsync(List<string> machineAddresses) => throw new NotSupportedException("The desktop agent has no event for a web viewer's arrival.");

        public Task SetFullscreen(string machinePhysicalAddress, string monitorHandler, bool isFullscreen)
        {
            // There is one full-screen screen for the whole server; turning full screen off clears
            // it, whichever screen is named.
            fullscreen = isFullscreen ? new MonitorKey { MachinePhysicalAddress = machinePhysicalAddress, MonitorHandler = monitorHandler } : null;
            // Kept in step with the key, so image compression knows that a screen is zoomed.
            ImageCompressHelper.HasZoomed = isFullscreen;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Null when no screen is full screen.
        /// </summary>
        public Task<object> GetFullscreenAsync() => Task.FromResult<object>(fullscreen);

        /// <summary>
        /// Null parameters mean the company query, filled with the caller's company id or 0 when
        /// there is none; every caller passes null.
        /// </summary>
        private async Task<List<Monitor>> QueryAsync(string sql, object parameters)
        {
            using (var db = new ApplicationDbContext())
                return (await db.Database.Connection.QueryAsync<Monitor>(sql, parameters ?? new { companyId = _currentUser.CompanyId ?? 0 })).ToList();
        }

        /// <summary>
        /// Each statement opens its own context. Dapper runs the statement once per element when
        /// parameters is a list, as AddActualMonitorsAsync passes.
        /// </summary>
        private static async Task ExecuteAsync(string sql, object parameters)
        {
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync(sql, parameters);
        }
    }
}
