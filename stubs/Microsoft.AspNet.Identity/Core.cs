// Stand-in for ASP.NET Identity 2's core (Microsoft.AspNet.Identity, not served): the contracts, results, validators
// and password hashing that the user manager runs on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    public interface IUser
    {
        string Id { get; }

        string UserName { get; set; }
    }

    public interface IRole
    {
        string Id { get; }

        string Name { get; set; }
    }

    public interface IUserStore<TUser> : IDisposable where TUser : class, IUser
    {
        Task CreateAsync(TUser user);

        Task UpdateAsync(TUser user);

        Task DeleteAsync(TUser user);

        Task<TUser> FindByIdAsync(string userId);

        Task<TUser> FindByNameAsync(string userName);
    }

    public interface IUserPasswordStore<TUser> : IUserStore<TUser> where TUser : class, IUser
    {
        Task SetPasswordHashAsync(TUser user, string passwordHash);

        Task<string> GetPasswordHashAsync(TUser user);
    }

    public interface IUserEmailStore<TUser> : IUserStore<TUser> where TUser : class, IUser
    {
        Task<TUser> FindByEmailAsync(string email);

        Task<string> GetEmailAsync(TUser user);

        Task SetEmailConfirmedAsync(TUser user, bool confirmed);

        Task<bool> GetEmailConfirmedAsync(TUser user);
    }

    public interface IUserSecurityStampStore<TUser> : IUserStore<TUser> where TUser : class, IUser
    {
        Task SetSecurityStampAsync(TUser user, string stamp);

        Task<string> GetSecurityStampAsync(TUser user);
    }

    public interface IUserRoleStore<TUser> : IUserStore<TUser> where TUser : class, IUser
    {
        Task AddToRoleAsync(TUser user, string roleName);

        Task RemoveFromRoleAsync(TUser user, string roleName);

        Task<IList<string>> GetRolesAsync(TUser user);
    }

    public interface IRoleStore<TRole> : IDisposable where TRole : class, IRole
    {
        Task CreateAsync(TRole role);

        Task<TRole> FindByNameAsync(string roleName);

        Task<IList<TRole>> GetAllAsync();
    }

    public class IdentityResult
    {
        public IdentityResult(params string[] errors) : this((IEnumerable<string>)errors) { }

        public IdentityResult(IEnumerable<string> errors)
        {
            Errors = (errors ?? Enumerable.Empty<string>()).ToList();
            // Succeeded becomes true when the list is empty. In ASP.NET Identity this constructor
            // always gives a failed result, and a null list becomes one default error. Here new
            // IdentityResult(new string[0]) succeeds.
            Succeeded = Errors.Count() == 0;
        }

        protected IdentityResult(bool success)
        {
            Succeeded = success;
            Errors = new string[0];
        }

        public bool Succeeded { get; private set; }

        public IEnumerable<string> Errors { get; private set; }

        public static IdentityResult Success { get; } = new IdentityResult(true);

        public static IdentityResult Failed(params string[] errors) => new IdentityResult(errors);
    }

    public interface IIdentityValidator<in T>
    {
        Task<IdentityResult> ValidateAsync(T item);
    }

    public class IdentityMessage
    {
        public virtual string Destination { get; set; }

        public virtual string Subject { get; set; }

        public virtual string Body { get; set; }
    }

    public interface IIdentityMessageService
    {
        Task SendAsync(IdentityMessage message);
    }

    public interface IPasswordHasher
    {
        string HashPassword(string password);

        PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword);
    }

    public enum PasswordVerificationResult
    {
        Failed,
        Success,
        SuccessRehashNeeded
    }

    /// <summary>PBKDF2 (HMAC-SHA1, 1000 rounds): a format byte 0, a 16-byte salt and a 32-byte key, in base64.</summary>
    public class PasswordHasher : IPasswordHasher
    {
        private const int SaltSize = 16, KeySize = 32, Rounds = 1000;

        public virtual string HashPassword(string password)
        {
            if (password == null) throw new ArgumentNullException(nameof(password));
            using (var derive = new Rfc2898DeriveBytes(password, SaltSize, Rounds))
            {
                var output = new byte[1 + SaltSize + KeySize];
                Buffer.BlockCopy(derive.Salt, 0, output, 1, SaltSize);
                Buffer.BlockCopy(derive.GetBytes(KeySize), 0, output, 1 + SaltSize, KeySize);
                return Convert.ToBase64String(output);
            }
        }

        public virtual PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            if (hashedPassword == null || providedPassword == null) return PasswordVerificationResult.Failed;
            byte[] stored;
            try { stored = Convert.FromBase64String(hashedPassword); }
            catch (FormatException) { return PasswordVerificationResult.Failed; }
            if (stored.Length != 1 + SaltSize + KeySize || stored[0] != 0) return PasswordVerificationResult.Failed;
            var salt = new byte[SaltSize];
            Buffer.BlockCopy(stored, 1, salt, 0, SaltSize);
            using (var derive = new Rfc2898DeriveBytes(providedPassword, salt, Rounds))
            {
                byte[] key = derive.GetBytes(KeySize);
                int difference = 0;
                for (int i = 0; i < KeySize; i++) difference |= key[i] ^ stored[1 + SaltSize + i];
                return difference == 0 ? PasswordVerificationResult.Success : PasswordVerificationResult.Failed;
            }
        }
    }

    public class PasswordValidator : IIdentityValidator<string>
    {
        public int RequiredLength { get; set; }

        public bool RequireNonLetterOrDigit { get; set; }

        public bool RequireDigit { get; set; }

        public bool RequireLowercase { get; set; }

        public bool RequireUppercase { get; set; }

        public virtual Task<IdentityResult> ValidateAsync(string item)
        {
            // A null password is checked as if it were empty, unlike ASP.NET Identity, which
            // throws ArgumentNullException.
            item = item ?? "";
            var errors = new List<string>();
            if (item.Length < RequiredLength) errors.Add($"The password needs {RequiredLength} characters or more.");
            // char.IsLetterOrDigit, IsDigit, IsLower and IsUpper accept any Unicode letter or
            // digit, while ASP.NET Identity counts only ASCII a-z, A-Z and 0-9. So 'é' satisfies
            // RequireLowercase here. The error messages are this stub's own wording.
            if (RequireNonLetterOrDigit && item.All(char.IsLetterOrDigit)) errors.Add("The password needs a character that is neither a letter nor a digit.");
            if (RequireDigit && !item.Any(char.IsDigit)) errors.Add("The password needs a digit.");
            if (RequireLowercase && !item.Any(char.IsLower)) errors.Add("The password needs a lower-case letter.");
            if (RequireUppercase && !item.Any(char.IsUpper)) errors.Add("The password needs an upper-case letter.");
            return Task.FromResult(errors.Count == 0 ? IdentityResult.Success : new IdentityResult(errors));
        }
    }

    public class UserValidator<TUser> : IIdentityValidator<TUser> where TUser : class, IUser
    {
        private readonly UserManager<TUser> _manager;

        public UserValidator(UserManager<TUser> manager)
        {
            _manager = manager;
            AllowOnlyAlphanumericUserNames = true;
        }

        public bool AllowOnlyAlphanumericUserNames { get; set; }

        public bool RequireUniqueEmail { get; set; }

        public virtual async Task<IdentityResult> ValidateAsync(TUser item)
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(item.UserName)) errors.Add("The user name is empty.");
            else
            {
                if (AllowOnlyAlphanumericUserNames && !Regex.IsMatch(item.UserName, "^[A-Za-z0-9@_.]+$"))
                    errors.Add($"The user name {item.UserName} may hold only letters, digits, '@', '_' and '.'.");
                var owner = await _manager.FindByNameAsync(item.UserName);
                if (owner != null && owner.Id != item.Id) errors.Add($"The user name {item.UserName} is taken.");
            }
            if (RequireUniqueEmail)
            {
                string email = await _manager.GetEmailAsync(item);
                // Here the address only needs one '@' and no whitespace, unlike ASP.NET Identity,
                // which parses it as a MailAddress.
                if (string.IsNullOrWhiteSpace(email) || !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+$"))
                    errors.Add($"The e-mail address '{email}' is not valid.");
                else
                {
                    var owner = await _manager.FindByEmailAsync(email);
                    if (owner != null && owner.Id != item.Id) errors.Add($"The e-mail address {email} is taken.");
                }
            }
            return errors.Count == 0 ? IdentityResult.Success : new IdentityResult(errors);
        }
    }

    /// <summary>
    /// Has only the generate and validate members. ASP.NET Identity's token provider also has
    /// NotifyAsync and IsValidProviderForUserAsync, and takes a UserManager&lt;TUser, TKey&gt;.
    /// </summary>
    public interface IUserTokenProvider<TUser, TKey> where TUser : class, IUser
    {
        Task<string> GenerateAsync(string purpose, UserManager<TUser> manager, TUser user);

        Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser> manager, TUser user);
    }
}
