/*
 * Titles and texts for the agent's tray balloons. Error and Warning are general titles. The names
 * ending in Error are titles for failures of single operations, each matching a text in
 * ReportErrorMessages. The remaining entries are message bodies. None of these contain {0};
 * CannotInitializeScheduler ends with ": " so that a reason can be appended directly.
 */
namespace Maw.Domain.Core.Constants.Desktop
{
    /// <summary>
    /// Titles and texts of the agent's tray balloons.
    /// </summary>
    public static class TrayIconNotificationConstants
    {
        public const string Error = "Error";
        public const string Warning = "Warning";
        public const string UnexpectedError = "Unexpected error";
        public const string AddingApplicationError = "Adding application error";
        public const string AdjustingMonitorError = "Adjusting monitor error";
        public const string ApplyingPresetError = "Applying preset error";
        public const string BackwardError = "Backward error";
        public const string CheckingDesktopClientIsReadyToUseError = "Checking client readiness error";
        public const string CheckingDesktopClientRightsError = "Checking client rights error";
        public const string ForwardOperationError = "Forward error";
        public const string GettingCurrentPresetError = "Getting preset error";
        public const string GettingDriverOnMachineError = "Getting driver error";
        public const string RefreshError = "Refresh error";
        public const string RefreshingPresetError = "Refreshing preset error";
        public const string RemovingApplicationError = "Removing application error";
        public const string ResettingMonitorsError = "Resetting monitors error";
        public const string RestartingDesktopClientError = "Restarting client error";
        public const string StartError = "Start error";
        public const string TurningOffIdentifyScreensError = "Turning off identification error";
        public const string TurningOnIdentifyScreensError = "Turning on identification error";
        public const string UpdatingApplicationError = "Updating application error";
        public const string WallCalibrationError = "Wall calibration error";
        /// <summary>
        /// Appending "no tasks" gives "Cannot initialize the scheduler: no tasks".
        /// </summary>
        public const string CannotInitializeScheduler = "Cannot initialize the scheduler: ";
        public const string PlaylistWillStop = "The playlist will stop.";
        public const string RefreshOnlyOnPlaylistWithSingleApp = "Refresh works only on a playlist with a single application.";
        /// <summary>
        /// Worded differently from ReportErrorMessages.AttemptDeleteAppOnScreen, which is the text
        /// sent to the server.
        /// </summary>
        public const string AttemptDeleteAppOnScreen = "The application running on the screen cannot be deleted.";
        /// <summary>
        /// Has the same text as
        /// ReportErrorMessages.NotAutomaticSchedulerMustHaveAtLeastOneRunningApp.
        /// </summary>
        public const string NotAutomaticSchedulerMustHaveAtLeastOneRunningApp = "A non-automatic scheduler must have at least one running application.";
    }
}
