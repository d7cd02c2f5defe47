/*
 * Forwards wall-level adjustment requests to the injected space-wall management service under
 * api/walls/spacewall-management. Both actions are POSTs keyed by a twelve-hex-digit address in
 * the route and take a view model as the second argument. Each awaits the service call and answers
 * 200 OK with no body. Nothing is cached or shared between calls; the service reference is the
 * controller's only state.
 */
using Gateway.Filters;
using Maw.Domain.Core.ViewModels.WallsViewModels.WallMonitorViewModels;
using Maw.Domain.Core.ViewModels.WallsViewModels.WallViewModels;
using Maw.Services.Interfaces.Walls;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using System.Web.Http;

namespace Gateway.Areas.Walls.Controllers
{
    [CustomAuthorize]
    [RoutePrefix("api/walls/spacewall-management")]
    public class SpaceWallManagementController : ApiController
    {
        #region Fields
        private readonly ISpaceWallManagementService _spaceWallManagementService;
        #endregion

        #region Constructors
        public SpaceWallManagementController(
            ISpaceWallManagementService spaceWallManagementService)
        {
            _spaceWallManagementService = spaceWallManagementService;
        }
        #endregion

        [HttpPost]
        [Route("adjust-monitor/{physicalAddress}")]
        public async Task<IHttpActionResult> AdjustMonitorAsync(
            [Required]
            [RegularExpression("^[a-fA-F0-9]{12}$")]
            string physicalAddress,
            [Required]
            MonitorAdjustmentViewModel monitorAdjustment)
        {
            // Any exception from the service propagates out of the action, so the caller gets no
            // OK in that case; the same holds for calibration below.
            await _spaceWallManagementService.AdjustMonitorAsync(physicalAddress, monitorAdjustment);
            return Ok();
        }

        [HttpPost]
        [Route("calibrate-wall/{physicalAddress}")]
        public async Task<IHttpActionResult> CalibrateWallAsync(
            [Required]
            [RegularExpression("^[a-fA-F0-9]{12}$")]
            string physicalAddress,
            [Required]
            WallCalibrationViewModel wallCalibration)
        {
            await _spaceWallManagementService.CalibrateWallAsync(physicalAddress, wallCalibration);
            return Ok();
        }

    }
}
