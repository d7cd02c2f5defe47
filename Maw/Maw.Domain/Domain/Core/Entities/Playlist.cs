/*
 * Playlist entity with id, title, a repeat flag and its items; PlaylistItems has no initializer,
 * so it is null until set.
 */
using System.Collections.Generic;

namespace Maw.Domain.Core.Entities
{
    public class Playlist
    {
        public int Id { get; set; }

        public string Title { get; set; }

        public bool IsRepeated { get; set; }

        public List<PlaylistItem> PlaylistItems { get; set; }
    }
}
