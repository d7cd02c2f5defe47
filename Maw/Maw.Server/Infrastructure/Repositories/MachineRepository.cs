/*
 * Loads machines with their monitors in two queries and answers whether a user may reach a
 * machine. Each public lookup passes a WHERE or JOIN clause on the alias m to
 * QueryWithMonitorsAsync, which selects the machines, then fetches all their monitors at once and
 * attaches them by physical address.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Maw.Domain.Core.Entities;
using Maw.Infrastructure.Interfaces.Repositories;
using Maw.Web.Data;

namespace Maw.Infrastructure.Repositories
{
    /// <summary>The machines table with each machine's monitors. A user may reach a machine of a user of their company.</summary>
    public class MachineRepository : IMachineRepository
    {
        /// <summary>
        /// These columns use the alias m, so every clause given to QueryWithMonitorsAsync must keep
        /// that alias.
        /// </summary>
        private const string MachineColumns = "m.\"PhysicalAddress\", m.\"UserId\", m.\"Version\", m.\"Title\", m.\"ShowPrimary\"";

        public async Task<Machine> GetOneAsync(string physicalAddress)
        {
            // FirstOrDefault on an empty result gives null when no machine has this address.
            return (await QueryWithMonitorsAsync("WHERE m.\"PhysicalAddress\" = @physicalAddress", new { physicalAddress })).FirstOrDefault();
        }

        /// <summary>
        /// The owner join is LEFT, so a machine whose owner row is missing gives false for
        /// everyone. An unknown userId empties the inner join and gives false. A user and an owner
        /// who both have a null CompanyId never match on company, because NULL = NULL is not true
        /// in SQL.
        /// </summary>
        public async Task<bool> CheckUserMachineAccessAsync(string userId, string physicalAddress)
        {
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.ExecuteScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM \"Machines\" m LEFT JOIN \"AspNetUsers\" o ON o.\"Id\" = m.\"UserId\" " +
                    "JOIN \"AspNetUsers\" u ON u.\"Id\" = @userId " +
                    "WHERE m.\"PhysicalAddress\" = @physicalAddress AND (m.\"UserId\" = u.\"Id\" OR o.\"CompanyId\" = u.\"CompanyId\"))",
                    new { userId, physicalAddress });
        }

        public Task<IEnumerable<Machine>> GetByCompanyAsync(int companyId)
        {
            // The inner join drops machines whose owner row is missing.
            return QueryWithMonitorsAsync("JOIN \"AspNetUsers\" o ON o.\"Id\" = m.\"UserId\" WHERE o.\"CompanyId\" = @companyId", new { companyId });
        }

        /// <summary>The machines that the clause selects (alias m), each with its monitors, in title order.</summary>
        public static async Task<IEnumerable<Machine>> QueryWithMonitorsAsync(string clause, object parameters)
        {
            // Both queries share this context's connection.
            using (var db = new ApplicationDbContext())
            {
                var machines = (await db.Database.Connection.QueryAsync<Machine>(
                    $"SELECT {MachineColumns} FROM \"Machines\" m {clause} ORDER BY m.\"Title\", m.\"PhysicalAddress\"", parameters)).ToList();
                var addresses = machines.Select(m => m.PhysicalAddress).ToArray();
                // ANY over the address array fetches every monitor in one round trip; with no
                // machines the array is empty and no monitors come back.
                var monitors = (await db.Database.Connection.QueryAsync<Monitor>(
                    "SELECT * FROM \"Monitors\" WHERE \"MachinePhysicalAddress\" = ANY(@addresses) ORDER BY \"MonitorHandler\"", new { addresses }))
                    .ToLookup(x => x.MachinePhysicalAddress);
                // A lookup gives an empty sequence for a missing key, so every machine gets a
                // list, empty when it has no monitors, in the MonitorHandler order of the query.
                foreach (var machine in machines)
                    machine.Monitors = monitors[machine.PhysicalAddress].ToList();
                return machines;
            }
        }
    }
}
