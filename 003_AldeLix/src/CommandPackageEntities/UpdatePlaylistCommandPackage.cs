/*
 * Pushes an edited playlist onto every screen currently playing it, changing the running content
 * item by item where it can. Action rejects a null or empty playlist and otherwise runs update on
 * a new thread. For each screen whose CurrentPlaylist has the same Id, items missing from the new
 * playlist are removed from the running content, new items are synced, turned into apps and added,
 * and the screen's CurrentPlaylist is replaced. Failures in removing or adding are reported for
 * that screen only; other failures end the whole update and are reported with no screen.
 */
using log4net;
using Maw.Common.Entities;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Enumerations;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using AldeLix.Services.Singletones;
using AldeLix.Services.UIworkers;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.DraroLio.Util;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace AldeLix.CommandPackageEntities
{
    public class UpdatePlaylistCommandPackage : AbstractCommandPackage
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Playlist Playlist { get; set; }

        public override bool Action()
        {
            // A null or itemless playlist returns false and no thread starts; true only means the
            // update was started.
            if (Playlist == null || Playlist.PlaylistItems == null || !Playlist.PlaylistItems.Any())
            {
                return false;
            }

            new Thread(new ThreadStart(this.update)).Start();

            return true;
        }

        private void update()
        {
            try
            {
                // Screens are matched by playlist Id, not by reference, so each screen's stored
                // CurrentPlaylist is the old copy that the new one is compared against.
                var screens = ScreenManager
                    .ScreenInfoList
                    .Where(scr => scr.CurrentPlaylist?.Id == Playlist.Id)
                    .ToList();

                if (!screens.Any())
                {
                    return;
                }

                foreach (var scr in screens)
                {
                    if (scr.CurrentPlaylist != null
                        && scr.CurrentPlaylist.Id == Playlist.Id
                        && scr.CurrentPlaylist.PlaylistItems != null)
                    {
                        // Items are compared by Id. With current items 1, 2, 3 and new items 2, 3,
                        // 4, item 1 is removed here and item 4 is added below.
                        var deletedContent = scr
                           .CurrentPlaylist
                           .PlaylistItems
                           .Where(x => !Playlist.PlaylistItems.Any(y => y.Id == x.Id));

                        if (deletedContent.Any())
                        {
                            // A removal failure is reported but does not stop new items being
                            // added or CurrentPlaylist being replaced.
                            try
                            {
                                foreach (var d in deletedContent)
                                {
                                    scr.RemoveAppFromCurrentRuntime(d.Id);
                                }
                            }
                            catch (Exception exp)
                            {
                                log.Error(exp);
                                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.RemovingApplicationError, exp.Message, 5, ToolTipIcon.Error);
                                ServerInteractionProvider.ReportErrorAsync(String.Format(ReportErrorMessages.RemovingAppFromOngoingPlaylist, exp.Message), scr, exp, ErrorType.SystemError);
                            }
                        }

                        var playlistItems = Playlist
                            .PlaylistItems
                            .Where(x => !scr.CurrentPlaylist.PlaylistItems.Any(y => y.Id == x.Id))
                            .ToList();

                        if (playlistItems.Any())
                        {
                            // SynchFiles sits outside the inner try, so a sync failure goes to the
                            // outer catch and the update stops for this screen and all later ones.
                            SynchService.SynchFiles(playlistItems);

                            try
                            {
                                // NativizeApp may return null for an item; such items are dropped
                                // and never added.
                                var addedApps = playlistItems
                                    .Select(x => NativizeApp.Nativize(x, scr))
                                    .Where(x => x != null)
                                    .ToList();

                                if (addedApps.Any())
                                {
                                    // In schedule mode the whole playlist is started again instead
                                    // of adding the new apps one by one.
                                    if (scr.ContentManager.ContentMode == Maw.Domain.Core.Enumerations.ScreenContentMode.Schedule)
                                    {
                                        scr.ContentManager.StartContent(Playlist, false);
                                    }
                                    else
                                    {
                                        foreach (var addedApp in addedApps)
                                        {
                                            scr.AddAppToCurrentRuntime(addedApp);
                                        }
                                    }
                                }

                            }
                            catch (Exception exp)
                            {
                                log.Error(exp);
                                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.AddingApplicationError, exp.Message, 5, ToolTipIcon.Error);
                                ServerInteractionProvider.ReportErrorAsync(String.Format(ReportErrorMessages.AddingAppToOngoingPlaylist, exp.Message), scr, exp, ErrorType.SystemError);
                            }
                        }

                        // Replaced even when removing or adding failed, so the next update is
                        // compared against this playlist.
                        scr.CurrentPlaylist = Playlist;
                    }
                }
            }
            catch (Exception exp)
            {
                log.Error(exp);
                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.UpdatingApplicationError, exp.Message, 5, ToolTipIcon.Error);
                // No single screen applies here, so the report passes null as the screen.
                ServerInteractionProvider.ReportErrorAsync(String.Format(ReportErrorMessages.UpdatingPlaylist, exp.Message), null, exp, ErrorType.SystemError);
            }
        }
    }
}
