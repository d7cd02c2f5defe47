/*
 * Holds the desktop agent's fixed names, file paths, status texts, window commands and waits. The
 * paths are static readonly rather than const because they are built at type load from Environment
 * and Path calls, so they follow the machine's folders. Strings holding {0} are string.Format
 * patterns. The freeze values come in pairs per application: a time for the application to start,
 * and a shorter gap between starts.
 */
using System;
using System.IO;

namespace Maw.Domain.Core.Constants.Desktop
{
    /// <summary>
    /// Texts, paths, names and timings of the desktop agent. Times are in milliseconds.
    /// </summary>
    public static class DesktopConstants
    {
        public const string DesktopClientName = "AldeLix";
        /// <summary>
        /// string.Format(DesktopClientNameWithVersion, "1.2") gives "AldeLix 1.2".
        /// </summary>
        public const string DesktopClientNameWithVersion = "AldeLix {0}";
        /// <summary>
        /// The "Global\" prefix puts the named mutex in the machine-wide namespace, so one name
        /// covers every session.
        /// </summary>
        public const string ClientMutexName = "Global\\AldeLix.SingleInstance";

        // The browser launcher (SelraRen) reads its pages from
        // CommonApplicationData\GreenwareFolderName\ChromeLauncherFilesFolderName and takes "/file:<name>".
        public const string GreenwareFolderName = "Bravavan Technologies";
        public const string ChromeLauncherFilesFolderName = "ChromeLauncherFiles";
        public const string FilePrefix = "/file:";

        public const string OSBaseFolderName = "OSBase";
        /// <summary>
        /// {0} is filled by string.Format, and the result becomes the name of a .reg file.
        /// </summary>
        public const string OSBaseLicenseFileName = "OSBaseLicense_{0}.reg";
        public const string OSBaseLicensePackageName = "OSBase license keys";

        /// <summary>Settings file of the web client (holds serverPort), on a 64-bit system.</summary>
        public static readonly string DevelopmentConfigFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Monitors AnyWhere", "WEB.Client", "assets", "config", "development.json");
        /// <summary>The same file on a 32-bit system.</summary>
        public static readonly string DevelopmentConfig32BitFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Monitors AnyWhere", "WEB.Client", "assets", "config", "development.json");
        /// <summary>
        /// Built from Environment.SystemDirectory, so it points at the system PowerShell executable
        /// of the running Windows.
        /// </summary>
        public static readonly string PowerShellFilePath = Path.Combine(
            Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        /// <summary>
        /// Placed in the current user's temp folder, so each user gets their own installer path.
        /// </summary>
        public static readonly string UpdateClientInstallerPath = Path.Combine(Path.GetTempPath(), "AldeLixSetup.msi");

        /// <summary>
        /// The ADSI WinNT provider path; entries under it whose schema class equals SchemaClassName
        /// are computers.
        /// </summary>
        public const string NetworkComputerPath = "WinNT:";
        public const string SchemaClassName = "Computer";

        public const string ConnectedToGateway = "Connected to Gateway";
        public const string LookingForGateway = "Looking for Gateway";
        public const string PleaseWait = "Please wait...";
        public const string GatewayMessage = "Message from Gateway";
        public const string Unauthorized = "Unauthorized";
        public const string ErrorMessage = "Error:";
        public const string OperationFailed = "Operation failed";
        /// <summary>
        /// Ends with a space so that a machine name can be appended directly.
        /// </summary>
        public const string RenmeMexServiceIsNotRunningMessage = "The local data service is not running on machine ";

        public const int ExitCode1 = 1;
        /// <summary>
        /// These equal the Win32 ShowWindow command values for maximize (3) and show (5).
        /// </summary>
        public const int SW_MAXIMIZE = 3;
        public const int SW_SHOW = 5;

        public const int FreezeThreadTime = 500;
        public const int FreezeThreadTimeToRunPowerPoint = 3000;
        public const int FreezeBetweenStartingBigPpt = 1000;
        public const int FreezeThreadTimeToRunExcel = 3000;
        public const int FreezeBetweenStartingBigExcel = 1000;
        public const int FreezeThreadTimeToRunVLC = 2000;
        public const int FreezeBetweenStartingBigVLC = 1000;
        public const int FreezeThreadTimeToRunRealVNC = 3000;
        public const int FreezeBetweenStartingBigRealVNC = 1000;
        public const int StartContentFreezingTime = 500;
        public const int WaitingForHandleTime = 500;
        /// <summary>
        /// These two are loop counts, not milliseconds.
        /// </summary>
        public const int MaxLoopCountForFixHandle = 20;
        public const int MaxLoopCountForFixChromeProcess = 20;
    }
}
