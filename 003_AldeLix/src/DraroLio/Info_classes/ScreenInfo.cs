using AldeLix.Forms;
using AldeLix.Helpers;
using AldeLix.Helpers.MonitorInfo;
using AldeLix.DraroLio.Content_manager;
using AldeLix.DraroLio.Data_management;
using AldeLix.DraroLio.Util;
using Newtonsoft.Json;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Enumerations;
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;


namespace AldeLix.DraroLio.Info_classes
{
    /// <summary>
    /// Per-monitor state: Windows device name, bounds, unique ID, content manager and the name/ID
    /// splash overlay. Members marked JsonIgnore are left out when serialized.
    /// </summary>
    public class ScreenInfo
    {
        public BackgroundImageForm BckgImageFrm;
        private Point containerLocation;

        [JsonIgnore]
        public ContentManager ContentManager;
        [JsonIgnore]
        public Playlist CurrentPlaylist { get { return ContentManager?.Playlist; }
            set {
                if (ContentManager?.Playlist?.Id == value.Id) ContentManager.SetAndConfigurePlaylist(value);
                else throw new ArgumentException(Maw.Domain.Core.Constants.Desktop.ExceptionMessagesDesktopConstants.PlaylistAccessViolation);
            } }
        /// <summary>
        /// 1-based position of this screen in Screen.AllScreens, matched by WindowsName; e.g. a
        /// name found at index 2 gives 3. A primary screen at Windows index 0 gives 1 without a
        /// lookup. An empty MonitorsInfo or an unmatched name falls back to WindowsScreenOneIndex.
        /// </summary>
        public int IndexByUID
        {
            get
            {
                if (AldeLix.DraroLio.ScreenManager.ScreenManager.MonitorsInfo.Any())
                {
                    if (WindowsScreenIndex == 0 && IsPrimaryScreen) return 1;
                    // Fall in case WindowsName is not matching DevicesName from windows
                    else
                    {
                        try
                        {
                            // The throw only routes a missing name into the catch, which logs
                            // every MonitorsInfo device name before falling back.
                            var scr = Screen.AllScreens.ToList().FirstOrDefault(s => s.DeviceName == WindowsName);
                            if (scr == null)
                                throw new Exception(string.Format(
                                    Maw.Domain.Core.Constants.Desktop.ExceptionMessagesDesktopConstants.MonitorNameIsNotPresentInMonitorsInfo, WindowsName));

                            return Screen.AllScreens.ToList().IndexOf(scr) + 1;
                        }
                        catch (Exception exception)
                        {
                            var monitorsInfoToString = string.Join(",",
                                ScreenManager.ScreenManager.MonitorsInfo.Select(m => m.Device_Name ?? "(null)"));
                            log.Warn($"Exception at {nameof(IndexByUID)}. Exception message: {exception.Message}. " +
                                $"MonitorsInfo listing: {monitorsInfoToString}. Returning this.{nameof(WindowsScreenOneIndex)}.");

                            return WindowsScreenOneIndex;
                        }
                    }
                }
                return WindowsScreenOneIndex;
            }
        }
        public string ScreenID { get; set; }
        public string Name { get; set; }
        public int Resolution { get; set; }
        public int WindowsScreenIndex { get; set; }
        public string DuplicatedScreenDeviceId { get; set; }
        public bool IsPrimaryScreen { get; set; }
        /// <summary>
        /// String form of IsPrimaryScreen for serialization. Exact "True" and "False" skip
        /// conversion. Other text goes to Convert.ToBoolean, which throws FormatException unless it
        /// is true/false in any casing. A null value throws on Equals.
        /// </summary>
        public string IsPrimaryScreenSerialize
        {
            get => this.IsPrimaryScreen ? "True" : "False";
            set {
                if (value.Equals("True"))
                    this.IsPrimaryScreen = true;
                else if (value.Equals("False"))
                    this.IsPrimaryScreen = false;
                else
                    this.IsPrimaryScreen = Convert.ToBoolean(value);
            }
        }

        // Windows name
        public string WindowsName { get; set; }
        public Rectangle ScreenBounds { get; set; }
        public Rectangle ScreenWorkingArea { get; set; }
        public Rectangle ScaledBounds { get; set; }
        /// <summary>
        /// Represents UID, wich we save and rema as Screen Identifier in all out processes
        /// In addition, this property could be evaluated to specified device, even his display number will change.
        /// </summary>
        public string ScreenUniqueID { get; set; }

        [JsonIgnore]
        private readonly UnitOfWork unitOfWork = new UnitOfWork();

        public string BackgroundImage { get; set; }
        public bool DisplayBackgroundImage { get; set; }
        public int WindowsScreenOneIndex { get; set; }
        public double TimePeriod { get; set; }
        public bool AutomaticMode { get; set; }
        public float ScalingFactor { get; set; }
        public Playlist AssignedPlaylist { get; set; }

        [JsonIgnore]
        public int ImageResolutionWidth { get; set; } = 220;

        [JsonIgnore]
        public int ImageResolutionHeight { get; set; } = 140;

        public StartOptions StartOptions { get; set; }
        /// <summary>
        /// Copies X and Y into the backing field; -999999 in both marks a location not yet set.
        /// </summary>
        public Point ContainerLocation { get => containerLocation;
            set {
                containerLocation.X = value.X;
                containerLocation.Y = value.Y;
            }
        } //internal use only! Do not use it! Sets default on start
        public int PercentSizeContainerLayout { get; set; } //internal use only! Do not use it! Sets default on start

        public Forms.SplashNameId Splash { get; set; }
        public bool SplashIsOpen { get; set; }

        public Thread SplashThread { get; set; }

        public bool IsPending { get; set; }

        /// <summary>
        /// Indexes Screen.AllScreens directly, so WindowsScreenIndex must be in range; the -1 "not
        /// found" value throws here.
        /// </summary>
        private Point SplashNameIDLocation()
        {
            int x = Screen.AllScreens[WindowsScreenIndex].Bounds.Location.X;
            int y = Screen.AllScreens[WindowsScreenIndex].Bounds.Location.Y;

            return new Point(x, y);
        }

        public void InitContentManager()
        {
            ContentManager = new ContentManager(this);
        }

        /// <summary>
        /// Needs InitContentManager first; a null ContentManager throws here and in the other
        /// members that call it without a null check.
        /// </summary>
        public bool IsSchedulerRunning()
        {
            return ContentManager.IsContentRunning;
        }

        /// <summary>
        /// Ignored unless content is running.
        /// </summary>
        public void AddAppToCurrentRuntime(ApplicationInfo appInfo)
        {
            if (ContentManager.IsContentRunning) ContentManager.AddApp(appInfo);
        }

        public void RemoveAppFromCurrentRuntime(int appID)
        {
            if (ContentManager.IsContentRunning) ContentManager.RemoveApp(appID);
        }

        /// <summary>
        /// IsCalendar is written only when content is running; otherwise the caller's value is left
        /// as is.
        /// </summary>
        public bool IsSchedulerRunning(ref bool IsCalendar)
        {
            if (IsSchedulerRunning())
            {
                IsCalendar = ContentManager.ContentMode == ScreenContentMode.Calendar;
                return true;
            }
            return false;
        }

        public TimeSpan? GetSchedulerCountDown()
        {
            if (ContentManager == null || !ContentManager.IsContentRunning) return null;
            else return ContentManager.TimeLeft;
        }

        public bool IsSchedulerContainApps()
        {
            return AldeLix.DraroLio.ScreenManager.ScreenManager.getAppListFromDBByScreenID(ScreenID).Count != 0;
        }

        public void UpdateAppSetting(ApplicationInfo app)
        {
            ContentManager.UpdateAppSettings(app);
        }

        public void UpdateNameOnSplash(string name)
        {
            if (SplashIsOpen)
            {
                // The splash is created on SplashThread, so the update is marshalled to that
                // thread through Invoke.
                Splash?.Invoke((MethodInvoker)delegate
                {
                    Splash.UpdateName(name);
                });
            }

        }

        /// <summary>
        /// Each call starts a new thread that hosts the splash as a modal dialog, so the thread
        /// lives until the form closes. While that thread is still alive its splash stays and no
        /// new thread starts. SplashIsOpen is set before the range check, so it stays true even
        /// when no splash is shown.
        /// </summary>
        public void ShowSplashNameId(int index)
        {
            SplashIsOpen = true;
            if (SplashThread != null && SplashThread.IsAlive) return;
            SplashThread = new Thread(() =>
           {
               // A screen index past the current monitor count shows nothing.
               if (Screen.AllScreens.Length <= WindowsScreenIndex) return;
               if (Splash == null || Splash.IsDisposed)
                   Splash = new Forms.SplashNameId(Name, index.ToString(), SplashNameIDLocation(),
                       ScreenBounds);
               Splash.WindowState = FormWindowState.Normal;
               Splash.TopLevel = true;
               Splash.TopMost = true;
               Splash.Shown += SplashOnShow;
               Splash.ShowDialog();
           });
            SplashThread.Start();
        }

        private void SplashOnShow(object sender, EventArgs e)
        {
            // Runs on the splash thread after the form is shown, when its handle is expected to
            // exist.
            if (Splash.Handle == IntPtr.Zero) throw new ArgumentException();

            ScreenManager.ScreenManager.SetForegroundWindow(Splash.Handle);
            ScreenManager.ScreenManager.SetForegroundWindow(Splash.Handle);
        }

        /// <summary>
        /// True when no live splash thread exists, or when disposal succeeded and the thread was
        /// joined. False when disposal failed or anything threw. Disposing the form ends
        /// ShowDialog, which lets the thread finish so Join returns. SplashIsOpen is cleared unless
        /// disposal failed (the splash may still appear, so a later call can close it) or an
        /// exception escapes.
        /// </summary>
        public bool KillSplashNameId()
        {
            bool preserveSplash = true;
            try
            {
                if (SplashThread != null && SplashThread.IsAlive)
                {
                    if (DisposeSplashNameId())
                    {
                        SplashThread.Join();
                    }
                    else
                    {
                        preserveSplash = false;
                    }
                }
                SplashIsOpen = !preserveSplash;
                return preserveSplash;
            }
            catch (Exception e)
            {
                log.Error(Maw.Domain.Core.Constants.Desktop.DesktopConstants.ErrorMessage + " Error appeared while killing splash. Details: " + e?.ToString());
                return false;
            }
        }

        private bool DisposeSplashNameId()
        {
            try
            {
                //Add method to UI thread form
                Splash.Invoke((Action)(() => Splash.Dispose()));
                return true;
            }
            catch (Exception e)
            {
                log.Error(Maw.Domain.Core.Constants.Desktop.DesktopConstants.ErrorMessage + " Error appeared while killing splash. Details: " + e?.ToString());
                return false;
            }
        }

        /// <summary>
        /// Builds a throwaway instance that resolves the index through the repository; -1 when no
        /// screen matches.
        /// </summary>
        public static int GetAllScreenIndex(string screenID)
        {
            return new ScreenInfo(screenID).WindowsScreenIndex;
        }

        /// <summary>
        /// For each screen, the device name is cut at the first NUL and compared with
        /// deviceName. A match is either deviceName containing that name with a '\' at index 12, or
        /// equal leading characters (at least 13). E.g. "\\.\DISPLAY1\Monitor0" matches
        /// "\\.\DISPLAY1". "\\.\DISPLAY10\Monitor0" has '0' at index 12, so it does not. deviceName
        /// must be at least 13 characters and as long as each cut name, or Substring throws.
        /// </summary>
        private void setAllScreensIndexByDeviceName(string deviceName)
        {
            if (!string.IsNullOrEmpty(deviceName))
            {
                for (var index = 0; index < Screen.AllScreens.Length; index++)
                {
                    // Get system name of monitor.
                    var nameLength = 0;
                    for (; nameLength < Screen.AllScreens[index].DeviceName.Length &&
                           Screen.AllScreens[index].DeviceName[nameLength] != '\0'; nameLength++)
                    {
                        // Empty loop.
                    }

                    var systemNameOfMonitor = Screen.AllScreens[index].DeviceName.Substring(0, nameLength);

                    int prefixLength = 13;
                    if (nameLength > 13)
                        prefixLength = nameLength;

                    string deviceNamePrefix = deviceName.Substring(0, prefixLength);

                    // For Wndows8(Windows server edition) see string \\.\DISPLAY4
                    if ((deviceName.Contains(systemNameOfMonitor) && deviceName[12] == '\\') || deviceNamePrefix == systemNameOfMonitor)
                    {
                        WindowsScreenIndex = index;
                        return;
                    }
                }
            }

            // Reached for an empty name or no match; -1 means "not found" and is logged at Fatal.
            WindowsScreenIndex = -1;

            log.FatalFormat("setAllScreensIndexByDeviceName({0}) = {1}", deviceName, WindowsScreenIndex);
        }

        private void SetAllScreensIndexByScreenUniqueId()
        {
            var screenName = IdentifyScreens.GetScreenNameByUniqueId(ScreenUniqueID);
            setAllScreensIndexByDeviceName(screenName);
        }

        public void RemoveProcFromScheduler(int procID)
        {
            if (ContentManager.IsContentRunning) ContentManager.RemoveProc(procID);
        }

        //--------- Constructors --------
        public ScreenInfo() { }

        /// <summary>
        /// Fills only ScreenUniqueID and WindowsScreenIndex; everything else keeps its default.
        /// </summary>
        public ScreenInfo(string id)
        {
            ScreenUniqueID = unitOfWork.ScreensRepository.GetScreenUniqueIDByID(id);
            SetAllScreensIndexByScreenUniqueId();
        }

        /// <summary>
        /// ScreenID and Name stay null until assigned. The -999999 values mark the container layout
        /// as not yet set. WindowsScreenOneIndex is the index plus one, e.g. 0 gives 1.
        /// </summary>
        public ScreenInfo(Screen scr, int windowsScreenIndex)
        {
            ScreenID = null;
            Name = null;
            Resolution = scr.BitsPerPixel;

            IsPrimaryScreen = scr.Primary;

            // Get system name of monitor.
            var nameLength = 0;
            // Anything after a NUL in the device name is dropped; only the leading part is used as
            // WindowsName and for the unique-ID lookup. Mono's names ("Display 1") keep their number.
            for (; nameLength < scr.DeviceName.Length && scr.DeviceName[nameLength] != '\0'; nameLength++)
            {
                // Empty loop.
            }

            var systemNameOfMonitor = scr.DeviceName.Substring(0, nameLength);
            log.InfoFormat("System name of screen: {0}", systemNameOfMonitor);
            WindowsName = systemNameOfMonitor;

            ScreenBounds = scr.Bounds;
            ScreenWorkingArea = scr.WorkingArea;
            ScreenUniqueID = IdentifyScreens.GetUniqueIdByScreenName(systemNameOfMonitor);
            WindowsScreenIndex = windowsScreenIndex;
            BackgroundImage = null;
            BckgImageFrm = null;
            PercentSizeContainerLayout = -999999;
            ContainerLocation = new Point(-999999, -999999);
            DisplayBackgroundImage = false;
            WindowsScreenOneIndex = WindowsScreenIndex + 1;
            TimePeriod = 0;
            AutomaticMode = true;
            StartOptions = StartOptions.AsSetup;

            // Uses ScreenBounds.Width and WindowsName, so both must be assigned before this line.
            ScalingFactor = MonitorInfoHelper.GetScalingFactor(ScreenBounds.Width, WindowsName);
            ScaledBounds = MonitorInfoHelper.GetBounds(WindowsName);
        }

        /// <summary>
        /// Same steps as the Screen overload, taking the values directly.
        /// </summary>
        public ScreenInfo(string screenName, int bitsPerPixel, bool isPrimary, Rectangle bounds, Rectangle workingArea, int windowsScreenIndex)
        {
            ScreenID = null;
            Name = null;
            Resolution = bitsPerPixel;

            IsPrimaryScreen = isPrimary;

            // Get system name of monitor.
            var nameLength = 0;
            for (; nameLength < screenName.Length && screenName[nameLength] != '\0'; nameLength++)
            {
                // Empty loop.
            }

            var systemNameOfMonitor = screenName.Substring(0, nameLength);
            log.InfoFormat("System name of screen: {0}", systemNameOfMonitor);
            WindowsName = systemNameOfMonitor;

            ScreenBounds = bounds;
            ScreenWorkingArea = workingArea;
            ScreenUniqueID = IdentifyScreens.GetUniqueIdByScreenName(systemNameOfMonitor);
            WindowsScreenIndex = windowsScreenIndex;
            BackgroundImage = null;
            BckgImageFrm = null;
            PercentSizeContainerLayout = -999999; //internal use only! Do not use it! Sets defaul on start
            ContainerLocation = new Point(-999999, -999999); //internal use only! Do not use it! Sets defaul on start
            DisplayBackgroundImage = false;
            WindowsScreenOneIndex = WindowsScreenIndex + 1;
            TimePeriod = 0;
            AutomaticMode = true;
            StartOptions = StartOptions.AsSetup;

            ScalingFactor = MonitorInfoHelper.GetScalingFactor(ScreenBounds.Width, WindowsName);
            ScaledBounds = MonitorInfoHelper.GetBounds(WindowsName);
        }

        /// <summary>
        /// Shallow copy built through the parameterless constructor, so no repository or screen
        /// lookup runs. BckgImageFrm shares the same form instance. ContentManager, the splash
        /// members, IsPending, ScalingFactor, ScaledBounds, AssignedPlaylist and
        /// DuplicatedScreenDeviceId are not copied.
        /// </summary>
        public static ScreenInfo Clone(ScreenInfo scr)
        {
            return new ScreenInfo
            {
                ScreenID = scr.ScreenID,
                Name = scr.Name,
                Resolution = scr.Resolution,
                IsPrimaryScreen = scr.IsPrimaryScreen,
                WindowsName = scr.WindowsName,
                ScreenBounds = scr.ScreenBounds,
                ScreenWorkingArea = scr.ScreenWorkingArea,
                WindowsScreenIndex = scr.WindowsScreenIndex,
                ScreenUniqueID = scr.ScreenUniqueID,
                BackgroundImage = scr.BackgroundImage,
                BckgImageFrm = scr.BckgImageFrm,
                ContainerLocation = scr.ContainerLocation, //internal use only! Do not use it! Sets defaul on start
                PercentSizeContainerLayout = scr.PercentSizeContainerLayout, //internal use only! Do not use it! Sets defaul on start
                DisplayBackgroundImage = scr.DisplayBackgroundImage,
                WindowsScreenOneIndex = scr.WindowsScreenOneIndex,
                TimePeriod = scr.TimePeriod,
                AutomaticMode = scr.AutomaticMode,
                StartOptions = scr.StartOptions
            };
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
