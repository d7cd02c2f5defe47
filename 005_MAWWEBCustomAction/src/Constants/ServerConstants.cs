/*
 * Holds the IIS Express executable name and path, the web server name, the WMI service name with
 * its repository-reset switch, and a cap on server close attempts.
 */
using System;
using static System.Environment;

namespace MAWWEB.CustomAction.Constants
{
    public static class ServerConstants
    {
        public static readonly string IisExpressInstanceName = "iisexpress.exe";
        /// <summary>
        /// Uses GetFolderPath(ProgramFilesX86) directly, without the Is64BitOperatingSystem check
        /// made elsewhere.
        /// </summary>
        public static readonly string IisExpressFullPath = System.IO.Path.Combine(GetFolderPath(SpecialFolder.ProgramFilesX86), "IIS Express", IisExpressInstanceName);
        public static readonly string RenmemexServerName = "MawWeb.Server";
        public static readonly string WmiServiceName = "winmgmt";
        /// <summary>
        /// The winmgmt argument that rebuilds the WMI repository.
        /// </summary>
        public static readonly string ResetRepositoryWmiCommand = "/resetrepository";
        public static readonly int MaxCloseServerAttempts = 1;
    }
}
