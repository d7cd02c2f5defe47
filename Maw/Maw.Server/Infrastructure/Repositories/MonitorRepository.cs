/*
 * Upserts a machine and one of its monitors as an agent reports them, and lists the users linked
 * to a machine through its owner's company. Each call opens its own ApplicationDbContext and runs
 * SQL through Dapper on its connection.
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
    public class MonitorRepository : IMonitorRepository
    {
        /// <summary>Stores the machine as its agent reports it (the owner, title and version) and the monitor under it.</summary>
        public async Task RefreshAsync(Machine machine, Monitor monitor)
        {
            using (var db = new ApplicationDbContext())
            {
                // The machine row is written first, so the monitor written next always sits under
                // a stored machine. On conflict, the owner and version are overwritten, the
                // machine is marked active with a new connection time, and a null reported title
                // keeps the stored one, so an agent that sends no title does not clear it.
                await db.Database.Connection.ExecuteAsync(
                    "INSERT INTO \"Machines\" (\"PhysicalAddress\", \"UserId\", \"Title\", \"Version\", \"IsActive\", \"LastConnected\") " +
                    "VALUES (@PhysicalAddress, @UserId, @Title, @Version, true, now()) ON CONFLICT (\"PhysicalAddress\") DO UPDATE SET " +
                    "\"UserId\" = EXCLUDED.\"UserId\", \"Title\" = COALESCE(EXCLUDED.\"Title\", \"Machines\".\"Title\"), " +
                    "\"Version\" = EXCLUDED.\"Version\", \"IsActive\" = true, \"LastConnected\" = now()",
                    new { machine.PhysicalAddress, machine.UserId, machine.Title, machine.Version });
                // Monitors are keyed by machine address and handler. On conflict, a stored title
                // wins over the reported one, so a title stays once set. Example: stored Lobby,
                // reported DISPLAY1, and Lobby stays. Start options, stored as their int value,
                // and the assigned playlist are written only when the row is new; the other fields
                // are refreshed.
                await db.Database.Connection.ExecuteAsync(
                    "INSERT INTO \"Monitors\" (\"MachinePhysicalAddress\", \"MonitorHandler\", \"MonitorTitle\", \"DesktopVersion\", \"IsPrimary\", " +
                    "\"StartOptions\", \"IdAssignedPlaylist\", \"ScreenUniqueId\", \"DuplicatedDeviceId\", \"IsActive\") " +
                    "VALUES (@pa, @MonitorHandler, @MonitorTitle, @DesktopVersion, @IsPrimary, @StartOptions, @IdAssignedPlaylist, @ScreenUniqueId, @DuplicatedDeviceId, true) " +
                    "ON CONFLICT (\"MachinePhysicalAddress\", \"MonitorHandler\") DO UPDATE SET " +
                    "\"MonitorTitle\" = COALESCE(\"Monitors\".\"MonitorTitle\", EXCLUDED.\"MonitorTitle\"), \"DesktopVersion\" = EXCLUDED.\"DesktopVersion\", " +
                    "\"IsPrimary\" = EXCLUDED.\"IsPrimary\", \"ScreenUniqueId\" = EXCLUDED.\"ScreenUniqueId\", " +
                    "\"DuplicatedDeviceId\" = EXCLUDED.\"DuplicatedDeviceId\", \"IsActive\" = true",
                    new
                    {
                        pa = machine.PhysicalAddress, monitor.MonitorHandler, monitor.MonitorTitle, monitor.DesktopVersion, monitor.IsPrimary,
                        StartOptions = (int)monitor.StartOptions, monitor.IdAssignedPlaylist, monitor.ScreenUniqueId, monitor.DuplicatedDeviceId
                    });
            }
        }

        /// <summary>The machine's owner and the users of the owner's company.</summary>
        public async Task<List<string>> GetUsersRelatedToMachineAsync(string physicalAddress, bool onlyActive)
        {
            // The owner join is inner, so a machine with no owner row yields no users. The OR in
            // the second join matches each user once, so the owner is not listed twice, and with a
            // null CompanyId only the owner matches. With onlyActive false, inactive users are
            // returned too.
            using (var db = new ApplicationDbContext())
                return (await db.Database.Connection.QueryAsync<string>(
                    "SELECT u.\"Id\" FROM \"Machines\" m JOIN \"AspNetUsers\" o ON o.\"Id\" = m.\"UserId\" " +
                    "JOIN \"AspNetUsers\" u ON u.\"Id\" = o.\"Id\" OR u.\"CompanyId\" = o.\"CompanyId\" " +
                    "WHERE m.\"PhysicalAddress\" = @physicalAddress AND (NOT @onlyActive OR u.\"IsActive\")",
                    new { physicalAddress, onlyActive })).ToList();
        }
    }
}
