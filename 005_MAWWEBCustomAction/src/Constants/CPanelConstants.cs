/*
 * Builds the paths and command-line strings that configure the "Monitors AnyWhere\Common" folder
 * under the 32-bit Program Files directory. aspnet_regiis encrypts the folder's appSettings
 * through cmd.exe, a PowerShell Rename-Item then turns web.config into the
 * ConfigureCpanelDNSZone.dll.config file, and a cmd format string deletes a file.
 */
using System.IO;
using static System.Environment;

namespace MAWWEB.CustomAction.Constants
{
    public static class CPanelConstants
    {
        /// <summary>
        /// On 64-bit Windows the ProgramFiles(x86) variable is expanded; on 32-bit Windows
        /// GetFolderPath(ProgramFilesX86) returns the ordinary Program Files folder.
        /// </summary>
        public static readonly string ProgramFilesPath = Is64BitOperatingSystem ? ExpandEnvironmentVariables("%ProgramFiles(x86)%") : GetFolderPath(SpecialFolder.ProgramFilesX86);
        /// <summary>
        /// A 32-bit process on 64-bit Windows is redirected from system32, so sysnative is used on
        /// the other branch to reach native PowerShell; elsewhere system32 is the native one.
        /// </summary>
        public static readonly string PowerShellFile = Is64BitProcess || !Is64BitOperatingSystem ? Path.Combine(ExpandEnvironmentVariables("%windir%"), "system32", "Windowspowershell\\v1.0\\powershell.exe") : Path.Combine(ExpandEnvironmentVariables("%windir%"), "sysnative", "Windowspowershell\\v1.0\\powershell.exe");

        /// <summary>
        /// The whole /C argument is wrapped in an extra pair of quotes because cmd.exe strips the
        /// first and last quote, which keeps the quoted exe path and folder path intact.
        /// </summary>
        public static readonly string AppSettingsEncryptionScript = "/C \"\"C:\\Windows\\Microsoft.NET\\Framework64\\v4.0.30319\\aspnet_regiis.exe\" -pef appSettings \"" + ProgramFilesPath + @"\Monitors AnyWhere\Common"+"\" -prov DataProtectionConfigurationProvider\"";
        /// <summary>
        /// The target name equals ConfigureCpanelDNSZoneConfigFile, and the rename must follow the
        /// encryption, because aspnet_regiis -pef works on the web.config in that folder.
        /// </summary>
        public static readonly string RenameFileCommand = "Rename-Item '" + ProgramFilesPath + @"\Monitors AnyWhere\Common\web.config" + "' 'ConfigureCpanelDNSZone.dll.config'";
        /// <summary>
        /// The {0} placeholder takes a file path, quoted so that paths containing spaces survive.
        /// </summary>
        public static readonly string DeleteFileCommand = "/c del \"{0}\"";

        public static readonly string WebConfigFile = ProgramFilesPath + @"\Monitors AnyWhere\Common\web.config";
        public static readonly string ConfigureCpanelDNSZoneFile = ProgramFilesPath + @"\Monitors AnyWhere\Common\ConfigureCpanelDNSZone.exe";
        public static readonly string ConfigureCpanelDNSZoneConfigFile = ProgramFilesPath + @"\Monitors AnyWhere\Common\ConfigureCpanelDNSZone.dll.config";

        public static readonly string CmdExeFile = "cmd.exe";
    }
}
