/*
 * Exception and validation texts of the desktop agent, grouped in one class so that throwers and
 * any code matching them use the same string. Texts containing {0} expect one string.Format
 * argument; the rest are used as they stand. Changing a text affects every place that compares
 * messages by text, such as PluggedMonitorsHasChanged.
 */
namespace Maw.Domain.Core.Constants.Desktop
{
    /// <summary>
    /// Exception and validation messages of the desktop agent; {0} marks a format argument.
    /// </summary>
    public static class ExceptionMessagesDesktopConstants
    {
        public const string CanNotStartRequestWhileOtherPlaylistRunning = "Cannot start the request while another playlist is running.";
        /// <summary>
        /// For example, string.Format(InternalServerErrorOccured, "timeout") gives "Internal server
        /// error occurred: timeout".
        /// </summary>
        public const string InternalServerErrorOccured = "Internal server error occurred: {0}";
        public const string InternalServerErrorWhileSendingLocalDataPackage = "Internal server error while sending the local data package.";
        public const string InternalServerErrorWhileSendingMachineTitleNotification = "Internal server error while sending the machine title notification.";
        public const string InternalServerErrorWhileSendingNotificationPackage = "Internal server error while sending the notification package.";
        /// <summary>
        /// {0} names the package; UnauthorizedAccessWhileSendingPackage below takes the same
        /// argument.
        /// </summary>
        public const string InternalServerErrorWhileSendingPackage = "Internal server error while sending {0}.";
        public const string LocationNameIsWhiteSpace = "Location name must not be empty or white space.";
        public const string MissingToken = "No access token is stored; log in again.";
        /// <summary>
        /// {0} is the monitor name; ScreenIDNotExist and ScreenNotFound take a screen in the same
        /// way.
        /// </summary>
        public const string MonitorNameIsNotPresentInMonitorsInfo = "Monitor {0} is not present in the monitors information.";
        public const string PathToFileWithRegistryValuesNull = "The path to the file with registry values is null.";
        public const string PlaylistAccessViolation = "The playlist cannot be accessed on this screen.";
        // Equal to the message thrown when the plugged monitors change, which is compared by text.
        public const string PluggedMonitorsHasChanged = "Plugged monitors has changed";
        public const string ProblemsWithConnectingToServer = "Problems with connecting to the server: {0}";
        public const string RequestContentLengthIsOverflowed = "The request content length is overflowed.";
        public const string ScreenIDNotExist = "Screen {0} does not exist.";
        public const string ScreenNameIsRequired = "Screen name is required.";
        public const string ScreenNotFound = "screen {0} was not found.";
        /// <summary>
        /// Ends with ": " so that the package text can be appended after it.
        /// </summary>
        public const string StartSchedulerCommandPackage = "Start scheduler command package: ";
        public const string StartingSingleAppSchedulerWithMoreThanOneApp = "A single-app scheduler cannot start with more than one application.";
        public const string UnauthorizedAccessExceptionWhileBuildingSignalRConnection = "Unauthorized while building the SignalR connection.";
        public const string UnauthorizedAccessWhileFetchingFileFromServer = "Unauthorized while fetching a file from the server.";
        public const string UnauthorizedAccessWhileSendingLocalDataPackage = "Unauthorized while sending the local data package.";
        public const string UnauthorizedAccessWhileSendingMachineTitleNotification = "Unauthorized while sending the machine title notification.";
        public const string UnauthorizedAccessWhileSendingNotificationPackage = "Unauthorized while sending the notification package.";
        public const string UnauthorizedAccessWhileSendingPackage = "Unauthorized while sending {0}.";
        public const string UnknownPlaylistChangesType = "Unknown playlist changes type.";
        public const string UnknownPlaylistHandlingType = "Unknown playlist handling type.";
    }
}
