/*
 * Manages the applications, content and background forms shown on each monitor, and keeps the
 * cached screen list in step with the monitors Windows reports. Lookups resolve a screen ID to its
 * ScreenInfo or to its application list in screenAppDataList. The stop methods build on those
 * lookups to halt a screen's playlist scheduler, close its Internet Explorer windows and kill its
 * other processes. When monitors change, UpdateScreenInfo builds the actual screen list, drops
 * cached screens that vanished or changed, registers the new ones and then synchronizes with the
 * server. FillScreensInfoList rebuilds _screenInfoList from the registered screens and the
 * database, and SetBackgroundScreen and CleanScreenInfoList open and close the full-screen
 * background form kept on each ScreenInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DisplayDevInformation;
using log4net;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Enumerations;
using Maw.Domain.Core.Helpers;
using Maw.Domain.DesktopApp;
using AldeLix.Forms;
using AldeLix.DraroLio.Data_management;
using AldeLix.Services.Singletones;
using AldeLix.DraroLio.HttpManagement;
using Newtonsoft.Json;
using SHDocVw;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core;
using Maw.Common.Domain.Models.MonitorModels;
using AldeLix.DraroLio.Info_classes;
using static DisplayDevInformation.DisplayDevInformation;

namespace AldeLix.DraroLio.ScreenManager
{
    public static partial class ScreenManager
    {
        /// <summary>
        /// Stops everything running on the screen identified by monitorHandler: first its playlist
        /// scheduler, then each application listed for that screen. A null handler is reported to
        /// the server without awaiting the report, and nothing is stopped.
        /// </summary>
        public static void StopAllAppsOnScreen(string monitorHandler)
        {
            if (monitorHandler == null)
            {
                ServerInteractionProvider.ReportErrorAsync(ReportErrorMessages.MonitorHandlerIsNull, null, null, Maw.Domain.Core.Enumerations.ErrorType.Error);
                return;
            }

            FillApplications();

            var screenInfo = GetScreenInfoByScreenID(monitorHandler);
            StopPlaylistAppsScheduler(screenInfo);
            
            RefreshProcesses();
            List<ApplicationInfo> applicationsInfo = ScreenManager.GetApplicationsData(monitorHandler);
            // A screen with no application data has no applications to stop.
            if (applicationsInfo == null) return;

            // Each shell window is compared by window handle with the process's main window, so
            // only the window belonging to that exact process is quit. Internet Explorer entries
            // are closed through their window rather than killed, and entries without a PID are
            // skipped.
            ShellWindows shellWindows = new ShellWindows();

            foreach (ApplicationInfo applicationInfo in applicationsInfo)
            {
                if(applicationInfo.PName == "iexplore")
                {
                    if (applicationInfo.PID != null)
                    {
                        // GetProcessById throws if the process has already exited since the last
                        // refresh; it then has no window to close.
                        Process p;
                        try
                        {
                            p = Process.GetProcessById(applicationInfo.PID.Value);
                        }
                        catch (ArgumentException)
                        {
                            continue;
                        }
                        int mainWindowHandle = (int)p.MainWindowHandle;
                        foreach (InternetExplorer window in shellWindows)
                        {
                            if (mainWindowHandle == window.HWND)
                            {
                                window.Quit();
                            }
                        }
                    }
                } else
                {
                    // Every application whose process name is not "iexplore" goes through
                    // killProcess.
                    killProcess(applicationInfo);
                }
            }
        }

        /// <summary>
        /// screenIndex is a position in ScreenInfoList, not a Windows screen index; an out-of-range
        /// value throws from the list indexer.
        /// </summary>
        public static ApplicationInfo GetApplicationInfoByScreenIndex(int appIndex, int screenIndex)
        {
            var screenInfo = ScreenInfoList[screenIndex];
            return GetApplicationInfoByScreenID(appIndex, screenInfo.ScreenID);
        }

        /// <summary>
        /// Indexes straight into the screen's application list, so the screen must have application
        /// data and index must be within its count.
        /// </summary>
        public static ApplicationInfo GetApplicationInfoByScreenID(int index, string screenID)
        {
            var applications = GetApplicationsData(screenID);
            return applications[index];
        }

        /// <summary>
        /// Scans the whole list, so with duplicate IDs the last match is returned, and null when no
        /// application has appID. The screen must have application data, since the list is
        /// enumerated without a null check.
        /// </summary>
        public static ApplicationInfo GetApplicationInfoByScreenIDAppID(int appID, string screenID)
        {
            ApplicationInfo toReturn = null;
            var applications = GetApplicationsData(screenID);
            foreach(ApplicationInfo a in applications)
            {
                if(a.ID == appID)
                {
                    toReturn = a;
                } 
            }
            return toReturn;
        } 

        /// <summary>
        /// Returns the first entry whose screen ID matches, or null when the list is unset or has
        /// no match.
        /// </summary>
        private static ScreenAppData GetScreenAppData(string screenID)
        {
            if (screenAppDataList != null)
            {
                foreach (var screenAppData in screenAppDataList)
                {
                    if (screenAppData.ScreenInfo.ScreenID == screenID)
                    {
                        return screenAppData;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike StopAllAppsOnScreen, this only stops the screen's content manager and leaves its
        /// applications and scheduler running. The screen ID must resolve to a ScreenInfo, since
        /// its ContentManager is used without a check.
        /// </summary>
        public static void StopContentOnScreen(string monitorHandler)
        {
            if (monitorHandler == null)
            {
                ServerInteractionProvider.ReportErrorAsync(ReportErrorMessages.MonitorHandlerIsNull, null, null, Maw.Domain.Core.Enumerations.ErrorType.Error);
                return;
            }

            var screenInfo = GetScreenInfoByScreenID(monitorHandler);
            screenInfo.ContentManager.Stop();
        }

        #region Get Methods

        /// <summary>
        /// Returns the application list of the first entry in screenAppDataList whose screen ID
        /// matches, or null when the list is unset or holds no entry for the screen;
        /// StopAllAppsOnScreen relies on that null.
        /// </summary>
        public static List<ApplicationInfo> GetApplicationsData(string screenID, bool ignore_groups = true)
        {
            var screenInfo = GetScreenInfoByScreenID(screenID);

            if (screenAppDataList != null)
            {
                foreach (var screenAppData in screenAppDataList)
                {
                    if (screenAppData.ScreenInfo.ScreenID == screenID)
                    {
                        return screenAppData.ApplicationsData;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches by ScreenUniqueID and returns the first hit, or null.
        /// </summary>
        private static ScreenInfo GetScreenInfo(List<ScreenInfo> dbScreensDataList, string screenUniqueId)
        {
            foreach (ScreenInfo dbScreenInfo in dbScreensDataList)
            {
                if (dbScreenInfo.ScreenUniqueID.Equals(screenUniqueId))
                {
                    return dbScreenInfo;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts a Windows screen index into a position in ScreenInfoList. If no screen has that
        /// WindowsScreenIndex, the position is -1 and ElementAt throws ArgumentOutOfRangeException.
        /// </summary>
        public static ScreenInfo GetScreenInfo(int windowsIndex)
        {

            var index = FindRelevantIndexInScreenInfoList(windowsIndex);
            return ScreenInfoList.ElementAt(index);
        }

        public static ScreenInfo GetScreenInfoByScreenInfoIndex(int screenIndex)
        {
            return ScreenInfoList.ElementAt(screenIndex);
        }
        #endregion

        #region screen activity management

        /// <summary>
        /// Saves the background image path to the repository before anything else, then replaces
        /// any existing background form. When DisplayBackgroundImage is false, the old form is
        /// closed and no new one is opened.
        /// </summary>
        public static void SetBackgroundScreen(ref ScreenInfo screenInfo)
        {
            _unitOfWork.ScreensRepository.UpdateScreenBackgroundImagePath(screenInfo);

            if (screenInfo.BckgImageFrm != null)
            {
                screenInfo.BckgImageFrm.Close();
                screenInfo.BckgImageFrm = null;
            }

            if (screenInfo.DisplayBackgroundImage)
            {
                screenInfo.BckgImageFrm = new BackgroundImageForm();
                // Reading Handle makes WinForms create the window, so it exists before
                // SendWindowToScreen moves it with SetWindowPos.
                IntPtr handle = screenInfo.BckgImageFrm.Handle;
                try
                {
                    Image image = Image.FromFile(screenInfo.BackgroundImage);
                    screenInfo.BckgImageFrm.BackgroundImage = image;

                    SendWindowToScreen(screenInfo.ScreenID, handle);

                    try
                    {
                        // An error while showing the form is ignored, and the form stays assigned
                        // to the screen.
                        screenInfo.BckgImageFrm.Show();
                    }
                    catch (Exception)
                    {
                    }
                }
                catch (Exception e)
                {
                    // Failures to load the image or place the form are ignored. The exception is
                    // the plugged-monitors-changed error from SendWindowToScreen, which is passed
                    // on to the caller as a new exception with the same message.
                    if (e.Message == ExceptionMessagesDesktopConstants.PluggedMonitorsHasChanged)
                    {
                        throw new Exception(ExceptionMessagesDesktopConstants.PluggedMonitorsHasChanged);
                    }
                }
            }
        }

        /// <summary>
        /// Method allowing to sand any windows form to the relevant monitor (screen) specified in the app setting and according to the screenID from database 
        /// </summary>
        /// <param name="screenID">database id of the screen to send windows form to</param>
        /// <param name="handle">handle of the windows form</param>
        private static void SendWindowToScreen(string screenID, IntPtr handle)
        {
            // A negative position means the screen ID no longer maps to a connected monitor. The
            // thrown message is the one SetBackgroundScreen checks for and rethrows.
            int pos = GetAllScreensIndexByScreenId(screenID);
            if (pos < 0)
            {
                throw new Exception(ExceptionMessagesDesktopConstants.PluggedMonitorsHasChanged);
            }

            Screen scr = Screen.AllScreens[pos];
            // Moves and sizes the form to cover the whole target monitor's bounds. 0x0044 is the
            // Win32 SWP_NOZORDER | SWP_SHOWWINDOW pair, and ShowWindowAsync with SW_MAXIMIZE
            // leaves the form maximized on that monitor.
            SetWindowPos(handle, 0, scr.Bounds.X, scr.Bounds.Y, scr.Bounds.Width, scr.Bounds.Height, 0x0044);
            ShowWindowAsync(handle, DesktopConstants.SW_MAXIMIZE);
        }

        /// <summary>
        /// Clean screen info list when plugged monitors have been changed,
        /// so that the right screen index can be retrieved based on plugged monitors
        /// </summary>
        public static void CleanScreenInfoList()
        {
            // The list itself is left unchanged. Only the background forms of screens that have a
            // ScreenID are closed and their references cleared, so a later SetBackgroundScreen
            // starts with no form.
            if (_screenInfoList != null)
            {
                foreach (ScreenInfo screenInfo in _screenInfoList)
                {
                    if (screenInfo.ScreenID != null)
                    {
                        if (screenInfo.BckgImageFrm != null)
                        {
                            screenInfo.BckgImageFrm.Close();
                            screenInfo.BckgImageFrm = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns -1 when no entry has the given WindowsScreenIndex: FirstOrDefault yields null,
        /// and IndexOf(null) then gives -1 unless the list holds a null entry.
        /// </summary>
        public static int FindRelevantIndexInScreenInfoList(int windowsIndex)
        {
            var relevantScreenInfo = ScreenInfoList.FirstOrDefault(s => s.WindowsScreenIndex == windowsIndex);
            return ScreenInfoList.IndexOf(relevantScreenInfo);
        }

        public static void FillScreensInfoList()
        {
            // Where is deferred but keeps a reference to the old list. The screens whose splash is
            // open are therefore still read from the previous list after _screenInfoList is
            // replaced.
            var screenSplashsInfoList = _screenInfoList == null
                ? new List<ScreenInfo>()
                : _screenInfoList.Where(s => s.SplashIsOpen);
            var dbScreensDataList = _unitOfWork.ScreensRepository.GetAllScreensFromDB();
            _screenInfoList = new List<ScreenInfo>();
            var SynchronizedScreens = SynchService.Instance.SynchronizedScreens;
            SetUpScreenInfoList(_myRegisteredScreens, dbScreensDataList, SynchronizedScreens, screenSplashsInfoList);
            // The list is passed by ref, so the repository can replace it; sorting by IndexByUID
            // runs afterwards on whatever list it leaves.
            _unitOfWork.ScreensRepository.InsertAllScreensAtOnce(ref _screenInfoList);
            _screenInfoList = _screenInfoList.OrderBy(s => s.IndexByUID).ToList();
        }

        #region Changed Monitors and onTaskEvent

        /// <summary>
        /// The event source does not wait for this async void handler to finish. Stale or altered
        /// screens are removed, and their schedulers stopped, before new screens are registered
        /// from the same snapshot; the server sync runs last.
        /// </summary>
        public static async void UpdateScreenInfo(Object sender, EventArgs e)
        {
            var actualScreens = GetActualScreens();

            RemoveChangedOrDisconnectedMonitors(actualScreens);
            await RegisterNewScreensAsync(actualScreens);

            SynchService.SynchWithServer();
        }

        private static List<ScreenInfo> GetActualScreens()
        {
            var screens = Screen.AllScreens.OrderBy(monitor => monitor.DeviceName).ToList();
            var monitorInfosFromRegistry = new DisplayDevInformation.DisplayDevInformation().AllMonitors.OrderBy(monitor => monitor.Device_Name).ToList();

            var duplicatedDisplayNames = new List<string>();

            // The registry can list more monitors than Windows reports screens. Entries sharing a
            // display name are collapsed first, and their names are kept for
            // SetDuplicatedScreenDeviceId. Any entries still in excess are then dropped when no
            // active screen owns them.
            if (monitorInfosFromRegistry.Count > screens.Count)
            {
                duplicatedDisplayNames = RemoveDuplicatedMonitors(ref monitorInfosFromRegistry);
            }

            // Remove disconnected monitors
            if (monitorInfosFromRegistry.Count > screens.Count)
            {
                RemoveNotActiveDisplays(ref monitorInfosFromRegistry, screens);
            }

            var windowsScreenIndex = 0; 
            // windowsScreenIndex increases once per screen while ToList runs, so the screens get
            // 0, 1, 2, and so on in DeviceName order, not in Screen.AllScreens order. The primary
            // flag comes from comparing device names with Screen.PrimaryScreen.
            var screenInfos = screens.Select(display => new ScreenInfo(display.DeviceName, Screen.PrimaryScreen.BitsPerPixel, Screen.PrimaryScreen.DeviceName == display.DeviceName, display.Bounds, display.WorkingArea, windowsScreenIndex++)).ToList();

            // The monitor report to the server is started but not awaited, so the method goes on
            // without waiting for its result.
            HttpManager.AddActualMonitorsRequest(screenInfos.Select(i => new AddActualMonitorsInput()
            {
                MonitorUniqueKey = i.ScreenUniqueID,
                BoundX = i.ScreenBounds.X.ToString(),
                BoundY = i.ScreenBounds.Y.ToString()
            })).ConfigureAwait(false);

            SetDuplicatedScreenDeviceId(duplicatedDisplayNames, screenInfos);

            return screenInfos;
        }

        private static void RemoveNotActiveDisplays(ref List<MONITOR_INFORMATION> monitorInfosFromRegistry, IEnumerable<Screen> windowsDisplays)
        {
            // A registry entry stays only if its Device_Name begins with some active screen's
            // DeviceName followed by a backslash.
            monitorInfosFromRegistry = monitorInfosFromRegistry.Where(monitor => windowsDisplays.Any(display => monitor.Device_Name.StartsWith($"{display.DeviceName}\\"))).ToList();
        }

        private static List<string> RemoveDuplicatedMonitors(ref List<MONITOR_INFORMATION> monitorInfosFromRegistry)
        {
            // Groups registry entries by display name and orders each group by Device_ID. Example:
            // with three entries where two share a display name, two entries are left, the pair
            // keeping the one with the lower Device_ID, and that shared name is the single item
            // returned.
            var duplicatedMonitors = monitorInfosFromRegistry
                .GroupBy(monitor => GetDisplayName(monitor.Device_Name))
                .Select(monitors => monitors.OrderBy(monitor => monitor.Device_ID))
                .ToList();

            var duplicatedDisplayNames = new List<string>();
            duplicatedDisplayNames.AddRange(duplicatedMonitors.Where(monitors => monitors.Count() > 1).Select(monitors => GetDisplayName(monitors.First().Device_Name)));

            monitorInfosFromRegistry = duplicatedMonitors.Select(monitors => monitors.First()).ToList();
            return duplicatedDisplayNames;
        }

        private static void RemoveChangedOrDisconnectedMonitors(List<ScreenInfo> actualScreens)
        {
            // Changed screens are collected first and removed in a second loop, since removing
            // from _screenInfoList while enumerating it would throw InvalidOperationException.
            // Each removed screen has its playlist scheduler stopped and is also removed from
            // _myRegisteredScreens.
            var changedOrDisconnectedScreens = new List<ScreenInfo>();

            foreach (var oldScreen in _screenInfoList)
            {
                if (IsMonitorChangedOrDisconnected(oldScreen, actualScreens))
                {
                    changedOrDisconnectedScreens.Add(oldScreen);
                }
            }

            if (changedOrDisconnectedScreens.Any())
            {
                foreach (var changedScreen in changedOrDisconnectedScreens)
                {
                    StopPlaylistAppsScheduler(changedScreen);

                    _screenInfoList?.Remove(changedScreen);

                    _myRegisteredScreens.Remove(changedScreen);
                }
            }


        }

        private static void SetDuplicatedScreenDeviceId(List<string> duplicatedDisplayNames, IEnumerable<ScreenInfo> actualScreens)
        {
            // With no duplicated names there is nothing to set, and the registry is not read
            // again.
            if (!duplicatedDisplayNames.Any())
            {
                return;
            }

            var monitorInformation = new DisplayDevInformation.DisplayDevInformation().AllMonitors;

            foreach (var actualScreen in actualScreens)
            {
                if (duplicatedDisplayNames.Contains(actualScreen.WindowsName))
                {
                    // For a duplicated display name, takes the first registry monitor with that
                    // name whose Device_ID is not the end of this screen's ScreenUniqueID, and
                    // stores that other monitor's ID. First throws InvalidOperationException when
                    // no such monitor exists.
                    var matchingMonitor = monitorInformation
                        .Where(monitor => GetDisplayName(monitor.Device_Name) == actualScreen.WindowsName)
                        .ToList()
                        .First(monitor => !actualScreen.ScreenUniqueID.EndsWith(monitor.Device_ID));
                    actualScreen.DuplicatedScreenDeviceId = matchingMonitor.Device_ID;
                }
            }
        }


        /// <summary>
        /// A cached screen counts as changed when no actual screen has its ScreenUniqueID. It also
        /// counts as changed when the matching screen differs in Windows name, bounds, working area
        /// or duplicated device ID, and any one of these differences returns true.
        /// </summary>
        private static bool IsMonitorChangedOrDisconnected(ScreenInfo oldScreen,
            IEnumerable<ScreenInfo> actualScreens)
        {
            var sameScreenFromTheActualScreens =
                actualScreens.FirstOrDefault(actualScreen => actualScreen.ScreenUniqueID == oldScreen.ScreenUniqueID);

            if (sameScreenFromTheActualScreens == null)
            {
                return true;
            }

            if (sameScreenFromTheActualScreens.WindowsName != oldScreen.WindowsName)
            {
                return true;
            }

            if (sameScreenFromTheActualScreens.ScreenBounds != oldScreen.ScreenBounds)
            {
                return true;
            }

            if (sameScreenFromTheActualScreens.ScreenWorkingArea != oldScreen.ScreenWorkingArea)
            {
                return true;
            }

            if (sameScreenFromTheActualScreens.DuplicatedScreenDeviceId != oldScreen.DuplicatedScreenDeviceId)
            {
                return true;
            }

            return false;
        }


        #endregion

        #endregion
    }
}
