/*
 * Provides one administrator-only GET endpoint,
 * api/Admin/monitor-tag-management/monitor-tags-by-users, which returns all monitor tags grouped
 * by user, as built by the monitor tag service, in a 200 OK response.
 */
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Maw.Services.Interfaces;

namespace Gateway.Areas.Admin.Controllers
{
    [CustomAuthorize(Roles = "Administrator")]
    [RoutePrefix("api/Admin/monitor-tag-management")]
    public class MonitorTagsManagementController : ApiController
    {
        private readonly IMonitorTagService _monitorTagService;

        public MonitorTagsManagementController(IMonitorTagService monitorTagService)
        {
            _monitorTagService = monitorTagService;
        }

        [HttpGet]
        [Route("monitor-tags-by-users")]
        public async Task<IHttpActionResult> GetAllMonitorTagsGroupedByUsersAsync()
        {
            var monitorTagsByUserViewModels = await _monitorTagService.GetAllMonitorTagsGroupedByUsersAsync();

            return Ok(monitorTagsByUserViewModels);
        }
    }
}
