/*
 * Declares plain property bags, one per account action: registration by an admin or by the user,
 * update, status change, email confirmation, profile update, and changing, forgetting and
 * resetting a password.
 */
using Maw.Domain.Core.Enumerations;

namespace Maw.Domain.Core.ViewModels.AccountViewModels
{
    // Request bodies of the account actions; their fields are read by the account service.

    public class RegisterAccountViewModel
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// The role is named by its id as text, in both registration and update.
        /// </summary>
        public string RoleId { get; set; }
        /// <summary>
        /// Registration and update both set whether the main dashboard is allowed.
        /// </summary>
        public bool IsMainDashboardAllowed { get; set; }
    }

    /// <summary>An account registered by its user (the desktop agent's login box).</summary>
    public class RegisterViewModel
    {
        public string Email { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Both password entries travel in the request.
        /// </summary>
        public string ConfirmPassword { get; set; }
    }

    public class UpdateAccountViewModel
    {
        /// <summary>
        /// Id selects the account; the other fields are its new values.
        /// </summary>
        public string Id { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string RoleId { get; set; }
        public bool IsMainDashboardAllowed { get; set; }
    }

    public class ChangeAccountStatusViewModel
    {
        /// <summary>
        /// The new status is an AccountStatus value for the account with this Id.
        /// </summary>
        public string Id { get; set; }
        public AccountStatus AccountStatus { get; set; }
    }

    public class ConfirmEmailViewModel
    {
        public string UserId { get; set; }
        /// <summary>
        /// The code goes with a user id here, while ResetPasswordViewModel pairs its code with an
        /// email.
        /// </summary>
        public string Code { get; set; }
    }

    public class UpdateProfileViewModel
    {
        /// <summary>
        /// No id is sent, unlike UpdateAccountViewModel, so the profile is not picked by this
        /// model.
        /// </summary>
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class ChangePasswordViewModel
    {
        /// <summary>
        /// Here the account is named by email, not by id.
        /// </summary>
        public string Email { get; set; }
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }

    public class ForgotPasswordViewModel
    {
        public string Email { get; set; }
    }

    public class ResetPasswordViewModel
    {
        public string Email { get; set; }
        public string Code { get; set; }
        public string Password { get; set; }
    }
}
