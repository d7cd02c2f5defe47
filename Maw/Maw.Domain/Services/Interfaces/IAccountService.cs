/*
 * Declares the account operations of the web client: registration by an admin or by the user,
 * updates, status changes and deletion, email confirmation, profile and password changes, the
 * forgot and reset password flow, and reads of users, the calendar type and roles.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Maw.Domain.Core.ViewModels.AccountViewModels;
using Maw.Domain.Core.ViewModels.UserViewModels;

namespace Maw.Services.Interfaces
{
    // Results typed as object are only returned to the web client, as JSON.
    public interface IAccountService
    {
        Task<object> GetUserDisplayModelByIdAsync(string id);
        Task<object> RegisterUserAsync(RegisterAccountViewModel model);
        Task RegisterAsync(RegisterViewModel model);
        Task<object> UpdateUserAsync(UpdateAccountViewModel model);
        /// <summary>
        /// ChangeStatus and ChangePassword lack the Async suffix, yet both return tasks like the
        /// rest.
        /// </summary>
        Task<object> ChangeStatus(ChangeAccountStatusViewModel model);
        Task DeleteAccountAsync(string id);
        Task<object> GetUserDisplayModelsByCompanyAsync();
        Task ConfirmEmailAsync(ConfirmEmailViewModel model);
        Task<object> GetUserPersonalDataViewModelsFilteredByEmail(string emailFilter);
        Task<object> UpdateProfileAsync(UpdateProfileViewModel model);
        Task ChangePassword(ChangePasswordViewModel model);
        Task ForgotPasswordAsync(ForgotPasswordViewModel model);
        Task ResetPasswordAsync(ResetPasswordViewModel model);
        Task<object> GetCalendarTypeAsync();
        /// <summary>The roles users can have.</summary>
        IEnumerable<RoleViewModel> GetAllRoles();
    }
}
