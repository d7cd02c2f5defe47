namespace Maw.Domain.Core.Entities
{
    public class PlaylistItem
    {
        public int Id { get; set; }

        /// <summary>
        /// One of the <see cref="Entities.PlaylistItemType"/> values.
        /// </summary>
        public int PlaylistItemType { get; set; }

        public string FileId { get; set; }

        public MediaFile File { get; set; }
    }
}
