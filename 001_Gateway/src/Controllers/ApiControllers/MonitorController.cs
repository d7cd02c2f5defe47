/*
 * Manages monitors over Web API. Each action forwards its input to IMonitorService and replies 200
 * with the result or with an empty body. The actions cover listing monitors, assigning a playlist
 * to several monitors in one request, registering monitors reported for a machine, and updating
 * titles, start options and image resolution. They also switch screen identification and
 * fullscreen state. The controller keeps no state of its own between requests.
 */
using Gateway.Filters;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Domain.Core.ViewModels.MonitorViewModels;
using Maw.Services.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;

namespace Gateway.Controllers.ApiControllers
{
    [CustomAuthorize]
    [RoutePrefix("api/Monitor")]
    public class MonitorController : ApiController
    {
        private readonly ICurrentUserDataService _currentUserDataService;
        private readonly IMonitorService _monitorService;
        private readonly IPlayerService _playerService;

        public MonitorController(IPlayerService playerService, IMonitorService monitorService, ICurrentUserDataService currentUserDataService)
        {
            _monitorService = monitorService;
            _playerService = playerService;
            _currentUserDataService = currentUserDataService;
        }

        /// <summary>
        /// This method has no verb attribute, so Web API binds it to OPTIONS because its name
        /// starts with "Options". It returns an empty body.
        /// </summary>
        public string OptionsPlaylist()
        {
            return null;
        }
        [HttpGet]
        public async Task<IHttpActionResult> Get()
        {
            // This differs from all-monitors only in the service call, which here asks for active
            // monitors.
            List<Monitor> result = await _monitorService.GetActiveMonitorsByUserAsync();
            return Ok(result);
        }

        [HttpGet]
        [Route("all-monitors")]
        public async Task<IHttpActionResult> GetAllMonitorsByUserAsync()
        {
            var result = await _monitorService.GetMonitorsByCurrentUserAsync();
            return Ok(result);
        }

        /// <summary>
        /// Assign and AssignAndPlay take the same PluralAssignment body and differ only in which
        /// service method they call.
        /// </summary>
        [HttpPost]
        [Route("Assign")]
        public async Task<IHttpActionResult> Assign([FromBody] PluralAssignment assignments)
        {
            await _monitorService.AssignPlaylistToMonitorsAsync(assignments);
            return Ok();
        }

        [HttpPost]
        [Route("AssignAndPlay")]
        public async Task<IHttpActionResult> AssignAndPlay([FromBody] PluralAssignment assignments)
        {
            await _monitorService.AssignPlaylistToMonitorsAndPlayAsync(assignments);
            return Ok();
        }

        /// <summary>
        /// The monitors are read from the body as a sequence and passed on unchanged.
        /// </summary>
        [HttpPost]
        [Route("add-actual-monitors")]
        public async Task<IHttpActionResult> AddActualMonitorsAsync(IEnumerable<Maw.Common.Domain.Models.MonitorModels.AddActualMonitorsInput> monitors)
        {
            await _monitorService.AddActualMonitorsAsync(monitors);
            return Ok();
        }

        /// <summary>
        /// The whole Machine is read from the body and handed to the service.
        /// </summary>
        [HttpPost]
        [Route("RegisterMonitors")]
        public async Task<IHttpActionResult> RegisterMonitorsAsync(Machine machine)
        {
            await _monitorService.RegisterNewMonitorsAsync(machine);
            return Ok();
        }

        [HttpPost]
        [Route("UpdateMonitorTitle")]
        public async Task<IHttpActionResult> UpdateMonitorTitle([FromBody] UpdateMonitorTitleViewModel model)
        {
            await _monitorService.UpdateMonitorTitleAsync(model);
            return Ok();
        }

        [HttpPost]
        [Route("UpdateMonitorStartOptions")]
        public async Task<IHttpActionResult> UpdateMonitorStartOptions([FromBody] UpdateMonitorStartOptionsViewModel model)
        {
            await _monitorService.UpdateMonitorStartOptionsAsync(model);
            return Ok();
        }

        /// <summary>
        /// The keys come from the body as an array. The disable action takes none.
        /// </summary>
        [HttpPost]
        [Route("enable-identify-screens")]
        public async Task<IHttpActionResult> EnableIdentifyScreens(MonitorKey[] keys)
        {
            await _monitorService.EnableIdentifyScreensAsync(keys);
            return Ok();
        }

        [HttpPost]
        [Route("disable-identify-screens")]
        public async Task<IHttpActionResult> DisableIdentifyScreens()
        {
            await _monitorService.DisableIdentifyScreensAsync();
            return Ok();
        }

        /// <summary>
        /// The flag is read from the query string and is true when it is omitted.
        /// </summary>
        [HttpPut]
        [Route("change-image-resolution")]
        public async Task<IHttpActionResult> ChangeImageResolutionAsync(UpdateMonitorImageResolutionViewModel model, bool isToDecreaseResolutionForScreensExceptFullScreen = true)
        {
            await _monitorService.ChangeImageResolutionAsync(model, isToDecreaseResolutionForScreensExceptFullScreen);
            return Ok();
        }

        /// <summary>
        /// The reset models arrive in the body as a sequence and are passed on in one call.
        /// </summary>
        [HttpPut]
        [Route("reset-image-resolution")]
        public async Task<IHttpActionResult> ResetImageResolutionAsync(IEnumerable<ResetMonitorImageResolutionViewModel> models)
        {
            await _monitorService.ResetImageResolutionAsync(models);
            return Ok();
        }

        /// <summary>
        /// The list of machine addresses is read from the body.
        /// </summary>
        [HttpPost]
        [Route("connect-to-web-monitor-group")]
        public async Task<IHttpActionResult> ConnectedToWebMonitorGroupAsync(List<string> machineAddresses)
        {
            await _monitorService.ConnectedToWebMonitorGroupAsync(machineAddresses);

            return Ok();
        }

        /// <summary>
        /// All three arguments are simple types, so Web API binds them from the query string.
        /// </summary>
        [HttpPut]
        [Route("set-fullscreen")]
        public async Task<IHttpActionResult> SetFullscreen(string machinePhysicalAddress, string monitorHandler, bool isFullscreen)
        {
            await _monitorService.SetFullscreen(machinePhysicalAddress, monitorHandler, isFullscreen);

            return Ok();
        }

        /// <summary>
        /// This takes no input and returns whatever fullscreen data the service reports.
        /// </summary>
        [HttpGet]
        [Route("get-fullscreen")]
        public async Task<IHttpActionResult> GetFullscreen()
        {
            var result = await _monitorService.GetFullscreenAsync();

            return Ok(result);
        }
    }
}
