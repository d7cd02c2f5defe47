using System.Threading.Tasks;
using Maw.Domain.Core.ViewModels.AccountViewModels;

namespace Maw.Services.Interfaces
{
    // Results typed object are only returned to the web client as JSON. GetAllRoles (roles of
    // ASP.NET Identity) is declared with the server's Identity types, beside their stand-in.
    public interface IAccountService
    {
        Task<object> GetUserDisplayModelByIdAsync(string id);
        Task<object> RegisterUserAsync(RegisterAccountViewModel model);
        Task<object> UpdateUserAsync(UpdateAccountViewModel model);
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
    }
}
