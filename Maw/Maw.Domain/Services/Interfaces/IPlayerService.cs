/*
 * Declares player commands: start a playlist, start assigned playlists after a delay, stop, clean,
 * refresh and step forwards or backwards on a monitor, and start a playlist on every monitor it is
 * assigned to.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Domain.Core.ViewModels.MonitorControlViewModels;
using Maw.Domain.Core.ViewModels.PlaylistViewModels;

namespace Maw.Services.Interfaces
{
    public interface IPlayerService
    {
        Task StartPlaylist(StartPlaylistViewModel model);
        /// <summary>
        /// The delay is an int passed with the monitor keys.
        /// </summary>
        Task StartAssignedPlaylistAsync(int delay, IEnumerable<MonitorKey> keys);
        Task StopPlaylist(IEnumerable<MonitorKey> keys);
        Task CleanMonitor(CleanViewModel model);
        Task RefreshContent(MonitorKey key);
        Task PlayForward(MonitorKey key);
        Task PlayBackward(MonitorKey key);
        Task StartPlaylistOnAllAssignedMonitors(int idPlaylist);
    }
}
