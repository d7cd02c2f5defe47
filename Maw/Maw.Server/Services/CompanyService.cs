/*
 * Lists every company's Id and Name, ordered by name, as dynamic rows from one query, with no
 * filtering by the caller.
 */
using System.Threading.Tasks;
using Dapper;
using Maw.Services.Interfaces;
using Maw.Web.Data;

namespace Maw.Services
{
    public class CompanyService : ICompanyService
    {
        public async Task<object> GetAllCompanies()
        {
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.QueryAsync("SELECT \"Id\", \"Name\" FROM \"Companies\" ORDER BY \"Name\"");
        }
    }
}
