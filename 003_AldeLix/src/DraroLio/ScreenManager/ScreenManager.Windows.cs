/*
 * Moves a process's window onto a chosen monitor and keeps per-screen image-resolution data in
 * step with the screens the system reports. SendWindowToScreen resolves the target screen and
 * waits for the process to get a main window. It then places the window with SetWindowPos and
 * ShowWindowAsync, using a strategy picked by the process name. FixChromeProcess and
 * FixChromeLauncherProcess first settle which process and window handle an ApplicationInfo points
 * at; GetChromeWindowHandle records handles already handed out in the shared ClaimedChromeWindows
 * dictionary. getPageTitle fetches page titles and caches them in webTitlesCache, and the last
 * methods clamp, shrink and reset the ImageResolution fields of the shared ScreenInfoList.
 */
using Maw.Common.Domain.Models.MonitorModels;
using Maw.Common.Extensions;
using Maw.Domain.Core.Constants.Desktop;
using AldeLix.Constants;
using AldeLix.DraroLio.Data_management;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using DisplayDevInformation;
using Maw.Domain.Core.Constants;
using System.ComponentModel;


namespace AldeLix.DraroLio.ScreenManager
{
    public static partial class ScreenManager
    {
        /// <summary>
        /// Works best with WindowStateMaximized = true. Also, in case of usage of false, make sure 
        /// that current app was already found using GetApplicationsOnRunDictionary, otherwise it 
        /// won't show the window on a screen.
        /// </summary>
        public static void SendWindowToScreen(int pid, ScreenInfo scr, bool hideIconInTaskbar, bool WindowStateMaximized = true, IntPtr? windowHandle = null)
        {
            try
            {
                // A fresh Guid tags every "SPECIAL LOG" line of one call, so lines from calls
                // running at the same time can be told apart in the log.
                Guid sendWindowGuid = Guid.NewGuid();
                log.InfoFormat("SPECIAL LOG {0}: Screen Id is {1}. Screen Index is {2}. Screen name is '{3}'. Screen X = {4}. Screen Y = {5}.", sendWindowGuid, scr.ScreenID, scr.WindowsScreenIndex, scr.Name, scr.ScreenBounds.X, scr.ScreenBounds.Y);
                
                // WindowsScreenIndex can go stale when the set of monitors changes, or point past
                // the last screen. The device name is then used to find the screen again. If no
                // screen matches that name, the indexed screen is still used when there is one.
                var scrForWindow = scr.WindowsScreenIndex < Screen.AllScreens.Length ? Screen.AllScreens[scr.WindowsScreenIndex] : null;
                // The null-conditional makes a null scrForWindow (index past the last screen) also
                // trigger the name search. If neither lookup finds a screen, scrForWindow stays
                // null and the first Bounds access throws NullReferenceException, which the outer
                // catch logs.
                if (scrForWindow?.DeviceName != scr.WindowsName)
                {
                    var changedScreen = Screen.AllScreens.FirstOrDefault(x => x.DeviceName == scr.WindowsName);
                    if(changedScreen != null)
                    {
                        scrForWindow = changedScreen;
                    }
                }

                // Throws when pid is not among the running processes; that exception lands in the
                // outer catch, so the method only logs and returns.
                CheckProcessExist(pid);

                var proc = Process.GetProcessById(pid);

                log.InfoFormat("SPECIAL LOG {0}: Process is '{1}'. Process Id is {2}. Process.MainWindowHandle is {3}.", sendWindowGuid, proc.ProcessName, proc.Id, proc.MainWindowHandle);

                // ProcessName is compared exactly and case-sensitively, without the file
                // extension.
                bool isChromeProcess = proc.ProcessName == "chrome";
                bool isSelraRenProcess = proc.ProcessName == "SelraRen";
                // There is no timeout here: the thread polls every 100 ms until the process exits
                // or gets a main window. Refresh is needed because Process caches MainWindowHandle
                // after the first read.
                while (!proc.HasExited && proc.MainWindowHandle == IntPtr.Zero)
                {
                    log.Info("Chrome issue INFO: inside while and if for mawchrome.");
                    Thread.Sleep(100);
                    proc.Refresh();
                }

                log.InfoFormat("SPECIAL LOG {0}: After loop - Process.MainWindowHandle is {1}.", sendWindowGuid, proc.MainWindowHandle);
                // A caller-supplied windowHandle takes precedence over the process's main window.
                IntPtr handle = windowHandle.HasValue ? windowHandle.Value : proc.MainWindowHandle;
                log.InfoFormat("SPECIAL LOG {0}: Handle is {1}.", sendWindowGuid, handle);
                //-Synergy sets read-only properties after it has opened.
                if (!handle.Equals(IntPtr.Zero) || proc.ProcessName == "Synergy1000")
                {
                    if (proc.ProcessName == "Logicity Desktop")
                    {
                        Thread.Sleep(500);
                        var windows = GetOpenWindowsFromPID(proc.Id);
                        // Every window GetOpenWindowsFromPID returns for the pid gets the full
                        // screen bounds. The method then returns, so the restore, maximize and
                        // taskbar-icon steps below are not applied to this process.
                        foreach (var window in windows.Keys)
                            SetWindowPos(window, 0, scrForWindow.Bounds.X, scrForWindow.Bounds.Y, scrForWindow.Bounds.Width, scrForWindow.Bounds.Height, 0x0004 | 0x0040);
                        return;
                    }
                    if (isChromeProcess)
                        log.Info(string.Format("Sending CHROME to Screen '{0}': BEFORE Refresh,  MainWindowTitle is '{1}'.", scrForWindow.DeviceName, proc.MainWindowTitle));
                    // 9 is SW_RESTORE in Win32, so a minimized or maximized window is returned to
                    // normal before it is moved. ShowWindowAsync does not wait for the window to
                    // handle it.
                    ShowWindowAsync(handle, 9);
                    // The earlier wait loop already produced a main window, so this body normally
                    // runs once. It repeats only if the handle is zero again after Refresh. For
                    // isChromeProcess, handle is re-read on each pass unless windowHandle was
                    // supplied.
                    do
                    {
                        Thread.Sleep(100);
                        proc.Refresh();
                        if (isChromeProcess)
                        {
                            handle = windowHandle.HasValue ? windowHandle.Value : proc.MainWindowHandle;
                            log.Info(string.Format("Sending CHROME to Screen {0}: AFTER Refresh,  MainWindowTitle is '{1}'.", scrForWindow.DeviceName, proc.MainWindowTitle));
                        }
                        if (isSelraRenProcess)
                        {
                            var windows = GetOpenWindowsFromPID(proc.Id);
                            // A launcher window whose title starts with "SelraRen" means
                            // the launcher places its own window. The method returns without
                            // positioning or hiding the taskbar icon.
                            if (windows.Values.Any(v => v.StartsWith("SelraRen")))
                                return;
                        }
                    } while (!proc.HasExited && proc.MainWindowHandle == IntPtr.Zero);
                    // Waits up to 10 s for the process's message loop to go idle. WaitForInputIdle
                    // throws InvalidOperationException for a process with no GUI or one that has
                    // exited; the empty catch lets positioning go ahead anyway.
                    try
                    {
                        proc.WaitForInputIdle(10000);
                    }
                    catch
                    {
                    }
                    // Both process kinds are maximized whatever WindowStateMaximized says. The
                    // lock, with the 500 ms sleep inside it, makes concurrent calls for these
                    // processes place and maximize one window at a time, with a pause between
                    // them.
                    if (isChromeProcess || proc.ProcessName == "SelraRen")
                    {
                        lock (lockSelraRen)
                        {
                            SetWindowPos(handle, 0, scrForWindow.Bounds.X, scrForWindow.Bounds.Y, scrForWindow.Bounds.Width, scrForWindow.Bounds.Height, 0x0004 | 0x0040);
                            ShowWindowAsync(handle, DesktopConstants.SW_MAXIMIZE);
                            Thread.Sleep(500);
                        }
                    }
                    else
                        if (WindowStateMaximized || proc.ProcessName.ToLower().Contains("mawpowerpointlauncher"))
                    {
                        // Names containing the launcher literal reach this branch even when
                        // WindowStateMaximized is false.
                        log.InfoFormat("SPECIAL LOG {0}: Open maximized. Handle is {1}. Screen X = {2}. Screen Y = {3}.", sendWindowGuid, handle, scrForWindow.Bounds.X, scrForWindow.Bounds.Y);

                        // Polls for the player window by title suffix, up to 20 tries, each a 100
                        // ms sleep plus a WaitForInputIdle without timeout. After 20 tries a
                        // looser suffix search runs. If that also finds nothing, handle and
                        // MainWindowTitle are used.
                        if (proc.ProcessName.StartsWith("PotPlayerMini"))
                        {
                            try
                            {
                                KeyValuePair<IntPtr, string> necessaryWindow;
                                int counter = 0;
                                do
                                {
                                    Thread.Sleep(100);
                                    proc.WaitForInputIdle();
                                    necessaryWindow = GetOpenWindowsFromPID(proc.Id).FirstOrDefault(w => w.Value.EndsWith(" - PotPlayer") || w.Value.EndsWith(" Daum PotPlayer"));
                                    counter++;
                                }
                                while (necessaryWindow.Key == IntPtr.Zero && counter < 20);
                                if (counter == 20)
                                {
                                    log.WarnFormat("20 iterations for GetOpenWindowsFromPID loop. Trying to find main player window without param of the media file.");
                                    necessaryWindow = GetOpenWindowsFromPID(proc.Id).FirstOrDefault(w => w.Value.EndsWith("PotPlayer"));

                                    //-Support for old PotPlayer versions
                                    if (necessaryWindow.Key == IntPtr.Zero )
                                    {
                                        log.WarnFormat("Applying support for old pot player versions.");
                                        necessaryWindow = new KeyValuePair<IntPtr, string>(handle, proc.MainWindowTitle);
                                    }

                                }                                
                                // The found window is positioned here through windowHandle. The
                                // general SetWindowPos and maximize below still act on handle,
                                // which can be a different window.
                                windowHandle = necessaryWindow.Key;
                                SetWindowPos(windowHandle.Value, 0, scrForWindow.Bounds.X, scrForWindow.Bounds.Y, scrForWindow.Bounds.Width, scrForWindow.Bounds.Height, 0x0004 | 0x0040);
                            }
                            catch (Exception ex)
                            {
                                log.ErrorFormat("Cannot apply SetWindowPos on PotPlayer windows. Exception: {0}.", ex.Message);
                            }
                        }

                        log.ErrorFormat("SPECIAL LOG {0}: Open normal. Handle is {1}. Screen X = {2}. Screen Y = {3}.", sendWindowGuid, handle, scrForWindow.Bounds.X, scrForWindow.Bounds.Y);
                        // Only this branch checks SetWindowPos's result. On failure it logs the
                        // Win32 last-error code before maximizing anyway.
                        if (!SetWindowPos(handle, 0, scrForWindow.Bounds.X, scrForWindow.Bounds.Y, scrForWindow.Bounds.Width, scrForWindow.Bounds.Height, 0x0004 | 0x0040))
                        {
                            int win32Error = Marshal.GetLastWin32Error();
                            log.Error("The last Win32 Error was: " + win32Error.ToString());
                        }
                        ShowWindowAsync(handle, DesktopConstants.SW_MAXIMIZE);

                    }
                    else
                    {
                        log.ErrorFormat("SPECIAL LOG {0}: Open normal. Handle is {1}. Screen X = {2}. Screen Y = {3}.", sendWindowGuid, handle, scrForWindow.Bounds.X, scrForWindow.Bounds.Y);
                        // The mask here is 0x0045: it adds bit 0x0001, SWP_NOSIZE in Win32, to the
                        // 0x0044 used elsewhere. The window is therefore only moved to the
                        // screen's top-left corner and keeps its own size, and SW_SHOW shows it
                        // without maximizing.
                        SetWindowPos(handle, 0, scrForWindow.Bounds.X, scrForWindow.Bounds.Y, scrForWindow.Bounds.Width, scrForWindow.Bounds.Height, 0x0004 | 0x0045);
                        ShowWindowAsync(handle, DesktopConstants.SW_SHOW);
                    }

                    // Reached only after one of the three positioning branches; the early returns
                    // for the desktop app and the launcher never get here.
                    if (hideIconInTaskbar)
                        SetPersistenceMode(handle, true);
                }
                else log.Info("Condition !handle.Equals(IntPtr.Zero) in function SendWindowToScreen was false");
            }
            catch (Exception ex)
            {
                // Every failure inside the method ends here, including the throw from
                // CheckProcessExist and a null scrForWindow.
                log.ErrorFormat("Error caught in function SendWindowToScreen. {0}", ex);
            }
        }
        /// <summary>
        /// Copies seven fields of appInfo into the existing row object. When the row is the last in
        /// the list, a blank ApplicationInfo is appended, so the list keeps one empty row at its
        /// end. Example: with Count 3 and rowID 2, Count becomes 4. rowID must be below Count or
        /// the indexer throws.
        /// </summary>
        private static void UpdateApplications(int rowID, ApplicationInfo appInfo, List<ApplicationInfo> applicationsData)
        {
            applicationsData[rowID].FullPath = appInfo.FullPath;
            applicationsData[rowID].Parameters = appInfo.Parameters;
            applicationsData[rowID].PID = appInfo.PID;
            applicationsData[rowID].ID = appInfo.ID;
            applicationsData[rowID].PName = appInfo.PName;
            applicationsData[rowID].ScreenID = appInfo.ScreenID;
            applicationsData[rowID].Title = appInfo.Title;
            if (rowID == applicationsData.Count - 1)
            {
                applicationsData.Add(new ApplicationInfo());
            }
        }
        /// <summary>
        /// Scans a snapshot of all processes. A null pid leaves notRunning true, so the method
        /// throws with an empty id in the message.
        /// </summary>
        private static void CheckProcessExist(int? pid)
        {
            bool notRunning = true;
            Process[] processes = Process.GetProcesses();

            if (pid != null)
                for (int i = 0; i < processes.Length; i++)
                    if (processes[i].Id == pid)
                    {
                        notRunning = false;
                        break;
                    }
            if (notRunning)
                throw new NullReferenceException("Process " + pid + " is not running!");
        }
        /// <summary>
        /// Returns the WindowsScreen index that is included in the _screenInfoList. Note: It is not the same 
        /// index that is used by the Windows Screen array because it doesn't include the screens with status 
        /// different than 'Active'.
        /// </summary>
        public static int GetAllScreensIndexByScreenInfoListIndex(int infoListIndex)
        {
            // Throws ArgumentOutOfRangeException when infoListIndex is outside _screenInfoList.
            return _screenInfoList[infoListIndex].WindowsScreenIndex;
        }

        /// <summary>
        /// Returns the index of the WindowsScreen Array by provided ScreenId. Note: This is not the index of the ScreenInfoList or 
        /// any other logical screenIndex.
        /// 
        /// Checks are made in multiple points:
        /// 1. deviceName contains AllScreens.DeviceName and 13th char of deviceName is \
        /// 2. The first 13 chars of deviceName equal AllScreens.DeviceName
        /// </summary>
        private static int GetAllScreensIndexByScreenId(string screenID)
        {
            // Maps the screen id to its stored unique id, then to a device name whose first 13
            // characters the loop compares. A device name shorter than 13 characters makes the
            // Substring below throw, and nothing in this method catches it.
            string deviceName = IdentifyScreens.GetScreenNameByUniqueId(_unitOfWork.ScreensRepository.GetScreenUniqueIDByID(screenID));

            for (var i = 0; i < Screen.AllScreens.Length; i++)
            {
                var charIndex = 0;
                // This empty-bodied loop stops charIndex at the first space or NUL, so
                // allScreensDeviceName is the system device name cut there.
                for (; charIndex < Screen.AllScreens[i].DeviceName.Length && Screen.AllScreens[i].DeviceName[charIndex] != ' ' && Screen.AllScreens[i].DeviceName[charIndex] != '\0'; charIndex++) ;
                var allScreensDeviceName = Screen.AllScreens[i].DeviceName.Substring(0, charIndex);
                log.InfoFormat("GetAllScreensIndexByScreenId({0}) allScreensDeviceName: {1} deviceName: {2}", screenID, allScreensDeviceName, deviceName);
                var deviceNamePrefix = deviceName.Substring(0, 13);
                log.InfoFormat("allScreensDeviceName: {0} deviceName: {1}", allScreensDeviceName, deviceName);
                // Example: deviceName "\\.\DISPLAY10\Monitor0" against screen "\\.\DISPLAY1"
                // contains it, but char 12 is '0' and the 13-char prefix "\\.\DISPLAY10" differs,
                // so that screen is rejected. Against screen "\\.\DISPLAY10", the prefix test
                // matches. For "\\.\DISPLAY1\Monitor0", char 12 is '\', so the contains test
                // matches DISPLAY1.
                if ((deviceName.Contains(allScreensDeviceName) && deviceName[12] == '\\') || deviceNamePrefix == allScreensDeviceName)
                {
                    log.InfoFormat("GetAllScreensIndexByScreenId(screenID = {0}) : WindowsScreenIndex = {1}", screenID, i);
                    return i;
                }
            }
            log.FatalFormat("GetAllScreensIndexByScreenId: Cannot find WindowsScreenIndex for screenID: {0} returning {1}", screenID, -1);
            // -1 means no screen matched; callers must check for it before indexing
            // Screen.AllScreens.
            return -1;
        }

        /// <summary>
        /// Looks at each process named "SelraRen" for a window whose title contains screenId. When
        /// one is found, currentApplicationInfo's proc, PID, PName and Hwnd are pointed at it. A
        /// null argument is only logged.
        /// </summary>
        public static void FixChromeLauncherProcess(ref ApplicationInfo currentApplicationInfo, string screenId)
        {
            log.Info("FixChromeLauncherProcess called for screen: " + screenId);
            if (currentApplicationInfo == null)
            {
                log.Info("Application info for screen " + screenId + " is null.");
                return;
            }
            try
            {
                int loopCounter = 0;
                var necessaryWindow = new KeyValuePair<IntPtr, string>();
                // Runs up to MaxLoopCountForFixChromeProcess passes with no pause between them. A
                // match breaks out of the foreach and also meets the while condition, which ends
                // the search.
                while (necessaryWindow.Value == null || necessaryWindow.Key == IntPtr.Zero)
                {
                    if (loopCounter >= DesktopConstants.MaxLoopCountForFixChromeProcess)
                        break;
                    loopCounter++;
                    var allWindowsConcatenated = new Dictionary<IntPtr, string>();
                    try
                    {
                        var processes = Process.GetProcessesByName("SelraRen");
                        foreach (var process in processes)
                        {
                            // The dictionary is replaced for each process, so the log after each
                            // pass lists only the last process scanned.
                            allWindowsConcatenated = GetOpenWindowsFromPID(process.Id);
                            necessaryWindow = allWindowsConcatenated.FirstOrDefault(window => window.Value.Contains(screenId));
                            if (necessaryWindow.Value != null)
                            {
                                currentApplicationInfo.proc = process;
                                currentApplicationInfo.PID = process.Id;
                                currentApplicationInfo.PName = process.ProcessName;
                                break;
                            }
                        }
                    }
                    catch (Win32Exception ex)
                    {
                        log.Error(string.Format("Chrome Launcher issue Error: Win32Exception. loopCounter: {0}, and Access is denied", loopCounter));
                        log.Error("Error: " + ex.Message);
                    }
                    log.Info("Chrome Launcher issue INFO: process windows: " + string.Join(",", allWindowsConcatenated.Values));
                }
                log.Info(string.Format("Sum loop counter when fix MCl process: {0}", loopCounter));
                log.Info(string.Format("necessaryWindow.Key - necessaryWindow.Value: {0} - {1}", necessaryWindow.Key, necessaryWindow.Value));
                log.Info("currentApplicationInfo.PName: " + currentApplicationInfo.PName);
                log.Info(string.Format("currentApplicationInfo.proc: {0}", currentApplicationInfo.proc));
                // With no match, necessaryWindow is still the default pair, so Hwnd becomes
                // IntPtr.Zero while proc, PID and PName keep their earlier values.
                currentApplicationInfo.Hwnd = necessaryWindow.Key;
            }
            catch (Exception ex)
            {
                log.Error("FixChromeLauncherProcess", ex);
            }
        }
        public static string getPageTitle(string url, bool secured = true)
        {
            //optimization for url parsing
            if (webTitlesCache.ContainsKey(url))
            {
                return webTitlesCache[url];
            }
            string title = string.Empty;
            string processedUrl = null;
            try
            {
                // The scheme test ignores case. Anything starting with "http" (so also "https") or
                // "file" is used unchanged, and then the http retry repeats the same request.
                if (!url.ToLower().StartsWith("http") && !url.ToLower().StartsWith("file"))
                {
                    processedUrl = string.Format("http{0}://{1}", (secured ? "s" : string.Empty), url);
                }
                else
                {
                    processedUrl = url;
                }
                var req = WebRequest.Create(processedUrl) as HttpWebRequest;
                var resp = req.GetResponse() as HttpWebResponse;

                using (var s = resp.GetResponseStream())
                {
                    Regex regex = new Regex("<title [^>]*?>\\s*(.+?)\\s*</title>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                    Regex regex2 = new Regex("<title>\\s*(.+?)\\s*</title>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

                    // Reads the body in chunks of up to 8092 bytes and appends each decoded chunk
                    // to str, so a title near the top is found without downloading the whole page.
                    int len = 8092;
                    byte[] bytes = new byte[len];

                    string str = "";

                    int n = 0;
                    while ((n = s.Read(bytes, 0, len)) > 0)
                    {
                        //-Convert the downloaded pack to string and append to previous downloaded pack.
                        str += Encoding.UTF8.GetString(bytes, 0, n);
                        //-Try to find <title> from the unioned str.
                        Match match = regex.Match(str);
                        // Both regexes rerun over the whole accumulated text after each chunk. The
                        // first one handles a title tag with attributes, the second the bare tag.
                        // Reading stops at a match, at "</head>", or at end of stream; with no
                        // match, title stays empty.
                        Match match2 = regex2.Match(str);
                        //-If found, stop.
                        if (match.Success)
                        {
                            title = match.Groups[1].Value;
                            break;
                        }
                        if (match2.Success)
                        {
                            title = match2.Groups[1].Value;
                            break;
                        }
                        //-Stop conditions.
                        if (str.Contains("</head>"))
                            break;
                    }
                }

            }
            catch (Exception)
            {
                // Any exception during the secured attempt retries once with secured false; a
                // failure on that retry returns the empty title.
                if (secured)
                    return getPageTitle(url, false);
                else return title;
            }

            //optimization for url parsing
            webTitlesCache[url] = title;
            return title;
        }

        /// <summary>
        /// Picks one window of myapp's chrome process that no other screen has claimed yet, and
        /// records the claim in ClaimedChromeWindows. If every candidate is already
        /// claimed, or there are none, IntPtr.Zero is returned and recorded.
        /// </summary>
        private static IntPtr GetChromeWindowHandle(ApplicationInfo myapp, string screenId, Dictionary<IntPtr, string> windows, out string titleFromWebRet)
        {
            string titleFromWeb = null;
            titleFromWebRet = null;
            var windowHandle = new IntPtr();
            if (myapp != null && myapp.proc != null)
            {
                var prc = Process.GetProcessById(myapp.proc.Id);
                // The Process is fetched anew by id, so MainWindowTitle is current. GetProcessById
                // throws if the process has exited, and FixChromeProcess's catch logs that.
                titleFromWeb = prc.MainWindowTitle;//-In chrome title of the window should be changed to equal title of the page.

                // The out value is set only when titleFromWeb is null or empty; otherwise it stays
                // null.
                if (string.IsNullOrEmpty(titleFromWeb))
                    titleFromWebRet = titleFromWeb;

                IEnumerable<IntPtr> kvps;
                // With an empty or untitled main-window title, every window except the
                // restore-pages one is a candidate. Otherwise only windows whose title equals the
                // main-window title exactly qualify.
                if (string.IsNullOrEmpty(titleFromWeb) || titleFromWeb.Contains(GeneralConstants.UntitledWindowTitle))
                {
                    kvps = windows.Keys.Where(h => windows[h] != GeneralConstants.RestorePagesWindowTitle).ToList();
                }
                else
                {
                    kvps = windows.Keys.Where(h => windows[h] == titleFromWeb);
                }
                // The claims are dropped when the first claim's title does not contain the current
                // title, or when none of the claimed handles is in this window list. Claims
                // therefore build up only across calls for the same title and the same windows.
                // Example: two screens opening the same page get the first and the second matching
                // handle, and a later call for a different page starts again from the first.
                if (ClaimedChromeWindows.Any())
                {
                    bool titleNotFitsAlreadyUsedTitle = !ClaimedChromeWindows.FirstOrDefault().Value.Contains(titleFromWeb);
                    bool windowsHaveNoIntersecWithAlreadyUsedWindows = !ClaimedChromeWindows.Keys.Intersect(windows.Keys).Any();
                    if (titleNotFitsAlreadyUsedTitle || windowsHaveNoIntersecWithAlreadyUsedWindows)
                        ClaimedChromeWindows = new Dictionary<IntPtr, string>();
                }
                // Takes the first candidate not claimed yet, or IntPtr.Zero when none is left. The
                // exact-title query is lazy and is evaluated here, against the current claims.
                windowHandle = kvps.FirstOrDefault(h => !ClaimedChromeWindows.Keys.Contains(h));
                ClaimedChromeWindows[windowHandle] = titleFromWeb;
            }
            return windowHandle;
        }

        /// <summary>
        /// Changes ApplicationInfo.proc and ApplicationInfo.Hwnd in case of chrome tabs (when there are several).
        /// This happens because, when only chrome is started, it requires time and in the meanwhile window handles
        /// change and at last EnumWindows (GetOpenWindowsFromPID) returns just list with the last window. After start when 
        /// FixChromeProcess is called it gets right process, but the right window handle is not known.
        /// </summary>
        public static void FixChromeProcess(ref ApplicationInfo myapp, string screenId = null, int iterationCnt = 0, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            try
            {
                // iterationCnt counts recursive retries. Calls 0 to 5 do the work, and the next
                // call only logs, clears LockChromeOperations and returns, so at most seven calls
                // run.
                if (iterationCnt > 5)
                {
                    log.ErrorFormat("FixChromeProcess iteration > 5. Exiting. Caller is {0}.", caller);
                    LockChromeOperations = false;
                    return;//-If we fail 5 times to fix chrome ApplicationInfo, we are FUCKED UP completely. Return it to original state and let it rot instead of crash.
                }
                Thread.Sleep(100);
                Process prc = myapp.proc;
                if (myapp.proc.HasExited)
                {
                    log.WarnFormat("Chrome exited after execution (current iteration of FixChromeProcess is {0}). Checking if new process has been created. Caller is {1}.", iterationCnt, caller);
                    // When the launched process has already exited, the newest process named
                    // "chrome" that shows a window title is used instead. Reading StartTime can
                    // throw Win32Exception for a process the caller may not access, and the outer
                    // catch logs it.
                    prc = Process.GetProcessesByName("chrome").Where(pr => !string.IsNullOrEmpty(pr.MainWindowTitle)).OrderByDescending(pr => pr.StartTime).FirstOrDefault();
                    if (prc == null)
                    {
                        log.ErrorFormat("Cannot locate new chrome process, after process exit immediately after execution. Current iteration of FixChromeProcess is {0}. Making Recursive call. Caller is {1}.", iterationCnt, caller);
                        FixChromeProcess(ref myapp, screenId, iterationCnt + 1, caller);
                        return;
                    }
                    myapp.proc = prc;
                    myapp.PID = prc.Id;
                }
                // If the process had not exited, prc and myapp.proc are the same object; after the
                // swap above, both refer to the new process.
                var windows = GetOpenWindowsFromPID(myapp.proc.Id);
                // Polls with Refresh and no sleep until the process has windows. An exit during
                // the wait restarts the method with the next iteration count.
                while (!windows.Any())
                {
                    if (myapp.proc.HasExited)
                    {
                        log.InfoFormat("FixChromeProcess (current iteration is {0}): Chrome exited after getting open windows. Making Recursive call. Caller is {1}.", iterationCnt, caller);
                        FixChromeProcess(ref myapp, screenId, iterationCnt + 1, caller);
                        return;
                    }
                    myapp.proc.Refresh();
                    windows = GetOpenWindowsFromPID(myapp.proc.Id);
                }
                // Polls every 100 ms, with no limit, until no window carries the untitled title.
                while (windows.Values.Contains(GeneralConstants.UntitledWindowTitle))
                {
                    //-Hack to get title (still need to find a way to trigger window title update event).
                    Thread.Sleep(100);
                    windows = GetOpenWindowsFromPID(myapp.proc.Id);
                }
                string titleFromWeb;
                IntPtr windowHandle = GetChromeWindowHandle(myapp, screenId, windows, out titleFromWeb);
                // On a claimed handle, both Hwnd and Title are taken from it. The fallback sets
                // only Hwnd: the main window if it is in the list, otherwise the first window in
                // the dictionary.
                if (windowHandle != IntPtr.Zero)
                {
                    //-Update myapp. replacing information from MainWindowHandle.
                    myapp.Title = windows[windowHandle];
                    myapp.Hwnd = windowHandle;
                }
                else
                {
                    var alternativeHandle = IntPtr.Zero;
                    if (windows.Keys.Contains(prc.MainWindowHandle))
                    {
                        alternativeHandle = prc.MainWindowHandle;
                    }
                    else
                    {
                        // windows is non-empty here because of the wait loop above, so First()
                        // cannot throw.
                        alternativeHandle = windows.First().Key;
                        log.ErrorFormat("FixChromeProcess (current iteration is {0}): Cannot locate MainWindowHandle ({1}) in windows list. Taking the first handle from the list: {2}. MainWindowHandle title is {3}. Parameters are {4}. titleFromWeb is {5}. Caller is {6}.", iterationCnt, prc.MainWindowHandle, alternativeHandle, prc.MainWindowTitle, myapp.Parameters, titleFromWeb, caller);
                    }
                    myapp.Hwnd = alternativeHandle;
                }
            }
            catch (Exception ex)
            {
                log.Error("FixChromeProcess", ex);
            }
        }

        public static void ChangeScreenImageResolution(UpdateMonitorImageResolution updateMonitorImageResolution, bool isToDecreaseResolutionForScreensExceptFullScreen = true)
        {
            ScreenInfo myScreenInfo;
            // SingleOrDefault throws InvalidOperationException when two entries share the id. The
            // catch rebuilds _screenInfoList with DistinctBy on ScreenID and looks the screen up
            // again.
            try
            {
                myScreenInfo = ScreenInfoList.SingleOrDefault(screen => screen.ScreenID == updateMonitorImageResolution.ScreenId);
            }
            catch (Exception ex)
            {
                log.ErrorFormat(ex.Message);

                //remove duplicate screen entries
                _screenInfoList = ScreenInfoList.DistinctBy(screen => screen.ScreenID).ToList();
                myScreenInfo = ScreenInfoList.SingleOrDefault(screen => screen.ScreenID == updateMonitorImageResolution.ScreenId);
            }
            if (myScreenInfo != null)
            {
                log.Info(string.Format("Current screen resolution: ({0}", myScreenInfo.ImageResolutionWidth) + string.Format(":{0})", myScreenInfo.ImageResolutionHeight));
                log.Info(string.Format("New screen resolution: ({0}", updateMonitorImageResolution.ImageResolutionWidth) + string.Format(":{0})", updateMonitorImageResolution.ImageResolutionHeight));
                log.Info(string.Format("Screen bounds: ({0}", myScreenInfo.ScreenBounds.Width) + string.Format(":{0})", myScreenInfo.ScreenBounds.Height));
                log.Info(string.Format("Working area: ({0}", myScreenInfo.ScreenWorkingArea.Width) + string.Format(":{0})", myScreenInfo.ScreenWorkingArea.Height));
                // Each side is clamped to one pixel below the screen bounds. Example: bounds
                // 1920x1080 and a request of 2000x900 give height 900 and width 1919. A request
                // equal to the bounds is also reduced by one.
                if (updateMonitorImageResolution.ImageResolutionHeight < myScreenInfo.ScreenBounds.Height)
                {
                    myScreenInfo.ImageResolutionHeight = updateMonitorImageResolution.ImageResolutionHeight;
                }
                else
                {
                    myScreenInfo.ImageResolutionHeight = myScreenInfo.ScreenBounds.Height - 1;
                }
                if (updateMonitorImageResolution.ImageResolutionWidth < myScreenInfo.ScreenBounds.Width)
                {
                    myScreenInfo.ImageResolutionWidth = updateMonitorImageResolution.ImageResolutionWidth;
                }
                else
                {
                    myScreenInfo.ImageResolutionWidth = myScreenInfo.ScreenBounds.Width - 1;
                }
                log.Info(string.Format("Current screen resolution after changes: ({0}", myScreenInfo.ImageResolutionWidth) + string.Format(":{0})", myScreenInfo.ImageResolutionHeight));
                if (isToDecreaseResolutionForScreensExceptFullScreen)
                {
                    // Every other screen is then set to 110x70.
                    DecreaseResolutionForScreensExceptFullScreen(updateMonitorImageResolution.ScreenId);
                }
            }
            else
            {
                log.ErrorFormat("Failed to find monitor with id {0} when updating resolution.", updateMonitorImageResolution.ScreenId);
            }
        }

        /// <summary>
        /// This method is used only when full screen resolution is changed to make others screens resolution smaller.
        /// </summary>
        private static void DecreaseResolutionForScreensExceptFullScreen(string fullScreenId)
        {
            // Each screen whose id differs from fullScreenId gets width 110 and height 70. An id
            // that matches no screen shrinks all of them.
            ScreenInfoList.Where(screen => screen.ScreenID != fullScreenId).ToList().ForEach(
                screen =>
                {
                    screen.ImageResolutionHeight = 70;
                    screen.ImageResolutionWidth = 110;
                });
        }

        /// <summary>
        /// Resets the image resolution for the given screens.
        /// </summary>
        public static void ResetScreensImageResolution(IEnumerable<string> screenIds)
        {
            // Screens not listed keep their values, and ids without a matching screen are ignored.
            // screenIds is searched once for each screen.
            foreach (var screen in ScreenInfoList.Where(screen => screenIds.Contains(screen.ScreenID)))
            {
                screen.ImageResolutionWidth = 220;
                screen.ImageResolutionHeight = 140;
            }
        }

        /// <summary>
        /// This method decreases the image resolution of the screen with the largest resolution,
        /// to make sure the zoom out happens in all cases
        /// </summary>
        public static void DecreaseResolutionOfTheFullScreen()
        {
            // The screen is chosen by height times width, and ties go to the first in list order.
            // Max throws InvalidOperationException on an empty list. Example: a largest screen at
            // 440x280 becomes 220x140; no lower bound is applied, so 220x140 would become 0x0.
            var currMaxResolution = ScreenInfoList.Max(screen => screen.ImageResolutionHeight * screen.ImageResolutionWidth);
            var fullScreen = ScreenInfoList.FirstOrDefault(screen => screen.ImageResolutionHeight * screen.ImageResolutionWidth == currMaxResolution);
            if (fullScreen != null)
            {
                fullScreen.ImageResolutionHeight -= 140;
                fullScreen.ImageResolutionWidth -= 220;
            }
        }
    }
}
