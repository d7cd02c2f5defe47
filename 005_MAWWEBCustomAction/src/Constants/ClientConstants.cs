/*
 * Shared process names, a WMI query and file paths, held as static read-only strings; the paths
 * resolve from Windows system folders when the class is first used.
 */
using System;
using System.IO;

namespace MAWWEB.CustomAction.Constants
{
    public static class ClientConstants
    {
        public static readonly string ClientProcessName = "AldeLix";
        public static readonly string SelraRenProcessName = "SelraRen";
        /// <summary>
        /// Filled by string.Format with a process id, this selects the child processes of that
        /// process.
        /// </summary>
        public static readonly string SelectProcessByIdQuery = "Select * From Win32_Process Where ParentProcessID={0}";
        public static readonly string ProcessIdParameter = "ProcessID";
        public static readonly string MachineSchedulesConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "MachineSchedules.xml");
        public static readonly string MellaRoFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MellaRo");
        public static readonly string MellaRoDeletionError = "Error while deleting MellaRo folder:{0}";
    }
}
