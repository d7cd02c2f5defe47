namespace Maw.Domain.Core.Entities
{
    /// <summary>
    /// Kinds of playlist item, as the int stored in <see cref="PlaylistItem.PlaylistItemType"/>.
    /// </summary>
    public static class PlaylistItemType
    {
        public const int Video = 1;

        public const int File = 2;
    }
}
