/*
 * Error texts the agent reports to the server. Most contain {0} for the exception message. The
 * rest are complete sentences; string.Format ignores extra arguments, so these come out unchanged
 * even when an argument is passed. Each failing operation has a matching tray title in
 * TrayIconNotificationConstants.
 */
namespace Maw.Domain.Core.Constants.Desktop
{
    /// <summary>
    /// Error texts reported to the server; {0} is the exception message.
    /// </summary>
    public static class ReportErrorMessages
    {
        public const string AddingAppToOngoingPlaylist = "Adding an application to the ongoing playlist failed: {0}";
        /// <summary>
        /// For example, string.Format(AdjustingMonitor, "timeout") gives "Adjusting the monitor
        /// failed: timeout".
        /// </summary>
        public const string AdjustingMonitor = "Adjusting the monitor failed: {0}";
        public const string ApplyingCurrentPreset = "Applying the preset failed: {0}";
        /// <summary>
        /// Has no {0}, like MonitorHandlerIsNull, NotAutomaticSchedulerMustHaveAtLeastOneRunningApp
        /// and UnableToConnectToDatabaseEngine.
        /// </summary>
        public const string AttemptDeleteAppOnScreen = "An attempt was made to delete the application running on the screen.";
        public const string BackwardOperation = "Backward operation failed: {0}";
        public const string CannotInitializeScheduler = "Cannot initialize the scheduler: {0}";
        public const string CheckingDesktopClientReadyToUsage = "Checking that the desktop client is ready for use failed: {0}";
        public const string CheckingDesktopClientRights = "Checking the desktop client rights failed: {0}";
        public const string ForwardOperation = "Forward operation failed: {0}";
        public const string GettingCurrentPreset = "Getting the current preset failed: {0}";
        public const string GettingDriverOnMachine = "Getting the driver on the machine failed: {0}";
        public const string MonitorHandlerIsNull = "The monitor handler is null.";
        public const string NotAutomaticSchedulerMustHaveAtLeastOneRunningApp = "A non-automatic scheduler must have at least one running application.";
        public const string PlaylistStartFailed = "Playlist start failed: {0}";
        public const string RefreshAttemptFailed = "Refresh attempt failed: {0}";
        public const string RefreshingCurrentPreset = "Refreshing the current preset failed: {0}";
        public const string RemovingAppFromOngoingPlaylist = "Removing an application from the ongoing playlist failed: {0}";
        public const string ResettingMonitors = "Resetting the monitors failed: {0}";
        public const string RestartingDesktopClient = "Restarting the desktop client failed: {0}";
        public const string StartingPlaylist = "Starting the playlist failed: {0}";
        public const string StartingSingleAppPlaylist = "Starting the single-app playlist failed: {0}";
        public const string TurningOffIdentifyScreens = "Turning off screen identification failed: {0}";
        public const string TurningOnIdentifyScreens = "Turning on screen identification failed: {0}";
        public const string UnableToConnectToDatabaseEngine = "Unable to connect to the database engine.";
        public const string UpdatingPlaylist = "Updating the playlist failed: {0}";
        public const string WallCalibration = "Wall calibration failed: {0}";
    }
}
