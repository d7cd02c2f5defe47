using System.Collections.Generic;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Domain.Core.Entities;

namespace Maw.Domain.Core.ViewModels.PlaylistViewModels
{
    /// <summary>A playlist to start on one screen.</summary>
    public class StartPlaylistViewModel : MonitorKey
    {
        public int PlaylistId { get; set; }
    }

    /// <summary>A new playlist of the caller, with its items in order.</summary>
    public class CreatePlaylistViewModel
    {
        public string Title { get; set; }

        public bool IsRepeated { get; set; }

        public List<PlaylistItem> PlaylistItems { get; set; }
    }

    /// <summary>The playlist's new title, flag and items; the items replace the old ones.</summary>
    public class UpdatePlaylistViewModel : CreatePlaylistViewModel
    {
        public int Id { get; set; }
    }
}
