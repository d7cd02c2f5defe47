/*
 * Reads and writes the Files table with Dapper over the connection of a new ApplicationDbContext,
 * which is disposed when each call ends. One column list serves the insert and both selects, so
 * they read and write the same MediaFile properties.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using Maw.Domain.Core.Entities;
using Maw.Infrastructure.Interfaces.Repositories;
using Maw.Web.Data;

namespace Maw.Infrastructure.Repositories
{
    /// <summary>The uploaded media files (table Files); the newest first.</summary>
    public class FileRepository : IFileRepository
    {
        /// <summary>
        /// The insert's VALUES list follows this order, so a new column also needs its parameter
        /// added there.
        /// </summary>
        private const string Columns = "\"Id\", \"IsActive\", \"UserId\", \"Duration\", \"Title\", \"FileName\", \"Size\"";

        public async Task AddAsync(MediaFile item)
        {
            using (var db = new ApplicationDbContext())
                await db.Database.Connection.ExecuteAsync(
                    $"INSERT INTO \"Files\" ({Columns}) VALUES (@Id, @IsActive, @UserId, @Duration, @Title, @FileName, @Size)", item);
        }

        /// <summary>
        /// Rows come newest first by DateCreated, at most count of them; a count of 0 returns an
        /// empty result.
        /// </summary>
        public async Task<IEnumerable<MediaFile>> GetRecentFilesByUserAsync(int count, string userId)
        {
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.QueryAsync<MediaFile>(
                    $"SELECT {Columns} FROM \"Files\" WHERE \"UserId\" = @userId ORDER BY \"DateCreated\" DESC LIMIT @count", new { userId, count });
        }

        /// <summary>
        /// Returns null when no row has this id.
        /// </summary>
        public async Task<MediaFile> GetOneAsync(string id)
        {
            using (var db = new ApplicationDbContext())
                return await db.Database.Connection.QueryFirstOrDefaultAsync<MediaFile>($"SELECT {Columns} FROM \"Files\" WHERE \"Id\" = @id", new { id });
        }
    }
}
