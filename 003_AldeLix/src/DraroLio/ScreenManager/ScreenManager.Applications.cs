/*
 * Keeps the in-memory list of screens and, for each screen, its list of applications in step with
 * the database, the synchronization server and the processes actually running on the desktop.
 * Screen refresh merges each detected screen with its saved and server settings and writes the
 * merged list back through the unit of work. Application rows come from the repository and from
 * the collected process data, and each screen's list ends with an empty placeholder row that new
 * rows are inserted before. RefreshProcesses runs collection, cleanup and re-adding under one
 * lock, in that order. Removal methods either drop a row or, while its process still runs, only
 * unlink its saved ID or its process.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Enumerations;
using AldeLix.Constants;
using Maw.Domain.Core.Entities.Base;
using AldeLix.DraroLio.Data_management;
using AldeLix.DraroLio.Data_management.Base;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.Util;
using AldeLix.Services.Singletones;

namespace AldeLix.DraroLio.ScreenManager
{
    public static partial class ScreenManager
    {
        #region methods

        // -- Start - Screens --

        public static void RefreshScreensInfoListWithSynchData()
        {
            // The two-second pause happens before any screen data is read, so every call blocks
            // its thread for at least that long.
            var TwoSecondsToLoadSplash = 2000;
            Thread.Sleep(TwoSecondsToLoadSplash);

            if (ScreenInfoList == null) return;
            // Where is deferred, so this filter is evaluated each time FirstOrDefault runs inside
            // the loop, against the list as it is at that moment.
            var openedSplashes = _screenInfoList == null 
                ? new List<ScreenInfo>() 
                : _screenInfoList.Where(s => s.SplashIsOpen);            
            var fromDBScreensList = _unitOfWork.ScreensRepository.GetAllScreensFromDB();
            var serverScreens = SynchService.Instance.SynchronizedScreens;

            var newScreenInfoList = new List<ScreenInfo>();

            foreach (ScreenInfo actualScreen in ScreenInfoList)
            {
                Maw.Domain.Core.Entities.Monitor serverScreen;
              
                // A saved screen matches only when both its unique ID and its duplicated-device ID
                // equal the detected screen's.
                var foundScreenProps = fromDBScreensList.Find(backupScreen => backupScreen.ScreenUniqueID == actualScreen.ScreenUniqueID && backupScreen.DuplicatedScreenDeviceId == actualScreen.DuplicatedScreenDeviceId);



                if (serverScreens != null)
                {
                    serverScreen = serverScreens.Find(monitor => monitor.ScreenUniqueId == actualScreen.ScreenUniqueID && monitor.DuplicatedDeviceId == actualScreen.DuplicatedScreenDeviceId);
                }
                else
                {
                    serverScreen=null;
                }

                SetScreenName(foundScreenProps, serverScreen, actualScreen);

                // Precedence is server, then database, then AutoPlay. For example, with no server
                // entry and a saved ContinueLast, the screen gets ContinueLast; with neither,
                // AutoPlay.
                actualScreen.StartOptions = serverScreen?.StartOptions ?? foundScreenProps?.StartOptions ?? StartOptions.AutoPlay;
                actualScreen.AssignedPlaylist = serverScreen?.AssignedPlaylist ?? foundScreenProps?.AssignedPlaylist;

                if (foundScreenProps != null)
                {
                    actualScreen.ScreenID = foundScreenProps.ScreenID;
                    actualScreen.BackgroundImage = foundScreenProps.BackgroundImage;
                    actualScreen.ContainerLocation = foundScreenProps.ContainerLocation;
                    actualScreen.PercentSizeContainerLayout = foundScreenProps.PercentSizeContainerLayout;
                    actualScreen.DisplayBackgroundImage = foundScreenProps.DisplayBackgroundImage;
                    actualScreen.TimePeriod = foundScreenProps.TimePeriod;
                    actualScreen.AutomaticMode = foundScreenProps.AutomaticMode;
                   
                    // An open splash is carried over from the existing entry with the same
                    // ScreenID, so its form and thread stay attached to the refreshed screen.
                    ScreenInfo splash = openedSplashes.FirstOrDefault(s => s.ScreenID == actualScreen.ScreenID);
                    actualScreen.SplashIsOpen = splash != null;
                    actualScreen.Splash = splash?.Splash;
                    actualScreen.SplashThread = splash?.SplashThread;
                }
                else
                {
                    // A screen with no saved row takes the server's MonitorHandler as its ID, or a
                    // fresh GUID when the server has none.
                    actualScreen.ScreenID = serverScreen?.MonitorHandler ?? Guid.NewGuid().ToString();
                    newScreenInfoList.Add(actualScreen);
                }
            }

            // Entries sharing a new screen's ID are removed before the new screens are appended,
            // so each new ID appears once, at the end of the list.
            DeleteObsoleteScreens(newScreenInfoList);
            _screenInfoList?.AddRange(newScreenInfoList);
            // The whole merged list is passed by reference to the repository in a single call.
            _unitOfWork.ScreensRepository.InsertAllScreensAtOnce(ref _screenInfoList);

        }

        private static void DeleteObsoleteScreens(IEnumerable<ScreenInfo> newScreenInfoList)
        {
            foreach (ScreenInfo screenInfo in newScreenInfoList)
            {
                // RemoveAll drops every entry with that ID, not only the first.
                _screenInfoList.RemoveAll(actualScreen => actualScreen.ScreenID == screenInfo.ScreenID);
            }
        }

        public static void FireStartOptions(bool isRestart = false)
        {
            // Only screens set to ContinueLast that have a playlist are restarted here; all others
            // are left untouched.
            var armedScreens = _screenInfoList.Where(x => x.StartOptions == StartOptions.ContinueLast && x.AssignedPlaylist != null).ToList();
            // Files of all armed playlists are synchronized in one batch before any playlist is
            // checked against the disk.
            SynchService.SynchFiles(armedScreens.SelectMany(x => x.AssignedPlaylist.PlaylistItems).ToList());

            string filesPath = DirectoryHelper.GetPlaylistDataFilesPath();

            DirectoryHelper.EnsurePath(filesPath);

            foreach (var screen in armedScreens)
            {
                // File items whose file is missing from the playlist data folder are dropped so
                // playback does not reach them; items with no File object are kept.
                screen.AssignedPlaylist.PlaylistItems.RemoveAll(x =>
                    x.PlaylistItemType == PlaylistItemType.File
                    && x.File != null
                    && !File.Exists(Path.Combine(filesPath, x.File.FileName)));
                // On restart the playlist is emptied and not started, after the missing-file pass
                // has run.
                if (isRestart)
                {
                    screen.AssignedPlaylist.PlaylistItems.Clear();
                    continue;
                }
                screen.ContentManager.StartContent(screen.AssignedPlaylist, true);
            }
        }

        public static bool ProcessExists(int iProcessID)
        {
            // Linear scan over every running process; true on the first matching Id.
            foreach (Process process in Process.GetProcesses())
            {
                if (process.Id == iProcessID)
                    return true;
            }
            return false;
        }

        public static bool BelongToScreen(int pid, string screenID, IntPtr? handle = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            // The screen ID is turned into a position in Screen.AllScreens, and the index check
            // below returns false when that position is negative.
            int index = ScreenInfo.GetAllScreenIndex(screenID);
            return BelongToScreenByIndex(pid, index, handle, caller);
        }

        public static bool BelongToScreenByIndex(int pid, int allScreenIndex, IntPtr? handle = null, string caller = "")
        {
            Screen screenOfWindow;
            if (allScreenIndex < 0) return false;

            try
            {
                if (!handle.HasValue)
                {
                    Process proc = Process.GetProcessById(pid);
                    handle = proc.MainWindowHandle;
                }
                // Without a handle, the process's main window handle is used to find which monitor
                // holds the window.
                screenOfWindow = Screen.FromHandle(handle.Value);
                // The monitor at the given index and the window's monitor are compared through
                // their hash codes.
                return Screen.AllScreens[allScreenIndex].GetHashCode() == screenOfWindow.GetHashCode();
            }
            catch (Exception ex)
            {
                log.Error($"BelongToScreenByIndex called from {caller}", ex);
                // Any failure, such as a process that has exited, is logged with the caller's name
                // and reported as belonging, so callers keep the row.
                return true;
            }
        }

        public static int GetScreenInfoIndexByScreenID(string screenID)
        {
            // Returns the position of the first entry with a matching ID; for IDs ["a","b"], "b"
            // gives 1, and an unknown ID throws rather than returning -1.
            int index = 0;
            foreach (ScreenInfo screenInfo in _screenInfoList)
            {
                if (screenInfo.ScreenID == screenID)
                    return index;
                index++;
            }
            throw new Exception(string.Format(ExceptionMessagesDesktopConstants.ScreenIDNotExist, screenID));
        }

        private static ScreenInfo GetScreenInfoByScreenID(string screenID)
        {
            int screenInfoIndex = GetScreenInfoIndexByScreenID(screenID);
            return _screenInfoList[screenInfoIndex];
        }

        public static ProcessInfo GetProcessInfoByRowIndex(int rowIndex)
        {
            return processesData[rowIndex];
        }


        public static void RefreshProcesses()
        {
            //when refresh processes, need to lock until the refresh is finished / 
            //get and send data will be run only when the refresh processes is finished.
            lock (lockSendFromRefresh)
            {
                // Process data must be collected first, because the add step matches rows against
                // it.
                GetAllRelevantRunningProcesses();
                // Stale rows are cleared before running apps are added, so re-added processes are
                // not removed again in the same refresh.
                ClearNotRunningApps();
                AddRunningApps();
            }
        }

        public static void AddRunningApps()
        {
            foreach (ScreenAppData oScreenApps in screenAppDataList)
            {
                List<ApplicationInfo> appInfoList = oScreenApps.ApplicationsData;
                // The list is passed by reference, but the same object stays in the ScreenAppData,
                // so added rows land in that screen's data.
                AddScreenAppRunning(ref appInfoList, oScreenApps.ScreenInfo.ScreenID);
            }
        }

        public static void ClearNotRunningApps()
        {
            foreach (ScreenAppData oScreenApps in screenAppDataList)
            {
                // i tracks the row position, used to tell the trailing placeholder row apart from
                // other empty rows.
                int i = 0;
                List<ApplicationInfo> appInfoList = oScreenApps.ApplicationsData;
                // Rows to drop are collected and removed after the loop, since removing from a
                // List during foreach throws.
                List<ApplicationInfo> appInfoListToRemove = new List<ApplicationInfo>();
                foreach (ApplicationInfo appInfo in appInfoList)
                {
                    if (appInfo.PID != null)
                    {
                        // A row stays bound only while its process exists and its window is on the
                        // row's screen; then only the title is refreshed.
                        if (ProcessExists(appInfo.PID.Value) &&
                            BelongToScreen(appInfo.PID.Value, appInfo.ScreenID, null, "ClearNotRunningApps"))
                        {
                            try
                            {
                                var proc = Process.GetProcessById(appInfo.PID.Value);
                                appInfo.Title = proc.MainWindowTitle;
                            }
                            catch (ArgumentException)
                            {
                                // The process exited after the check; the next refresh clears it.
                            }
                        }
                        else if (appInfo.ID == null)
                        {
                            // An unsaved row whose process is gone or moved to another screen is
                            // removed.
                            appInfoListToRemove.Add(appInfo);
                        }
                        else
                        {
                            // A saved row outlives its process: it is only unlinked from it.
                            appInfo.PID = null;
                            appInfo.Title = string.Empty;
                        }
                    }
                    else
                    {
                        if (appInfo.ID == null)
                        {
                            // An empty unsaved row is removed unless it is the last one, which is
                            // reset to the default path text as the placeholder.
                            if (i + 1 < appInfoList.Count)
                                appInfoListToRemove.Add(appInfo);
                            else
                            {
                                appInfo.FullPath = GeneralConstants.FullPathDefaultText;
                                appInfo.Parameters = null;
                            }
                        }
                    }
                    i++;
                }
                foreach (ApplicationInfo appInfo in appInfoListToRemove)
                {
                    appInfoList.Remove(appInfo);
                }

            }
        }

        private static void FillMyRegisteredScreens()
        {
            _myRegisteredScreens = GetActualScreens();
        }

        public static string GetDisplayName(string fullPathScreen)
        {
            // The result is the matched text without its final character, so the pattern has to
            // match at least one character.
            Regex r = new Regex(GeneralConstants.PatternForGettingClearDisplayName);
            var DisplayName = r.Match(fullPathScreen);
            return DisplayName.Value.Substring(0, DisplayName.Value.Length - 1);
        }

        public static void UpdateScreenAppDataList(string screenID)
        {
            ScreenInfo screenInfo = GetScreenInfoByScreenID(screenID);
            ScreenAppData screenAppData = GetScreenAppData(screenID);
            // Only an existing ScreenAppData gets the fresh ScreenInfo; an unknown screen is left
            // without one, while an unknown screen ID throws in the lookup.
            if (screenAppData != null) screenAppData.ScreenInfo = screenInfo;
        }

        public static List<ApplicationInfo> InsertScreenAppDataList(string screenID)
        {
            ScreenAppData screenAppData = new ScreenAppData(GetScreenInfoByScreenID(screenID));
            // Each new list starts with the empty placeholder row that later inserts keep at the
            // end.
            screenAppData.ApplicationsData.Add(new ApplicationInfo());
            screenAppDataList.Add(screenAppData);
            return screenAppData.ApplicationsData;
        }

        public static void FillApplications()
        {
            // The application data is rebuilt from scratch, so earlier rows are discarded.
            screenAppDataList = new List<ScreenAppData>();
            foreach (ScreenInfo oScreenInfo in _screenInfoList)
            {

                if (!IsSplashFinished && Splash != null) 
                {
                    Splash.Tag = "Loading Screens ";
                    // The splash form is updated through Invoke so the step advances on its own UI
                    // thread.
                    Splash.Invoke(new Action(() =>
                    {
                        Splash.AdvanceStep(Splash.Tag.ToString());
                        
                    })); 
                }


                // Screens without an ID are skipped, and a screen with existing application data
                // is not loaded twice.
                if (oScreenInfo.ScreenID != null && GetApplicationsData(oScreenInfo.ScreenID, true) == null)
                    AddScreenApplications(oScreenInfo.ScreenID);
            }
        }

        public static bool IsOneScreenHasID()
        {
            // True as soon as any screen has an ID; an empty list gives false.
            bool bRes = false;
            foreach (ScreenInfo oScreenInfo in _screenInfoList)
                if (oScreenInfo.ScreenID != null)
                {
                    bRes = true;
                    break;
                }
            return bRes;
        }
       
        public static void AddScreenAppRunning(ref List<ApplicationInfo> appInfoList, string screenID)
        {
            Process process = null;
            if (processesData != null && appInfoList != null)
            {
                
                foreach (ProcessInfo proc in processesData)
                {
                    if (proc.ScreenID == screenID)
                    {
                        bool found = false;
                        foreach (ApplicationInfo appInfo in appInfoList)
                        {
                            // Computed per row; it stays false for rows that are already bound or
                            // were never saved.
                            bool bFoundFileName = false;                           
                            // Only saved apps (with an ID) not yet bound to a process can match
                            // by path and title. Other rows only match by PID, so a second
                            // instance with the same path and title becomes its own row.
                            if (appInfo.ID != null && appInfo.PID == null)
                                bFoundFileName = (proc.PName == appInfo.FullPath || proc.FullPath == appInfo.FullPath) && proc.PTitle == appInfo.Title;

                            // A process matches a row by PID or, for saved unbound rows, by path
                            // or name plus title.
                            if ((appInfo.PID != null && proc.PID == appInfo.PID) || bFoundFileName)
                            {
                                found = true;
                                if (appInfo.PID == null)
                                {
                                    // A first match binds the row to the process and copies its
                                    // title; already bound rows keep their title.
                                    appInfo.PID = proc.PID;
                                    appInfo.Title = proc.PTitle;
                                }
                                // Every matched row takes the current window handle, since it may
                                // change between refreshes.
                                appInfo.Hwnd = proc.WindowHandle;
                            }
                        }
                        if (!found)
                        {
                            try
                            {
                                // If the process can no longer be opened, the method returns, and
                                // the remaining processes are not added in this pass.
                                process = Process.GetProcessById(proc.PID);
                            }
                            catch
                            {
                                return;
                            }

                            try
                            {
                                // Unmatched processes become new unsaved rows with a 60-second
                                // duration, maximized and shown in the taskbar.
                                var newApplicationInfo = new ApplicationInfo
                                {
                                    FullPath = GetMainModuleFilepath(process.Id),
                                    ScreenID = proc.ScreenID,
                                    PID = proc.PID,
                                    PName = process.ProcessName,
                                    Title = process.MainWindowTitle,
                                    HideIconInTaskbar = false,
                                    TimeDuration = new TimeSpan(0, 0, 0, 60),
                                    WindowStateMaximized = true, 
                                    Hwnd = proc.WindowHandle
                                };

                                if (newApplicationInfo.IsChromeLauncher())
                                {
                                    FixChromeLauncherProcess(ref newApplicationInfo, proc.ScreenID);
                                }
                                // Inserting at Count - 1 keeps the placeholder last; with [a,
                                // placeholder], the new row goes to index 1.
                                if (appInfoList.Count == 0)
                                    appInfoList.Add(newApplicationInfo);
                                else
                                    appInfoList.Insert(appInfoList.Count - 1, newApplicationInfo);
                            }
                            catch (System.ComponentModel.Win32Exception e)
                            {
                                log.Error($"AddScreenAppRunning error. Trying to access {process.ProcessName}. Exception: {e.Message}.");
                            }
                        }
                    }
                }
            }
        }

        private static string GetMainModuleFilepath(int processId)
        {
            // Reads the executable path from WMI's Win32_Process rather than from the Process
            // object.
            using (var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE ProcessId = " + processId))
            using (var results = searcher.Get())
            {
                var mo = results.Cast<System.Management.ManagementObject>().FirstOrDefault();
                if (mo != null)
                {
                    return (string)mo["ExecutablePath"];
                }
            }
            // Null when WMI returns no row for the ID, for example after the process has exited.
            return null;
        }

        public static void AddScreenApplications(string screenID)
        {
            ScreenAppData screenAppData = new ScreenAppData(GetScreenInfoByScreenID(screenID));
            // The placeholder is added before loading, so saved rows fill the list ahead of the
            // running processes added next.
            screenAppData.ApplicationsData.Add(new ApplicationInfo());
            _unitOfWork.ApplicationsRepository.GetApplicationsByScreenID(ref screenAppData.ApplicationsData, screenAppData.ScreenInfo.ScreenID);
            // Running processes are matched against the saved rows just loaded, so saved apps bind
            // to their live processes first.
            AddScreenAppRunning(ref screenAppData.ApplicationsData, screenAppData.ScreenInfo.ScreenID);
            screenAppDataList.Add(screenAppData);
        }

        public static void RemoveApplicationFromDB(int appIndex, int screenIndex, ApplicationInfo appInfo)
        {
            ScreenInfo screenInfo = ScreenInfoList.ElementAt<ScreenInfo>(screenIndex);
            // appInfo.ID must be set, since .Value on a null ID throws before anything is deleted.
            _unitOfWork.ApplicationsRepository.DeleteApplicationFromDbByApplicationID(appInfo.ID.Value);

            if (appInfo.PID != null)
            {
                // A running app stays listed but becomes unsaved, so later refreshes treat it like
                // any other unsaved running process.
                appInfo.ID = null;
            }
            else
            {
                List<ApplicationInfo> appInfoList = GetApplicationsData(screenInfo.ScreenID, true);
                // appIndex must be the row's position in that screen's list.
                appInfoList.RemoveAt(appIndex);
            }
        }

        public static void RemoveListOfApplicationsFromDB(List<ApplicationInfo> appInfoList)
        {
            foreach (ApplicationInfo appInfo in appInfoList)
            {
                _unitOfWork.ApplicationsRepository.DeleteApplicationFromDbByApplicationID(appInfo.ID.Value);
                if (appInfo.PID != null)
                {
                    appInfo.ID = null;
                }
                else
                {
                    List<ApplicationInfo> screenAppInfoList = GetApplicationsData(appInfo.ScreenID, true);
                    foreach (ApplicationInfo screenAppInfo in screenAppInfoList)
                    {
                        // ID still holds the deleted value here, since it is only cleared in the
                        // running-process branch.
                        if (screenAppInfo.ID == appInfo.ID)
                        {
                            screenAppInfoList.Remove(screenAppInfo);
                            // The break stops the foreach right after the removal, which would
                            // otherwise throw on the next step.
                            break;
                        }
                    }
                }
            }
        }

        public static void RemoveApplicationByPid(int givenPID)
        {
            if (screenAppDataList != null)
                for (int i = 0; i < screenAppDataList.Count; i++)
                    for (int j = 0; j < screenAppDataList[i].ApplicationsData.Count; j++)
                    {
                        var app = screenAppDataList[i].ApplicationsData[j];
                        // An unsaved row with this PID is dropped; a saved one is kept and only
                        // unlinked from the process.
                        if (app.PID != null && app.PID == givenPID)
                            if (app.ID == null)
                                RemoveAppByScreenAndAppIndex(i, j);
                            else
                            {
                                app.PID = null;
                                app.Title = string.Empty;
                            }
                    }
        }

        private static void RemoveAppByScreenAndAppIndex(int screenIndex, int appIndex)
        {
            screenAppDataList[screenIndex].ApplicationsData.RemoveAt(appIndex);
        }

        #endregion methods
    }
}
