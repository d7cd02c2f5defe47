/*
 * Serves playlists through PlaylistRepository, which loads them with their items and saves the
 * items, while the ownership and company rules are checked here in SQL. Every method opens its own
 * ApplicationDbContext. Where a check applies, it runs CheckOwnerAsync or CheckCompanyAsync on
 * that same connection before writing. Sharing is kept in UserPlaylistRelations, one row per user
 * and shared playlist, and the share insert never adds a row for the playlist's own owner. After
 * an update the fresh playlist is pushed to each screen that schedules it or has it assigned.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Exceptions;
using Maw.Domain.Core.ViewModels.PlaylistViewModels;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Infrastructure.Repositories;
using Maw.Services.Interfaces;
using Maw.Web.Data;

namespace Maw.Services
{
    /// <summary>
    /// Playlists: a user lists the playlists he owns and those shared with him, and only the owner changes or deletes one
    /// (403 otherwise). An administrator shares the playlists of his company with its users. A changed playlist is sent
    /// to the screens that have it scheduled or assigned (PlaylistChanged).
    /// </summary>
    public class PlaylistService : IPlaylistService
    {
        private readonly ICurrentUserDataService _currentUser;
        private readonly IRealTimeSender _sender;

        public PlaylistService(ICurrentUserDataService currentUser, IRealTimeSender sender)
        {
            _currentUser = currentUser;
            _sender = sender;
        }

        public async Task<object> GetPlaylistsByUserAsync(string userId)
        {
            using (var db = new ApplicationDbContext())
            {
                // UNION drops duplicates, so a playlist that a user both owns and has shared with
                // them appears once.
                var ids = await db.Database.Connection.QueryAsync<int>(
                    "SELECT \"Id\" FROM \"Playlists\" WHERE \"UserId\" = @userId UNION SELECT \"PlaylistId\" FROM \"UserPlaylistRelations\" WHERE \"UserId\" = @userId",
                    new { userId });
                return await PlaylistRepository.LoadAsync(db.Database.Connection, ids);
            }
        }

        public async Task<Playlist> GetPlaylistByIdAsync(int id)
        {
            using (var db = new ApplicationDbContext())
                return await PlaylistRepository.LoadOneAsync(db.Database.Connection, id);
        }

        public async Task<object> GetPlaylistItemByIdAsync(int id)
        {
            using (var db = new ApplicationDbContext())
            {
                // The item's playlist id is read first, and the item is then picked from the fully
                // loaded playlist, so it has the same shape as items of a loaded playlist. An
                // unknown item id gives 0 from the scalar read, and the ?. guards a null playlist.
                int playlistId = await db.Database.Connection.ExecuteScalarAsync<int>("SELECT \"PlaylistId\" FROM \"PlaylistItems\" WHERE \"Id\" = @id", new { id });
                return (await PlaylistRepository.LoadOneAsync(db.Database.Connection, playlistId))?.PlaylistItems.FirstOrDefault(i => i.Id == id);
            }
        }

        public async Task<object> AddPlaylistAsync(CreatePlaylistViewModel model)
        {
            using (var db = new ApplicationDbContext())
            {
                var connection = db.Database.Connection;
                // The playlist row is inserted first because its new id is needed to save the
                // items.
                int id = await connection.ExecuteScalarAsync<int>(
                    "INSERT INTO \"Playlists\" (\"Title\", \"IsRepeated\", \"UserId\") VALUES (@Title, @IsRepeated, @userId) RETURNING \"Id\"",
                    new { model.Title, model.IsRepeated, userId = _currentUser.UserId.Value });
                await PlaylistRepository.SaveItemsAsync(connection, id, model.PlaylistItems);
                return await PlaylistRepository.LoadOneAsync(connection, id);
            }
        }

        public async Task<object> UpdatePlaylistAsync(UpdatePlaylistViewModel model)
        {
            Playlist playlist;
            using (var db = new ApplicationDbContext())
            {
                var connection = db.Database.Connection;
                // Checked on the same connection as the writes, before anything is changed.
                await CheckOwnerAsync(connection, model.Id);
                await connection.ExecuteAsync("UPDATE \"Playlists\" SET \"Title\" = @Title, \"IsRepeated\" = @IsRepeated WHERE \"Id\" = @Id",
                    new { model.Title, model.IsRepeated, model.Id });
                await PlaylistRepository.SaveItemsAsync(connection, model.Id, model.PlaylistItems);
                // The reload after saving the items is what both the screens and the caller
                // receive.
                playlist = await PlaylistRepository.LoadOneAsync(connection, model.Id);
                // the agent takes a command only for a screen of its own
                var screens = await connection.QueryAsync<MonitorKey>(
                    "SELECT \"MachinePhysicalAddress\", \"MonitorHandler\" FROM \"Schedules\" WHERE \"PlaylistId\" = @Id UNION " +
                    "SELECT \"MachinePhysicalAddress\", \"MonitorHandler\" FROM \"Monitors\" WHERE \"IdAssignedPlaylist\" = @Id", new { model.Id });
                // The UNION leaves one row per screen even when the screen has the playlist both
                // scheduled and assigned, so each screen gets one PlaylistChanged message. Each
                // message goes only to its machine's group, with ScreenId naming the screen, while
                // the context is still open.
                foreach (var screen in screens)
                    await _sender.SendToGroupsAsync(new[] { screen.MachinePhysicalAddress }, SignalRApiConstants.PlaylistChanged,
                        new { ScreenId = screen.MonitorHandler, Playlist = playlist, NotifyIconTitle = playlist.Title, NotifyIconText = "The playlist changed" });
            }
            return playlist;
        }

        public async Task DeletePlaylistAsync(int id)
        {
            using (var db = new ApplicationDbContext())
            {
                // Only the owner may delete; the check throws before the DELETE runs.
                await CheckOwnerAsync(db.Database.Connection, id);
                await db.Database.Connection.ExecuteAsync("DELETE FROM \"Playlists\" WHERE \"Id\" = @id", new { id });
            }
        }

        public async Task<object> GetUserPlaylistsByCompanyAsync()
        {
            using (var db = new ApplicationDbContext())
            {
                // Starts from the company's active users and uses LEFT JOINs, so a user with no
                // playlists still yields one row with a null PlaylistId. A playlist joins when the
                // user owns it or a share row names it. IsShared is true when the playlist's owner
                // is someone else.
                var rows = await db.Database.Connection.QueryAsync<UserPlaylistRow>(
                    "SELECT u.\"Id\" AS \"UserId\", u.\"Email\", p.\"Id\" AS \"PlaylistId\", p.\"Title\", (p.\"UserId\" <> u.\"Id\") AS \"IsShared\" " +
                    "FROM \"AspNetUsers\" u LEFT JOIN \"UserPlaylistRelations\" r ON r.\"UserId\" = u.\"Id\" " +
                    "LEFT JOIN \"Playlists\" p ON p.\"UserId\" = u.\"Id\" OR p.\"Id\" = r.\"PlaylistId\" " +
                    "WHERE u.\"CompanyId\" = @companyId AND u.\"IsActive\" ORDER BY u.\"Email\", p.\"Title\"", new { companyId = _currentUser.CompanyId });
                return rows.GroupBy(r => new { r.UserId, r.Email }).Select(g => new
                {
                    g.Key.UserId,
                    g.Key.Email,
                    Playlists = g.Where(r => r.PlaylistId != null).GroupBy(r => r.PlaylistId).Select(p => new { Id = p.Key, p.First().Title, IsShared = p.All(r => r.IsShared) }).ToList(),
                }).ToList();
            }
        }

        public async Task<object> GetPlaylistsByCompanyAsync()
        {
            // Lists every playlist whose owner belongs to the caller's company, with the owner's
            // email, without loading items.
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.QueryAsync(
                    "SELECT p.\"Id\", p.\"Title\", p.\"IsRepeated\", p.\"UserId\", u.\"Email\" AS \"OwnerEmail\" FROM \"Playlists\" p " +
                    "JOIN \"AspNetUsers\" u ON u.\"Id\" = p.\"UserId\" WHERE u.\"CompanyId\" = @companyId ORDER BY p.\"Title\", p.\"Id\"",
                    new { companyId = _currentUser.CompanyId });
        }

        public async Task SharePlaylistWithUserAsync(UserPlaylistRelation target)
        {
            using (var db = new ApplicationDbContext())
            {
                // The company check runs first and reports a foreign user and a foreign playlist
                // alike as not found.
                await CheckCompanyAsync(db.Database.Connection, target);
                // The SELECT with WHERE NOT EXISTS inserts nothing when the target user owns the
                // playlist. ON CONFLICT DO NOTHING makes sharing twice a no-op. The target object
                // supplies UserId and PlaylistId as parameters.
                await db.Database.Connection.ExecuteAsync(
                    "INSERT INTO \"UserPlaylistRelations\" (\"UserId\", \"PlaylistId\") SELECT @UserId, @PlaylistId " +
                    "WHERE NOT EXISTS (SELECT 1 FROM \"Playlists\" WHERE \"Id\" = @PlaylistId AND \"UserId\" = @UserId) ON CONFLICT DO NOTHING", target);
            }
        }

        public async Task DiscardPlaylistFromUserAsync(UserPlaylistRelation target)
        {
            using (var db = new ApplicationDbContext())
            {
                await CheckCompanyAsync(db.Database.Connection, target);
                // Deleting a share that does not exist affects no rows and raises nothing.
                await db.Database.Connection.ExecuteAsync(
                    "DELETE FROM \"UserPlaylistRelations\" WHERE \"UserId\" = @UserId AND \"PlaylistId\" = @PlaylistId", target);
            }
        }

        private async Task CheckOwnerAsync(IDbConnection connection, int playlistId)
        {
            // A null owner is read as a missing playlist.
            string owner = await connection.QueryFirstOrDefaultAsync<string>("SELECT \"UserId\" FROM \"Playlists\" WHERE \"Id\" = @playlistId", new { playlistId });
            if (owner == null) throw new RecordNotFoundException($"Playlist {playlistId} not found.");
            if (owner != _currentUser.UserId.Value) throw new AccessForbiddenException("Only the owner may change the playlist.");
        }

        /// <summary>The user and the playlist's owner must both be of the administrator's company.</summary>
        private async Task CheckCompanyAsync(IDbConnection connection, UserPlaylistRelation target)
        {
            // The comma join pairs the user with the playlist, and o is the playlist's owner.
            // EXISTS is true only when the user and the playlist both exist and both users carry
            // the caller's CompanyId.
            bool sameCompany = await connection.ExecuteScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM \"AspNetUsers\" u, \"Playlists\" p JOIN \"AspNetUsers\" o ON o.\"Id\" = p.\"UserId\" " +
                "WHERE u.\"Id\" = @UserId AND p.\"Id\" = @PlaylistId AND u.\"CompanyId\" = @companyId AND o.\"CompanyId\" = @companyId)",
                new { target.UserId, target.PlaylistId, companyId = _currentUser.CompanyId });
            if (!sameCompany) throw new RecordNotFoundException("No such user or playlist in the company.");
        }

        /// <summary>
        /// A flat row of the company query, one per user and joined playlist. PlaylistId is
        /// nullable for users without any playlist.
        /// </summary>
        private class UserPlaylistRow
        {
            public string UserId { get; set; }
            public string Email { get; set; }
            public int? PlaylistId { get; set; }
            public string Title { get; set; }
            public bool IsShared { get; set; }
        }
    }
}
