/*
 * Holds one application's launch settings and its runtime process details. FullPath is never left
 * null or empty, because the setter swaps in a default text. SkipIfNoInternet joins a stored flag
 * with checks on the path and on Parameters.
 */
using AldeLix.Constants;
using System;
using System.Diagnostics;

namespace AldeLix.DraroLio.Info_classes
{
    public class ApplicationInfo
    {
        public int? ID { get; set; }
        private string fullPath = GeneralConstants.FullPathDefaultText;
        /// <summary>
        /// Only null or "" are replaced. A whitespace-only path is stored as given, and IsChrome
        /// and IsChromeLauncher then report false for it.
        /// </summary>
        public string FullPath { get => fullPath; set => fullPath = string.IsNullOrEmpty(value) ? GeneralConstants.FullPathDefaultText : value; }
        public string Parameters { get; set; }
        /// <summary>
        /// Both flags start true, so a freshly built entry opens maximized and is watched unless a
        /// caller clears them.
        /// </summary>
        public bool WindowStateMaximized { get; set; } = true;
        public bool IsAppWatchdogEnabled { get; set; } = true;
        public string ScreenID { get; set; }
        public int? PID { get; set; }
        public string PName { get; set; }
        public string Title { get; set; }
        public string SchedulerTitle { get; set; }
        public bool HideIconInTaskbar { get; set; }
        public TimeSpan TimeDuration { get; set; }
        public Process proc { get; set; }
        public bool AvoidSendingToScreen { get; set; }
        public IntPtr? Hwnd { get; set; }
        public int PositionInPlaylist { get; set; }

        /// <summary>
        /// This defaults to true, yet the getter still reports false for any path other than the
        /// launcher.
        /// </summary>
        private bool skipIfNoInternet = true;
        /// <summary>
        /// True only when the flag is set, the path ends with SelraRen.exe, and Parameters
        /// contains "http". Parameters must be non-null whenever the launcher path is set, or the
        /// getter throws.
        /// </summary>
        public bool SkipIfNoInternet
        {
            get
            {
                if (skipIfNoInternet && IsChromeLauncher())
                {
                    if (Parameters.Contains("http"))
                        return true;
                }
                return false;
            }
            set
            {
                skipIfNoInternet = value;
            }
        }

        /// <summary>
        /// The path is trimmed before a case-sensitive suffix test, so "C:\x\chrome.exe " matches
        /// but "CHROME.EXE" does not.
        /// </summary>
        public bool IsChrome() => !string.IsNullOrWhiteSpace(fullPath) &&
            fullPath.Trim().EndsWith("chrome.exe");
        public bool IsChromeLauncher() => !string.IsNullOrWhiteSpace(fullPath) &&
            fullPath.Trim().EndsWith("SelraRen.exe");
    }
}
