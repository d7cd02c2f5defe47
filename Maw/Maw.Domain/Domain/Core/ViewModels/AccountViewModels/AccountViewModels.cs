namespace Maw.Domain.Core.ViewModels.AccountViewModels
{
    // Request bodies of the account actions; their fields are read by the account service.

    public class RegisterAccountViewModel
    {
    }

    public class UpdateAccountViewModel
    {
    }

    public class ChangeAccountStatusViewModel
    {
    }

    public class ConfirmEmailViewModel
    {
    }

    public class UpdateProfileViewModel
    {
    }

    public class ChangePasswordViewModel
    {
    }

    public class ForgotPasswordViewModel
    {
    }

    public class ResetPasswordViewModel
    {
    }
}
