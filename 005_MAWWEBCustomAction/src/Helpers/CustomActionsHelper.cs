using System;
using System.IO;
using MAWWEB.CustomAction.Constants;
using Microsoft.Web.Administration;
using Microsoft.Win32;

namespace MAWWEB.CustomAction.Helpers
{
    public static class CustomActionsHelper
    {
        /// <summary>
        /// Makes the server's application pool run under the given account, so that it can reach what that user can.
        /// </summary>
        public static void ChangeAppPoolIdentity(string userName, string password)
        {
            using (var serverManager = new ServerManager())
            {
                ApplicationPool pool = serverManager.ApplicationPools[ServerConstants.RenmemexServerName];
                if (pool == null)
                    throw new InvalidOperationException("IIS has no application pool " + ServerConstants.RenmemexServerName);
                pool.ProcessModel.IdentityType = ProcessModelIdentityType.SpecificUser;
                pool.ProcessModel.UserName = userName;
                pool.ProcessModel.Password = password;
                serverManager.CommitChanges();
            }
        }

        /// <summary>
        /// Moves a file, replacing the destination; a missing source is left alone, so nothing is lost when there was
        /// nothing to keep.
        /// </summary>
        public static void MoveFile(string sourcePath, string destinationPath)
        {
            if (!File.Exists(sourcePath))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
            if (File.Exists(destinationPath))
                File.Delete(destinationPath);
            File.Move(sourcePath, destinationPath);
        }

        /// <summary>True on a Windows Server edition, where the server runs in IIS rather than IIS Express.</summary>
        public static bool IsWindowsServer()
        {
            var installationType = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType", null) as string;
            return installationType != null && installationType.StartsWith("Server", StringComparison.OrdinalIgnoreCase);
        }
    }
}
