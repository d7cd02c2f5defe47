/*
 * Works on an open connection that the caller supplies instead of opening its own context.
 * LoadAsync fetches playlists, then all their items with files in one query, and groups the items
 * by ItemRow.PlaylistId. SaveItemsAsync rewrites a playlist's stored items to match a list.
 * CanUseAsync holds the access check.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Maw.Domain.Core.Entities;

namespace Maw.Infrastructure.Repositories
{
    /// <summary>
    /// Playlists with their items in order and each item's file, as the agent reads them; and the rule of who may use a
    /// playlist: its owner and the users it is shared with.
    /// </summary>
    public static class PlaylistRepository
    {
        /// <summary>
        /// The load and the save both use this list, and the save builds its SET and VALUES lists
        /// from it, so each quoted name must match, without quotes, a PlaylistItem property of that
        /// name.
        /// </summary>
        private const string ItemColumns = "\"PlaylistItemType\", \"FileId\", \"Title\", \"FullPath\", \"Parameters\", \"TimeDuration\", \"PositionInPlaylist\", " +
            "\"WindowStateMaximized\", \"IsAppWatchdogEnabled\", \"HideIconInTaskbar\", \"SkipIfNoInternet\"";

        public static async Task<List<Playlist>> LoadAsync(IDbConnection connection, IEnumerable<int> ids)
        {
            // Duplicate ids are dropped. Ids with no playlist are just absent, and the result is
            // ordered by title and id, not by input order.
            var idArray = ids.Distinct().ToArray();
            var playlists = (await connection.QueryAsync<Playlist>(
                "SELECT \"Id\", \"Title\", \"IsRepeated\" FROM \"Playlists\" WHERE \"Id\" = ANY(@idArray) ORDER BY \"Title\", \"Id\"", new { idArray })).ToList();
            // Each item column gets the prefix i. because Files also has Id and Title. Dapper
            // splits the row at the second Id column, f.Id, so the remaining columns map to
            // MediaFile, and an item with no file gets a null File. Items are sorted by position,
            // then by id.
            var items = (await connection.QueryAsync<ItemRow, MediaFile, ItemRow>(
                "SELECT i.\"Id\", i.\"PlaylistId\", " + string.Join(", ", ItemColumns.Split(',').Select(c => "i." + c.Trim())) +
                ", f.\"Id\", f.\"IsActive\", f.\"UserId\", f.\"Duration\", f.\"Title\", f.\"FileName\", f.\"Size\" " +
                "FROM \"PlaylistItems\" i LEFT JOIN \"Files\" f ON f.\"Id\" = i.\"FileId\" WHERE i.\"PlaylistId\" = ANY(@idArray) " +
                "ORDER BY i.\"PositionInPlaylist\", i.\"Id\"",
                (item, file) => { item.File = file; return item; }, new { idArray })).ToLookup(i => i.PlaylistId);
            // ToLookup keeps the query order, so each playlist's items stay in position order; a
            // playlist with no items gets an empty list.
            foreach (var playlist in playlists)
                playlist.PlaylistItems = items[playlist.Id].Select(i => (PlaylistItem)i).ToList();
            return playlists;
        }

        /// <summary>
        /// Returns null when no playlist has the id.
        /// </summary>
        public static async Task<Playlist> LoadOneAsync(IDbConnection connection, int id) => (await LoadAsync(connection, new[] { id })).FirstOrDefault();

        /// <summary>Writes the items of the playlist: those with an id of this playlist are updated, the others added, the missing removed.</summary>
        public static async Task SaveItemsAsync(IDbConnection connection, int playlistId, IList<PlaylistItem> items)
        {
            // A null list counts as empty, which deletes every item of the playlist.
            items = items ?? new List<PlaylistItem>();
            var kept = items.Where(i => i.Id != 0).Select(i => i.Id).ToArray();
            // Rows missing from the list are deleted first. With no kept ids, ANY over the empty
            // array is false and NOT makes every row match. Example: stored 5, 6, 7 and list ids
            // 6, 0, so rows 5 and 7 go.
            await connection.ExecuteAsync("DELETE FROM \"PlaylistItems\" WHERE \"PlaylistId\" = @playlistId AND NOT (\"Id\" = ANY(@kept))", new { playlistId, kept });
            // For "Title" this yields "Title" = @Title; parameter names are the column names
            // without quotes.
            string assignments = string.Join(", ", ItemColumns.Split(',').Select(c => $"{c.Trim()} = @{c.Trim().Trim('"')}"));
            string values = string.Join(", ", ItemColumns.Split(',').Select(c => "@" + c.Trim().Trim('"')));
            for (int position = 0; position < items.Count; position++)
            {
                var item = items[position];
                // Positions are renumbered from the list order, 0 to count minus one, whatever the
                // items carried, and set before the parameters read the item.
                item.PositionInPlaylist = position;
                // Parameters come from the item's properties, with the playlist id added for the
                // WHERE and the insert.
                var parameters = new DynamicParameters(item);
                parameters.Add("PlaylistId", playlistId);
                // The update matches both id and playlist, so an id that belongs to another
                // playlist, or one no longer stored, updates nothing.
                int updated = item.Id == 0 ? 0 : await connection.ExecuteAsync(
                    $"UPDATE \"PlaylistItems\" SET {assignments} WHERE \"Id\" = @Id AND \"PlaylistId\" = @PlaylistId", parameters);
                // Any item not updated is inserted and gets its new id, so the caller's list ends
                // up holding stored ids. Example: ids 6, 0, 9 with 9 not stored, so 6 is updated
                // and the other two are inserted with fresh ids.
                if (updated == 0)
                    item.Id = await connection.ExecuteScalarAsync<int>(
                        $"INSERT INTO \"PlaylistItems\" (\"PlaylistId\", {ItemColumns}) VALUES (@PlaylistId, {values}) RETURNING \"Id\"", parameters);
            }
        }

        /// <summary>True when the user owns the playlist or it is shared with him.</summary>
        public static Task<bool> CanUseAsync(IDbConnection connection, string userId, int playlistId) => connection.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM \"Playlists\" p WHERE p.\"Id\" = @playlistId AND (p.\"UserId\" = @userId OR EXISTS " +
            "(SELECT 1 FROM \"UserPlaylistRelations\" r WHERE r.\"PlaylistId\" = p.\"Id\" AND r.\"UserId\" = @userId)))", new { userId, playlistId });

        /// <summary>
        /// Adds the PlaylistId column of a loaded item so LoadAsync can group items by playlist,
        /// while callers receive the items typed as PlaylistItem.
        /// </summary>
        public class ItemRow : PlaylistItem
        {
            public int PlaylistId { get; set; }
        }
    }
}
