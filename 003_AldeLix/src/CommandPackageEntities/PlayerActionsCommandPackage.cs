/*
 * Runs a player command against one screen's content manager. Action picks a handler by
 * PlayerHandlingType and starts it on its own thread, so the caller gets true before the work is
 * done. Each handler looks up the screen by ScreenId, validates it and calls the matching
 * ContentManager method. Any failure is logged, shown as a tray notification and reported to the
 * server, so no exception escapes the thread. Start first syncs the playlist's files while holding
 * a lock that every instance shares.
 */
using log4net;
using Maw.Common.Entities;
using Maw.Common.Interfaces.CommunicationChannels;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Enumerations;
using Maw.Domain.Core.RealtimeInteraction.Enumerations;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using AldeLix.Services.Singletones;
using AldeLix.Services.UIworkers;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.DraroLio.Util;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace AldeLix.CommandPackageEntities
{
    public class PlayerActionsCommandPackage : AbstractCommandPackage, IPlayerActionsCommandPackage
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so file syncs from start commands are serialised across all instances and
        /// threads, not just within one package.
        /// </summary>
        private static readonly object pendingLock = new object();

        public Playlist Playlist { get; set; }

        public PlayerHandlingType PlayerHandlingType { get; set; }

        /// <summary>
        /// True only means a worker thread was started, not that the action worked. An unknown
        /// handling type throws here, on the caller's thread, before any thread starts.
        /// </summary>
        public override bool Action()
        {
            switch (PlayerHandlingType)
            {
                case PlayerHandlingType.Start:
                    new Thread(new ThreadStart(onStart)).Start();
                    break;
                case PlayerHandlingType.Stop:
                    new Thread(new ThreadStart(onStop)).Start();
                    break;
                case PlayerHandlingType.Forwards:
                    new Thread(new ThreadStart(onForwards)).Start();
                    break;
                case PlayerHandlingType.Backwards:
                    new Thread(new ThreadStart(onBackwards)).Start();
                    break;
                case PlayerHandlingType.Refresh:
                    new Thread(new ThreadStart(onRefresh)).Start();
                    break;
                default:
                    throw new ArgumentException(ExceptionMessagesDesktopConstants.UnknownPlaylistHandlingType);
            }

            return true;
        }

        private void onForwards()
        {
            // The lookup runs inside the worker thread, so it sees ScreenInfoList as it is when
            // the thread runs, not as it was when the command arrived.
            var screenInfo = ScreenManager.ScreenInfoList.FirstOrDefault(s => s.ScreenID == ScreenId);

            try
            {
                // Throws for a missing screen, so the catch below handles that like any other
                // failure.
                ValidateScreenIsNotNull(screenInfo);
                screenInfo.ContentManager.MoveNext();
            }
            catch (Exception exp)
            {
                log.Error($"\n{DateTime.Now} - Exception at StartSchedulerCommandPackage. Message: {exp.Message}. Trace: {exp.StackTrace}.");
                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.ForwardOperationError, exp.Message, 5, ToolTipIcon.Error);
                // screenInfo is null here when the failure was the missing screen.
                ServerInteractionProvider.ReportErrorAsync(string.Format(ReportErrorMessages.ForwardOperation, exp.Message), screenInfo, exp, ErrorType.SystemError);
            }
        }

        private void onBackwards()
        {
            var screenInfo = ScreenManager.ScreenInfoList.FirstOrDefault(s => s.ScreenID == ScreenId);

            try
            {
                ValidateScreenIsNotNull(screenInfo);
                screenInfo.ContentManager.MovePrevious();
            }
            catch (Exception exp)
            {
                log.Error($"\n{DateTime.Now} - Exception at StartSchedulerCommandPackage. Message: {exp.Message}. Trace: {exp.StackTrace}.");
                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.BackwardError, exp.Message, 5, ToolTipIcon.Error);
                ServerInteractionProvider.ReportErrorAsync(string.Format(ReportErrorMessages.BackwardOperation, exp.Message), screenInfo, exp, ErrorType.SystemError);

            }
        }

        private void onRefresh()
        {
            var screenInfo = ScreenManager.ScreenInfoList.FirstOrDefault(s => s.ScreenID == ScreenId);

            try
            {
                ValidateScreenIsNotNull(screenInfo);
                // Refresh hands this package's playlist to the content manager, while forwards and
                // backwards take no playlist and only step through what is already loaded.
                screenInfo.ContentManager.RefreshContent(Playlist);
            }
            catch (Exception exp)
            {
                log.Error($"\n{DateTime.Now} - Exception at StartSchedulerCommandPackage. Message: {exp.Message}. Trace: {exp.StackTrace}.");
                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.RefreshError, exp.Message, 5, ToolTipIcon.Error);
                ServerInteractionProvider.ReportErrorAsync(string.Format(ReportErrorMessages.RefreshAttemptFailed, exp.Message), screenInfo, exp, ErrorType.SystemError);
            }
        }

        private void onStart()
        {
            var screenInfo = ScreenManager.ScreenInfoList.FirstOrDefault(s => s.ScreenID == ScreenId);

            try
            {
                // Validation comes before the sync, so a command for an unknown screen never syncs
                // files or sets pending flags.
                ValidateScreenIsNotNull(screenInfo);
                
                // Every screen is flagged pending while files sync, not only the target. One start
                // syncs at a time, and the flags are cleared even when SynchFiles throws.
                lock (pendingLock)
                {
                    ScreenManager.ScreenInfoList.ForEach(screen => screen.IsPending = true);
                    try
                    {
                        SynchService.SynchFiles(Playlist.PlaylistItems);
                    }
                    finally
                    {
                        ScreenManager.ScreenInfoList.ForEach(screen => screen.IsPending = false);
                    }
                }

                log.Info($"\n{DateTime.Now} - Old playlist stopped on screen {ScreenId}.");

                if(screenInfo != null)
                {
                    // Content starts only after the sync has finished and the pending flags are
                    // cleared, so the playlist's files are in place when it runs.
                    screenInfo.ContentManager.StartContent(Playlist, false);
                }
            }
            catch (Exception exp)
            {
                log.Error($"\n{DateTime.Now} - Exception at StartSchedulerCommandPackage. Message: {exp.Message}. Trace: {exp.StackTrace}.");
                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.StartError, exp.Message, 5, ToolTipIcon.Error);
                ServerInteractionProvider.ReportErrorAsync(string.Format(ReportErrorMessages.PlaylistStartFailed, exp.Message), screenInfo, exp, ErrorType.SystemError);
            }
        }

        private void onStop()
        {
            var screenInfo = ScreenManager.ScreenInfoList.FirstOrDefault(s => s.ScreenID == ScreenId);

            try
            {
                ValidateScreenIsNotNull(screenInfo);

                if(screenInfo != null)
                {
                    screenInfo.ContentManager.StopContent();
                }
            }
            catch (Exception exp)
            {
                log.Error($"\n{DateTime.Now} - Exception at StartSchedulerCommandPackage. Message: {exp.Message}. Trace: {exp.StackTrace}.");
                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.Error, exp.Message, 5, ToolTipIcon.Error);
                // Stop reports the bare exception message instead of a formatted report template.
                ServerInteractionProvider.ReportErrorAsync(exp.Message, screenInfo, exp, ErrorType.SystemError);
            }
        }

        /// <summary>
        /// Logs and throws when the screen is missing. The message is the package prefix followed
        /// by the ScreenNotFound text formatted with ScreenId.
        /// </summary>
        private void ValidateScreenIsNotNull(ScreenInfo screen)
        {
            if (screen == null)
            {
                var errorMessage = ExceptionMessagesDesktopConstants.StartSchedulerCommandPackage +
                                   string.Format(ExceptionMessagesDesktopConstants.ScreenNotFound, ScreenId);
                log.Error(errorMessage);
                throw new Exception(errorMessage);
            }
        }
    }
}
