/*
 * Plays content on one screen: it keeps an ordered list of ApplicationInfo entries and runs a
 * background thread that either keeps one app on the screen or rotates through the list by each
 * entry's TimeDuration. Each step launches the process (or, when the screen is not automatic,
 * takes over a running one) and retries until its window reports this screen's working area, then
 * closes the previous app. A one-second timer fires Start and Stop schedule triggers, and a stack
 * holds interrupted schedules so they can resume. The playback thread and the public methods share
 * app, firstapp, currentAppId, lastAppStartedSnapshot and IsContentRunning without a lock. Start
 * must find nothing running. Stop clears this state through ResetValuesAfterStop.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using log4net;
using AldeLix.DraroLio.Data_management;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.Util;
using AldeLix.DraroLio.Util.Enums;
using AldeLix.DraroLio.ScreenManager;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Configuration;
using System.Windows.Forms;
using Maw.Domain.Core.Constants.Desktop;
using System.Drawing;
using AldeLix.DraroLio.Content_manager.ScheduleFactory;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Exceptions;
using Maw.Domain.Core.Enumerations;
using AldeLix.Services.UIworkers;
using AldeLix.DraroLio.HttpManagement;
using AldeLix.Services.Singletones;

namespace AldeLix.DraroLio.Content_manager
{
    public class ContentManager
    {
        /// <summary>
        /// One static unit of work shared by every ContentManager, so the screens all read and
        /// write schedules through the same SchedulesRepository.
        /// </summary>
        private static readonly UnitOfWork _unitOfWork = new UnitOfWork();
        /// <summary>
        /// ID of the entry GetNextApp last handed out. Null means none yet, so the next GetNextApp
        /// call returns entry 0. setAppByIndex rewrites it to move playback, and
        /// ResetValuesAfterStop clears it.
        /// </summary>
        private int? currentAppId;
        /// <summary>
        /// Start of the current app's slot. StartApp and GetNextApp set it, and setAppByIndex
        /// backdates it. When it is null, TimeLeft returns zero and PercentProgress returns 100.
        /// </summary>
        private DateTime? lastAppStartedSnapshot;

        private static readonly ILog log = LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Comma-separated setting, trimmed per entry and empty when the key is missing.
        /// make_sure_app_on_screen tests entry.Contains(lowercased process name), so an entry
        /// "iexplore.exe" matches process "IEXPLORE".
        /// </summary>
        private readonly List<string> AppsNeedingSync = string.IsNullOrEmpty(ConfigurationManager.AppSettings["AppsNeedingSync"])
                ? new List<string>()
                : ConfigurationManager.AppSettings["AppsNeedingSync"].Split(',').Select(s => s.Trim()).ToList();

        /// <summary>
        /// Same parsing as AppsNeedingSync. A matching process gets an extra 1000 ms pause after
        /// being placed, in automatic mode only.
        /// </summary>
        private readonly List<string> AppsNeeding1SecDelay = string.IsNullOrEmpty(ConfigurationManager.AppSettings["AppsNeeding1SecDelay"])
                ? new List<string>()
                : ConfigurationManager.AppSettings["AppsNeeding1SecDelay"].Split(',').Select(s => s.Trim()).ToList();

        /// <summary>
        /// Matched by exact equality against the lowercased PName, so an entry with capitals never
        /// matches. Listed apps get a single placement pass per make_sure_app_on_screen call
        /// instead of five.
        /// </summary>
        private readonly List<string> AppsWithScreenWorkingAreaIgnore = new List<string>(string.IsNullOrEmpty(ConfigurationManager.AppSettings["AppsWithScreenWorkingAreaIgnore"])
            ? new List<string>()
            : ConfigurationManager.AppSettings["AppsWithScreenWorkingAreaIgnore"].Split(',').Select(s => s.Trim()).ToList());

        /// <summary>
        /// The playback thread. Start refuses to run while it is alive. Stop joins it, aborts it if
        /// needed, and then sets it to null.
        /// </summary>
        private Thread threadRef;
        /// <summary>
        /// The app currently on screen. It is passed by ref so the start and fix helpers can
        /// replace its process, PID and window handle.
        /// </summary>
        private ApplicationInfo app;
        protected List<ApplicationInfo> Applications;
        /// <summary>
        /// The first app the playback loop picked, or the single app. In playlist mode Start blocks
        /// until this or app is set, and restartAppIfNeeded does nothing while it is null.
        /// </summary>
        private ApplicationInfo firstapp;
        protected ScreenInfo screen;
        /// <summary>
        /// This lock and the Excel lock are static, so PowerPoint launcher and Excel starts are
        /// serialized across all screens. The instance locks below serialize only the starts of
        /// this screen's manager.
        /// </summary>
        private static readonly object _lockMawPptStart = new object();
        private static readonly object _lockExcelStart = new object();
        private object _lockVLCobject = new object();
        private object _lockMAWChromeStart = new object();
        private object _startAndMoveToScreen = new object();
        private object _againstChromeStucking = new object();
        private object _lockRealVNCStart = new object();
        /// <summary>
        /// IDs removed while they were on screen. GetNextApp deletes them from Applications at the
        /// next switch, so the running entry is not pulled out from under the loop.
        /// </summary>
        private List<int> procrastinatedDeleting = new List<int>();
        /// <summary>
        /// Set by Stop. It makes the next Start close the app left from the previous run before
        /// launching anything.
        /// </summary>
        private bool kill_app_on_start;
        private Playlist currentPlaylist;
        /// <summary>
        /// True while Stop runs. StartContent spins on it so it does not start content halfway
        /// through a stop.
        /// </summary>
        private bool _isThreadInStopMethod;
        private ScreenContentMode _contentMode;
        private Schedule currentSchedule;
        private readonly System.Timers.Timer CalendarTimer = new System.Timers.Timer();
        /// <summary>
        /// Schedules paused because another schedule started. onStopScheduledPlaylist pops them in
        /// last-in, first-out order to resume one.
        /// </summary>
        private Stack<Schedule> InterruptedSchedulesStack = new Stack<Schedule>();
        /// <summary>
        /// Pending Start and Stop triggers. The timer handler and SynchSchedulesWithLocalData both
        /// touch this list only under _lockScheduleTriggers.
        /// </summary>
        List<ScheduleTrigger> ScheduleTriggers = new List<ScheduleTrigger>();
        private readonly object _lockScheduleTriggers = new object();

        public ContentManager(ScreenInfo screen)
        {
            // Only the field setup is guarded. A failure is logged, shown in the tray and
            // reported, and construction still goes on to load triggers and start the timer.
            try
            {
                IsAutomatic = screen.AutomaticMode;
                this.screen = screen;
                Applications = new List<ApplicationInfo>();
            }
            catch (Exception ex)
            {
                log.Error(ex);
                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.Error, TrayIconNotificationConstants.CannotInitializeScheduler + ex.Message, 5, ToolTipIcon.Error);
                ServerInteractionProvider.ReportErrorAsync(string.Format(ReportErrorMessages.CannotInitializeScheduler, ex.Message), screen, errorType: ErrorType.Desktop);
            }
            // Triggers are loaded before the timer is enabled, so the first tick already sees
            // them. The timer raises Elapsed every 1000 ms on a pool thread, independent of the
            // playback thread.
            SynchSchedulesWithLocalData();
            CalendarTimer.Interval = 1000;
            CalendarTimer.Elapsed += CalendarTimer_Elapsed;
            CalendarTimer.Enabled = true;
        }

        public Playlist Playlist => currentPlaylist;

        /// <summary>
        /// Only stores the playlist. Nothing is started, and IsRepeated on it steers the single-app
        /// loop.
        /// </summary>
        public void SetAndConfigurePlaylist(Playlist pl)
        {
            currentPlaylist = pl;
        }

        public bool IsContentRunning { get; protected set; }

        /// <summary>
        /// Overwritten from screen.AutomaticMode on every Start. When false, apps are expected to
        /// be running already and are only placed and focused.
        /// </summary>
        public bool IsAutomatic { get; set; }

        /// <summary>
        /// Win32 TerminateProcess ends the process at once, with the given exit code, without
        /// letting it close its windows. It is the fallback for apps that have no softer close path
        /// here.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        [DllImport("USER32.DLL")]
        private static extern bool EnumWindows
        (
            EnumWindowsProc enumFunc,
            int lParam
        );

        private delegate bool EnumWindowsProc(IntPtr hWnd, int lParam);

        [DllImport("USER32.DLL")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("USER32.DLL")]
        private static extern IntPtr GetShellWindow();

        [DllImport("USER32.DLL")]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Entries with no process attached are skipped, so a PID whose entry has not been launched
        /// yet returns false.
        /// </summary>
        public bool ContainsProc(int procID)
        {
            return Applications.Any(a => a.proc != null && a.proc.Id == procID);
        }

        /// <summary>
        /// Thread body for single-app content. Each outer pass starts the app, waits, and
        /// terminates it. The outer loop repeats only while the playlist is repeated and content is
        /// running.
        /// </summary>
        private void StartPlayingSingleApplication(bool startOpt = false)
        {
            try
            {
                do
                {
                    StartAndMoveToScreen(ref app, startOpt);
                    // For Chrome, Hwnd becomes the first window of the process that BelongToScreen
                    // matches to this screen. If there is none, FirstOrDefault yields IntPtr.Zero,
                    // which TerminateApp treats as no handle.
                    if (app.IsChrome())
                    {
                        if (app.proc != null)
                        {
                            var firstWindow = ScreenManager.ScreenManager.GetOpenWindowsFromPID(app.proc.Id).Keys.FirstOrDefault(h => ScreenManager.ScreenManager.BelongToScreen(app.proc.Id, screen.ScreenID, h));
                            app.Hwnd = firstWindow;
                        }

                    }

                    // Parsed as ((elapsed < duration && repeated) || !repeated) && running &&
                    // playlist set. A non-repeated app stays until Stop. A repeated app with a
                    // 10-minute duration is terminated and relaunched every 10 minutes.
                    while ((((DateTime.Now - lastAppStartedSnapshot) < app.TimeDuration) && currentPlaylist.IsRepeated || !currentPlaylist.IsRepeated) && IsContentRunning && currentPlaylist != null)
                    {
                        Thread.Sleep(100);
                        if (app.IsAppWatchdogEnabled)
                            restartAppIfNeeded();
                    }
                    // A failed termination is only logged, so the repeat loop still relaunches.
                    try
                    {
                        TerminateApp(ref app);
                    }
                    catch (Exception e)
                    {
                        log.Error("terminateApp error: " + e.Message);
                    }
                } while ((currentPlaylist != null) && (currentPlaylist.IsRepeated && IsContentRunning));
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception external)
            {
                // Any other failure marks content stopped, tells the user and the server, and
                // calls Stop from this same thread. Stop does not join it because threadRef is the
                // current thread.
                log.ErrorFormat("exception in Scheduler , {0}. Trace: {1}", external.Message, external.StackTrace);
                IsContentRunning = false;
                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.UnexpectedError, external.Message + Environment.NewLine + TrayIconNotificationConstants.PlaylistWillStop, 5, ToolTipIcon.Error);
                ServerInteractionProvider.ReportErrorAsync(string.Format(ReportErrorMessages.StartingSingleAppPlaylist, external.Message), screen, external, ErrorType.Desktop);
                Stop();
            }
        }

        /// <summary>
        /// Writes the next URL for the Chrome launcher to a per-screen file named after ScreenID,
        /// under CommonApplicationData and the two constant folder names. The folder is created
        /// when missing.
        /// </summary>
        private void WriteUrlForNextSelraRenApplication(ApplicationInfo nextApplicationInfo)
        {
            try
            {
                log.Info("Starting to write url for next app");
                var folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DesktopConstants.GreenwareFolderName, DesktopConstants.ChromeLauncherFilesFolderName);
                // Surrounding double quotes are trimmed, so a Parameters value of "abc" in quotes
                // is written as abc.
                string url = nextApplicationInfo.Parameters.Trim('"');
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                var filePath = Path.Combine(folderPath, nextApplicationInfo.ScreenID);
                // A new file gets the URL with no line ending and returns before the success log.
                // An existing file is overwritten with WriteLine, which adds a line ending.
                if (!File.Exists(filePath))
                {
                    File.WriteAllText(filePath, url);
                    return;
                }
                else
                {
                    using (var writer = new StreamWriter(filePath, append: false))
                    {
                        writer.WriteLine(url);
                        writer.Close();
                    }
                }
                log.Info("Data written to file: " + filePath);
            }
            catch (Exception e)
            {

                // Errors are only logged. The launcher then keeps whatever URL the file held
                // before.
                log.Error(e.Message);
            }
        }

        /// <summary>
        /// Thread body for playlists. Each outer pass waits, polling about once a second, until
        /// GetNextApp hands out a due entry. It then switches the screen to that entry and records
        /// it in app.
        /// </summary>
        private void StartPlayingPlaylist(bool startOpt = false)
        {
            try
            {
                ApplicationInfo nextApplicationInfo;
                var restartAnyway = false;
                while (IsContentRunning)
                {
                    nextApplicationInfo = null;
                    // restartAnyway reaches only the first poll after it was set, where the
                    // watchdog reshows or relaunches the current app. It is then cleared.
                    while (!IsTimeoutOrNextAppReady(ref nextApplicationInfo, restartAnyway)) //wait  
                    {
                        restartAnyway = false;
                        Thread.Sleep(1000);
                    }
                    restartAnyway = false;
                    // Null here means the wait ended because IsContentRunning went false, so the
                    // outer while exits.
                    if (nextApplicationInfo != null)
                    {
                        if (firstapp == null)
                        {
                            this.firstapp = nextApplicationInfo;
                        }
                        if (IsAutomatic)
                        {
                            // A resend is the same entry again, or a different entry with the same
                            // executable path. For example, a two-entry rotation of one browser
                            // gets a resend at every switch.
                            bool resend = app != null && (app.ID == nextApplicationInfo.ID || app.FullPath == nextApplicationInfo.FullPath);
                            if (resend)
                            {
                                // A Chrome launcher is not restarted. Its process is fixed up and
                                // the new URL is written to the screen's file.
                                if (nextApplicationInfo.IsChromeLauncher())
                                {
                                    lock (_againstChromeStucking)
                                    {
                                        // Workaround method because of a Chrome problem that kills the proccess 
                                        // a second after creation when starting Chrome when there is already an open Chrome instance.

                                        ScreenManager.ScreenManager.FixChromeLauncherProcess(ref nextApplicationInfo, screen.ScreenID);

                                        // Write the URL to the screen's file for the launcher to use immediately.
                                        WriteUrlForNextSelraRenApplication(nextApplicationInfo);
                                    }
                                }
                                else if (app != null && app.proc != null)
                                {
                                    // restartAnyway makes the next watchdog call bring the app
                                    // back, either by showing the hidden Chrome window or by
                                    // relaunching the closed app.
                                    restartAnyway = true;
                                    if (app.FullPath.ToLower().Contains("mawpowerpointlauncher"))
                                    {
                                        // PowerPoint launcher order: close the next entry's
                                        // leftover process, start the next entry, and only then
                                        // close the old app.
                                        TerminateApp(ref nextApplicationInfo);
                                        StartAndMoveToScreen(ref nextApplicationInfo);
                                        TerminateApp(ref app);
                                    }
                                    else if (app.IsChrome())
                                    {
                                        if (app.Hwnd != null && app.Hwnd != IntPtr.Zero)
                                        {
                                            // ShowWindow with 0 hides the Chrome window instead of
                                            // closing it. The watchdog later shows it again with SW_SHOW
                                            // when restartAnyway is set.
                                            ScreenManager.ScreenManager.ShowWindow(app.Hwnd.Value, 0);
                                        }
                                        else
                                        {
                                            app.proc.CloseMainWindow();
                                        }
                                    }
                                    else if (app.PName.Contains("iexplore"))
                                    {
                                        // Internet Explorer is asked to close its main window. The
                                        // watchdog then relaunches it because restartAnyway is
                                        // set.
                                        app.proc.CloseMainWindow();
                                    }
                                    else
                                    {
                                        // Any other executable is closed and started directly, so
                                        // no watchdog restart is requested.
                                        restartAnyway = false;
                                        TerminateApp(ref app, resend);
                                        StartAndMoveToScreen(ref nextApplicationInfo);
                                    }
                                }
                            }
                            else
                            {
                                // A different app is started and placed before the old one is
                                // terminated, so the screen switches straight from one window to
                                // the next.
                                StartAndMoveToScreen(ref nextApplicationInfo);
                                TerminateApp(ref app);
                            }
                            try
                            {
                                // Failures while refreshing the process list are ignored.
                                ScreenManager.ScreenManager.RefreshProcesses();
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            // Non-automatic mode never launches anything. It maximizes, places and
                            // focuses the process that update_scheduler_apps attached to this
                            // entry.
                            try
                            {
                                if (nextApplicationInfo.proc != null)
                                {
                                    // SW_MAXIMIZE asks the window to maximize. Failures are ignored, and the
                                    // later steps still try to place the window.
                                    ScreenManager.ScreenManager.ShowWindowAsync(nextApplicationInfo.proc.MainWindowHandle,
                                        DesktopConstants.SW_MAXIMIZE);

                                }
                            }
                            catch
                            {
                            }

                            try
                            {

                                if (nextApplicationInfo.proc != null)
                                {
                                    ScreenManager.ScreenManager.SendWindowToScreen(nextApplicationInfo.PID.Value, this.screen,
                                        nextApplicationInfo.HideIconInTaskbar, nextApplicationInfo.WindowStateMaximized,
                                        nextApplicationInfo.Hwnd);
                                }
                            }
                            catch
                            {
                            }

                            if (nextApplicationInfo.proc != null)
                            {
                                ScreenManager.ScreenManager.setFocusOfRunningApp(nextApplicationInfo.PID.Value);
                                Thread.Sleep(500);
                                // Selects every process whose main window's screen has this
                                // screen's working area, except the entry's own PID and any
                                // process named GOM. Each of them gets ShowWindowAsync with 6, and
                                // failures are ignored.
                                IEnumerable<Process> otherProcessesOnScreen =
                               Process.GetProcesses().Where(p => Screen.FromHandle(p.MainWindowHandle).WorkingArea == screen.ScreenWorkingArea).Where(p => p.Id != nextApplicationInfo.PID.Value && p.ProcessName != "GOM");
                                foreach (Process procToMinimize in otherProcessesOnScreen)
                                {
                                    try
                                    {
                                        ScreenManager.ScreenManager.ShowWindowAsync(procToMinimize.MainWindowHandle, 6);
                                    }
                                    catch
                                    {
                                    }
                                }
                                // A restore plus forced foreground on the stored handle counts as
                                // success. If either throws, Hwnd is cleared so later placement
                                // uses MainWindowHandle, and focusing falls back to
                                // setFocusOfRunningApp.
                                var foregroundSucceeded = false;
                                if (nextApplicationInfo.Hwnd != null)
                                {
                                    try
                                    {
                                        ScreenManager.ScreenManager.ShowWindow(nextApplicationInfo.Hwnd.Value, 9); // SW_RESTORE to recover if previously maximized.
                                        ScreenManager.ScreenManager.ForceForegroundWindow(nextApplicationInfo.Hwnd.Value); // Bring to front
                                        foregroundSucceeded = true;
                                    }
                                    catch (Exception)
                                    {
                                        log.WarnFormat("Unable to maximize window handle {0} of proccess {1} ({2})" +
                                            ". App's window handle set to Null.", nextApplicationInfo.Hwnd.Value, nextApplicationInfo.PID.Value, nextApplicationInfo.PName);
                                        nextApplicationInfo.Hwnd = null;
                                    }
                                }

                                if (!foregroundSucceeded)
                                {
                                    ScreenManager.ScreenManager.setFocusOfRunningApp(nextApplicationInfo.PID.Value);
                                }

                                log.InfoFormat("App {0} was sent to screen {1} for duration of {2} from non automatic playlist",
                                    nextApplicationInfo.PName,
                                    screen.WindowsScreenIndex,
                                    nextApplicationInfo.TimeDuration);
                            }
                        }
                        // Updated in both modes, so the next resend test and the watchdog use the
                        // entry just shown.
                        app = nextApplicationInfo;
                    }
                    Thread.Sleep(1);
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception external)
            {
                // A failure ends the playlist. It is reported, the flag is cleared, and Stop runs
                // on this thread.
                log.ErrorFormat("exception in Scheduler , {0}. Trace: {1}", external.Message, external.StackTrace);
                ServerInteractionProvider.ReportErrorAsync(string.Format(ReportErrorMessages.StartingPlaylist, external.Message), screen, external, ErrorType.Desktop);
                IsContentRunning = false;
                Stop();
            }
        }
        public ScreenContentMode ContentMode
        {
            get => _contentMode;
            // A new mode stops running content first. Stop's ResetValuesAfterStop sets ContentMode
            // to default through this setter, but content is no longer running by then, so it only
            // assigns, and the outer call then stores the requested value.
            set
            {
                if (value != _contentMode)
                {
                    if (IsContentRunning)
                    {
                        log.Info("SchedulerType changed - Stopping scheduler.");
                        Stop();
                    }
                    _contentMode = value;
                }
            }
        }

        /// <summary>
        /// Returns true to end the wait, either when content stopped (next_app stays null) or when
        /// GetNextApp handed out an entry. Each poll sleeps 30 ms and runs the watchdog on the
        /// current app. An exception counts as not ready.
        /// </summary>
        private bool IsTimeoutOrNextAppReady(ref ApplicationInfo next_app, bool restart_anyway = false)
        {
            try
            {
                if (!IsContentRunning)
                {
                    return true;
                }
                Thread.Sleep(30);
                if (app != null && app.IsAppWatchdogEnabled)
                {
                    restartAppIfNeeded(restart_anyway);
                }
                var upcommingApp = GetNextApp();
                if (upcommingApp != null)
                {
                    next_app = upcommingApp;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                log.Error("is_timeout_or_next_app_ready method error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Looks up the parent PID through the WMI Win32_Process class. The value is unboxed as
        /// uint and then cast to int. A missing row throws a plain Exception, and GetProcessById
        /// throws ArgumentException when the parent has already exited.
        /// </summary>
        private Process getProcParent(int PID)
        {
            // Retrieve the parent process id.
            string query = String.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}", PID);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", query);
            ManagementObjectCollection.ManagementObjectEnumerator enumerator = searcher.Get().GetEnumerator();
            if (!(enumerator.MoveNext()))
            {
                throw new Exception("Huh?");
            }
            int ppid = (int)(uint)(enumerator.Current["ParentProcessId"]);

            // Return the parent process.
            return Process.GetProcessById(ppid);
        }
        /// <summary>
        /// Waits 1 s, then starts the app and spins until make_sure_app_on_screen returns true. The
        /// first of these substrings found in the lowercased path picks the lock and fixed waits:
        /// PowerPoint launcher, excel, vlc, SelraRen, vncviewer.
        /// </summary>
        private void StartAndMoveToScreen(ref ApplicationInfo appInfo, bool startOpt = false)
        {
            Thread.Sleep(1000);
            log.Info("Full path is " + appInfo.FullPath + ". Parameters: " +
                appInfo.Parameters + ".");

            // Heavy apps hold their lock through start, placement and a trailing pause, so a
            // second start of the same kind waits until this one has landed.
            if (appInfo.FullPath.ToLower().Contains("mawpowerpointlauncher".ToLower()))
            {
                log.Info("App is running synchronously on all screens.");
                lock (_lockMawPptStart)
                {
                    StartApp(ref appInfo);
                    Thread.Sleep(DesktopConstants.FreezeThreadTimeToRunPowerPoint);
                    do
                    {
                        // Wait for the app to land on the screen.
                    } while (!make_sure_app_on_screen(ref appInfo));
                    Thread.Sleep(DesktopConstants.FreezeBetweenStartingBigPpt);
                }
            }
            else if (appInfo.FullPath.ToLower().Contains("excel".ToLower()))
            {
                lock (_lockExcelStart)
                {
                    StartApp(ref appInfo);
                    Thread.Sleep(DesktopConstants.FreezeThreadTimeToRunExcel);
                    do
                    {
                        // Wait for the app to land on the screen.
                    } while (!make_sure_app_on_screen(ref appInfo));
                    Thread.Sleep(DesktopConstants.FreezeBetweenStartingBigExcel);
                }
            }
            else if (appInfo.FullPath.ToLower().Contains("vlc".ToLower()))
            {
                // Only VLC receives startOpt. The other branches start with the default.
                lock (_lockVLCobject)
                {
                    StartApp(ref appInfo, startOpt);
                    Thread.Sleep(DesktopConstants.FreezeThreadTimeToRunVLC);
                    do
                    {
                        // Wait for the app to land on the screen.
                    } while (!make_sure_app_on_screen(ref appInfo));
                    Thread.Sleep(DesktopConstants.FreezeBetweenStartingBigVLC);
                }
            }
            else if (appInfo.FullPath.ToLower().Contains("SelraRen".ToLower()))
            {
                lock (_lockMAWChromeStart)
                {
                    StartApp(ref appInfo);
                    Thread.Sleep(100);
                    do
                    {
                        // Wait for the app to land on the screen.
                    } while (!make_sure_app_on_screen(ref appInfo));
                    Thread.Sleep(100);
                }
            }
            else if (appInfo.FullPath.ToLower().Contains("vncviewer".ToLower()))
            {
                lock (_lockRealVNCStart)
                {
                    StartApp(ref appInfo);
                    Thread.Sleep(DesktopConstants.FreezeThreadTimeToRunRealVNC);
                    do
                    {
                        // Wait for the app to land on the screen.
                    } while (!make_sure_app_on_screen(ref appInfo));
                    Thread.Sleep(DesktopConstants.FreezeBetweenStartingBigRealVNC);
                    do
                    {
                        // Wait for the app to land on the screen.
                    } while (!make_sure_app_on_screen(ref appInfo));
                    Thread.Sleep(DesktopConstants.FreezeThreadTimeToRunRealVNC);
                }
            }
            else
            {
                // Other apps use no lock and no fixed waits. make_sure_app_on_screen returns true
                // once content stops, so this spin also ends on Stop.
                StartApp(ref appInfo);
                do
                {
                    // Wait for the app to land on the screen.
                } while (!make_sure_app_on_screen(ref appInfo));
            }
        }

        /// <summary>
        /// Does nothing after Stop. When startProcess returns no process, appInfo is left unchanged
        /// and the slot clock is not reset.
        /// </summary>
        private void StartApp(ref ApplicationInfo appInfo, bool startOpt = false)
        {
            if (!IsContentRunning)
            {
                return;
            }
            GC.Collect();
            ExecProcess p = ScreenManager.ScreenManager.startProcess(appInfo, startOpt);
            Thread.Sleep(100);
            if (p.Process != null)
            {
                // A process that exited within 100 ms is replaced by the last running process with
                // the executable's file name. The result may be null, and then proc and PID stay
                // null.
                if (p.Process.HasExited)
                {
                    p.Process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(appInfo.FullPath)).LastOrDefault();
                }
            }
            else
            {
                return;
            }

            // The slot clock restarts here, after the launch, so an entry's TimeDuration counts
            // from process start rather than from when GetNextApp picked it.
            lastAppStartedSnapshot = DateTime.Now;
            appInfo.proc = p.Process;
            // When startProcess reports SendToScreen false, make_sure_app_on_screen accepts the
            // app at once without moving it.
            appInfo.AvoidSendingToScreen = !p.SendToScreen;
            // If the fallback lookup found no process, proc and PID stay null.
            appInfo.PID = appInfo.proc?.Id;
            if (p.Process != null)
            {
                // When the process has exited by now, the name lookup result goes only into
                // p.Process. appInfo keeps its earlier process, and PName is not read.
                if (p.Process.HasExited)
                {
                    p.Process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(appInfo.FullPath)).LastOrDefault();
                    return;
                }
                try
                {
                    appInfo.PName = appInfo.proc.ProcessName;
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that ID, which is reported
        /// as not running.
        /// </summary>
        private static bool IsApplicationRunning(ApplicationInfo appInfo)
        {
            try
            {
                Process.GetProcessById(appInfo.proc.Id);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
        /// <summary>
        /// Closes an app in the way its kind needs. After any close it pauses 100 ms, and 1000 ms
        /// in total for Internet Explorer.
        /// </summary>
        private void TerminateApp(ref ApplicationInfo myapp, bool isSameApp = false, bool stopProcess = false)
        {
            if (myapp != null)
            {
                if (myapp.proc != null)
                {
                    // The PowerPoint launcher and Internet Explorer are only asked to close their
                    // main window. The process may keep running until it decides to exit.
                    if (myapp.FullPath.ToLower().Contains("mawpowerpointlauncher") ||
                              myapp.PName.Contains("iexplore"))
                    {
                        myapp.proc.CloseMainWindow();
                    }
                    else if (myapp.IsChromeLauncher())
                    {
                        //Fix ChromeLauncher process and initiate the correct one.
                        ScreenManager.ScreenManager.FixChromeLauncherProcess(ref app, screen.ScreenID);
                        // For the Chrome launcher it posts WM_CLOSE to the stored window and kills
                        // the process if it has not exited yet. Nothing is closed when Hwnd is
                        // null or zero.
                        if (myapp.Hwnd != null)
                        {
                            if (myapp.Hwnd != IntPtr.Zero)
                            {
                                ScreenManager.ScreenManager.PostMessage(myapp.Hwnd.Value, ScreenManager.ScreenManager.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                                if (!myapp.proc.HasExited)
                                {
                                    myapp.proc.Kill();
                                }
                            }
                        }
                    }
                    else if (myapp.IsChrome())
                    {
                        Dictionary<IntPtr, string> openWindows = ScreenManager.ScreenManager.GetOpenWindowsFromPID(myapp.proc.Id);
                        Thread.Sleep(100);
                        // The handle checks and the CloseMainWindow fallback read the field app
                        // rather than myapp. They are the same object when this is called as
                        // TerminateApp(ref app).
                        if (app.Hwnd != null && app.Hwnd != IntPtr.Zero)
                        {
                            if (isSameApp)
                            {
                                // If chrome, hide window until next window appears on screen.
                                ScreenManager.ScreenManager.ShowWindow(app.Hwnd.Value, 0);
                            }
                            else
                            {
                                // LockChromeOperations is a static flag shared by all screens.
                                // This waits for it to clear, holds it while closing, and releases
                                // it afterwards whether or not the close worked.
                                while (ScreenManager.ScreenManager.LockChromeOperations)
                                {
                                    Thread.Sleep(1);
                                }

                                ScreenManager.ScreenManager.LockChromeOperations = true;
                                var status = ScreenManager.ScreenManager.PostMessage(app.Hwnd.Value, ScreenManager.ScreenManager.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                                openWindows = ScreenManager.ScreenManager.GetOpenWindowsFromPID(myapp.proc.Id);
                                // The close counts as failed when PostMessage returns false or the
                                // window is still listed for the process. Failure is only logged.
                                if (!status || openWindows.Any(w => w.Key == app.Hwnd.Value))
                                {
                                    log.ErrorFormat("Cannot close '{0}'!", app.FullPath);
                                }

                                ScreenManager.ScreenManager.LockChromeOperations = false;
                            }
                        }
                        else
                        {
                            app.proc.CloseMainWindow();
                        }
                    }
                    else
                    {
                        // Any other app is ended with exit code 0.
                        TerminateProcess(myapp.proc.Handle, 0);
                    }

                    Thread.Sleep(100);
                    if (myapp.PName.Contains("iexplore"))
                    {
                        Thread.Sleep(900);
                    }
                }
            }
        }

        /// <summary>
        /// Decides the next entry for the playlist loop. It returns null while stopped, for an
        /// empty list, or while the current slot has not run out. On the first call it returns
        /// entry 0 and starts the slot clock.
        /// </summary>
        private ApplicationInfo GetNextApp()
        {
            try
            {
                if (!IsContentRunning)
                {
                    return null;
                }
                if (Applications.Any()) //check if playlist is symply not empty
                {
                    if (currentAppId != null) //check if some app is running 
                    {

                        int lastIndex = Applications.Count - 1; //get index of last app 
                        ApplicationInfo currApp = Applications.FirstOrDefault(x => x.ID == currentAppId); //get current app from playlist
                        // With a null snapshot the subtraction is null and the comparison is
                        // false, so the current app keeps the screen.
                        if (DateTime.Now - lastAppStartedSnapshot > currApp.TimeDuration) //if current app`s time is end 
                        {
                            int indexOfCurrenApp = Applications.IndexOf(currApp); //gett index of current app 
                            int nextAppIndex = indexOfCurrenApp == lastIndex ? 0 : indexOfCurrenApp + 1; //get indext of next app 
                            ApplicationInfo nextApp = Applications[nextAppIndex]; //get next app itself
                            // Entries marked SkipIfNoInternet are passed over while HttpManager
                            // finds no connection, wrapping past the end. For example, with [A, B,
                            // C] and current A, an offline check makes a skippable B give C.
                            while (nextApp.SkipIfNoInternet && !HttpManager.CheckForInternetConnection())
                            {
                                nextAppIndex = nextAppIndex == lastIndex ? 0 : nextAppIndex + 1;
                                nextApp = Applications[nextAppIndex];
                            }
                            // Remove all apps that are schedueled for deletion since the last call to GetNextApp().
                            Applications.RemoveAll(x => procrastinatedDeleting.Contains(x.ID.Value));
                            if (Applications.Count <= nextAppIndex)
                            {
                                nextAppIndex = indexOfCurrenApp;
                            }
                            currentAppId = Applications[nextAppIndex].ID;
                            lastAppStartedSnapshot = DateTime.Now;
                            return Applications[nextAppIndex];
                        }
                    }
                    else
                    {
                        currentAppId = Applications[0].ID;
                        lastAppStartedSnapshot = DateTime.Now; 
                        return Applications[0];
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                log.Error("GetNextApp method exception: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Blocks keyboard and mouse input for 1.8 s. It runs on its own thread so placement does
        /// not wait.
        /// </summary>
        private void IEInputBlock()
        {
            ScreenManager.ScreenManager.BlockInput(true);
            Thread.Sleep(1800);
            ScreenManager.ScreenManager.BlockInput(false);
        }

        /// <summary>
        /// Up to five placement passes. Returns true when content stopped, when the app must not be
        /// moved, when its process is gone, or when its window reports this screen. Returns false
        /// after a thrown exception or after passes without success, and the callers then call
        /// again.
        /// </summary>
        private bool make_sure_app_on_screen(ref ApplicationInfo myapp, bool bring_to_front = false, int tryCount = 1)
        {
            bool hasFoundApplicationOnScreen = false;
            for (var trackNoProcessCounter = 0; trackNoProcessCounter < 5; trackNoProcessCounter++)
            {
                if (!IsContentRunning || myapp.AvoidSendingToScreen)
                {
                    hasFoundApplicationOnScreen = true;
                    break;
                }
                Thread.Sleep(50);

                var isChrome = myapp.IsChrome();

                var isChromeLauncher = myapp.IsChromeLauncher();

                // Chrome and the Chrome launcher refresh myapp's process and handle on every pass,
                // because their windows can move to another process.
                if (isChrome)
                {
                    // Will return the latest handle of the running app
                    ScreenManager.ScreenManager.FixChromeProcess(ref myapp, screen.ScreenID, 0);
                }

                if (isChromeLauncher)
                {
                    log.Info("Chrome launcher process INFO: Call fix process in make sure app on screen.");
                    string str_param = ScreenManager.ScreenManager.ParametersValidate(myapp.Parameters) + " " + DesktopConstants.FilePrefix + myapp.ScreenID;
                    ProcessStartInfo procInfo = new ProcessStartInfo(ScreenManager.ScreenManager.GetSafeFullPath(myapp.FullPath), str_param) { UseShellExecute = false };
                    //Fix ChromeLauncher process and initiate the correct one.
                    ScreenManager.ScreenManager.FixChromeLauncherProcess(ref myapp, myapp.ScreenID);
                }
                // A missing or exited process ends the passes with true, so the callers' wait
                // loops do not spin on an app that is gone. For a Novisign Player path, the first
                // process with the stored process name is adopted first.
                if (!myapp.PID.HasValue || myapp.proc == null || myapp.proc.HasExited)
                {
                    if (myapp.FullPath.Contains("Novisign Player"))
                    {
                        // Check if there is another novisign process already running and attempt to get the running process from it
                        var processesByName = Process.GetProcessesByName(myapp.proc.ProcessName);
                        if (processesByName.Any())
                        {
                            try
                            {
                                myapp.proc = processesByName.First();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    if (isChrome)
                    {
                        ScreenManager.ScreenManager.LockChromeOperations = false;
                    }
                    log.ErrorFormat("Inside make_sure_app_on_screen - Process not availbale in screen {0}", screen.WindowsScreenIndex);
                    hasFoundApplicationOnScreen = true;
                    break;
                }
                try
                {
                    var processName = myapp.PName;
                    //remove event waits on xml configuration specific applications that need synchronization
                    if (IsAutomatic && !string.IsNullOrEmpty(processName) && AppsNeedingSync.Any(a => a.Contains(processName.ToLower())))
                    {
                        ScreenManager.ScreenManager.SendingEvent.Set();
                        ScreenManager.ScreenManager.SendingEvent.WaitOne(3000);
                        if (processName.ToLower().Contains("iexplore"))
                        {
                            var inputBlockingThread = new Thread(IEInputBlock);
                            inputBlockingThread.Start();
                        }
                    }

                    // Foxit Reader and the PowerPoint launcher first wait for a main window, which
                    // is stored in Hwnd before placing.
                    if (myapp.PName == "FoxitReader" || myapp.PName == "MAWPowerPointlauncher")
                    {
                        WaitForMainWindowHandle(myapp);
                        Thread.Sleep(DesktopConstants.FreezeThreadTime);
                        log.Error(String.Format("Process main window handle has value: {0} after loops.", myapp.proc.MainWindowHandle));
                    }
                    log.Info("Chrome issue INFO: before send window to screen.");
                    // This runs on every pass, so a window that did not land is sent again on the
                    // next pass, after the 50 ms pause.
                    ScreenManager.ScreenManager.SendWindowToScreen(myapp.PID.Value, screen, myapp.HideIconInTaskbar, myapp.WindowStateMaximized, myapp.Hwnd);
                    log.InfoFormat("App {0} was sent to screen {1} for duration of {2}",
                        myapp.PName,
                        screen.WindowsScreenIndex,
                        myapp.TimeDuration);

                    if (IsAutomatic && !string.IsNullOrEmpty(processName))
                    {
                        if (AppsNeeding1SecDelay.Any(a => a.Contains(processName.ToLower())))
                        {
                            Thread.Sleep(1000);
                        }

                        if (AppsNeedingSync.Any(a => a.Contains(processName.ToLower())))
                        {
                            Thread.Sleep(500);
                        }
                    }

                    if (bring_to_front)
                    {
                        ScreenManager.ScreenManager.SetForegroundWindow(myapp.proc.MainWindowHandle);
                    }

                    if (isChrome)
                    {
                        ScreenManager.ScreenManager.LockChromeOperations = false;
                    }

                    // The window's screen is taken from Hwnd, or from MainWindowHandle when Hwnd
                    // is null.
                    var resolutionFromTheApplicationInfo = getWorkingArea(myapp);

                    bool appWasSentToScreen = resolutionFromTheApplicationInfo == screen.ScreenWorkingArea;
                    // Success is an exact match of the whole working area, or a height exactly
                    // DefaultTaskPanelHeight short of the screen's. For example, a screen working
                    // area of height H is also accepted when the app reports H minus that
                    // constant.
                    bool systemSendingWrongResolution = DoesTheSystemSendWrongData(resolutionFromTheApplicationInfo.Height,
                                                                                     screen.ScreenWorkingArea.Height);
                    if (appWasSentToScreen || systemSendingWrongResolution)
                    {
                        // Setting SendingEvent on success releases whichever start is waiting on
                        // it.
                        ScreenManager.ScreenManager.SendingEvent.Set();

                        if (isChromeLauncher)
                        {
                            log.InfoFormat("ChromeLauncher sent and recognized as succesfully landed on screen. Title is {9}. ScreenId is {10}. Process Id is {6}. MaindWindowHandle is {7}. app Hwnd is {8}. appWorkingArea.X is {0}, appWorkingArea.Y is {1}. Screen.ScreenWorkingArea.X is {2}. Screen.ScreenWorkingArea.Y is {3}. Screen.ScreenBounds.X is {4}. Screen.ScreenBounds.Y is {5}.",
                                resolutionFromTheApplicationInfo.X,
                                resolutionFromTheApplicationInfo.Y,
                                screen.ScreenWorkingArea.X,
                                screen.ScreenWorkingArea.Y,
                                screen.ScreenBounds.X,
                                screen.ScreenBounds.Y,
                                myapp.proc.Id,
                                myapp.proc.MainWindowHandle,
                                myapp.Hwnd == null ? "NoValue" : myapp.Hwnd.Value.ToString(),
                                myapp.Title,
                                myapp.ScreenID);
                        }
                        hasFoundApplicationOnScreen = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Exception has been thrown in make_sure_app_on_screen function while handling App {0}. Exception detailes: {1}", myapp.PName, ex.Message);
                    // Any exception ends the passes with false. The callers' do-while then runs
                    // make_sure_app_on_screen again from the start.
                    hasFoundApplicationOnScreen = false;
                    break;
                }
                log.InfoFormat("make_sure_app_on_screen is false without exceptions for app {0}", myapp.PName);

                string appName = myapp.PName.ToLower(); 
                // Apps on the ignore list leave after one failed pass with false, so the caller
                // resends them. The success return at five needs a caller that passes tryCount 5.
                if (AppsWithScreenWorkingAreaIgnore.Any(a => appName == a))
                {
                    if(tryCount == 5)
                    {
                        log.InfoFormat("App is in AppsWithScreenWorkingAreaIgnore list. Tried to send {0} times without sucess. Return true.", 5);
                        hasFoundApplicationOnScreen = true;
                        break;
                    }
                    log.InfoFormat("App is in AppsWithScreenWorkingAreaIgnore list. Trying to resend. Attempt #{0}.", tryCount);
                    break;
                }
            }

            return hasFoundApplicationOnScreen;
        }

        /// <summary>
        /// Polls at least once, refreshing the process each time, until a main window appears or
        /// MaxLoopCountForFixHandle polls have run. Hwnd receives the last value read, which can
        /// still be IntPtr.Zero.
        /// </summary>
        private void WaitForMainWindowHandle(ApplicationInfo currentApplication)
        {
            var counter = 0;
            do
            {
                Thread.Sleep(DesktopConstants.WaitingForHandleTime);
                currentApplication.proc.Refresh();
                counter += 1;
            }
            while (currentApplication.proc.MainWindowHandle == IntPtr.Zero && counter < DesktopConstants.MaxLoopCountForFixHandle);
            currentApplication.Hwnd = currentApplication.proc.MainWindowHandle;
            log.Error(string.Format("Counter value: {0}", counter));
        }

        private bool DoesTheSystemSendWrongData(int appWorkingAreaHeight, int screenWorkingAreaHeight)
        {
            return appWorkingAreaHeight == screenWorkingAreaHeight - AldeLix.Constants.GeneralConstants.DefaultTaskPanelHeight;
        }

        /// <summary>
        /// Screen.FromHandle returns the screen holding the larger part of the window, and its
        /// WorkingArea excludes taskbars.
        /// </summary>
        private Rectangle getWorkingArea(ApplicationInfo myapp)
        {
            return Screen.FromHandle(myapp.Hwnd == null ? myapp.proc.MainWindowHandle : myapp.Hwnd.Value).WorkingArea;
        }

        /// <summary>
        /// Watchdog for the current app. A live non-Chrome process returns at once. Chrome always
        /// goes on to the checks below. It acts only in automatic mode once firstapp and app are
        /// set.
        /// </summary>
        private void restartAppIfNeeded(bool restart_anyway = false)
        {
            if (this.app.proc != null)
            {
                this.app.proc.Refresh();
                if (!this.app.proc.HasExited && !this.app.IsChrome())
                {
                    //well all is fine
                    return;
                }
            }
            if (IsAutomatic)
            {
                if (this.firstapp != null)
                {
                    if (this.app != null)
                    {
                        // Restarts when forced, or when the process is null, exited, or has no
                        // main window. A healthy Chrome window with restart_anyway false matches
                        // none of these, so it is left alone.
                        if (restart_anyway || this.app.proc == null || this.app.proc.HasExited || this.app.proc.MainWindowHandle == IntPtr.Zero)
                        {
                            // A forced Chrome restart with a known handle only shows the window
                            // that was hidden at switch time.
                            if (restart_anyway && this.app.Hwnd != null && this.app.IsChrome())
                            {
                                ScreenManager.ScreenManager.ShowWindow(this.app.Hwnd.Value, DesktopConstants.SW_SHOW);
                            }
                            else
                            {
                                Process validateProcess = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(this.app.FullPath))
                                    .FirstOrDefault(p => Screen.FromHandle(p.MainWindowHandle).WorkingArea == screen.ScreenWorkingArea);
                                // A PowerPoint launcher whose own process ended is left alone when
                                // some process with the same file name already has a window on
                                // this screen.
                                if (this.app.FullPath.ToLower().Contains("mawpowerpointlauncher") && (this.app.proc == null || this.app.proc.HasExited)
                                    && validateProcess != null)
                                {
                                    return;
                                }
                                // Clearing Hwnd makes placement look up a fresh window for the
                                // relaunched process.
                                this.app.Hwnd = null;
                                this.StartAndMoveToScreen(ref this.app);
                            }
                            try
                            {
                                ScreenManager.ScreenManager.RefreshProcesses();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes the process's window handles in enumeration order, so the first Pop returns the
        /// last one listed.
        /// </summary>
        private Stack<IntPtr> GetOpenWindowsStack(int processID)
        {
            var stack = new Stack<IntPtr>();
            foreach (var key in ScreenManager.ScreenManager.GetOpenWindowsFromPID(processID).Keys)
            {
                stack.Push(key);
            }
            return stack;
        }

        /// <summary>
        /// Rebuilds Applications from applist for the current ContentMode. The list is cleared
        /// first, so any failure afterwards leaves it partial.
        /// </summary>
        private void update_scheduler_apps(List<ApplicationInfo> applist, bool jump_to_next_app = true)
        {
            this.Applications.Clear();
            TimeSpan? ts = null;
            var ts_tim = new TimeSpan();

            List<ApplicationInfo> appsListToWorkOn = applist;

            // Single-app mode accepts exactly one entry and stores it in app and firstapp.
            // Applications stays empty, because the single-app loop uses app directly.
            if (this.ContentMode == ScreenContentMode.SingleApp)
            {
                if (appsListToWorkOn.Skip(1).Any())
                {
                    throw new Exception(ExceptionMessagesDesktopConstants.StartingSingleAppSchedulerWithMoreThanOneApp);
                }
                app = appsListToWorkOn.First();
                this.firstapp = app;
                return;
            }

            // When the current app is in the new list, the list is rotated so play continues after
            // it. For example, [A, B, C, D] with current B gives [C, D, A, B], or [B, C, D, A]
            // when jump_to_next_app is false. With current D and a jump, start_i is 0 and the
            // order is unchanged.
            if (this.app != null)
            {
                ApplicationInfo current_app =
                    appsListToWorkOn.FirstOrDefault(
                        a =>
                            a.ID == this.app.ID);
                if (current_app != null)
                {
                    appsListToWorkOn = new List<ApplicationInfo>();
                    int cur_index = applist.IndexOf(current_app);
                    int start_i = jump_to_next_app
                        ? (cur_index == applist.Count - 1 ? 0 : cur_index + 1)
                        : cur_index;

                    for (int i = start_i; i < applist.Count; i++)
                    {
                        appsListToWorkOn.Add(applist[i]);
                    }
                    for (int j = 0; j < start_i; j++)
                    {
                        appsListToWorkOn.Add(applist[j]);
                    }
                }
            }

            foreach (ApplicationInfo a in appsListToWorkOn)
            {
                // Non-automatic entries are bound to an existing process: first the PID recorded
                // for the entry's ID if that process still runs, otherwise a process with the
                // executable's name whose window title contains Parameters, otherwise any process
                // with that name. Entries with no match are dropped.
                if (!IsAutomatic)
                {
                    if (a.proc == null)
                    {
                        Process process = null;
                        if (ScreenManager.ScreenManager.AppToProcIDMapping != null)
                        {
                            if (a.ID.HasValue)
                            {
                                if (ScreenManager.ScreenManager.AppToProcIDMapping.ContainsKey(a.ID.Value))
                                {
                                    try
                                    {
                                        Process procById = Process.GetProcessById(ScreenManager.ScreenManager.AppToProcIDMapping[a.ID.Value]);
                                        if (!procById.HasExited)
                                        {
                                            process = procById;
                                        }
                                        else
                                        {
                                            // Mapping entries for exited or unknown PIDs are
                                            // removed, so later calls do not try them again.
                                            ScreenManager.ScreenManager.AppToProcIDMapping.Remove(a.ID.Value);
                                        }
                                    }
                                    catch (ArgumentException)
                                    {
                                        ScreenManager.ScreenManager.AppToProcIDMapping.Remove(a.ID.Value);
                                    }
                                }
                            }
                        }

                        if (process == null)
                        {
                            Process[] runningProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(a.FullPath));
                            process = runningProcesses.FirstOrDefault(proc => !string.IsNullOrEmpty(proc.MainWindowTitle) && proc.MainWindowTitle.Contains(a.Parameters));
                            if (process == null)
                            {
                                process = runningProcesses.FirstOrDefault();
                            }
                        }

                        if (process != null)
                        {
                            a.proc = process;
                            a.PID = process.Id;
                            a.PName = process.ProcessName;
                            a.Title = process.MainWindowTitle;
                        }
                        else
                        {
                            continue;
                        }
                    }

                    // Schedule and Playlist modes add the entry. Playlist also keeps a running
                    // total of durations in ts, so 30 s and 45 s give 75 s. Any other mode adds
                    // nothing.
                    if (this.ContentMode == ScreenContentMode.Schedule)
                    {
                        Applications.Add(a);
                    }
                    else if (this.ContentMode == ScreenContentMode.Playlist)
                    {
                        TimeSpan total_till_now = ts ?? ts_tim;
                        Applications.Add(a);
                        TimeSpan duration = a.TimeDuration;
                        ts = total_till_now.Add(duration);
                        ts_tim = ts.Value;
                    }
                }
                else
                {
                    if (this.ContentMode == ScreenContentMode.Schedule)
                    {
                        Applications.Add(a);
                    }
                    else if (this.ContentMode == ScreenContentMode.Playlist)
                    {
                        TimeSpan total_till_now = ts ?? ts_tim;
                        Applications.Add(a);
                        TimeSpan duration = a.TimeDuration;
                        ts = total_till_now.Add(duration);
                        ts_tim = ts.Value;
                    }
                }
            }
            // When several entries share a PID, for example one process showing several windows,
            // each gets its own window handle popped from that process's stack. Groups of one are
            // skipped, and any failure leaves the map empty.
            Dictionary<int, Stack<IntPtr>> pid_hwnd_map = new Dictionary<int, Stack<IntPtr>>();
            try
            {
                pid_hwnd_map = (from ai in appsListToWorkOn
                                where ai.PID > 0
                                group ai by ai.PID
                    into g
                                where g.Skip(1).Any()
                                select new
                                {
                                    PID = g.First().PID.Value,
                                    Hwnd = GetOpenWindowsStack(g.First().PID.Value)
                                }
                    ).ToDictionary(x => x.PID, x => x.Hwnd);
            }
            catch (Exception)
            {
            }
            if (pid_hwnd_map.Any())
            {
                foreach (ApplicationInfo ai in this.Applications)
                {
                    if (ai.PID != null && pid_hwnd_map.ContainsKey(ai.PID.Value) && pid_hwnd_map[ai.PID.Value].Any())
                    {
                        ai.Hwnd = pid_hwnd_map[ai.PID.Value].Pop();
                    }
                }
            }
        }

        /// <summary>
        /// Starts content unless it is already running, the thread is alive, or there is no screen.
        /// It closes the previous run's leftover app when Stop asked for that, rebuilds the list,
        /// and starts the thread for startOption.
        /// </summary>
        public bool Start(List<ApplicationInfo> apps, StartContentOption startOption, ScreenContentMode mode, bool startOpt = false)
        {
            log.Info("Start triggered on " + this.screen.Name + ".");
            {
                if (this.IsContentRunning || (this.threadRef != null && this.threadRef.IsAlive) || this.screen == null)
                {
                    log.Error(String.Format("Start truncated on {0}. IsContentRunning = {1}", this.screen.Name, this.IsContentRunning));
                    return false;
                }
                this.IsAutomatic = this.screen.AutomaticMode;
                this.ContentMode = mode;
                if (this.app != null && this.kill_app_on_start)
                {
                    try
                    {
                        // For the PowerPoint launcher or Internet Explorer, an exited stored
                        // process is swapped for a live PowerPoint launcher process on this screen
                        // before CloseMainWindow. Paths with chrome get CloseMainWindow, and
                        // everything else gets TerminateProcess. Errors are ignored.
                        if (this.app.FullPath.ToLower().Contains("mawpowerpointlauncher") || this.app.PName.Contains("iexplore"))
                        {
                            IEnumerable<Process> launcherProcessesOnScreen =
                            Process.GetProcessesByName("MAWPowerPointlauncher")
                                .Where(p => Screen.FromHandle(p.MainWindowHandle).WorkingArea == screen.ScreenWorkingArea && !p.HasExited);

                            if (this.app.proc.HasExited && launcherProcessesOnScreen.Count() > 0)
                            {
                                try
                                {
                                    this.app.proc = launcherProcessesOnScreen.First();
                                }
                                catch (Exception)
                                {
                                }
                            }
                            this.app.proc.CloseMainWindow();
                        }
                        else if (this.app.FullPath.ToLower().Contains("chrome"))
                        {
                            this.app.proc?.CloseMainWindow();
                        }
                        else
                        {
                            TerminateProcess(this.app.proc.Handle, 0);
                        }
                    }
                    catch { }
                    this.app = null;
                }
                if (apps != null)
                {
                    // An empty list, or a non-automatic list where no process could be bound,
                    // resets the mode and returns false. When apps is null, the existing
                    // Applications are reused if any.
                    if (apps.Count == 0)
                    {
                        this.ContentMode = default(ScreenContentMode);
                        return false;
                    }
                    this.update_scheduler_apps(apps);
                    if (!IsAutomatic)
                    {
                        if (Applications.Count == 0)
                        {
                            TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.Error, TrayIconNotificationConstants.NotAutomaticSchedulerMustHaveAtLeastOneRunningApp, 3, ToolTipIcon.Error);
                            ServerInteractionProvider.ReportErrorAsync(ReportErrorMessages.NotAutomaticSchedulerMustHaveAtLeastOneRunningApp, screen, errorType: ErrorType.Desktop);
                            this.ContentMode = default(ScreenContentMode);
                            return false;
                        }
                    }
                }
                else if (this.Applications.Count == 0)
                {
                    this.ContentMode = default(ScreenContentMode);
                    return false;
                }
                switch (startOption)
                {
                    case StartContentOption.Playlist:
                        this.threadRef = new Thread(() => this.StartPlayingPlaylist(startOpt));
                        break;
                    case StartContentOption.SingleApp:
                        this.threadRef = new Thread(() => this.StartPlayingSingleApplication(startOpt));
                        break;
                }
                // The flag is set before the thread starts, because both loops exit at once while
                // it is false.
                IsContentRunning = true;
                this.threadRef.Start();
                // In playlist mode the caller blocks until the thread has picked its first app.
                // Schedule and single-app starts return without waiting.
                if (mode == ScreenContentMode.Playlist)
                    while (this.firstapp == null && this.app == null)
                    {
                        Thread.Sleep(1);
                    }
                log.Info("Start ended on " + this.screen.Name + ".");
            }
            return true;
        }

        public void Stop()
        {
            try
            {
                // The Stop flag and screen.IsPending mark the stop in progress. Clearing
                // LockChromeOperations releases any TerminateApp waiting on it.
                _isThreadInStopMethod = true;
                log.Info("Stop triggered on " + screen.Name + ".");
                screen.IsPending = true;
                ScreenManager.ScreenManager.LockChromeOperations = false;
                // The playback loops end once IsContentRunning is false. Join waits at most 3 s for
                // the playback thread. A null threadRef, or Stop called on that thread itself,
                // counts as joined. A thread still alive after that is aborted, which lands in
                // the ThreadAbortException handlers.
                IsContentRunning = false;
                bool isNotJoined = this.threadRef != Thread.CurrentThread && !(this.threadRef?.Join(3000) ?? true);
                if (isNotJoined)
                {
                    this.threadRef.Abort();
                }
                this.threadRef = null;

                var currentApp = this.app ?? this.firstapp;
                
                if (currentApp != null)
                {
                    try
                    {
                        // The current app, or firstapp when none was switched to yet, is closed
                        // first by its kind-specific path.
                        TerminateApp(ref currentApp, false, true);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Killing ap on scheduler close: " + ex.Message);
                    }
                }
                
                // The next Start closes the leftover app when the mode is Schedule or every entry
                // has that app's ID. An empty Applications, as in single-app mode, also satisfies
                // All.
                kill_app_on_start = currentApp != null && (this.ContentMode == ScreenContentMode.Schedule || Applications.All(k => k.ID == currentApp.ID));

                if (currentApp != null)
                {
                    // Only PID and Hwnd are copied into a fresh ApplicationInfo for the background
                    // kill, so Stop does not wait on it and clearing app below does not affect it.
                    var applicationToBeStoppedInfo = new ApplicationInfo() { PID = currentApp.PID, Hwnd = currentApp.Hwnd };
                    var stopAppThread = new Thread(() =>
                    {
                        ScreenManager.ScreenManager.killProcess(applicationToBeStoppedInfo);
                    });
                    stopAppThread.Start();
                }
                
                this.firstapp = null;
                this.app = null;
                currentSchedule = null;
                currentPlaylist = null;
                GC.Collect();
                log.Info("Scheduler at screen " + (this.screen != null && this.screen.ScreenID != null ? this.screen.ScreenID : "NO SCREEN") + $" ended - Memory cleaned [{DateTime.Now}]");
            }
            finally
            {
                // Runs even when Stop throws, so the flags never stay set.
                this.ResetValuesAfterStop();
            }
        }

        /// <summary>
        /// ContentMode goes back to default through its setter. Content is already marked stopped,
        /// so the setter does not call Stop again. _isThreadInStopMethod is cleared last, which
        /// releases StartContent's wait.
        /// </summary>
        private void ResetValuesAfterStop()
        {
            IsContentRunning = false;
            lastAppStartedSnapshot = null;
            currentAppId = null;
            screen.IsPending = false;
            this.ContentMode = default(ScreenContentMode);
            log.Info("Stop ended on " + this.screen.Name + ".");
            _isThreadInStopMethod = false;
            
        }

        /// <summary>
        /// Copies the editable settings onto the entry with the same ID. Title goes to
        /// SchedulerTitle. A running process is not restarted, and an unknown ID changes nothing.
        /// </summary>
        public void UpdateAppSettings(ApplicationInfo updatedApp)
        {
            ApplicationInfo oldApp = Applications.FirstOrDefault(ap => ap.ID == updatedApp.ID);

            if (oldApp != null)
            {
                oldApp.TimeDuration = updatedApp.TimeDuration;
                oldApp.HideIconInTaskbar = updatedApp.HideIconInTaskbar;
                oldApp.Parameters = updatedApp.Parameters;
                oldApp.FullPath = updatedApp.FullPath;
                oldApp.SchedulerTitle = updatedApp.Title;
                oldApp.WindowStateMaximized = updatedApp.WindowStateMaximized;
            }
        }

        /// <summary>
        /// Sends the content to screen defined by a Playlist entity. Playlist duration is determined by summing all duration of the apps contained in it.
        /// SingleAppScheduler does not accept Playlists with more than one app.
        /// </summary>
        /// <param name="playlist"></param>
        public void StartContent(Playlist playlist, bool startOption = false)
        {
            // Waits for a Stop in progress, then stops whatever is running. The exception is
            // reached only when ContentMode is still set while nothing runs, since StopContent
            // then does nothing.
            while (_isThreadInStopMethod)
            {
                Thread.Sleep(DesktopConstants.StartContentFreezingTime);
            }
            if (this.ContentMode != default(ScreenContentMode))
                this.StopContent();
            if (this.ContentMode == default(ScreenContentMode))
            {
                this.currentPlaylist = playlist;
                // Playlist items that NativizeApp cannot turn into an ApplicationInfo for this
                // screen are dropped. The rest are ordered by PositionInPlaylist.
                List<ApplicationInfo> appsToStart = playlist.PlaylistItems
               .Select(a => NativizeApp.Nativize(a, screen))
               .Where(x => x != null)
               .OrderBy(x => x.PositionInPlaylist)
               .ToList();

                // Nothing playable returns quietly with currentPlaylist already replaced. One app
                // runs in single-app mode and more run as a playlist. Start's result is not passed
                // on.
                if (!appsToStart.Any())
                {
                    return;
                }
                StartContentOption contentOption = (appsToStart.Count == 1) ? StartContentOption.SingleApp : StartContentOption.Playlist;
                ScreenContentMode typeToRun = (appsToStart.Count == 1) ? ScreenContentMode.SingleApp : ScreenContentMode.Playlist;
                this.Start(appsToStart, contentOption, typeToRun, startOption);
                return;
            }
            throw new ContentRuntimeInterruptionException(ExceptionMessagesDesktopConstants.CanNotStartRequestWhileOtherPlaylistRunning);
        }

        public void RefreshContent(Playlist target)
        {
            // Only single-app content can be refreshed. Stop sets currentPlaylist to null, so it
            // is put back before StartContent runs target.
            if (this.ContentMode != ScreenContentMode.SingleApp)
            {
                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.Warning, TrayIconNotificationConstants.RefreshOnlyOnPlaylistWithSingleApp, 3, ToolTipIcon.Warning);
                return;
            }
            Playlist saved = currentPlaylist;
            this.StopContent();
            currentPlaylist = saved;
            this.StartContent(target);
        }

        /// <summary>
        /// Stops the contents of a given ContentManager that correcponds to a Playlist tied to a given screen 
        /// </summary>
        public void StopContent()
        {
            if (this.IsContentRunning)
            {
                this.Stop();
            }
        }

        /// <summary>
        /// Moves the content to the next app inside the Playlist. 
        /// </summary>
        public void MoveNext()
        {
            // Moves relative to the entry GetNextApp last handed out, wrapping at the ends. It
            // does nothing before the first pick or when that entry is no longer in the list.
            if (currentAppId != null)
            {
                ApplicationInfo current_app = Applications.FirstOrDefault(x => x.ID == currentAppId);
                int index = Applications.IndexOf(current_app);
                if (index < 0)
                {
                    return;
                }
                index = index == Applications.Count - 1 ? 0 : index + 1;
                setAppByIndex(index);
            }
        }

        /// <summary>
        /// Moves the content to the previous app inside the Playlist. 
        /// </summary>
        public void MovePrevious()
        {
            if (currentAppId != null)
            {
                ApplicationInfo current_app = Applications.FirstOrDefault(x => x.ID == currentAppId);
                int index = Applications.IndexOf(current_app);
                if (index < 0)
                {
                    return;
                }
                index = index == 0 ? Applications.Count - 1 : index - 1;
                setAppByIndex(index);
            }
        }

        /// <summary>
        /// Takes the index to show next and marks the entry before it as current, with a slot
        /// already used up. GetNextApp then advances to the requested index on its next poll. With
        /// [A, B, C] and current A, MoveNext passes 1, A is marked expired, and B follows.
        /// MovePrevious passes 2, B is marked expired, and C follows.
        /// </summary>
        private void setAppByIndex(int index)
        {
            int newIndex = index == 0 ? Applications.Count - 1 : index - 1;
            ApplicationInfo nextApp = Applications[newIndex];
            currentAppId = nextApp.ID;
            lastAppStartedSnapshot = DateTime.Now - nextApp.TimeDuration;
        }

        public void AddApp(ApplicationInfo myapp)
        {
            // Appended at the end of the rotation with no duplicate check.
            Applications.Add(myapp);
        }
        /// <summary>
        /// Removes a certains App from a Playlist. Apps are define by a ApplicationInfo class.
        /// If trying to remove the app in display, sets it for deletion on the next GetNextApp() call.
        /// </summary>
        /// <param name="appID">The ID of the app to be removed</param>
        public void RemoveApp(int appID)
        {
            // The entry on screen is only queued for removal at the next switch, so the count
            // check below still sees it. In single-app mode Applications is empty, so a call for
            // any other ID reaches Stop.
            if (this.currentAppId == appID)
            {
                procrastinatedDeleting.Add(appID);
                TrayIconService.Instance.ShowNotification(TrayIconNotificationConstants.Warning, TrayIconNotificationConstants.AttemptDeleteAppOnScreen, 3, ToolTipIcon.Warning);
                ServerInteractionProvider.ReportErrorAsync(ReportErrorMessages.AttemptDeleteAppOnScreen, screen, errorType: ErrorType.Desktop);
            }
            else
            {
                Applications.RemoveAll(x => x.ID == appID);
            }
            if (Applications.Count == 0)
            {
                log.Info("Last scheduler app removed. Stopping scheduler.");
                this.Stop();
            }

        }

        /// <summary>
        /// Removes a certain app from a playlist, given its processId.
        /// </summary>
        /// <param name="pID"></param>
        public void RemoveProc(int pID)
        {
            // Entries without a process, or whose process has another ID, do not match. An entry
            // without an ID is ignored.
            ApplicationInfo app = Applications.FirstOrDefault(a => a.proc != null && a.proc.Id == pID);
            if (app == null || app.ID == null)
            {
                return;
            }

            this.RemoveApp(app.ID.Value);
        }

        private void onStartScheduledPlaylist(ScheduleTrigger trigger)
        {
            // A running schedule is pushed before StartContent replaces it, so its Stop trigger
            // can resume it later. currentSchedule is set even when the playlist had nothing
            // playable.
            if (IsContentRunning && currentSchedule != null)
            {
                InterruptedSchedulesStack.Push(currentSchedule);
            }
            StartContent(trigger.Schedule.Playlist);
            currentSchedule = trigger.Schedule;
        }

        private void onStopScheduledPlaylist(ScheduleTrigger trigger)
        {
            // A null currentSchedule means content was stopped outside the scheduler. Then nothing
            // is stopped or resumed, and no next triggers are set for the schedule.
            if (currentSchedule == null)
            {
                log.Info("The schedule was stopped manually");
                return;
            }
            // Content stops only when the trigger belongs to the playing schedule. Its next
            // occurrence is then queued, and the interrupted schedules are walked.
            if (IsContentRunning && currentSchedule.Id == trigger.Schedule.Id) StopContent();
            setNextScheduleTriggers(trigger.Schedule);
            var repeat = true;
            do
            {
                var latest = InterruptedSchedulesStack.Count == 0 ? null : InterruptedSchedulesStack.Pop();
                if (latest != null)
                {
                    ScheduleTrigger stopTrigger = ScheduleTriggers.FirstOrDefault(x => x.TokenEvent == TokenEvent.Stop && x.Schedule.Id == latest.Id);

                    // A popped schedule with no Stop trigger (turned off or over) is not resumed.
                    if (stopTrigger == null)
                    {
                        continue;
                    }
                    // A popped schedule whose own Stop time has passed is not resumed. Its trigger
                    // is dropped, its next occurrence is queued, and the loop pops the next one.
                    if (stopTrigger.TriggerTime < DateTime.Now)
                    {
                        ScheduleTriggers.RemoveAll(x => x == stopTrigger);
                        setNextScheduleTriggers(stopTrigger.Schedule);
                    }
                    else
                    {
                        List<ApplicationInfo> target = latest.Playlist.PlaylistItems.Select(a => NativizeApp.Nativize(a, screen)).Where(x => x != null).OrderBy(x => x.PositionInPlaylist).ToList();
                        if (target.Count == 0)
                        {
                            // A resumable schedule with no playable items ends the walk, and that
                            // schedule is not pushed back.
                            return;
                        }
                        // While another schedule plays Start is refused: that one stays current, and
                        // the popped one stays interrupted unless this Stop was its own.
                        if (Start(target, StartContentOption.Playlist, ScreenContentMode.Schedule))
                        {
                            currentPlaylist = latest.Playlist;
                            currentSchedule = latest;
                        }
                        else if (latest.Id != trigger.Schedule.Id)
                        {
                            InterruptedSchedulesStack.Push(latest);
                        }
                        repeat = false;
                    }
                }
                else
                {
                    repeat = false;
                }
            } while (repeat);
        }

        /// <summary>
        /// Fires due triggers each second under _lockScheduleTriggers. A schedule whose Start and
        /// Stop are both due is left out of this tick's ready list by RemoveNotNeededTriggers.
        /// </summary>
        private void CalendarTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A tick that comes while a slow handler runs waits for it, so no trigger fires twice.
            lock (_lockScheduleTriggers)
            {
                if (ScheduleTriggers.Count == 0)
                {
                    return;
                }
                //will check to see if there are more than 1 trigger
                var ready = ScheduleTriggers.Where(x => x.TriggerTime <= DateTime.Now).ToList();
                RemoveNotNeededTriggers(ready);

                // Due triggers fire in list order. onStopScheduledPlaylist may add new triggers to
                // ScheduleTriggers, but those are not in ready, so they wait for a later tick.
                for (var i = 0; i < ready.Count; i++)
                {
                    if (ready[i].TokenEvent == TokenEvent.Start)
                    {
                        // The trigger is removed before its handler runs, so a later tick does not
                        // fire it again.
                        ScheduleTriggers.RemoveAll(scheduleTrigger => scheduleTrigger == ready[i]);
                        onStartScheduledPlaylist(ready[i]);
                    }
                    else if (ready[i].TokenEvent == TokenEvent.Stop)
                    {
                        ScheduleTriggers.RemoveAll(scheduleTrigger => scheduleTrigger == ready[i]);
                        onStopScheduledPlaylist(ready[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Is stoping the playlist more important that starting one ?
        ///                     No ====== remove Stop
        ///                     Yes ===== remove Start
        /// </summary>
        /// <param name="triggers"></param>
        /// <returns></returns>
        private void RemoveNotNeededTriggers(List<ScheduleTrigger> triggers)
        {
            // Groups the due triggers per schedule. When a schedule's Start and Stop are both
            // already due, for example after the machine slept through the whole window, every
            // trigger of that schedule is removed from this list, so neither fires.
            foreach (var triggerGroup in triggers.GroupBy(trigger => trigger.Schedule))
            {
                bool startIsMoreImportant = triggerGroup.Any(trigger => trigger.TokenEvent == TokenEvent.Start && trigger.TriggerTime <= DateTime.Now);
                bool stopIsMoreImportant = triggerGroup.Any(trigger => trigger.TokenEvent == TokenEvent.Stop && trigger.TriggerTime <= DateTime.Now);
                if (stopIsMoreImportant && startIsMoreImportant)
                {
                    triggers.RemoveAll(scheduleTrigger => scheduleTrigger.Schedule == triggerGroup.FirstOrDefault().Schedule);
                }  
            }
        }

        /// <summary>
        /// Rebuilds the schedule triggers from the locally stored schedules of this screen.
        /// </summary>
        public void SynchSchedulesWithLocalData()
        {
            // Nothing is loaded for a screen without an ID. Otherwise every other stored schedule
            // gets fresh triggers.
            if (screen.ScreenID == null)
            {
                return;
            }
            lock (_lockScheduleTriggers)
            {
                List<Schedule> schedules = _unitOfWork.SchedulesRepository.GetByScreen(screen.ScreenID);
                // The schedule currently playing keeps its pending Stop trigger and is skipped
                // below, so that it is not started again.
                ScheduleTriggers = ScheduleTriggers.Where(x => x.TokenEvent == TokenEvent.Stop && x.Schedule.Id == this.currentSchedule?.Id).ToList();
                foreach (Schedule item in schedules)
                {
                    if (this.currentSchedule?.Id != item.Id)
                    {
                        setNextScheduleTriggers(item);
                    }
                }
            }
        }

        private void setNextScheduleTriggers(Schedule item)
        {
            // The factory picks the trigger builder for this schedule. A null pair means no
            // further occurrence, and the schedule is then deleted from the repository. Either
            // half of the pair may be missing and is skipped.
            Tuple<ScheduleTrigger, ScheduleTrigger> nextTriggers = ScheduleFactory.ScheduleFactory.Create(item).CreateNextTriggers(item);
            if (nextTriggers == null)
            {
                _unitOfWork.SchedulesRepository.Remove(item);
                return;
            }
            if (nextTriggers.Item1 != null)
            {
                this.ScheduleTriggers.Add(nextTriggers.Item1);
            }
            if (nextTriggers.Item2 != null)
            {
                this.ScheduleTriggers.Add(nextTriggers.Item2);
            }
        }

        /// <summary>
        /// Create, update and turn-on all store the schedule with Update. Turn-off removes it. Each
        /// one rebuilds the triggers at once.
        /// </summary>
        public void CreateSchedule(Schedule schedule)
        {
            _unitOfWork.SchedulesRepository.Update(schedule);
            this.SynchSchedulesWithLocalData();
        }
        public void UpdateSchedule(Schedule schedule)
        {
            _unitOfWork.SchedulesRepository.Update(schedule);
            this.SynchSchedulesWithLocalData();
        }
        public void TurnOffSchedule(Schedule schedule)
        {
            _unitOfWork.SchedulesRepository.Remove(schedule);
            this.SynchSchedulesWithLocalData();
        }
        public void TurnOnSchedule(Schedule schedule)
        {
            _unitOfWork.SchedulesRepository.Update(schedule);
            this.SynchSchedulesWithLocalData();
        }

        public TimeSpan TimeLeft
        {
            get
            {
                // Zero before the first start or after Stop. It clamps at zero once the slot has
                // run out.
                var currentApp = app ?? firstapp;
                if (lastAppStartedSnapshot == null || currentApp == null)
                {
                    return new TimeSpan();
                }

                TimeSpan passed = DateTime.Now - lastAppStartedSnapshot.Value;
                TimeSpan left = currentApp.TimeDuration < passed ? new TimeSpan(0, 0, 0) : currentApp.TimeDuration - passed;
                // Rebuilt from hours, minutes and seconds only, so days and fractions drop. With 5
                // min left after 2 min 30.7 s, 2 min 29.3 s becomes 0:02:29.
                return new TimeSpan(left.Hours, left.Minutes, left.Seconds);
            }
        }

        public int PercentProgress
        {
            get
            {
                var currentApp = app ?? firstapp;

                // Returns 100 with no running slot and 0 with no app. Otherwise it is the elapsed
                // share of TimeDuration, rounded to two decimals and not clamped: 45 s of 60 s
                // gives 75, and 90 s of 60 s gives 150.
                if (lastAppStartedSnapshot == null)
                {
                    return 100;
                }
                if (currentApp == null)
                {
                    return 0;
                }
                TimeSpan passed = DateTime.Now - lastAppStartedSnapshot.Value;
                return (int)(Math.Round(passed.Ticks / (double)currentApp.TimeDuration.Ticks, 2) * 100);
            }
        }

        public ApplicationInfo CurrentApp => app ?? firstapp;

        public Schedule CurrentSchedule => currentSchedule; 

    }
}
