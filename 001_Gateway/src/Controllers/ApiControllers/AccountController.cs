/*
 * Exposes account endpoints under api/Account. Each one passes its bound view model, or the
 * caller's identity, to the account service and returns the service's result, or an empty 200 when
 * there is none. Only GetCaller, getUsersFilteredByEmail and UpdateProfile carry the authorization
 * filter. GetCaller takes the user id from the caller's claims rather than from the request.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Maw.Domain.Core.ViewModels.AccountViewModels;
using Maw.Domain.Core.ViewModels.AccountViewModels.UserModels;
using Maw.Services.Interfaces;

namespace Gateway.Controllers.ApiControllers
{
    [RoutePrefix("api/Account")]
    public class AccountController : ApiController
    {
        #region Fields

        private readonly IAccountService _accountService;

        #endregion

        #region Ctor

        public AccountController(IAccountService accountService)
        {
            _accountService = accountService;
        }

        #endregion

        #region Queries

        /// <summary>
        /// Answers an HTTP OPTIONS request with a null body; it has no Route attribute of its own.
        /// </summary>
        [HttpOptions]
        public string OptionsPlaylist() { return null; }

        #endregion

        #region Commands

        [HttpPost]
        [Route("ConfirmEmail")]
        public async Task<IHttpActionResult> ConfirmEmail(ConfirmEmailViewModel model)
        {
            await _accountService.ConfirmEmailAsync(model);

            return Ok();
        }

        [HttpPost]
        [Route("Register")]
        public async Task<IHttpActionResult> Register(RegisterViewModel model)
        {
            await _accountService.RegisterAsync(model);

            return Ok();
        }

        [HttpGet]
        [CustomAuthorize]
        [Route("GetCaller")] // GET: api/Account/GetCaller
        public async Task<IHttpActionResult> GetCaller()
        {
            // Requires the identity to be a ClaimsIdentity with a UserId claim. Otherwise the cast
            // throws, or FindFirst returns null and .Value throws.
            var userId = ((ClaimsIdentity)User.Identity).FindFirst("UserId").Value;

            var viewModel = await _accountService.GetUserDisplayModelByIdAsync(userId);

            return Ok(viewModel);
        }

        [HttpGet]
        [CustomAuthorize]
        [Route("getUsersFilteredByEmail")] // GET: api/Account/getUsersFilteredByEmail
        public async Task<IHttpActionResult> getUsersFilteredByEmail([FromUri]string emailFilter = null)
        {
            // emailFilter comes from the query string and is null when the parameter is left out;
            // it is forwarded unchanged.
            var viewModels = await _accountService.GetUserPersonalDataViewModelsFilteredByEmail(emailFilter);

            return Ok(viewModels);
        }

        [HttpPost]
        [CustomAuthorize]
        [Route("UpdateProfile")]
        public async Task<IHttpActionResult> UpdateProfile(UpdateProfileViewModel model)
        {
            // The response body is whatever the service returns after the update.
            var user = await _accountService.UpdateProfileAsync(model);

            return Ok(user);
        }

        [HttpPost]
        [Route("ChangePassword")]
        public async Task<IHttpActionResult> ChangePassword(ChangePasswordViewModel model)
        {
            await _accountService.ChangePassword(model);

            return Ok();
        }

        [HttpGet]
        [Route("CheckIfAuthenticated")]
        public IHttpActionResult CheckIfAuthenticated()
        {
            // This action has no authorize attribute, so the answer is a true or false body rather
            // than a rejection.
            var authenticated = User.Identity.IsAuthenticated;

            return Ok(authenticated);
        }

        [HttpPost]
        [Route("ForgotPassword")]
        public async Task<IHttpActionResult> ForgotPassword(ForgotPasswordViewModel model)
        {
            await _accountService.ForgotPasswordAsync(model);

            return Ok();
        }

        [HttpPost]
        [Route("ResetPassword")]
        public async Task<IHttpActionResult> ResetPassword(ResetPasswordViewModel model)
        {
            await _accountService.ResetPasswordAsync(model);

            return Ok();
        }

        [HttpPost]
        [Route("CalendarType")]
        public async Task<IHttpActionResult> GetCalendarTypeAsync()
        {
            // Mapped to POST although it takes no input; the service's calendar type becomes the
            // response body.
            var calendarType = await _accountService.GetCalendarTypeAsync();

            return Ok(calendarType);
        }

        #endregion
    }
}
