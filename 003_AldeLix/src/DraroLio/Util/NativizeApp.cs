using System;
using System.IO;
using AldeLix.DraroLio.Info_classes;
using log4net;
using Maw.Domain.Core.Entities;

namespace AldeLix.DraroLio.Util
{
    /// <summary>A playlist item as an application to run on a screen: the video player with the item's media file.</summary>
    public static class NativizeApp
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(NativizeApp));

        /// <summary>Null when the item cannot be played here: no media file, or no video player in the settings.</summary>
        public static ApplicationInfo Nativize(PlaylistItem item, ScreenInfo1 screen)
        {
            if (item?.File == null || string.IsNullOrEmpty(item.File.FileName))
            {
                return null;
            }
            var player = Services.Singletones.SettingsService.SettingsService.Instance.Config.PotPlayerPath;
            if (string.IsNullOrWhiteSpace(player))
            {
                log.Warn($"Playlist item {item.Id} skipped: no video player (PotPlayerPath) in the settings");
                return null;
            }
            var media = Path.Combine(DirectoryHelper.GetPlaylistDataFilesPath(), item.File.FileName);
            var position = screen.ContentManager?.Playlist?.PlaylistItems?.IndexOf(item) ?? -1;
            return new ApplicationInfo
            {
                ID = item.Id,
                ScreenID = screen.ScreenID,
                FullPath = player,
                Parameters = "\"" + media + "\"",
                Title = item.File.Title,
                SchedulerTitle = item.File.Title,
                TimeDuration = item.File.Duration ?? TimeSpan.Zero,
                PositionInPlaylist = position >= 0 ? position : item.Id,
                WindowStateMaximized = true,
                HideIconInTaskbar = true
            };
        }
    }
}
