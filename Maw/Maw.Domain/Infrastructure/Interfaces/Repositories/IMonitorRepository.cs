using System.Collections.Generic;
using System.Threading.Tasks;
using Maw.Domain.Core.Entities;

namespace Maw.Infrastructure.Interfaces.Repositories
{
    public interface IMonitorRepository
    {
        /// <summary>Adds the monitor to the machine, or updates it when the machine has it.</summary>
        Task RefreshAsync(Machine machine, Monitor monitor);

        /// <summary>Ids of the users who may see the machine.</summary>
        Task<List<string>> GetUsersRelatedToMachineAsync(string physicalAddress, bool onlyActive);
    }
}
