/*
 * Applies a schedule change from the server to one screen. Action maps ScheduleActionType to a
 * handler, wraps it with Reported and runs it on a new thread. Created, edited and restored
 * schedules first sync the files of the schedule's playlist, then pass the schedule to the
 * matching ContentManager method; a disabled schedule skips the sync. A missing screen makes a
 * handler throw, and Reported turns that or any other exception into a log entry, a tray
 * notification and a server error report.
 */
using log4net;
using Maw.Common.Entities;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Enumerations;
using Maw.Domain.Core.RealtimeInteraction.Enumerations;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using AldeLix.Services.Singletones;
using AldeLix.Services.UIworkers;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.ScreenManager;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace AldeLix.CommandPackageEntities
{
    public class ScheduleActionsCommandPackage : AbstractCommandPackage
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Schedule Schedule { get; set; }
        public ScheduleActionType ScheduleActionType { get; set; }

        /// <summary>
        /// True means the thread was started. An unknown action type throws on the caller's thread,
        /// outside Reported.
        /// </summary>
        public override bool Action()
        {
            switch(ScheduleActionType)
            {
                case ScheduleActionType.ScheduleCreated:
                    new Thread(Reported(this.onScheduleCreated)).Start();
                    break;
                case ScheduleActionType.ScheduleEdited:
                    new Thread(Reported(this.onScheduleUpdated)).Start();
                    break;
                case ScheduleActionType.ScheduleDisabled:
                    new Thread(Reported(this.onScheduleTurnedOff)).Start();
                    break;
                case ScheduleActionType.ScheduleRestored:
                    new Thread(Reported(this.onScheduleTurnedOn)).Start();
                    break;
                default:
                    throw new ArgumentException(ExceptionMessagesDesktopConstants.UnknownPlaylistChangesType);
            }

            return true;
        }

        /// <summary>
        /// A handler for its worker thread: a failure is logged, shown and reported to the gateway
        /// instead of ending the agent.
        /// </summary>
        private ThreadStart Reported(ThreadStart handler) => () =>
        {
            try
            {
                handler();
            }
            catch (Exception exp)
            {
                // The screen is looked up again because the handler's own lookup is out of reach
                // here. It is null when the failure was the missing screen.
                var screen = ScreenManager.ScreenInfoList.FirstOrDefault(s => s.ScreenID == ScreenId);
                log.Error($"\n{DateTime.Now} - Exception at ScheduleActionsCommandPackage. Message: {exp.Message}. Trace: {exp.StackTrace}.");
                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.Error, exp.Message, 5, ToolTipIcon.Error);
                ServerInteractionProvider.ReportErrorAsync(exp.Message, screen, exp, ErrorType.SystemError);
            }
        };

        /// <summary>
        /// The handlers are public, but Reported is applied only in Action, so a direct call lets
        /// exceptions reach the caller.
        /// </summary>
        public void onScheduleCreated()
        {
            var screen = ScreenManager.ScreenInfoList.FirstOrDefault(s => s.ScreenID == ScreenId);

            if (screen == null)
            {
                throw new Exception(ExceptionMessagesDesktopConstants.StartSchedulerCommandPackage +
                                    String.Format(ExceptionMessagesDesktopConstants.ScreenNotFound, ScreenId));
            }

            // Files are synced before CreateSchedule. If the sync throws, the schedule is not
            // created.
            SynchService.SynchFiles(Schedule.Playlist.PlaylistItems);
            screen.ContentManager.CreateSchedule(Schedule);
        }

        public void onScheduleUpdated()
        {
            var screen = ScreenManager.ScreenInfoList.FirstOrDefault(s => s.ScreenID == ScreenId);

            if (screen == null)
            {
                throw new Exception(ExceptionMessagesDesktopConstants.StartSchedulerCommandPackage +
                                    String.Format(ExceptionMessagesDesktopConstants.ScreenNotFound, ScreenId));
            }

            SynchService.SynchFiles(Schedule.Playlist.PlaylistItems);
            // Same order as creation: the sync first, then UpdateSchedule, which is skipped when
            // the sync throws.
            screen.ContentManager.UpdateSchedule(Schedule);
        }

        public void onScheduleTurnedOn()
        {
            var screen = ScreenManager.ScreenInfoList.FirstOrDefault(s => s.ScreenID == ScreenId);

            if (screen == null)
            {
                throw new Exception(ExceptionMessagesDesktopConstants.StartSchedulerCommandPackage +
                                    String.Format(ExceptionMessagesDesktopConstants.ScreenNotFound, ScreenId));
            }

            SynchService.SynchFiles(Schedule.Playlist.PlaylistItems);
            // Restoring syncs the playlist's files before TurnOnSchedule, as creating and editing
            // do.
            screen.ContentManager.TurnOnSchedule(Schedule);
        }

        public void onScheduleTurnedOff()
        {
            var screen = ScreenManager.ScreenInfoList.FirstOrDefault(s => s.ScreenID == ScreenId);

            if (screen == null)
            {
                throw new Exception(ExceptionMessagesDesktopConstants.StartSchedulerCommandPackage +
                                    String.Format(ExceptionMessagesDesktopConstants.ScreenNotFound, ScreenId));
            }
            // No sync runs here; only the schedule is passed to TurnOffSchedule.
            screen.ContentManager.TurnOffSchedule(Schedule);
        }
    }
}
