/*
 * Relays driver-related requests to the injected walls driver service. One action starts
 * application-name recognition for a machine, and two deliver results back to a user identified in
 * the route. All three are GETs that await the service and return 200 OK with no body.
 */
using Gateway.Filters;
using Maw.Services.Interfaces.Walls;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using System.Web.Http;

namespace Gateway.Areas.Walls.Controllers
{
    [CustomAuthorize]
    [RoutePrefix("api/walls/wall-drivers")]
    public class WallDriversController : ApiController
    {
        #region Fields
        private readonly IWallDriversService _wallDriversService;
        #endregion

        #region Constructors
        public WallDriversController(
            IWallDriversService wallDriversService)
        {
            _wallDriversService = wallDriversService;
        }
        #endregion

        [HttpGet]
        [Route("recognize-walls-app-name")]
        public async Task<IHttpActionResult> StartWallsApplicationNameRecognitionAsync([Required][RegularExpression("^[a-fA-F0-9]{12}$")] string physicalAddress)
        {
            await _wallDriversService.StartWallsApplicationNameRecognitionAsync(physicalAddress);
            return Ok();
        }

        [HttpGet]
        [Route("notify-user-with-application-name/{userId}")]
        public async Task<IHttpActionResult> NotifyUserWithApplicationNameAsync(
             string userId,
             string applicationName)
        {
            await _wallDriversService.NotifyUserWithApplicationNameAsync(applicationName, userId); 
            return Ok();
        }

        [HttpGet]
        [Route("notify-user-osbase-state/{userId}")]
        public async Task<IHttpActionResult> NotifyUserWithOSBaseState(
            string userId,
            bool isRunning)
        {
            await _wallDriversService.NotifyUserOSBaseStateAsync(userId, isRunning);
            return Ok();
        }
    }
}
