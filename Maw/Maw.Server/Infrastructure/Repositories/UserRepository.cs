/*
 * Reads account data from the ASP.NET Identity tables with Dapper, opening a new
 * ApplicationDbContext per call and disposing it when the query finishes: a user's company, and
 * the ids of a company's users who hold a role.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using Maw.Infrastructure.Interfaces.Repositories;
using Maw.Web.Data;

namespace Maw.Infrastructure.Repositories
{
    public class UserRepository : IUserRepository
    {
        public async Task<int> GetCompanyByUser(string userId)
        {
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.QueryFirstOrDefaultAsync<int?>("SELECT \"CompanyId\" FROM \"AspNetUsers\" WHERE \"Id\" = @userId", new { userId }) ?? 0;
        }

        public async Task<IEnumerable<string>> GetUsersByRoleAsync(int roleId, int companyId, bool onlyActive)
        {
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.QueryAsync<string>(
                    "SELECT u.\"Id\" FROM \"AspNetUsers\" u JOIN \"AspNetUserRoles\" ur ON ur.\"UserId\" = u.\"Id\" " +
                    "WHERE ur.\"RoleId\" = @roleId AND u.\"CompanyId\" = @companyId AND (NOT @onlyActive OR u.\"IsActive\")",
                    new { roleId = roleId.ToString(), companyId, onlyActive });
        }
    }
}
