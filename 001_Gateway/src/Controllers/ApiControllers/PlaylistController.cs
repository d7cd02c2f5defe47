/*
 * Provides create, read, update and delete for playlists under api/Playlist. Each action forwards
 * to IPlaylistService and returns its result in a 200. The list action scopes results to the
 * caller by reading the user id from ICurrentUserDataService. Fetch, create, update and delete
 * take their input directly from the route or the request body.
 */
using Gateway.Filters;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.ViewModels.PlaylistViewModels;
using Maw.Services.Interfaces;
using System.Threading.Tasks;
using System.Web.Http;

namespace Gateway.Controllers.ApiControllers
{
    [CustomAuthorize]
    [RoutePrefix("api/Playlist")]
    public class PlaylistController : ApiController
    {
        private readonly IPlaylistService _playlistService;
        private readonly ICurrentUserDataService _currentUserDataService;

        public PlaylistController(IPlaylistService playlistService, ICurrentUserDataService currentUserDataService)
        {
            _playlistService = playlistService;
            _currentUserDataService = currentUserDataService;
        }

        [HttpOptions]
        public string OptionsPlaylist()
        {
            return null;
        }

        [HttpGet]
        public async Task<IHttpActionResult> Get()
        {
            // UserId is nullable, and .Value throws InvalidOperationException when it has no
            // value, so this action depends on the current user having been resolved before it
            // runs.
            var playlists = await _playlistService.GetPlaylistsByUserAsync(_currentUserDataService.UserId.Value);

            return Ok(playlists);
        }

        [HttpGet]
        [Route("{id}")]
        public async Task<IHttpActionResult> Get(int id)
        {
            var playlist = await _playlistService.GetPlaylistByIdAsync(id);

            return Ok(playlist);
        }

        [HttpPost]
        public async Task<IHttpActionResult> Post([FromBody] CreatePlaylistViewModel model)
        {
            var playlist = await _playlistService.AddPlaylistAsync(model);

            return Ok(playlist);
        }

        [HttpPut]
        public async Task<IHttpActionResult> Put([FromBody] UpdatePlaylistViewModel model)
        {
            // The playlist to change is identified only by the body model; no id is read from the
            // route.
            var playlist = await _playlistService.UpdatePlaylistAsync(model);

            return Ok(playlist);
        }

        [HttpDelete]
        [Route("{id}")]
        public async Task<IHttpActionResult> Delete(int id)
        {
            await _playlistService.DeletePlaylistAsync(id);

            return Ok();
        }
    }
}
