/*
 * The method and event names shared by the Gateway hub and the agent over SignalR. A name only
 * works if both sides use the identical string, so changing a value breaks that call, while
 * renaming a constant does not. Apart from the first group, the constants are in alphabetical
 * order. Every value equals its constant's name except GetScheduleData and GetMachineData. The
 * Adb* names cover the Android device and spacedesk actions.
 */
namespace Maw.Domain.Core.Constants.Desktop
{
    /// <summary>
    /// Names of the SignalR methods and events between the Gateway hub and the agent. The agent's
    /// Adb* names also mark the sender of an AdbNotification.
    /// </summary>
    public static class SignalRApiConstants
    {
        // Fixed by the Gateway hub, which calls or exposes exactly these names.
        public const string RegisterToDesktopMachineGroup = "RegisterToDesktopMachineGroup";
        public const string FetchLocalData = "FetchLocalData";
        /// <summary>
        /// The value differs from the constant's name; the hub sees "FetchScheduleData", not
        /// "GetScheduleData".
        /// </summary>
        public const string GetScheduleData = "FetchScheduleData";
        /// <summary>
        /// Likewise, the hub sees "FetchMachineData".
        /// </summary>
        public const string GetMachineData = "FetchMachineData";

        /// <summary>
        /// The names from here on are listed alphabetically.
        /// </summary>
        public const string ActivateLicenseFile = "ActivateLicenseFile";
        public const string AdbCheckDeviceAvailable = "AdbCheckDeviceAvailable";
        public const string AdbConnectDevice = "AdbConnectDevice";
        public const string AdbDisconnectDevice = "AdbDisconnectDevice";
        public const string AdbEnableWirelessAccess = "AdbEnableWirelessAccess";
        public const string AdbGetClientInfo = "AdbGetClientInfo";
        public const string AdbGetConnectedDevices = "AdbGetConnectedDevices";
        public const string AdbGetLocalIpAddress = "AdbGetLocalIpAddress";
        public const string AdbGetSpacedeskConfiguration = "AdbGetSpacedeskConfiguration";
        public const string AdbGetSpacedeskStatus = "AdbGetSpacedeskStatus";
        public const string AdbRebootDevice = "AdbRebootDevice";
        public const string AdbReconnectDevice = "AdbReconnectDevice";
        public const string AdbRemoveDeviceKeysDuplicates = "AdbRemoveDeviceKeysDuplicates";
        public const string AdbRestartSpacedesk = "AdbRestartSpacedesk";
        public const string AdbStartSpacedesk = "AdbStartSpacedesk";
        public const string AdbStopSpacedesk = "AdbStopSpacedesk";
        public const string AdbUpdateDefaultSpacedeskConfiguration = "AdbUpdateDefaultSpacedeskConfiguration";
        public const string AdbUpdateMultipleSpacedeskConfiguration = "AdbUpdateMultipleSpacedeskConfiguration";
        public const string AdbUpdateSpacedesk = "AdbUpdateSpacedesk";
        public const string AdbUpdateSpacedeskConfiguration = "AdbUpdateSpacedeskConfiguration";
        public const string AdbUpdateSpacedeskConfigurationForAllDevices = "AdbUpdateSpacedeskConfigurationForAllDevices";
        public const string ApplyMonitorAdjustment = "ApplyMonitorAdjustment";
        public const string ApplyPresetOnMachine = "ApplyPresetOnMachine";
        public const string CalibrateWall = "CalibrateWall";
        public const string ChangeScreen = "ChangeScreen";
        public const string ChangeScreenImageResolution = "ChangeScreenImageResolution";
        public const string CheckIfClientIsAbleForUsage = "CheckIfClientIsAbleForUsage";
        public const string CheckIfClientIsRunningAsAdmin = "CheckIfClientIsRunningAsAdmin";
        public const string CheckTokenAfterImportNewBackup = "CheckTokenAfterImportNewBackup";
        /// <summary>
        /// CleanMonitor and CleanMonitors are different strings, and so are separate methods.
        /// </summary>
        public const string CleanMonitor = "CleanMonitor";
        public const string CleanMonitors = "CleanMonitors";
        public const string ConnectToDesktopForRemoteControl = "ConnectToDesktopForRemoteControl";
        /// <summary>
        /// EnableIdentifyScreens and DisableIdentifyScreens are different names from
        /// TurnOnScreensIdentification and TurnOffScreensIdentification below; each pair is matched
        /// only by its own strings.
        /// </summary>
        public const string DisableIdentifyScreens = "DisableIdentifyScreens";
        public const string EnableIdentifyScreens = "EnableIdentifyScreens";
        public const string GenerateOSBaseLicenseFile = "GenerateOSBaseLicenseFile";
        public const string GetCursorPosition = "GetCursorPosition";
        public const string HandlePlaylist = "HandlePlaylist";
        public const string PlaylistChanged = "PlaylistChanged";
        public const string ReadServerMessage = "ReadServerMessage";
        public const string RecognizeWallsApplication = "RecognizeWallsApplication";
        public const string RefreshPreset = "RefreshPreset";
        public const string RelaunchAldeLix = "RelaunchAldeLix";
        public const string ReloginDesktop = "ReloginDesktop";
        public const string RenameLocation = "RenameLocation";
        public const string Reset = "Reset";
        public const string ResetScreensImageResolution = "ResetScreensImageResolution";
        /// <summary>
        /// Restart, RestartWithAdminRights and RelaunchAldeLix are three different names.
        /// </summary>
        public const string Restart = "Restart";
        public const string RestartWithAdminRights = "RestartWithAdminRights";
        public const string ScheduleUpdated = "ScheduleUpdated";
        public const string SetClickEvent = "SetClickEvent";
        public const string SetMachineSchedule = "SetMachineSchedule";
        public const string ShutDown = "ShutDown";
        public const string StartPresetPackageCreation = "StartPresetPackageCreation";
        public const string StopAllContent = "StopAllContent";
        public const string StopContent = "StopContent";
        public const string TurnOffScreensIdentification = "TurnOffScreensIdentification";
        public const string TurnOnScreensIdentification = "TurnOnScreensIdentification";
        public const string UpdateClient = "UpdateClient";
    }
}
