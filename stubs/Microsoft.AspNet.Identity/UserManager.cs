// Stand-in for ASP.NET Identity 2's managers (Microsoft.AspNet.Identity, not served): user and role management over
// the stores, with validation, password hashing, security stamps and tokens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public class UserManager<TUser> : IDisposable where TUser : class, IUser
    {
        public UserManager(IUserStore<TUser> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
            UserValidator = new UserValidator<TUser>(this);
            // No PasswordValidator is set here, so a password of any length passes unless one is
            // assigned. The library's constructor installs a MinimumLengthValidator of six
            // characters.
            PasswordHasher = new PasswordHasher();
        }

        protected internal IUserStore<TUser> Store { get; set; }

        public IIdentityValidator<TUser> UserValidator { get; set; }

        public IIdentityValidator<string> PasswordValidator { get; set; }

        public IPasswordHasher PasswordHasher { get; set; }

        public IIdentityMessageService EmailService { get; set; }

        public IUserTokenProvider<TUser, string> UserTokenProvider { get; set; }

        private IUserPasswordStore<TUser> PasswordStore => Store as IUserPasswordStore<TUser> ?? throw new NotSupportedException("The store keeps no passwords.");

        private IUserEmailStore<TUser> EmailStore => Store as IUserEmailStore<TUser> ?? throw new NotSupportedException("The store keeps no e-mail addresses.");

        private IUserRoleStore<TUser> RoleStore => Store as IUserRoleStore<TUser> ?? throw new NotSupportedException("The store keeps no roles.");

        public virtual async Task<IdentityResult> CreateAsync(TUser user)
        {
            await UpdateSecurityStampInternal(user);
            var result = await UserValidator.ValidateAsync(user);
            if (!result.Succeeded) return result;
            await Store.CreateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            var result = await UpdatePasswordInternal(user, password);
            return result.Succeeded ? await CreateAsync(user) : result;
        }

        public virtual async Task<IdentityResult> UpdateAsync(TUser user)
        {
            var result = await UserValidator.ValidateAsync(user);
            if (!result.Succeeded) return result;
            await Store.UpdateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> DeleteAsync(TUser user)
        {
            await Store.DeleteAsync(user);
            return IdentityResult.Success;
        }

        public virtual Task<TUser> FindByIdAsync(string userId) => Store.FindByIdAsync(userId);

        public virtual Task<TUser> FindByNameAsync(string userName) => Store.FindByNameAsync(userName);

        public virtual Task<TUser> FindByEmailAsync(string email) => EmailStore.FindByEmailAsync(email);

        public virtual Task<string> GetEmailAsync(TUser user) => EmailStore.GetEmailAsync(user);

        public virtual async Task<TUser> FindAsync(string userName, string password)
        {
            var user = await FindByNameAsync(userName);
            return user != null && await CheckPasswordAsync(user, password) ? user : null;
        }

        public virtual async Task<bool> CheckPasswordAsync(TUser user, string password)
        {
            if (user == null) return false;
            string hash = await PasswordStore.GetPasswordHashAsync(user);
            return PasswordHasher.VerifyHashedPassword(hash, password) != PasswordVerificationResult.Failed;
        }

        public virtual async Task<IdentityResult> ChangePasswordAsync(string userId, string currentPassword, string newPassword)
        {
            var user = await FindUser(userId);
            if (!await CheckPasswordAsync(user, currentPassword)) return IdentityResult.Failed("The password is wrong.");
            var result = await UpdatePasswordInternal(user, newPassword);
            return result.Succeeded ? await UpdateAsync(user) : result;
        }

        public virtual async Task<string> GeneratePasswordResetTokenAsync(string userId) => await GenerateUserTokenAsync("ResetPassword", userId);

        public virtual async Task<IdentityResult> ResetPasswordAsync(string userId, string token, string newPassword)
        {
            var user = await FindUser(userId);
            if (!await VerifyUserTokenAsync(userId, "ResetPassword", token)) return IdentityResult.Failed("The token is not valid.");
            var result = await UpdatePasswordInternal(user, newPassword);
            return result.Succeeded ? await UpdateAsync(user) : result;
        }

        public virtual Task<string> GenerateEmailConfirmationTokenAsync(string userId) => GenerateUserTokenAsync("Confirmation", userId);

        public virtual async Task<IdentityResult> ConfirmEmailAsync(string userId, string token)
        {
            var user = await FindUser(userId);
            if (!await VerifyUserTokenAsync(userId, "Confirmation", token)) return IdentityResult.Failed("The token is not valid.");
            await EmailStore.SetEmailConfirmedAsync(user, true);
            return await UpdateAsync(user);
        }

        public virtual async Task<string> GenerateUserTokenAsync(string purpose, string userId)
        {
            if (UserTokenProvider == null) throw new NotSupportedException("No token provider is set.");
            return await UserTokenProvider.GenerateAsync(purpose, this, await FindUser(userId));
        }

        public virtual async Task<bool> VerifyUserTokenAsync(string userId, string purpose, string token)
        {
            if (UserTokenProvider == null) throw new NotSupportedException("No token provider is set.");
            // An unknown id gives false here, where the library throws InvalidOperationException
            // for it.
            var user = await FindByIdAsync(userId);
            return user != null && await UserTokenProvider.ValidateAsync(purpose, token, this, user);
        }

        /// <summary>
        /// A store without security stamps gives null here, where the library throws
        /// NotSupportedException.
        /// </summary>
        public virtual async Task<string> GetSecurityStampAsync(string userId) =>
            Store is IUserSecurityStampStore<TUser> stamps ? await stamps.GetSecurityStampAsync(await FindUser(userId)) : null;

        public virtual async Task<IList<string>> GetRolesAsync(string userId) => await RoleStore.GetRolesAsync(await FindUser(userId));

        public virtual async Task<bool> IsInRoleAsync(string userId, string role) =>
            (await GetRolesAsync(userId)).Contains(role, StringComparer.OrdinalIgnoreCase);

        public virtual async Task<IdentityResult> AddToRoleAsync(string userId, string role)
        {
            var user = await FindUser(userId);
            if (await IsInRoleAsync(userId, role)) return IdentityResult.Failed("The user already has the role " + role + ".");
            await RoleStore.AddToRoleAsync(user, role);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> RemoveFromRoleAsync(string userId, string role)
        {
            var user = await FindUser(userId);
            if (!await IsInRoleAsync(userId, role)) return IdentityResult.Failed("The user does not have the role " + role + ".");
            await RoleStore.RemoveFromRoleAsync(user, role);
            return IdentityResult.Success;
        }

        public virtual async Task SendEmailAsync(string userId, string subject, string body)
        {
            if (EmailService == null) return;
            var user = await FindUser(userId);
            await EmailService.SendAsync(new IdentityMessage { Destination = await GetEmailAsync(user), Subject = subject, Body = body });
        }

        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing)
        {
            // No disposed flag is kept, so every Dispose call disposes the store again. The
            // library disposes it once and afterwards throws ObjectDisposedException from its
            // methods.
            if (disposing) Store.Dispose();
        }

        private async Task<TUser> FindUser(string userId) =>
            await FindByIdAsync(userId) ?? throw new InvalidOperationException("No user has the id " + userId + ".");

        private async Task<IdentityResult> UpdatePasswordInternal(TUser user, string password)
        {
            if (PasswordValidator != null)
            {
                var result = await PasswordValidator.ValidateAsync(password);
                if (!result.Succeeded) return result;
            }
            await PasswordStore.SetPasswordHashAsync(user, PasswordHasher.HashPassword(password));
            await UpdateSecurityStampInternal(user);
            return IdentityResult.Success;
        }

        private async Task UpdateSecurityStampInternal(TUser user)
        {
            if (Store is IUserSecurityStampStore<TUser> stamps) await stamps.SetSecurityStampAsync(user, Guid.NewGuid().ToString());
        }
    }

    public static class UserManagerExtensions
    {
        public static IList<string> GetRoles<TUser>(this UserManager<TUser> manager, string userId) where TUser : class, IUser =>
            Task.Run(() => manager.GetRolesAsync(userId)).GetAwaiter().GetResult();

        public static TUser FindById<TUser>(this UserManager<TUser> manager, string userId) where TUser : class, IUser =>
            Task.Run(() => manager.FindByIdAsync(userId)).GetAwaiter().GetResult();
    }

    public class RoleManager<TRole> : IDisposable where TRole : class, IRole
    {
        public RoleManager(IRoleStore<TRole> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
        }

        protected IRoleStore<TRole> Store { get; private set; }

        /// <summary>
        /// Each read runs a query and wraps an in-memory list of every role, so later filters run
        /// in the process, not in SQL. The library returns the store's deferred queryable instead.
        /// </summary>
        public virtual IQueryable<TRole> Roles => Task.Run(() => Store.GetAllAsync()).GetAwaiter().GetResult().AsQueryable();

        public virtual Task<TRole> FindByNameAsync(string roleName) => Store.FindByNameAsync(roleName);

        public virtual async Task<bool> RoleExistsAsync(string roleName) => await FindByNameAsync(roleName) != null;

        public virtual async Task<IdentityResult> CreateAsync(TRole role)
        {
            if (string.IsNullOrWhiteSpace(role.Name)) return IdentityResult.Failed("The role name is empty.");
            if (await RoleExistsAsync(role.Name)) return IdentityResult.Failed("The role " + role.Name + " exists.");
            await Store.CreateAsync(role);
            return IdentityResult.Success;
        }

        public void Dispose() => Store.Dispose();
    }
}
