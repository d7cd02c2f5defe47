/*
 * Exposes monitor tags over HTTP under api/MonitorTags. Each action turns route values or a JSON
 * body into one call on the injected IMonitorTagService and wraps the result in a 200 response.
 * The read actions carry only the class-level CustomAuthorize. Create, update, delete and the
 * assign/unassign pair are also declared with the Editor and Administrator roles. The controller
 * keeps no state beyond the service reference, so any required order, such as creating a tag
 * before assigning it, is left to the service.
 */
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Maw.Domain.Core.ViewModels.MonitorTagViewModels;
using Maw.Services.Interfaces;

namespace Gateway.Controllers.ApiControllers
{
    [CustomAuthorize]
    [RoutePrefix("api/MonitorTags")]
    public class MonitorTagsController : ApiController
    {
        /// <summary>
        /// Set once by the constructor from dependency injection and used by every action.
        /// </summary>
        private readonly IMonitorTagService _monitorTagService;
        public MonitorTagsController(IMonitorTagService monitorTagService)
        {
            _monitorTagService = monitorTagService;
        }

        #region Options

        /// <summary>
        /// Answers OPTIONS requests with a null result and sets no headers itself.
        /// </summary>
        [HttpOptions]
        public string Options()
        {
            return null;
        }

        #endregion Options

        #region Get

        [HttpGet]
        public async Task<IHttpActionResult> GetAllMonitorTagsAsync()
        {
            // Takes no user or filter arguments; any scoping by user happens inside the service.
            var monitorTags = await _monitorTagService.GetAllMonitorTagsByUserAsync();

            return Ok(monitorTags);
        }
        
        [HttpGet]
        [Route("{id}")]
        public async Task<IHttpActionResult> GetMonitorTagByIdAsync(int id)
        {
            var monitorTag = await _monitorTagService.GetMonitorTagByIdAsync(id);

            return Ok(monitorTag);
        }

        [HttpGet]
        [Route("{MachinePhysicalAddress}/{MonitorHandler}")]
        public async Task<IHttpActionResult> GetMonitorTagsByMonitorKeyAsync(string MachinePhysicalAddress, string MonitorHandler)
        {
            // Both route segments are copied into the key as they arrive, with no trimming or
            // checks here; the service looks tags up by this pair.
            var monitorKey = new Maw.Domain.Core.Common.MonitorKey.MonitorKey
            {
                MachinePhysicalAddress = MachinePhysicalAddress,
                MonitorHandler = MonitorHandler,
            };

            var monitorTags = await _monitorTagService.GetMonitorTagsByMonitorKeyAsync(monitorKey);

            return Ok(monitorTags);
        }

        #endregion Get

        #region Post Put Delete
        
        [CustomAuthorize(Roles = "Editor,Administrator")]
        [HttpPost]
        public async Task<IHttpActionResult> CreateMonitorTagAsync([FromBody] CreateMonitorTagViewModel createMonitorTagViewModel)
        {
            var monitorTag = await _monitorTagService.CreateMonitorTagAsync(createMonitorTagViewModel);

            return Ok(monitorTag);
        }
        
        [CustomAuthorize(Roles = "Editor,Administrator")]
        [HttpPut]
        public async Task<IHttpActionResult> UpdateMonitorTagAsync([FromBody] UpdateMonitorTagViewModel updateMonitorTagViewModel)
        {
            var monitorTag = await _monitorTagService.UpdateMonitorTagAsync(updateMonitorTagViewModel);

            return Ok(monitorTag);
        }
        
        [CustomAuthorize(Roles = "Editor,Administrator")]
        [HttpDelete]
        [Route("{id}")]
        public async Task<IHttpActionResult> DeleteMonitorTagAsync(int id)
        {
            await _monitorTagService.DeleteMonitorTagAsync(id);
            // Returns 200 with no body only after the awaited delete completes; an exception from
            // the service propagates instead of producing this response.
            return Ok();
        }

        [CustomAuthorize(Roles = "Editor,Administrator")]
        [HttpPost]
        [Route("assign-to-monitor")]
        public async Task<IHttpActionResult> AssignMonitorTagToMonitorAsync([FromBody] AssignMonitorTagViewModel assignMonitorTagViewModel)
        {
            // Assign and unassign take the same view model type; only the service method called
            // differs.
            await _monitorTagService.AssignMonitorTagToMonitorAsync(assignMonitorTagViewModel);

            return Ok();
        }

        [CustomAuthorize(Roles = "Editor,Administrator")]
        [HttpPost]
        [Route("unassign-from-monitor")]
        public async Task<IHttpActionResult> UnAssignMonitorTagFromMonitorAsync([FromBody] AssignMonitorTagViewModel assignMonitorTagViewModel)
        {
            await _monitorTagService.UnAssignMonitorTagFromMonitorAsync(assignMonitorTagViewModel);

            return Ok();
        }

        #endregion Post Put Delete
    }
}
