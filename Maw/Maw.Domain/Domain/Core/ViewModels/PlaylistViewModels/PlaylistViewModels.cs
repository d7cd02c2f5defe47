namespace Maw.Domain.Core.ViewModels.PlaylistViewModels
{
    public class StartPlaylistViewModel
    {
    }

    public class CreatePlaylistViewModel
    {
    }

    public class UpdatePlaylistViewModel
    {
    }
}
