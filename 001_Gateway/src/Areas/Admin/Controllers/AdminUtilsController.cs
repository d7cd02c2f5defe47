/*
 * Gives administrators two read-only lookups: every company through the company service, and the
 * machines of the caller's own company through the machine service. Each action spells out its
 * full route, since the class has no route prefix.
 */
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Maw.Services.Interfaces;

namespace Gateway.Areas.Admin.Controllers
{
    [CustomAuthorize(Roles = "Administrator")]
    public class AdminUtilsController : ApiController
    {
        private readonly ICompanyService _companyService;
        private readonly ICurrentUserDataService _currentUserDataService;
        private readonly IMachineService _machineService;

        public AdminUtilsController(
            ICompanyService companyService,
            IMachineService machineService,
            ICurrentUserDataService currentUserDataService)
        {
            _companyService = companyService;
            _machineService = machineService;
            _currentUserDataService = currentUserDataService;
        }

        [HttpOptions]
        public string OptionsPlaylist()
        {
            return null;
        }

        [HttpGet]
        [Route("api/Admin/AdminUtils/GetCompanies")]
        public async Task<IHttpActionResult> GetCompanies()
        {
            var companies = await _companyService.GetAllCompanies();

            return Ok(companies);
        }

        [HttpGet]
        [Route("api/Admin/AdminUtils/GetMachines")]
        public async Task<IHttpActionResult> GetMachines()
        {
            // CompanyId is nullable; if the current user has none, .Value throws
            // InvalidOperationException before the machine service is called.
            var machines = await _machineService.GetMachinesByCompanyAsync(_currentUserDataService.CompanyId.Value);

            return Ok(machines);
        }
    }
}
