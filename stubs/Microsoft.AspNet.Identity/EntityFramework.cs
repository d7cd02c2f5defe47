// Stand-in for ASP.NET Identity 2's EntityFramework part (Microsoft.AspNet.Identity.EntityFramework, not served):
// the user and role types, the Identity DbContext, and stores that run parameterised SQL with Dapper on the
// context's database connection (PostgreSQL tables "AspNetUsers", "AspNetRoles", "AspNetUserRoles"). A user's
// columns are its public settable properties of simple types, under the same names.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Dapper;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class IdentityUser : IUser
    {
        public IdentityUser()
        {
            Id = Guid.NewGuid().ToString();
        }

        public IdentityUser(string userName) : this()
        {
            UserName = userName;
        }

        public virtual string Id { get; set; }

        public virtual string UserName { get; set; }

        public virtual string Email { get; set; }

        public virtual bool EmailConfirmed { get; set; }

        public virtual string PasswordHash { get; set; }

        public virtual string SecurityStamp { get; set; }

        public virtual string PhoneNumber { get; set; }

        public virtual bool PhoneNumberConfirmed { get; set; }

        public virtual bool TwoFactorEnabled { get; set; }

        public virtual DateTime? LockoutEndDateUtc { get; set; }

        public virtual bool LockoutEnabled { get; set; }

        public virtual int AccessFailedCount { get; set; }
    }

    public class IdentityRole : IRole
    {
        public IdentityRole()
        {
            Id = Guid.NewGuid().ToString();
        }

        public IdentityRole(string roleName) : this()
        {
            Name = roleName;
        }

        public string Id { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// This context only passes its arguments to DbContext and declares no Users or Roles sets. The
    /// library's IdentityDbContext exposes both. The stores here reach their tables through SQL
    /// instead.
    /// </summary>
    public class IdentityDbContext<TUser> : DbContext where TUser : IdentityUser
    {
        public IdentityDbContext(string nameOrConnectionString) : base(nameOrConnectionString) { }

        public IdentityDbContext(DbConnection existingConnection, bool contextOwnsConnection) : base(existingConnection, contextOwnsConnection) { }
    }

    public class UserStore<TUser> : IUserPasswordStore<TUser>, IUserEmailStore<TUser>, IUserRoleStore<TUser>, IUserSecurityStampStore<TUser>
        where TUser : IdentityUser
    {
        private static readonly ConcurrentDictionary<Type, string[]> ColumnsByType = new ConcurrentDictionary<Type, string[]>();

        public UserStore(DbContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public DbContext Context { get; private set; }

        /// <summary>
        /// This defaults to true, so disposing the store also disposes a context handed to the
        /// constructor. In the library, that constructor leaves DisposeContext false, and only the
        /// parameterless constructor sets it.
        /// </summary>
        public bool DisposeContext { get; set; } = true;

        protected DbConnection Connection => Context.Database.Connection;

        internal static string[] Columns => ColumnsByType.GetOrAdd(typeof(TUser), type => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType))
            .Select(p => p.Name).ToArray());

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal) || type == typeof(Guid) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);
        }

        public virtual Task CreateAsync(TUser user) => Connection.ExecuteAsync(
            $"INSERT INTO \"AspNetUsers\" ({string.Join(", ", Columns.Select(c => "\"" + c + "\""))}) VALUES ({string.Join(", ", Columns.Select(c => "@" + c))})", user);

        public virtual Task UpdateAsync(TUser user) => Connection.ExecuteAsync(
            $"UPDATE \"AspNetUsers\" SET {string.Join(", ", Columns.Where(c => c != "Id").Select(c => "\"" + c + "\" = @" + c))} WHERE \"Id\" = @Id", user);

        public virtual Task DeleteAsync(TUser user) => Connection.ExecuteAsync(
            "DELETE FROM \"AspNetUserRoles\" WHERE \"UserId\" = @Id; DELETE FROM \"AspNetUsers\" WHERE \"Id\" = @Id", new { user.Id });

        public virtual Task<TUser> FindByIdAsync(string userId) =>
            Connection.QueryFirstOrDefaultAsync<TUser>("SELECT * FROM \"AspNetUsers\" WHERE \"Id\" = @userId", new { userId });

        public virtual Task<TUser> FindByNameAsync(string userName) =>
            Connection.QueryFirstOrDefaultAsync<TUser>("SELECT * FROM \"AspNetUsers\" WHERE upper(\"UserName\") = upper(@userName)", new { userName });

        public virtual Task<TUser> FindByEmailAsync(string email) =>
            Connection.QueryFirstOrDefaultAsync<TUser>("SELECT * FROM \"AspNetUsers\" WHERE upper(\"Email\") = upper(@email)", new { email });

        public virtual Task<string> GetEmailAsync(TUser user) => Task.FromResult(user.Email);

        /// <summary>
        /// A null user fails in these getters and setters with NullReferenceException, where the
        /// library's store throws ArgumentNullException. No method here checks whether the store
        /// has been disposed.
        /// </summary>
        public virtual Task SetEmailConfirmedAsync(TUser user, bool confirmed)
        {
            user.EmailConfirmed = confirmed;
            return Task.FromResult(0);
        }

        public virtual Task<bool> GetEmailConfirmedAsync(TUser user) => Task.FromResult(user.EmailConfirmed);

        public virtual Task SetPasswordHashAsync(TUser user, string passwordHash)
        {
            user.PasswordHash = passwordHash;
            return Task.FromResult(0);
        }

        public virtual Task<string> GetPasswordHashAsync(TUser user) => Task.FromResult(user.PasswordHash);

        public virtual Task SetSecurityStampAsync(TUser user, string stamp)
        {
            user.SecurityStamp = stamp;
            return Task.FromResult(0);
        }

        public virtual Task<string> GetSecurityStampAsync(TUser user) => Task.FromResult(user.SecurityStamp);

        public virtual async Task AddToRoleAsync(TUser user, string roleName)
        {
            int added = await Connection.ExecuteAsync(
                "INSERT INTO \"AspNetUserRoles\" (\"UserId\", \"RoleId\") SELECT @Id, \"Id\" FROM \"AspNetRoles\" WHERE upper(\"Name\") = upper(@roleName)",
                new { user.Id, roleName });
            if (added == 0) throw new InvalidOperationException("There is no role " + roleName + ".");
        }

        public virtual Task RemoveFromRoleAsync(TUser user, string roleName) => Connection.ExecuteAsync(
            "DELETE FROM \"AspNetUserRoles\" WHERE \"UserId\" = @Id AND \"RoleId\" IN (SELECT \"Id\" FROM \"AspNetRoles\" WHERE upper(\"Name\") = upper(@roleName))",
            new { user.Id, roleName });

        public virtual async Task<IList<string>> GetRolesAsync(TUser user) => (await Connection.QueryAsync<string>(
            "SELECT r.\"Name\" FROM \"AspNetUserRoles\" ur JOIN \"AspNetRoles\" r ON r.\"Id\" = ur.\"RoleId\" WHERE ur.\"UserId\" = @Id ORDER BY r.\"Name\"",
            new { user.Id })).ToList();

        public void Dispose()
        {
            if (DisposeContext) Context.Dispose();
        }
    }

    public class RoleStore<TRole> : IRoleStore<TRole> where TRole : IdentityRole
    {
        public RoleStore(DbContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public DbContext Context { get; private set; }

        public virtual Task CreateAsync(TRole role) =>
            Context.Database.Connection.ExecuteAsync("INSERT INTO \"AspNetRoles\" (\"Id\", \"Name\") VALUES (@Id, @Name)", role);

        public virtual Task<TRole> FindByNameAsync(string roleName) => Context.Database.Connection.QueryFirstOrDefaultAsync<TRole>(
            "SELECT \"Id\", \"Name\" FROM \"AspNetRoles\" WHERE upper(\"Name\") = upper(@roleName)", new { roleName });

        public virtual async Task<IList<TRole>> GetAllAsync() =>
            (await Context.Database.Connection.QueryAsync<TRole>("SELECT \"Id\", \"Name\" FROM \"AspNetRoles\" ORDER BY \"Name\"")).ToList();

        /// <summary>
        /// This always disposes the context. The library's RoleStore disposes it only when its
        /// DisposeContext switch is set, and that switch is absent here.
        /// </summary>
        public void Dispose() => Context.Dispose();
    }
}
