/*
 * Serves assorted endpoints under api/Utils: a video-duration helper, the list of roles, and
 * launcher queries and updates. The launcher list actions scope their query to the current user's
 * company, read through the injected current-user service. Machine and launcher-id queries pass
 * their route values straight through. Every action answers 200 OK, with the fetched data as the
 * body where there is any.
 */
using Gateway.Filters;
using Gateway.UtilityMethods;
using Gateway.Util;
using Maw.Services.Interfaces;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Maw.Services.Interfaces.Walls;
using Maw.Services.Interfaces.Security;
using static Gateway.MappingProfiles.EntityToViewModelMappingProfile;
using Maw.Domain.Core;
using System;
using Gateway.Hubs;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.ViewModels.UserViewModels;
using Gateway.Hubs.Realtime;

namespace Gateway.Controllers.ApiControllers
{
    [CustomAuthorize]
    [RoutePrefix("api/Utils")]
    public class UtilsController : ApiController
    {
        private readonly IAccountService _accountService;
        private readonly ICurrentUserDataService _currentUserDataService;
        private readonly ILauncherService _launcherService;

        #region Constructors
        public UtilsController(
            IAccountService accountService, 
            ILauncherService launcherService,
            ICurrentUserDataService currentUserDataService)
        {
            _accountService = accountService;
            _launcherService = launcherService;
            _currentUserDataService = currentUserDataService;
        }
        #endregion

        public string OptionsPlaylist()
        {
            return null;
        }

        #region Youtube
        [HttpGet]
        [Route("GetYoutubeVideoDuration")]
        public IHttpActionResult GetYoutubeVideoDuration(string videoUrl)
        {
            // The URL comes from the query string and is handed unchanged to the static helper;
            // its result becomes the response body.
            var duration = YoutubeHelper.GetYoutubeVideoDuration(videoUrl);
            return Ok(duration);
        }
        #endregion

        #region Roles
        [HttpGet]
        [Route("GetRoles")]
        public IHttpActionResult GetRoles()
        {
            var roles = _accountService.GetAllRoles();
            if (roles != null)
            {
                // Each role is reshaped into a Value and Text pair holding its id and name; a null
                // result yields an OK with no body.
                var rolesData = roles.Select(x => new { Value = x.Id, Text = x.Name });
                return Ok(rolesData);
            }

            return Ok();
        }
        #endregion

        #region Launchers

        [HttpGet]
        [Route("Launchers/GetAll")]
        public async Task<IHttpActionResult> GetAll()
        {
            // CompanyId is nullable and read with Value, so a request from a user with no company
            // throws InvalidOperationException; the same holds for the two actions below.
            var launchers = await _launcherService.GetAllLaunchersByCompanyAsync(_currentUserDataService.CompanyId.Value);
            return Ok(launchers);
        }

        [HttpGet]
        [Route("Launchers/GetAllGeneric")]
        public async Task<IHttpActionResult> GetAllGeneric()
        {
            var launchers = await _launcherService.GetAllGenericLaunchersByCompanyAsync(_currentUserDataService.CompanyId.Value);
            return Ok(launchers);
        }

        [HttpGet]
        [Route("Launchers/GetAllLocal")]
        public async Task<IHttpActionResult> GetAllLocal()
        {
            var launchers = await _launcherService.GetAllLocalLaunchersByCompanyAsync(_currentUserDataService.CompanyId.Value);
            return Ok(launchers);
        }

        [HttpGet]
        [Route("Launchers/GetLocalByMachine/{physicalAddress}")]
        public async Task<IHttpActionResult> GetLocalByMachine(string physicalAddress)
        {
            // Unlike in the walls controllers, the address here carries no format annotation, so
            // any string is passed on.
            var launchers = await _launcherService.GetLocalByMachineAsync(physicalAddress);
            return Ok(launchers);
        }

        [HttpGet]
        [Route("Launchers/get-launcher-features/{launcherId}/{playlistItemId}")]
        public async Task<IHttpActionResult> GetLauncherFeatures(int launcherId, int playlistItemId)
        {
            // Both ids come from the route, e.g. get-launcher-features/3/17 passes launcherId 3
            // and playlistItemId 17 in that order.
            var features = await _launcherService.GetLauncherFeaturesByLauncherIdAsync(launcherId,playlistItemId);
            return Ok(features);
        }

        [HttpPost]
        [Route("Launchers/set-features-to-launcher")]
        public async Task<IHttpActionResult> SetFeaturesToLauncher([FromBody] LauncherFeature target)
        {
            // The feature entity is bound from the JSON body and handed to the service as is;
            // nothing is returned.
            await _launcherService.SetLauncherFeaturesAsync(target);
            return Ok();
        }

        #endregion
    }
}
