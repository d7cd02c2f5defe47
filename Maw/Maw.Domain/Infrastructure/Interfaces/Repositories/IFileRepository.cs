/*
 * Declares media file storage: add one file, read one by id, and read a user's most recent files
 * up to a count.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Maw.Domain.Core.Entities;

namespace Maw.Infrastructure.Interfaces.Repositories
{
    public interface IFileRepository
    {
        Task AddAsync(MediaFile item);

        Task<IEnumerable<MediaFile>> GetRecentFilesByUserAsync(int count, string userId);

        Task<MediaFile> GetOneAsync(string id);
    }
}
