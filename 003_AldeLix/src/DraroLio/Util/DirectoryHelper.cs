using System;
using System.IO;

namespace AldeLix.DraroLio.Util
{
    /// <summary>Folders of the agent's local data.</summary>
    public static class DirectoryHelper
    {
        /// <summary>The agent's data folder, shared by every user of the machine.</summary>
        public static string GetAppDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Bravavan Technologies", "maw-client");
        }

        /// <summary>Where the media files of playlists are downloaded.</summary>
        public static string GetPlaylistDataFilesPath()
        {
            return Path.Combine(GetAppDataPath(), "PlaylistData");
        }

        public static void EnsurePath(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }
}
