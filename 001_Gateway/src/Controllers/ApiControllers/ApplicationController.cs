/*
 * Looks up a playlist item and passes application-level commands over Web API. Each action
 * forwards its arguments to IPlaylistService or IApplicationService, then replies 200 with the
 * service result or with an empty body. Every action sits behind CustomAuthorize. The controller
 * keeps no state between requests apart from the two injected services.
 */
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Maw.Services.Interfaces;
using Maw.Common.Domain.Enums;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace Gateway.Controllers.ApiControllers
{
    [CustomAuthorize]
    public class ApplicationController : ApiController
    {
        private readonly IPlaylistService _playlistService;
        private readonly IApplicationService _applicationService;

        public ApplicationController(IPlaylistService playlistService, IApplicationService applicationService)
        {
            _playlistService = playlistService;
            _applicationService = applicationService;
        }

        /// <summary>
        /// Answers OPTIONS requests with an empty body.
        /// </summary>
        [HttpOptions]
        public string OptionsPlaylist()
        {
            return null;
        }

        [HttpGet]
        public async Task<IHttpActionResult> Get(int id)
        {
            var result = await _playlistService.GetPlaylistItemByIdAsync(id);

            return Ok(result);
        }

        /// <summary>
        /// The message and type are simple types, so Web API binds them from the query string, not
        /// from the body.
        /// </summary>
        [HttpPost]
        [Route("api/Application/notify-user-with-message")]
        public async Task<IHttpActionResult> NotifyUserWithMessageAsync([Required]string message, ApplicationNotificationTypes type)
        {
            await _applicationService.NotifyUserWithMessageAsync(message, type);

            return Ok();
        }

        /// <summary>
        /// The address list is a complex type, so it is read from the request body. The service
        /// call is synchronous, and Ok is returned once it returns.
        /// </summary>
        [HttpPost]
        [Route("api/Application/relaunch-aldelix")]
        public IHttpActionResult RelaunchAldeLix(List<string> physicalAddresses)
        {
            _applicationService.RelaunchAldeLix(physicalAddresses);

            return Ok();
        }
    }
}
