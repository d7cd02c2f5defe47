using Maw.Domain.Core.Common.MonitorKey;

namespace Maw.Domain.Core.ViewModels.PlaylistViewModels
{
    /// <summary>A playlist to start on one screen.</summary>
    public class StartPlaylistViewModel : MonitorKey
    {
        public int PlaylistId { get; set; }
    }

    public class CreatePlaylistViewModel
    {
    }

    public class UpdatePlaylistViewModel
    {
    }
}
