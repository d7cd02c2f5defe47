/*
 * Lets callers drive playback on monitors under api/Player: starting a given or an assigned
 * playlist, stopping, cleaning, refreshing content, and stepping forward or backward. Every action
 * is a POST that forwards its input to IPlayerService and returns 200 with no body once the
 * service call completes. Single-key start and stop actions wrap their MonitorKey in a one-element
 * array, so they call the same service methods as the bulk actions. All assigned-playlist starts
 * share one service method that takes a starting delay, and the undelayed variants pass 0.
 */
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Domain.Core.ViewModels.MonitorControlViewModels;
using Maw.Domain.Core.ViewModels.MonitorViewModels;
using Maw.Domain.Core.ViewModels.PlaylistViewModels;
using Maw.Infrastructure.Interfaces;
using Maw.Services.Interfaces;

namespace Gateway.Controllers.ApiControllers
{
    [CustomAuthorize]
    [RoutePrefix("api/Player")]
    public class PlayerController : ApiController
    {
        /// <summary>
        /// The only dependency the actions use; set by the constructor.
        /// </summary>
        private readonly IPlayerService _playerService;
        public PlayerController(IPlayerService playerService, IUnitOfWork unitOfWork)
        {
            _playerService = playerService;
        }

        [HttpOptions]
        public string OptionsPlaylist()
        {
            return null;
        }

        [HttpPost]
        [Route("StartPlaylistOnMonitor")]
        public async Task<IHttpActionResult> StartPlaylistOnMonitor(StartPlaylistViewModel model)
        {
            await _playerService.StartPlaylist(model);

            return Ok();
        }

        [HttpPost]
        [Route("StartAssignedPlaylist")]
        public async Task<IHttpActionResult> StartAssignedPlaylist(MonitorKey key)
        {
            // A delay of 0 with a one-element array makes starting one monitor the same call as
            // starting a list with no delay.
            await _playerService.StartAssignedPlaylistAsync(0, new[] { key });

            return Ok();
        }

        [HttpPost]
        [Route("StartAssignedPlaylistForAllMonitors")]
        public async Task<IHttpActionResult> StartAssignedPlaylistForAllMonitors(MonitorKey[] keys)
        {
            // Same call as the single-key version, with the whole bound array passed straight
            // through.
            await _playerService.StartAssignedPlaylistAsync(0, keys);

            return Ok();
        }

        [HttpPost]
        [Route("StartAssignedPlaylistForAllMonitorsWithDelay")]
        public async Task<IHttpActionResult> StartAssignedPlaylistForAllMonitorsWithDelay(MonitorKeysWithStartingDelay monitorKeysWithStartingDelay)
        {
            // Delay and keys arrive in one body object because Web API binds at most one complex
            // parameter from the request body.
            await _playerService.StartAssignedPlaylistAsync(monitorKeysWithStartingDelay.Delay, monitorKeysWithStartingDelay.Keys);

            return Ok();
        }

        [HttpPost]
        [Route("StopPlaylistOnMonitor")]
        public async Task<IHttpActionResult> StopPlaylistOnMonitor(MonitorKey key)
        {
            // Wrapping the single key lets single and bulk stop share StopPlaylist.
            await _playerService.StopPlaylist(new[] { key });

            return Ok();
        }

        [HttpPost]
        [Route("StopPlaylistOnAllMonitors")]
        public async Task<IHttpActionResult> StopPlaylistOnAllMonitors(MonitorKey[] keys)
        {
            await _playerService.StopPlaylist(keys);

            return Ok();
        }

        [HttpPost]
        [Route("CleanMonitor")]
        public async Task<IHttpActionResult> CleanMonitor(CleanViewModel model)
        {
            await _playerService.CleanMonitor(model);

            return Ok();
        }

        [HttpPost]
        [Route("RefreshContentOnMonitor")]
        public async Task<IHttpActionResult> RefreshContentOnMonitor(MonitorKey key)
        {
            await _playerService.RefreshContent(key);

            return Ok();
        }

        [HttpPost]
        [Route("ForwardOnMonitor")]
        public async Task<IHttpActionResult> ForwardOnMonitor(MonitorKey key)
        {
            await _playerService.PlayForward(key);

            return Ok();
        }

        [HttpPost]
        [Route("BackwardOnMonitor")]
        public async Task<IHttpActionResult> BackwardOnMonitor(MonitorKey key)
        {
            await _playerService.PlayBackward(key);

            return Ok();
        }

        [HttpPost]
        [Route("StartPlaylistOnAllAssignedMonitors")]
        public async Task<IHttpActionResult> StartPlaylistOnAllAssignedMonitors(int idPlaylist)
        {
            // idPlaylist is a simple int without FromBody, so it binds from the query string
            // rather than the POST body. For example:
            // StartPlaylistOnAllAssignedMonitors?idPlaylist=7.
            await _playerService.StartPlaylistOnAllAssignedMonitors(idPlaylist);

            return Ok();
        }
    }
}
