/*
 * Administrator endpoints under api/Admin/Launchers for deleting and saving launchers and for
 * setting their images. Each action hands its input to the launcher service and returns the
 * service's result in a 200 OK; a delete returns an empty OK.
 */
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Maw.Domain.Core.Entities;
using Maw.Services.Interfaces;

namespace Gateway.Areas.Admin.Controllers
{
    /// <summary>
    /// Controller for working with launchers
    /// </summary>
    [CustomAuthorize(Roles = "Administrator")]
    [RoutePrefix("api/Admin/Launchers")]
    public class LaunchersController : ApiController
    {
        private readonly ILauncherService _launcherService;
        private IAccountService _accountService;

        public LaunchersController(IAccountService accountService, ILauncherService launcherService)
        {
            _accountService = accountService;
            _launcherService = launcherService;
        }

        [HttpOptions]
        public string OptionsPlaylist()
        {
            return null;
        }

        /// <summary>
        /// Method for removing current user launcher by id
        /// </summary>
        [HttpDelete]
        [Route("DeleteLauncher/{id}")]
        public async Task<IHttpActionResult> DeleteLauncher(int id)
        {
            await _launcherService.DeleteLauncher(id);
            return Ok();
        }

        /// <summary>
        /// Updates or inserts the launcher with validating content.
        /// </summary>
        /// <param name="target"><see cref="Launcher"/> Launcher model which needs to be updated or insert</param>
        [HttpPost]
        [Route("SetLauncher")]
        public async Task<IHttpActionResult> SetLauncher([FromBody] Launcher target)
        {
            // Whether the launcher is inserted or updated, and how it is validated, is decided
            // inside SetLauncherAsync; the controller returns the saved entity exactly as the
            // service returns it.
            var savedLauncher = await _launcherService.SetLauncherAsync(target);

            return Ok(savedLauncher);
        }

        [HttpPost]
        [Route("UploadLauncherImage")]
        public async Task<IHttpActionResult> UploadLauncherImage()
        {
            // The whole HttpRequestMessage is passed to the service, which reads the uploaded
            // content itself; the action returns only the resulting file name.
            var fileName = await _launcherService.UploadLauncherImageAsync(Request);

            return Ok(fileName);
        }

        [HttpPost]
        [Route("SetDefaultLauncherImage/{launcherId}")]
        public async Task<IHttpActionResult> SetDefaultLauncherImage(int launcherId)
        {
            // Unlike the upload, this action takes no body: the launcher id from the route is all
            // the service receives to set the default image and return its file name.
            var fileName = await _launcherService.SetDefaultLauncherImageAsync(launcherId);

            return Ok(fileName);
        }
    }
}
