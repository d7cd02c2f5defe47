using System;
using System.IO;
using AldeLix.DraroLio.Info_classes;
using log4net;
using Maw.Domain.Core.Entities;

namespace AldeLix.DraroLio.Util
{
    /// <summary>
    /// A playlist item as an application to run on a screen, with the item's launch settings. An
    /// item with a media file plays it: its program gets the downloaded file as its last
    /// parameter, the video player of the settings when the item names no program.
    /// </summary>
    public static class NativizeApp
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(NativizeApp));

        /// <summary>Null when the item cannot be run here: no program and no media file, or a media file and no player.</summary>
        public static ApplicationInfo Nativize(PlaylistItem item, ScreenInfo screen)
        {
            if (item == null) return null;
            var program = item.FullPath;
            var parameters = item.Parameters ?? string.Empty;
            if (!string.IsNullOrEmpty(item.File?.FileName))
            {
                if (string.IsNullOrWhiteSpace(program))
                {
                    program = Services.Singletones.SettingsService.SettingsService.Instance.Config.PotPlayerPath;
                }
                var media = Path.Combine(DirectoryHelper.GetPlaylistDataFilesPath(), item.File.FileName);
                parameters = (parameters + " \"" + media + "\"").Trim();
            }
            if (string.IsNullOrWhiteSpace(program))
            {
                log.Warn($"Playlist item {item.Id} skipped: it names no program to run it");
                return null;
            }
            return new ApplicationInfo
            {
                ID = item.Id,
                ScreenID = screen.ScreenID,
                FullPath = program,
                Parameters = parameters,
                Title = item.Title ?? item.File?.Title,
                SchedulerTitle = item.Title ?? item.File?.Title,
                TimeDuration = item.TimeDuration > TimeSpan.Zero ? item.TimeDuration : item.File?.Duration ?? TimeSpan.Zero,
                PositionInPlaylist = item.PositionInPlaylist,
                WindowStateMaximized = item.WindowStateMaximized,
                IsAppWatchdogEnabled = item.IsAppWatchdogEnabled,
                HideIconInTaskbar = item.HideIconInTaskbar,
                SkipIfNoInternet = item.SkipIfNoInternet
            };
        }
    }
}
