using System.Collections.Generic;
using System.Threading.Tasks;

namespace Maw.Infrastructure.Interfaces.Repositories
{
    public interface IUserRepository
    {
        /// <summary>The id of the user's company.</summary>
        Task<int> GetCompanyByUser(string userId);

        /// <summary>Ids of the company's users in the role (a UserRole value).</summary>
        Task<IEnumerable<string>> GetUsersByRoleAsync(int roleId, int companyId, bool onlyActive);
    }
}
