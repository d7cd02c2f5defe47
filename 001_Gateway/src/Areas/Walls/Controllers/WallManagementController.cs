/*
 * Exposes wall and screen control endpoints under api/walls/wall-management to users who pass the
 * custom authorization filter, which is given no role restriction here. The actions keyed by
 * physical address turn screen identification on or off, restart the client with administrator
 * rights, reset it, and start desktop rights and readiness checks. The actions keyed by user id
 * pass a true or false outcome to the service for that user. Each action awaits one call to the
 * wall management service and returns an empty 200 OK.
 */
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Maw.Services.Interfaces.Walls;

namespace Gateway.Areas.Walls.Controllers
{
    [CustomAuthorize]
    [RoutePrefix("api/walls/wall-management")]
    public class WallManagementController: ApiController
    {
        private readonly IWallManagementService _wallManagementService;

        public WallManagementController(IWallManagementService wallManagementService)
        {
            _wallManagementService = wallManagementService;
        }

        /// <summary>
        /// The pattern admits exactly twelve hexadecimal digits in either case with no separators:
        /// a1B2c3D4e5F6 matches, while a1-b2-c3-d4-e5-f6 (17 characters) does not.
        /// </summary>
        [HttpPost]
        [Route("identify-on/{physicalAddress}")]
        public async Task<IHttpActionResult> TurnOnScreensIdentificationAsync([Required][RegularExpression(@"^[a-fA-F0-9]{12}$")]string physicalAddress)
        {
            await _wallManagementService.TurnOnScreensIdentificationAsync(physicalAddress);

            return Ok();
        }

        [HttpPost]
        [Route("identify-off/{physicalAddress}")]
        public async Task<IHttpActionResult> TurnOffScreensIdentificationAsync([Required][RegularExpression(@"^[a-fA-F0-9]{12}$")]string physicalAddress)
        {
            await _wallManagementService.TurnOffScreensIdentificationAsync(physicalAddress);

            return Ok();
        }
        [HttpPost]
        [Route("restart-client/{physicalAddress}")]
        public async Task<IHttpActionResult> RestartClientWithAdministratorRightsAsync([Required][RegularExpression(@"^[a-fA-F0-9]{12}$")]string physicalAddress)
        {
            await _wallManagementService.RestartClientWithAdministratorRightsAsync(physicalAddress);

            return Ok();
        }

        [HttpGet]
        [Route("recognize-desktop-rights/{physicalAddress}")]
        public async Task<IHttpActionResult> StartDesktopClientRightsRecognitionAsync([RegularExpression(@"^[a-fA-F0-9]{12}$")] [Required] string physicalAddress)
        {
            await _wallManagementService.StartDesktopClientRightsRecognitionAsync(physicalAddress);

            return Ok();
        }

        /// <summary>
        /// userId comes from the route; isRunningAsAdmin is a simple type that is absent from the
        /// template, so it binds from the query string, for example
        /// notify-user-with-client-rights/42?isRunningAsAdmin=true.
        /// </summary>
        [HttpGet]
        [Route("notify-user-with-client-rights/{userId}")]
        public async Task<IHttpActionResult> NotifyUserIsRunningAsAdminAsync([Required] string userId, [Required] bool isRunningAsAdmin)
        {
            await _wallManagementService.NotifyUserIsRunningAsAdminAsync(userId, isRunningAsAdmin);

            return Ok();
        }

        /// <summary>
        /// Uses the same binding as the rights notification: the user id comes from the route and
        /// isRestarted from the query string.
        /// </summary>
        [HttpGet]
        [Route("notify-user-with-restarting-status/{userId}")]
        public async Task<IHttpActionResult> NotifyUserIsClientRestartedAsync([Required] string userId, [Required] bool isRestarted)
        {
            await _wallManagementService.NotifyUserIsClientRestartedAsync(userId, isRestarted);

            return Ok();
        }

        [HttpGet]
        [Route("desktop-ready-to-usage-validation/{physicalAddress}")]
        public async Task<IHttpActionResult> StartDesktopClientReadyToUsageValidationAsync([RegularExpression(@"^[a-fA-F0-9]{12}$")] [Required] string physicalAddress)
        {
            // The action name says ToUsage while the service method says ForUsage; the address is
            // passed through unchanged.
            await _wallManagementService.StartDesktopClientReadyForUsageValidationAsync(physicalAddress);

            return Ok();
        }

        [HttpGet]
        [Route("notify-user-with-client-availability/{userId}")]
        public async Task<IHttpActionResult> NotifyUserIsClientReadyToUsageAsync([Required] string userId, [Required] bool isContentRunning)
        {
            await _wallManagementService.NotifyUserIsClientReadyToUsageAsync(userId, isContentRunning);

            return Ok();
        }

        /// <summary>
        /// Reset receives only the address; what gets reset on the client is decided by the
        /// service.
        /// </summary>
        [HttpPost]
        [Route("reset/{physicalAddress}")]
        public async Task<IHttpActionResult> ResetAsync([Required][RegularExpression(@"^[a-fA-F0-9]{12}$")]string physicalAddress)
        {
            await _wallManagementService.ResetAsync(physicalAddress);

            return Ok();
        }
    }
}
