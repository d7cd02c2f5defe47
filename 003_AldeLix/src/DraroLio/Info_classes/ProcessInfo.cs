/*
 * Snapshot of one running process: its ids, names and path, plus the screen and window it belongs
 * to.
 */
using System;

namespace AldeLix.DraroLio.Info_classes
{
    public class ProcessInfo
    {
        public ProcessInfo() { }

        /// <summary>
        /// All fields are set only when id is above zero. For zero or a negative id the object
        /// stays as the parameterless constructor leaves it, with PID 0 and every reference null.
        /// </summary>
        public ProcessInfo(int id, string name, string title, string path, string screenName, string screenID, int? index, IntPtr? windowHandle = null)
        {
            if (id > 0)
            {
                PID = id;
                PName = name;
                PTitle = title;
                FullPath = path;
                ScreenName = screenName;
                ScreenID = screenID;
                ScreenIndexInAllScreens = index;
                WindowHandle = windowHandle;
            }
        }

        public int PID { get; set; }

        public string PName { get; set; }

        public string FullPath { get; set; }

        public string ScreenName { get; set; }

        public string PTitle { get; set; }

        public string ScreenID { get; set; }

        public int? ScreenIndexInAllScreens { get; set; }

        public IntPtr? WindowHandle { get; set; }
    }
}
