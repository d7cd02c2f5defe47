/*
 * Declares playlist reads by company, user and id, sharing a playlist with a user and removing
 * that share, item reads, and adding, updating and deleting playlists.
 */
using System.Threading.Tasks;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.ViewModels.PlaylistViewModels;

namespace Maw.Services.Interfaces
{
    public interface IPlaylistService
    {
        Task<object> GetUserPlaylistsByCompanyAsync();
        Task<object> GetPlaylistsByCompanyAsync();
        /// <summary>
        /// Sharing and discarding both take one UserPlaylistRelation, the kind of user-playlist
        /// pair that PlaylistRepository.CanUseAsync looks up.
        /// </summary>
        Task SharePlaylistWithUserAsync(UserPlaylistRelation target);
        Task DiscardPlaylistFromUserAsync(UserPlaylistRelation target);
        Task<object> GetPlaylistItemByIdAsync(int id);
        Task<object> GetPlaylistsByUserAsync(string userId);
        /// <summary>The playlist with its items, as the agent reads it.</summary>
        Task<Playlist> GetPlaylistByIdAsync(int id);
        Task<object> AddPlaylistAsync(CreatePlaylistViewModel model);
        Task<object> UpdatePlaylistAsync(UpdatePlaylistViewModel model);
        Task DeletePlaylistAsync(int id);
    }
}
