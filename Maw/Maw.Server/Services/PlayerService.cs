/*
 * Sends player commands to screens of machines the caller may reach, each screen named by a
 * MonitorKey of machine address and monitor handler. Every public method first runs
 * CheckMachinesAsync, which throws on the first unreachable machine. A command for several screens
 * is therefore sent to none of them when any one machine is refused. The playlist comes either
 * from the request, after PlaylistRepository.CanUseAsync accepts it, or from the screen's
 * IdAssignedPlaylist read by AssignedPlaylistAsync. SendAsync builds the one HandlePlaylist
 * package that all commands except cleaning use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Exceptions;
using Maw.Domain.Core.RealtimeInteraction.Enumerations;
using Maw.Domain.Core.ViewModels.MonitorControlViewModels;
using Maw.Domain.Core.ViewModels.PlaylistViewModels;
using Maw.Infrastructure.Interfaces;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Infrastructure.Repositories;
using Maw.Services.Interfaces;
using Maw.Web.Data;

namespace Maw.Services
{
    /// <summary>
    /// Playback on the screens of the machines the caller may reach: each command goes to the machine's group as the
    /// agent's player command package (HandlePlaylist: the screen, the playlist, what to do), or as CleanMonitors.
    /// </summary>
    public class PlayerService : IPlayerService
    {
        private readonly ICurrentUserDataService _currentUser;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRealTimeSender _sender;

        public PlayerService(ICurrentUserDataService currentUser, IUnitOfWork unitOfWork, IRealTimeSender sender)
        {
            _currentUser = currentUser;
            _unitOfWork = unitOfWork;
            _sender = sender;
        }

        public async Task StartPlaylist(StartPlaylistViewModel model)
        {
            // The model serves as the MonitorKey of the target screen, both for the access check
            // and for addressing the command.
            await CheckMachinesAsync(new[] { model });
            Playlist playlist;
            using (var db = new ApplicationDbContext())
            {
                // The check and the load share one context, which is disposed before the message
                // is sent.
                if (!await PlaylistRepository.CanUseAsync(db.Database.Connection, _currentUser.UserId.Value, model.PlaylistId))
                    throw new AccessForbiddenException("The playlist is not yours or shared with you.");
                playlist = await PlaylistRepository.LoadOneAsync(db.Database.Connection, model.PlaylistId);
            }
            await SendAsync(model, PlayerHandlingType.Start, playlist);
        }

        /// <summary>Starts each screen's assigned playlist, waiting the delay (seconds) between one screen and the next.</summary>
        public async Task StartAssignedPlaylistAsync(int delay, IEnumerable<MonitorKey> keys)
        {
            // The keys are materialised once so a lazy sequence is not enumerated twice, once by
            // the check and once by the loop.
            var list = keys.ToList();
            await CheckMachinesAsync(list);
            for (int i = 0; i < list.Count; i++)
            {
                // The delay falls between screens, not before the first. With delay 5 and three
                // screens, the starts come at about 0, 5 and 10 seconds.
                if (i > 0 && delay > 0) await Task.Delay(TimeSpan.FromSeconds(delay));
                var playlist = await AssignedPlaylistAsync(list[i]);
                // A screen with no assigned playlist stops the loop with ArgumentException.
                // Screens earlier in the list have already been started and stay started.
                if (playlist == null) throw new ArgumentException($"No playlist is assigned to monitor {list[i]}.");
                await SendAsync(list[i], PlayerHandlingType.Start, playlist);
            }
        }

        public async Task StopPlaylist(IEnumerable<MonitorKey> keys)
        {
            var list = keys.ToList();
            await CheckMachinesAsync(list);
            // Stop carries no playlist, so SendAsync titles the notification Player.
            foreach (var key in list) await SendAsync(key, PlayerHandlingType.Stop, null);
        }

        public async Task CleanMonitor(CleanViewModel model)
        {
            // Only the machine matters for the access check, so the key is built without a
            // handler. All listed handlers of that machine are cleaned with one message.
            await CheckMachinesAsync(new[] { new MonitorKey { MachinePhysicalAddress = model.MachinePhysicalAddress } });
            await _sender.SendToGroupsAsync(new[] { model.MachinePhysicalAddress }, SignalRApiConstants.CleanMonitors, new object[] { model.MonitorHandlers });
        }

        public async Task RefreshContent(MonitorKey key)
        {
            await CheckMachinesAsync(new[] { key });
            // Sends the assigned playlist with Refresh. When none is assigned, the playlist is
            // null and the notification title falls back to Player.
            await SendAsync(key, PlayerHandlingType.Refresh, await AssignedPlaylistAsync(key));
        }

        public async Task PlayForward(MonitorKey key)
        {
            await CheckMachinesAsync(new[] { key });
            await SendAsync(key, PlayerHandlingType.Forwards, null);
        }

        public async Task PlayBackward(MonitorKey key)
        {
            await CheckMachinesAsync(new[] { key });
            await SendAsync(key, PlayerHandlingType.Backwards, null);
        }

        /// <summary>Starts the playlist on every screen it is assigned to, of the machines the caller may reach.</summary>
        public async Task StartPlaylistOnAllAssignedMonitors(int idPlaylist)
        {
            List<MonitorKey> keys;
            // Screens are found by their IdAssignedPlaylist alone. Machines the caller cannot
            // reach are then dropped rather than refused, so the call succeeds even when only some
            // screens start.
            using (var db = new ApplicationDbContext())
                keys = (await db.Database.Connection.QueryAsync<MonitorKey>(
                    "SELECT \"MachinePhysicalAddress\", \"MonitorHandler\" FROM \"Monitors\" WHERE \"IdAssignedPlaylist\" = @idPlaylist", new { idPlaylist })).ToList();
            var reachable = new List<MonitorKey>();
            foreach (var key in keys)
                if (await _unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(_currentUser.UserId.Value, key.MachinePhysicalAddress)) reachable.Add(key);
            // A delay of 0 starts the screens back to back, and each screen's assigned playlist is
            // read again just before it is started.
            await StartAssignedPlaylistAsync(0, reachable);
        }

        private async Task<Playlist> AssignedPlaylistAsync(MonitorKey key)
        {
            using (var db = new ApplicationDbContext())
            {
                // Reading as int? lets both a missing Monitors row and a null IdAssignedPlaylist
                // come back as null. Either way the method returns null instead of throwing.
                int? id = await db.Database.Connection.QueryFirstOrDefaultAsync<int?>(
                    "SELECT \"IdAssignedPlaylist\" FROM \"Monitors\" WHERE \"MachinePhysicalAddress\" = @MachinePhysicalAddress AND \"MonitorHandler\" = @MonitorHandler",
                    new { key.MachinePhysicalAddress, key.MonitorHandler });
                return id == null ? null : await PlaylistRepository.LoadOneAsync(db.Database.Connection, id.Value);
            }
        }

        private async Task CheckMachinesAsync(IEnumerable<MonitorKey> keys)
        {
            // Addresses are made distinct so a machine with several screens in the request is
            // checked once.
            foreach (string address in keys.Select(k => k.MachinePhysicalAddress).Distinct())
                if (!await _unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(_currentUser.UserId.Value, address))
                    throw new AccessForbiddenException("The machine is not of your company.");
        }

        /// <summary>
        /// The machine's address is used as its real-time group name, and ScreenId carries the
        /// monitor handler that picks the screen. NotifyIconText joins Player: with the action
        /// name, for example Player: Stop.
        /// </summary>
        private Task SendAsync(MonitorKey key, PlayerHandlingType action, Playlist playlist) => _sender.SendToGroupsAsync(new[] { key.MachinePhysicalAddress },
            SignalRApiConstants.HandlePlaylist, new { ScreenId = key.MonitorHandler, Playlist = playlist, PlayerHandlingType = action, NotifyIconTitle = playlist?.Title ?? "Player", NotifyIconText = "Player: " + action });
    }
}
