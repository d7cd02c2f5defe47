/*
 * Serves administrator-only endpoints under api/Admin/AccountManagement for reading, registering,
 * updating, changing the status of and deleting user accounts, and for listing a company's users.
 * Each action passes its route id or body model straight to the account service and wraps the
 * service result in a 200 OK response. The only check made here is the class-level role filter.
 * Exceptions from the service are not caught in this class, so they surface through the Web API
 * pipeline.
 */
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Maw.Domain.Core.ViewModels.AccountViewModels;
using Maw.Domain.Core.ViewModels.AccountViewModels.UserModels;
using Maw.Services.Interfaces;

namespace Gateway.Areas.Admin.Controllers
{
    /// <summary>
    /// Controller for managing account operations
    /// </summary>
    [CustomAuthorize(Roles = "Administrator")]
    [RoutePrefix("api/Admin/AccountManagement")]
    public class AccountManagementController : ApiController
    {
        private readonly IAccountService _accountService;
        private readonly ICurrentUserDataService _currentUserDataService;
        public AccountManagementController(
            IAccountService accountService,
            ICurrentUserDataService currentUserDataService)
        {
            _accountService = accountService;
            _currentUserDataService = currentUserDataService;
        }

        /// <summary>
        /// Answers HTTP OPTIONS requests for this controller and returns null, so no data is sent
        /// back.
        /// </summary>
        [HttpOptions]
        public string OptionsPlaylist()
        {
            return null;
        }

        [HttpGet]
        [Route("GetUser/{id}")]
        public async Task<IHttpActionResult> GetUser(string id)
        {
            var account = await _accountService.GetUserDisplayModelByIdAsync(id);
            return Ok(account);
        }

        [HttpPost]
        [Route("RegisterUser")]
        public async Task<IHttpActionResult> RegisterUser(RegisterAccountViewModel model)
        {
            var registeredUser = await _accountService.RegisterUserAsync(model);
            return Ok(registeredUser);
        }

        [HttpPut]
        [Route("UpdateUser")]
        public async Task<IHttpActionResult> UpdateUser(UpdateAccountViewModel model)
        {
            var updatedViewModel = await _accountService.UpdateUserAsync(model);
            return Ok(updatedViewModel);
        }

        [HttpPut]
        [Route("ChangeStatus")]
        public async Task<IHttpActionResult> ChangeStatus(ChangeAccountStatusViewModel model)
        {
            var changedDisplayUser = await _accountService.ChangeStatus(model);
            return Ok(changedDisplayUser);
        }

        [HttpDelete]
        [Route("DeleteAccount/{id}")]
        public async Task<IHttpActionResult> DeleteAccount(string id)
        {
            // The empty 200 OK is returned only after the delete task completes; a failing delete
            // propagates as an exception instead.
            await _accountService.DeleteAccountAsync(id);

            return Ok();
        }

        /// <summary>
        /// No company argument is passed from here; which company's users are listed is left to the
        /// account service.
        /// </summary>
        [HttpGet]
        [Route("GetUsersByCompany")]
        public async Task<IHttpActionResult> GetUsersByCompany()
        {
            var accountDisplayModels = await _accountService.GetUserDisplayModelsByCompanyAsync();
            return Ok(accountDisplayModels);
        }
    }
}
