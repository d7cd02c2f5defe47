/*
 * Creates, edits, deactivates and lists ASP.NET Identity users, and runs the e-mail confirmation
 * and password flows through UserManager and RoleManager. Every lookup goes through FindUserAsync
 * or FindRole, and every Identity call goes through Check, so failures turn into
 * RecordNotFoundException or ArgumentException. Listings read AspNetUsers directly through
 * QueryUsersAsync. Every returned user is built by DisplayAsync, which asks UserManager again for
 * the user's roles.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Enumerations;
using Maw.Domain.Core.Exceptions;
using Maw.Domain.Core.ViewModels.AccountViewModels;
using Maw.Domain.Core.ViewModels.AccountViewModels.UserModels;
using Maw.Domain.Core.ViewModels.UserViewModels;
using Maw.Services.Interfaces;
using Maw.Web.Data;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Maw.Services
{
    /// <summary>
    /// Accounts through ASP.NET Identity: the caller's own profile and password, and the administrator's management of
    /// the users of the company. A change that ends earlier logins (e-mail, role, status, deletion) stamps
    /// LastReloginAffectingUpdate; deletion only deactivates the user. A registered user gets the code that confirms
    /// the e-mail address by e-mail. Refusals surface as ArgumentException (400).
    /// </summary>
    public class AccountService : IAccountService
    {
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly RoleManager<IdentityRole> _roleManager;
        private readonly ICurrentUserDataService _currentUser;

        public AccountService(UserManager<ApplicationUser> userManager, RoleManager<IdentityRole> roleManager, ICurrentUserDataService currentUser)
        {
            _userManager = userManager;
            _roleManager = roleManager;
            _currentUser = currentUser;
        }

        /// <summary>
        /// An unknown id throws RecordNotFoundException before any display model is built.
        /// </summary>
        public async Task<object> GetUserDisplayModelByIdAsync(string id) => await DisplayAsync(await FindUserAsync(id));

        public async Task<object> RegisterUserAsync(RegisterAccountViewModel model)
        {
            // The role is resolved first, so an unknown role id refuses the request before any
            // user is created.
            var role = FindRole(model.RoleId);
            // One timestamp serves as both the registration date and the relogin stamp, so the two
            // are equal on a new account.
            var now = DateTime.Now;
            var user = new ApplicationUser
            {
                UserName = model.Email,
                Email = model.Email,
                FirstName = model.FirstName,
                LastName = model.LastName,
                CompanyId = _currentUser.CompanyId,
                DateRegistered = now,
                IsMainDashboardAllowed = model.IsMainDashboardAllowed,
                LastReloginAffectingUpdate = now,
                IsActive = true,
                AccountStatus = AccountStatus.Active,
            };
            // Check turns a failed creation, such as a taken name or a refused password, into an
            // ArgumentException, so no role is added and no mail is sent.
            Check(await _userManager.CreateAsync(user, model.Password));
            Check(await _userManager.AddToRoleAsync(user.Id, role.Name));
            // The message carries both the user id and the code because ConfirmEmailAsync needs
            // both of them.
            string code = await _userManager.GenerateEmailConfirmationTokenAsync(user.Id);
            await _userManager.SendEmailAsync(user.Id, "Confirm your e-mail address", $"Your user id: {user.Id}\nThe code to confirm your e-mail address: {code}");
            return await DisplayAsync(user);
        }

        /// <summary>
        /// An account that its user registers: in the default company (0, as the installer's user), with no role
        /// until an administrator gives one, and the code to confirm the e-mail address sent.
        /// </summary>
        public async Task RegisterAsync(RegisterViewModel model)
        {
            // String inequality here is ordinal and case-sensitive, and the check runs before
            // anything is created.
            if (model?.Password != model?.ConfirmPassword) throw new ArgumentException("The password and its confirmation differ.");
            var now = DateTime.Now;
            var user = new ApplicationUser
            {
                UserName = model.Email, Email = model.Email, CompanyId = 0, DateRegistered = now,
                LastReloginAffectingUpdate = now, IsActive = true, AccountStatus = AccountStatus.Active,
            };
            Check(await _userManager.CreateAsync(user, model.Password));
            string code = await _userManager.GenerateEmailConfirmationTokenAsync(user.Id);
            await _userManager.SendEmailAsync(user.Id, "Confirm your e-mail address", $"Your user id: {user.Id}\nThe code to confirm your e-mail address: {code}");
        }

        public async Task<object> UpdateUserAsync(UpdateAccountViewModel model)
        {
            // Before anything changes, the user's current roles are read, so they can be compared
            // with the requested role and later removed.
            var user = await FindUserAsync(model.Id);
            var roles = await _userManager.GetRolesAsync(user.Id);
            // An empty RoleId leaves the roles as they are, while an unknown non-empty one throws
            // ArgumentException.
            var role = string.IsNullOrEmpty(model.RoleId) ? null : FindRole(model.RoleId);
            // A change counts unless the user already holds exactly this one role. For example, a
            // user with roles Admin and User who is given Admin counts as changed, so both roles
            // are removed and Admin is added again.
            bool roleChanged = role != null && !(roles.Count == 1 && roles[0] == role.Name);
            // The e-mail addresses are compared ignoring case, so a change of letter case alone
            // doesn't stamp a relogin.
            if (roleChanged || !string.Equals(user.Email, model.Email, StringComparison.OrdinalIgnoreCase)) user.LastReloginAffectingUpdate = DateTime.Now;
            // The user name always follows the e-mail address, which keeps the two equal as
            // RegisterUserAsync set them.
            user.Email = user.UserName = model.Email;
            user.FirstName = model.FirstName;
            user.LastName = model.LastName;
            user.IsMainDashboardAllowed = model.IsMainDashboardAllowed;
            // The profile is saved before the roles are swapped, so a failure there leaves the
            // roles untouched.
            Check(await _userManager.UpdateAsync(user));
            if (roleChanged)
            {
                // Every old role is removed, not only the one being replaced, so the user ends
                // with the single requested role.
                foreach (string old in roles) Check(await _userManager.RemoveFromRoleAsync(user.Id, old));
                Check(await _userManager.AddToRoleAsync(user.Id, role.Name));
            }
            return await DisplayAsync(user);
        }

        public async Task<object> ChangeStatus(ChangeAccountStatusViewModel model)
        {
            var user = await FindUserAsync(model.Id);
            user.AccountStatus = model.AccountStatus;
            // Any status change, even to the same status, stamps the relogin time.
            user.LastReloginAffectingUpdate = DateTime.Now;
            Check(await _userManager.UpdateAsync(user));
            return await DisplayAsync(user);
        }

        public async Task DeleteAccountAsync(string id)
        {
            // Deletion is a soft one: the row stays, but IsActive false keeps the user out of both
            // listings below.
            var user = await FindUserAsync(id);
            user.IsActive = false;
            user.LastReloginAffectingUpdate = DateTime.Now;
            Check(await _userManager.UpdateAsync(user));
        }

        public async Task<object> GetUserDisplayModelsByCompanyAsync()
        {
            var result = new List<UserDisplayModel>();
            // Only active users of the caller's company are listed, ordered by e-mail, and each
            // one costs another roles query in DisplayAsync.
            foreach (var user in await QueryUsersAsync("\"CompanyId\" = @companyId AND \"IsActive\"", new { companyId = _currentUser.CompanyId }))
                result.Add(await DisplayAsync(user));
            return result;
        }

        /// <summary>
        /// It expects the user id and code that RegisterUserAsync or RegisterAsync sent by mail.
        /// </summary>
        public async Task ConfirmEmailAsync(ConfirmEmailViewModel model) => Check(await _userManager.ConfirmEmailAsync(model.UserId, model.Code));

        public async Task<object> GetUserPersonalDataViewModelsFilteredByEmail(string emailFilter)
        {
            int? companyId = _currentUser.CompanyId;
            // A null company searches every company. ILIKE matches the filter anywhere in the
            // e-mail and ignores case, and a null filter becomes empty and so matches every active
            // user.
            var users = await QueryUsersAsync("\"IsActive\" AND (@companyId IS NULL OR \"CompanyId\" = @companyId) AND \"Email\" ILIKE '%' || @filter || '%'",
                new { companyId, filter = emailFilter ?? "" });
            // The rows are mapped without roles, so no further Identity queries are made.
            return users.Select(u => new UserPersonalDataViewModel { Id = u.Id, Email = u.Email, FirstName = u.FirstName, LastName = u.LastName }).ToList();
        }

        public async Task<object> UpdateProfileAsync(UpdateProfileViewModel model)
        {
            // The caller's own account is updated, and only the names change.
            var user = await FindUserAsync(_currentUser.UserId.Value);
            user.FirstName = model.FirstName;
            user.LastName = model.LastName;
            Check(await _userManager.UpdateAsync(user));
            return await DisplayAsync(user);
        }

        public async Task ChangePassword(ChangePasswordViewModel model)
        {
            // The user is found by the e-mail in the model, not by the caller, and the change
            // needs the old password.
            var user = await _userManager.FindByEmailAsync(model.Email ?? "") ?? throw new RecordNotFoundException("No user has the e-mail address " + model.Email + ".");
            Check(await _userManager.ChangePasswordAsync(user.Id, model.OldPassword, model.NewPassword));
        }

        public async Task ForgotPasswordAsync(ForgotPasswordViewModel model)
        {
            var user = await _userManager.FindByEmailAsync(model.Email ?? "") ?? throw new RecordNotFoundException("No user has the e-mail address " + model.Email + ".");
            // The reset code is only mailed, and ResetPasswordAsync checks it for the same
            // e-mail's user.
            string code = await _userManager.GeneratePasswordResetTokenAsync(user.Id);
            await _userManager.SendEmailAsync(user.Id, "Reset your password", "The code to reset your password: " + code);
        }

        public async Task ResetPasswordAsync(ResetPasswordViewModel model)
        {
            var user = await _userManager.FindByEmailAsync(model.Email ?? "") ?? throw new RecordNotFoundException("No user has the e-mail address " + model.Email + ".");
            Check(await _userManager.ResetPasswordAsync(user.Id, model.Code, model.Password));
        }

        /// <summary>The calendar the web client shows, from the appSetting "CalendarType".</summary>
        public Task<object> GetCalendarTypeAsync() => Task.FromResult<object>(ConfigurationManager.AppSettings["CalendarType"] ?? "Gregorian");

        /// <summary>
        /// The list is built at once, so the role query has run before the method returns.
        /// </summary>
        public IEnumerable<RoleViewModel> GetAllRoles() => _roleManager.Roles.Select(r => new RoleViewModel { Id = r.Id, Name = r.Name }).ToList();

        private async Task<ApplicationUser> FindUserAsync(string id) =>
            await _userManager.FindByIdAsync(id ?? "") ?? throw new RecordNotFoundException("No user has the id " + id + ".");

        private IdentityRole FindRole(string roleId) =>
            _roleManager.Roles.FirstOrDefault(r => r.Id == roleId) ?? throw new ArgumentException("There is no role with the id " + roleId + ".");

        private async Task<UserDisplayModel> DisplayAsync(ApplicationUser user) => new UserDisplayModel
        {
            Id = user.Id,
            Email = user.Email,
            FirstName = user.FirstName,
            LastName = user.LastName,
            CompanyId = user.CompanyId,
            DateRegistered = user.DateRegistered,
            IsMainDashboardAllowed = user.IsMainDashboardAllowed,
            IsActive = user.IsActive,
            AccountStatus = user.AccountStatus,
            Roles = await _userManager.GetRolesAsync(user.Id),
        };

        private static async Task<IEnumerable<ApplicationUser>> QueryUsersAsync(string where, object parameters)
        {
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.QueryAsync<ApplicationUser>("SELECT * FROM \"AspNetUsers\" WHERE " + where + " ORDER BY \"Email\"", parameters);
        }

        private static void Check(IdentityResult result)
        {
            // All Identity error messages are joined with spaces into one ArgumentException
            // message.
            if (!result.Succeeded) throw new ArgumentException(string.Join(" ", result.Errors));
        }
    }
}
