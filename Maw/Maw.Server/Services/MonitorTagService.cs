/*
 * Reads and changes a user's monitor tags and their links to screens, each screen named by a
 * machine physical address and a monitor handler. Every read goes through the static QueryAsync.
 * QueryAsync takes a clause on alias t and loads the matching tags with their owner's email. A
 * second query then loads all their assignments and attaches them as Monitors. A change to one tag
 * first calls CheckOwnerAsync, which throws before any write is made. Each query opens its own
 * ApplicationDbContext, so the owner check and the write that follows share no connection or
 * transaction.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Domain.Core.Exceptions;
using Maw.Domain.Core.ViewModels.MonitorTagViewModels;
using Maw.Infrastructure.Interfaces;
using Maw.Services.Interfaces;
using Maw.Web.Data;

namespace Maw.Services
{
    /// <summary>
    /// Monitor tags: each user keeps his own tags and puts them on the screens of the machines he may reach; only the
    /// tag's owner changes it (403 otherwise). An administrator sees the tags of his company's users.
    /// </summary>
    public class MonitorTagService : IMonitorTagService
    {
        private readonly ICurrentUserDataService _currentUser;
        private readonly IUnitOfWork _unitOfWork;

        public MonitorTagService(ICurrentUserDataService currentUser, IUnitOfWork unitOfWork)
        {
            _currentUser = currentUser;
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Lists only the tags the caller owns, in the title-then-id order that QueryAsync applies.
        /// </summary>
        public async Task<object> GetAllMonitorTagsByUserAsync() =>
            await QueryAsync("WHERE t.\"UserId\" = @userId", new { userId = _currentUser.UserId.Value });

        public async Task<object> GetMonitorTagByIdAsync(int id)
        {
            // The owner check runs first, so an unknown id or another user's tag throws before the
            // tag is read.
            await CheckOwnerAsync(id);
            return (await QueryAsync("WHERE t.\"Id\" = @id", new { id })).Single();
        }

        /// <summary>
        /// Returns only the caller's tags that have an assignment to this exact screen, matched on
        /// both address and handler. A tag on another screen of the same machine is not returned.
        /// The EXISTS keeps one row per tag.
        /// </summary>
        public async Task<object> GetMonitorTagsByMonitorKeyAsync(MonitorKey monitorKey) => await QueryAsync(
            "WHERE t.\"UserId\" = @userId AND EXISTS (SELECT 1 FROM \"MonitorTagAssignments\" a WHERE a.\"MonitorTagId\" = t.\"Id\" " +
            "AND a.\"MachinePhysicalAddress\" = @MachinePhysicalAddress AND a.\"MonitorHandler\" = @MonitorHandler)",
            new { userId = _currentUser.UserId.Value, monitorKey.MachinePhysicalAddress, monitorKey.MonitorHandler });

        public async Task<object> GetAllMonitorTagsGroupedByUsersAsync()
        {
            // The JOIN clause is placed by QueryAsync before its ORDER BY. It keeps every tag
            // whose owner has the caller's CompanyId.
            var tags = await QueryAsync("JOIN \"AspNetUsers\" u ON u.\"Id\" = t.\"UserId\" WHERE u.\"CompanyId\" = @companyId", new { companyId = _currentUser.CompanyId });
            // Groups by user id and email, giving one entry per user with their tags kept in
            // QueryAsync's title order. Company users without tags are absent, because the query
            // starts from the tags.
            return tags.GroupBy(t => new { t.UserId, t.Email }).Select(g => new { g.Key.UserId, g.Key.Email, MonitorTags = g.ToList() }).ToList();
        }

        public async Task<object> CreateMonitorTagAsync(CreateMonitorTagViewModel model)
        {
            // A null, empty or whitespace title is refused before anything is written.
            if (string.IsNullOrWhiteSpace(model.Title)) throw new System.ArgumentException("The tag needs a title.");
            int id;
            // The INSERT returns the new key, which is re-read through QueryAsync. The result then
            // carries the owner's email and an empty Monitors list, shaped like every other read.
            using (var db = new ApplicationDbContext())
                id = await db.Database.Connection.ExecuteScalarAsync<int>(
                    "INSERT INTO \"MonitorTags\" (\"Title\", \"UserId\") VALUES (@Title, @userId) RETURNING \"Id\"", new { model.Title, userId = _currentUser.UserId.Value });
            return (await QueryAsync("WHERE t.\"Id\" = @id", new { id })).Single();
        }

        public async Task<object> UpdateMonitorTagAsync(UpdateMonitorTagViewModel model)
        {
            // The title is validated before the owner check, so a blank title gives
            // ArgumentException even for a tag that does not exist.
            if (string.IsNullOrWhiteSpace(model.Title)) throw new System.ArgumentException("The tag needs a title.");
            await CheckOwnerAsync(model.Id);
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync("UPDATE \"MonitorTags\" SET \"Title\" = @Title WHERE \"Id\" = @Id", new { model.Title, model.Id });
            // Read back after the update so the caller gets the stored title together with the
            // tag's current screens.
            return (await QueryAsync("WHERE t.\"Id\" = @Id", new { model.Id })).Single();
        }

        public async Task DeleteMonitorTagAsync(int id)
        {
            // The owner check throws for an unknown id, so deleting a missing tag is an error
            // rather than a silent no-op.
            await CheckOwnerAsync(id);
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync("DELETE FROM \"MonitorTags\" WHERE \"Id\" = @id", new { id });
        }

        public async Task AssignMonitorTagToMonitorAsync(AssignMonitorTagViewModel model)
        {
            // Two checks must both pass: the caller owns the tag, and MachinesRepository reports
            // the machine as reachable by the caller.
            await CheckOwnerAsync(model.MonitorTagId);
            if (!await _unitOfWork.MachinesRepository.CheckUserMachineAccessAsync(_currentUser.UserId.Value, model.MachinePhysicalAddress))
                throw new AccessForbiddenException("The machine is not of your company.");
            // ON CONFLICT DO NOTHING makes assigning a tag that is already on the screen a no-op
            // rather than an error.
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync(
                    "INSERT INTO \"MonitorTagAssignments\" (\"MonitorTagId\", \"MachinePhysicalAddress\", \"MonitorHandler\") " +
                    "VALUES (@MonitorTagId, @MachinePhysicalAddress, @MonitorHandler) ON CONFLICT DO NOTHING",
                    new { model.MonitorTagId, model.MachinePhysicalAddress, model.MonitorHandler });
        }

        public async Task UnAssignMonitorTagFromMonitorAsync(AssignMonitorTagViewModel model)
        {
            // Only tag ownership is checked here, not machine access. Removing a pair that does
            // not exist affects no rows and raises nothing.
            await CheckOwnerAsync(model.MonitorTagId);
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync(
                    "DELETE FROM \"MonitorTagAssignments\" WHERE \"MonitorTagId\" = @MonitorTagId AND \"MachinePhysicalAddress\" = @MachinePhysicalAddress " +
                    "AND \"MonitorHandler\" = @MonitorHandler", new { model.MonitorTagId, model.MachinePhysicalAddress, model.MonitorHandler });
        }

        /// <summary>
        /// Reads only the tag's owner id. A null result is treated as not found, and any owner
        /// other than the caller ends in AccessForbiddenException.
        /// </summary>
        private async Task CheckOwnerAsync(int id)
        {
            string owner;
            using (var db = new ApplicationDbContext())
                owner = await db.Database.Connection.QueryFirstOrDefaultAsync<string>("SELECT \"UserId\" FROM \"MonitorTags\" WHERE \"Id\" = @id", new { id });
            if (owner == null) throw new RecordNotFoundException($"Monitor tag {id} not found.");
            if (owner != _currentUser.UserId.Value) throw new AccessForbiddenException("The tag is another user's.");
        }

        /// <summary>The tags that the clause selects (alias t), each with the screens it is on.</summary>
        public static async Task<List<MonitorTag>> QueryAsync(string clause, object parameters)
        {
            using (var db = new ApplicationDbContext())
            {
                IDbConnection connection = db.Database.Connection;
                // The clause is spliced into the SQL between FROM and ORDER BY, so it may be a
                // WHERE or a JOIN plus WHERE that refers to alias t. Every caller shown passes its
                // values as parameters. Email comes from a correlated subquery, so a tag whose
                // user row is missing still appears, with a null Email.
                var tags = (await connection.QueryAsync<MonitorTag>(
                    $"SELECT t.\"Id\", t.\"Title\", t.\"UserId\", (SELECT \"Email\" FROM \"AspNetUsers\" WHERE \"Id\" = t.\"UserId\") AS \"Email\" " +
                    $"FROM \"MonitorTags\" t {clause} ORDER BY t.\"Title\", t.\"Id\"", parameters)).ToList();
                var ids = tags.Select(t => t.Id).ToArray();
                // All assignments of the found tags come from one query using = ANY on the id
                // array, instead of one query per tag. For tags 3 and 7 the array is {3,7}.
                // ToLookup then groups the rows by tag id.
                var monitors = (await connection.QueryAsync<AssignedMonitor>(
                    "SELECT \"MonitorTagId\", \"MachinePhysicalAddress\", \"MonitorHandler\" FROM \"MonitorTagAssignments\" WHERE \"MonitorTagId\" = ANY(@ids) " +
                    "ORDER BY \"MachinePhysicalAddress\", \"MonitorHandler\"", new { ids })).ToLookup(m => m.MonitorTagId);
                // Indexing a lookup with a key it lacks gives an empty sequence, so a tag with no
                // screens gets an empty list, never null.
                foreach (var tag in tags)
                    tag.Monitors = monitors[tag.Id].Select(m => new MonitorKey { MachinePhysicalAddress = m.MachinePhysicalAddress, MonitorHandler = m.MonitorHandler }).ToList();
                return tags;
            }
        }

        /// <summary>
        /// Row shape for QueryAsync. Dapper fills the first four properties from the selected
        /// columns by name, and Monitors is filled afterwards.
        /// </summary>
        public class MonitorTag
        {
            public int Id { get; set; }
            public string Title { get; set; }
            public string UserId { get; set; }
            public string Email { get; set; }
            public List<MonitorKey> Monitors { get; set; }
        }

        /// <summary>
        /// A MonitorKey plus the tag id, so one assignment row maps onto it directly and can be
        /// grouped by tag.
        /// </summary>
        private class AssignedMonitor : MonitorKey
        {
            public int MonitorTagId { get; set; }
        }
    }
}
