/*
 * Declares machine lookups by physical address and by company, and the check of whether a user may
 * reach a given machine.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Maw.Domain.Core.Entities;

namespace Maw.Infrastructure.Interfaces.Repositories
{
    public interface IMachineRepository
    {
        /// <summary>The machine with this physical address, or null.</summary>
        Task<Machine> GetOneAsync(string physicalAddress);

        /// <summary>
        /// As MachineRepository implements it, this is true when the user owns the machine or
        /// shares a company with its owner.
        /// </summary>
        Task<bool> CheckUserMachineAccessAsync(string userId, string physicalAddress);

        Task<IEnumerable<Machine>> GetByCompanyAsync(int companyId);
    }
}
