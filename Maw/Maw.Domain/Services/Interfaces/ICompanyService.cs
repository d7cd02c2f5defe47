/*
 * Declares a read of all companies, returned as an untyped object.
 */
using System.Threading.Tasks;

namespace Maw.Services.Interfaces
{
    public interface ICompanyService
    {
        Task<object> GetAllCompanies();
    }
}
