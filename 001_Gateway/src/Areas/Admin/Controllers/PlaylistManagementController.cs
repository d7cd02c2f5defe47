/*
 * Administrator endpoints for playlist sharing. Two GETs list the company's playlists and its
 * user-playlist assignments, and two POSTs add or remove a user-playlist relation taken from the
 * request body. The class has no route prefix, so each action carries its full
 * api/Admin/PlaylistManagement route. Each call is a single pass-through to the playlist service,
 * and no company id is passed from here.
 */
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Maw.Domain.Core.Entities;
using Maw.Services.Interfaces;

namespace Gateway.Areas.Admin.Controllers
{
    [CustomAuthorize(Roles = "Administrator")]
    public class PlaylistManagementController : ApiController
    {
        private readonly ICurrentUserDataService _currentUserDataService;
        private readonly IPlaylistService _playlistService;

        public PlaylistManagementController(IPlaylistService playlistService, ICurrentUserDataService currentUserDataService)
        {
            _playlistService = playlistService;
            _currentUserDataService = currentUserDataService;
        }

        [HttpOptions]
        public string OptionsPlaylist()
        {
            return null;
        }

        /// <summary>
        /// This method-level role filter repeats the one on the class; both require the
        /// Administrator role.
        /// </summary>
        [HttpGet]
        [CustomAuthorize(Roles = "Administrator")]
        [Route("api/Admin/PlaylistManagement/UserPlaylistsByCompany")]
        public async Task<IHttpActionResult> GetUserPlaylistsByCompany()
        {
            var resultUserPlaylistsModel = await _playlistService.GetUserPlaylistsByCompanyAsync();

            return Ok(resultUserPlaylistsModel);
        }

        [HttpGet]
        [CustomAuthorize(Roles = "Administrator")]
        [Route("api/Admin/PlaylistManagement/PlaylistsByCompany")]
        public async Task<IHttpActionResult> GetPlaylistsByCompany()
        {
            var playlists = await _playlistService.GetPlaylistsByCompanyAsync();

            return Ok(playlists);
        }

        [HttpPost]
        [Route("api/Admin/PlaylistManagement/SharePlaylistWithUser")]
        public async Task<IHttpActionResult> SharePlaylistWithUser([FromBody] UserPlaylistRelation target)
        {
            // Returns an empty 200 OK once the service finishes; the body must carry the
            // user-playlist relation to share.
            await _playlistService.SharePlaylistWithUserAsync(target);

            return Ok();
        }

        [HttpPost]
        [Route("api/Admin/PlaylistManagement/DiscardPlaylistFromUser")]
        public async Task<IHttpActionResult> DiscardPlaylistFromUser([FromBody] UserPlaylistRelation target)
        {
            // Mirrors the share action, taking the same relation shape from the body and returning
            // an empty OK.
            await _playlistService.DiscardPlaylistFromUserAsync(target);

            return Ok();
        }
    }
}
