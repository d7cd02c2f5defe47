/*
 * Maps each active display source reported by the Windows display-configuration API to its desktop
 * rectangle and a 1-based Windows display number. GetPositionsAndWindowsIdsByScreenNumber queries
 * the active paths and modes and builds a rectangle for each source mode. It then matches that
 * rectangle against WindowsIdByScreenRectangle, which pairs each Screen's bounds with a number
 * taken from the ordered MonitorsInfo list. Three static lazy caches hold these results; each is
 * rebuilt on access when null or empty, and ResetDisplayPositionsCache clears all three so the
 * next call queries the system again. The nested structs and enums mirror native DisplayConfig
 * types so P/Invoke can marshal them.
 */
using DisplayDevInformation;
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;
using System.ComponentModel;

namespace AldeLix.Walls.WinApi.Implementations
{
    public static class Win32ApiHelper
    {
        /// <summary>
        /// The logger is named after the declaring type, found through reflection, so log lines
        /// from this helper carry its class name.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The DisplayConfig functions return a Win32 error code, and zero is the only value
        /// treated as success here.
        /// </summary>
        public const int ERROR_SUCCESS = 0;
        /// <summary>
        /// Cached result of GetPositionsAndWindowsIdsByScreenNumber, keyed by the source mode id as
        /// a string; null or empty means it will be rebuilt.
        /// </summary>
        private static Dictionary<string, Tuple<Rectangle, int>> _positionsAndWindowsIdsByScreenNumber = null;
        /// <summary>
        /// Cached list of (screen bounds, Windows number) pairs, built by
        /// WindowsIdByScreenRectangle in Screen.AllScreens order.
        /// </summary>
        private static List<Tuple<Rectangle, int>> _rectangleByWindowsId = null;
        /// <summary>
        /// Cached, ordered monitor list behind the MonitorsInfo property; the position of an entry
        /// plus one becomes its Windows number.
        /// </summary>
        private static List<DisplayDevInformation.DisplayDevInformation.MONITOR_INFORMATION> _monitorsInfo = null;

        /// <summary>
        /// Reports how many path and mode elements QueryDisplayConfig will need for the given
        /// flags; the counts size the arrays passed to the next call.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetDisplayConfigBufferSizes(QUERY_DEVICE_CONFIG_FLAGS Flags, out uint NumPathArrayElements, out uint NumModeInfoArrayElements);

        /// <summary>
        /// Fills the caller-allocated path and mode arrays and updates both counts to the number of
        /// elements written; the topology pointer is only used with QDC_DATABASE_CURRENT, so
        /// IntPtr.Zero is passed here.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int QueryDisplayConfig(QUERY_DEVICE_CONFIG_FLAGS Flags, ref uint NumPathArrayElements, [Out] DISPLAYCONFIG_PATH_INFO[] PathInfoArray, ref uint NumModeInfoArrayElements, [Out] DISPLAYCONFIG_MODE_INFO[] ModeInfoArray, IntPtr CurrentTopologyId);

        /// <summary>
        /// Reads a target's name data into the struct; the API selects the request from header.type
        /// and checks header.size against the struct.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME deviceName);

        public static Dictionary<string, Tuple<Rectangle, int>> GetPositionsAndWindowsIdsByScreenNumber()
        {
            // An empty dictionary counts as not cached, so a run that matched nothing is retried
            // on the next call.
            if (_positionsAndWindowsIdsByScreenNumber == null || !_positionsAndWindowsIdsByScreenNumber.Any())
            {
                _logger.Info("Starting init. of positionsAndWindowsIdsByScreenNumber");
                _positionsAndWindowsIdsByScreenNumber = new Dictionary<string, Tuple<Rectangle, int>>();
                try
                {
                    var result = 0;
                    uint pathCount = 0;
                    uint modeCount = 0;
                    // Buffer sizes must be fetched first because QueryDisplayConfig writes into
                    // arrays the caller has already allocated.
                    result = GetDisplayConfigBufferSizes(QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS, out pathCount, out modeCount);

                    if (result != ERROR_SUCCESS)
                    {
                        throw new Win32Exception(result);
                    }

                    _logger.InfoFormat("GetPositionsAndWindowsIdsByScreenNumber: PathCount is {0}. ModeCount is {1}.", pathCount, modeCount);

                    var displayPaths = new DISPLAYCONFIG_PATH_INFO[pathCount];
                    var modes = new DISPLAYCONFIG_MODE_INFO[modeCount];

                    // The same QDC_ONLY_ACTIVE_PATHS flag must be used as in the size query, or
                    // the counts may not fit the arrays.
                    result = QueryDisplayConfig(QUERY_DEVICE_CONFIG_FLAGS.QDC_ONLY_ACTIVE_PATHS, ref pathCount, displayPaths, ref modeCount, modes, IntPtr.Zero);

                    if (result != ERROR_SUCCESS)
                    {
                        throw new Win32Exception(result);
                    }

                    _logger.InfoFormat("GetPositionsAndWindowsIdsByScreenNumber, After QueryDisplayConfig: PathCount is {0}. ModeCount is {1}.", pathCount, modeCount);

                    // Built before matching; if a screen's device name is not found in
                    // MonitorsInfo, this throws and lands in the catch below, leaving the
                    // dictionary empty.
                    var windowsIdByScreenRectangle = WindowsIdByScreenRectangle();
                    // Keeps mode entries whose id equals the source id of some active path,
                    // skipping id 0. The query is lazy, so it runs once for the Count in the log
                    // line and again in the loop.
                    var relevantModes = modes.Where(modeInfo => displayPaths.Select(pathInfo => pathInfo.sourceInfo.id).Contains(modeInfo.id) && modeInfo.id != 0);
                    _logger.InfoFormat("GetPositionsAndWindowsIdsByScreenNumber: Relevant modes count is {0}.", relevantModes.Count());

                    foreach (var mode in relevantModes)
                    {
                        // The dictionary key is the source id in decimal text; for example, source
                        // id 2 becomes the key "2".
                        var key = mode.id.ToString();
                        // Source position and size are in desktop coordinates, so x or y can be
                        // negative for a display placed left of or above the primary one.
                        var rect = new Rectangle(mode.modeInfo.sourceMode.position.x, mode.modeInfo.sourceMode.position.y, (int)mode.modeInfo.sourceMode.width, (int)mode.modeInfo.sourceMode.height);
                        // Requires an exact match of x, y, width and height with a Screen.Bounds.
                        // The pairs are Tuple references, so a miss yields null.
                        var rectAndId = windowsIdByScreenRectangle.FirstOrDefault(p =>  p.Item1.Equals(rect));
                        if (rectAndId != null)
                        {
                            // Dictionary.Add throws on a repeated key; the catch then keeps the
                            // entries already added.
                            _positionsAndWindowsIdsByScreenNumber.Add(key, rectAndId);
                        }
                        else
                        {
                            // An unmatched source is only logged and gets no entry in the result.
                            _logger.InfoFormat("GetPositionsAndWindowsIdsByScreenNumber: rectAndId not found for key {0}.", key);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged, not rethrown, and whatever was collected is returned. An
                    // empty result is rebuilt on the next call, while a partial non-empty one
                    // stays cached until ResetDisplayPositionsCache.
                    _logger.Error("GetPositionsAndWindowsIdsByScreenNumber error", ex);
                }
                _logger.InfoFormat("Init. of positionsAndWindowsIdsByScreenNumber finished. Returning {0} items.", _positionsAndWindowsIdsByScreenNumber.Count);
            }
            return _positionsAndWindowsIdsByScreenNumber;
        }

        /// <summary>
        /// Clears all three caches together, since the position map is derived from the screen
        /// list, which is in turn derived from MonitorsInfo.
        /// </summary>
        public static void ResetDisplayPositionsCache()
        {
            _logger.Info("ResetDisplayPositionsCache() called.");
            _monitorsInfo = null;
            _rectangleByWindowsId = null;
            _positionsAndWindowsIdsByScreenNumber = null;
        }

        /// <summary>
        /// Returns one (Bounds, Windows number) pair per entry of Screen.AllScreens, in that order,
        /// and caches the list only after every screen has been processed.
        /// </summary>
        private static List<Tuple<Rectangle, int>> WindowsIdByScreenRectangle()
        {
            if (_rectangleByWindowsId == null || !_rectangleByWindowsId.Any())
            {
                _logger.Info("Starting init. of WindowsIdByScreenRectangle");
                var list = new List<Tuple<Rectangle, int>>();
                var screens = Screen.AllScreens;
                int windowsId;

                // screens is an array, so Count() here is the LINQ extension and returns its
                // length.
                for (int i = 0; i < screens.Count(); i++)
                {
                    // Reset for each screen so a value from the previous iteration cannot carry
                    // over.
                    windowsId = 0;

                    if (!MonitorsInfo.Any())
                    {
                        // Without monitor data, numbers follow screen order: the third screen in
                        // AllScreens gets 3.
                        windowsId = i + 1;
                    }
                    else if (i == 0 && screens[i].Primary)
                    {
                        // When the first screen is primary it is numbered 1 without a lookup; a
                        // non-primary first screen goes through the name lookup below.
                        _logger.Info("Function 'WindowsIdByScreenRectangle', Rule exception - Id is set to 1.");
                        windowsId = 1;
                    }
                    else
                    {
                        // After the loop, j is the length of the device name up to the first space
                        // or NUL character, which drops any padding.
                        int j = 0;
                        for (; j < screens[i].DeviceName.Length;)
                        {
                            if (screens[i].DeviceName[j] != ' ' && screens[i].DeviceName[j] != '\x0')
                                j++;
                            else
                                break;
                        }

                        // The trailing backslash limits the match to whole names, so a name such
                        // as \\.\DISPLAY1\ does not match an entry containing \\.\DISPLAY10\.
                        var deviceName = screens[i].DeviceName.Substring(0, j) + "\\";

                        // Every screen must have a matching monitor entry; otherwise the full list
                        // is logged and an exception leaves this method without caching anything.
                        if (!MonitorsInfo.Any(m => m.Device_Name.Contains(deviceName)))
                        {
                            var monitorsInfoToLog = string.Join(Environment.NewLine, MonitorsInfo.Select(m => string.Format("Device_Name: {0}, Device_ID: {1}, Device_String: {2}, Hardware_ID: {3};", m.Device_Name, m.Device_ID, m.Device_String, m.Hardware_ID)));
                            _logger.ErrorFormat("monitorsInfo Device_Name's has no item that contains '{0}'. monitorsInfo Listing: {1}", deviceName, monitorsInfoToLog);
                            // Not caught in this method; the catch in
                            // GetPositionsAndWindowsIdsByScreenNumber handles it.
                            throw new Exception("deviceName not found in monitorsInfo");
                        }

                        // When several entries contain the device name, the last one in the sorted
                        // list decides the number.
                        var maxMonitor = MonitorsInfo.LastOrDefault(m => m.Device_Name.Contains(deviceName));
                        // The number is the 1-based position in MonitorsInfo; for example, a match
                        // at index 2 gives Windows number 3.
                        windowsId = MonitorsInfo.ToList().IndexOf(maxMonitor) + 1;
                    }
                    // Screen.Bounds is the rectangle that source modes are later compared against
                    // with Rectangle.Equals.
                    list.Add(new Tuple<Rectangle, int>(screens[i].Bounds, windowsId));
                }
                _rectangleByWindowsId = list;
                _logger.InfoFormat("Init. of WindowsIdByScreenRectangle finished. Returning {0} items: {1}", _rectangleByWindowsId.Count, string.Join(",", _rectangleByWindowsId.Select(w=>w.Item2)));
            }
            return _rectangleByWindowsId;
        }

        /// <summary>
        /// Ordered monitor list used to number screens. Because empty counts as not cached, every
        /// access re-runs the query while the list is empty (old OS or an error).
        /// </summary>
        private static List<DisplayDevInformation.DisplayDevInformation.MONITOR_INFORMATION> MonitorsInfo
        {
            get
            {
                if (_monitorsInfo == null || !_monitorsInfo.Any())
                {
                    _logger.Info("Starting init. of monitorsInfo");
                    try
                    {
                        var version = Environment.OSVersion;
                        // The list is only built on Win32NT from version 6.1 on, 10.0 included.
                        // Otherwise it stays empty.
                        if (version.Platform == PlatformID.Win32NT && version.Version >= new Version(6, 1))
                        {
                            // AllMonitors is read twice below, once for each of the two groups.
                            DisplayDevInformation.DisplayDevInformation displayInformation = new DisplayDevInformation.DisplayDevInformation();
                            // First group: entries whose Device_Name does not end in '0', reduced
                            // to the first entry per Registry_Key.
                            var monitorsOtherThanMonitor0 = displayInformation.AllMonitors.Where(m => m.Device_Name.Last() != '0').GroupBy(m=>m.Registry_Key).Select(y => y.First());
                            // Second group: entries ending in '0' whose number after "UID" in
                            // Registry_Key matches no UID in the first group, reduced to one per
                            // Registry_Key. A UID that fails Convert.ToInt64 throws, and the catch
                            // leaves the list empty.
                            var restOfMonitors = displayInformation.AllMonitors.Where(m => m.Device_Name.Last() == '0').Where(m=>!monitorsOtherThanMonitor0.Select(m0=>Convert.ToInt64(m0.Registry_Key.Substring(m0.Registry_Key.IndexOf("UID") + 3))).Contains(Convert.ToInt64(m.Registry_Key.Substring(m.Registry_Key.IndexOf("UID") + 3)))).GroupBy(m=>m.Registry_Key).Select(y=>y.First());
                            
                            // The first group comes first in the merged list; the sorts below
                            // decide the final order.
                            _monitorsInfo = monitorsOtherThanMonitor0.ToList();
                            _monitorsInfo.AddRange(restOfMonitors);
                            
                            if (_monitorsInfo.GroupBy(m=>m.Registry_Key).Any(x=>x.Count() > 1))
                            {
                                // With repeated registry keys, sorting is by the one character
                                // after "DISPLAY", then by UID; only one character is compared, so
                                // DISPLAY1 and DISPLAY12 share the key "1".
                                _monitorsInfo = _monitorsInfo.OrderBy(m => m.Device_Name.Substring(m.Device_Name.IndexOf("DISPLAY") + "DISPLAY".Length, 1)).ThenBy(monitor => Convert.ToInt64(monitor.Registry_Key.Substring(monitor.Registry_Key.IndexOf("UID") + 3))).ToList();
                            }
                            else
                            {
                                // Sorts ascending by the numeric UID; for example, keys ending
                                // UID256 and UID4352 order as 256 before 4352.
                                _monitorsInfo = _monitorsInfo.OrderBy(monitor => Convert.ToInt64(monitor.Registry_Key.Substring(monitor.Registry_Key.IndexOf("UID") + 3))).ToList();   
                            }

                            // The entry for DISPLAY1, when there is one, is moved to index 0, so it
                            // becomes Windows number 1, and the previous first entry moves to index 1.
                            var display1Monitor = _monitorsInfo.FirstOrDefault(m => m.Device_Name.Substring(m.Device_Name.IndexOf("DISPLAY") + "DISPLAY".Length, 2) == "1\\");
                            // A null Device_Name is taken as no DISPLAY1 entry, and no move is
                            // made when DISPLAY1 is already first.
                            if (display1Monitor.Device_Name != null && _monitorsInfo.First().Device_Name != display1Monitor.Device_Name)
                            {
                                // Remove followed by Insert keeps the order of every other entry
                                // unchanged.
                                _monitorsInfo.Remove(display1Monitor);
                                _monitorsInfo.Insert(0, display1Monitor);
                            }
                        }
                        else
                        {
                            _logger.Info("Property Get of 'monitorsInfo': Old OS detected.");
                            // An empty list makes WindowsIdByScreenRectangle number screens by
                            // their order in AllScreens.
                            _monitorsInfo = new List<DisplayDevInformation.DisplayDevInformation.MONITOR_INFORMATION>();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Property Get of 'monitorsInfo' error.", ex);
                        // Any failure while building the list leaves it empty rather than partly
                        // filled.
                        _monitorsInfo = new List<DisplayDevInformation.DisplayDevInformation.MONITOR_INFORMATION>();
                    }
                    _logger.InfoFormat("Init. of monitorsInfo finished. Returning {0} items.", _monitorsInfo.Count);
                }
                return _monitorsInfo;
            }
        }

        #region DllImports - Structures

        /// <summary>
        /// Width and height pair used for the active and total sizes in the video signal info.
        /// </summary>
        public struct DISPLAYCONFIG_2DREGION
        {
            public uint cx; public uint cy;
        }

        /// <summary>
        /// Common header for DisplayConfigGetDeviceInfo requests: type selects the query, size is
        /// the full struct size, and adapterId with id identify the device.
        /// </summary>
        public struct DISPLAYCONFIG_DEVICE_INFO_HEADER
        {
            public DISPLAYCONFIG_DEVICE_INFO_TYPE type; public uint size; public LUID adapterId; public uint id;
        }

        /// <summary>
        /// Request kinds for DisplayConfigGetDeviceInfo; the FORCE_UINT32 member only keeps the
        /// native enum 32 bits wide.
        /// </summary>
        public enum DISPLAYCONFIG_DEVICE_INFO_TYPE : uint
        {
            DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1,
            DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2,
            DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_PREFERRED_MODE = 3,
            DISPLAYCONFIG_DEVICE_INFO_GET_ADAPTER_NAME = 4,
            DISPLAYCONFIG_DEVICE_INFO_SET_TARGET_PERSISTENCE = 5,
            DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_BASE_TYPE = 6,
            DISPLAYCONFIG_DEVICE_INFO_FORCE_UINT32 = 0xFFFFFFFF
        }

        /// <summary>
        /// Unicode CharSet makes the ByValTStr fields inline WCHAR arrays, so the struct matches
        /// the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
            public DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS flags;
            public DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY outputTechnology;
            public ushort edidManufactureId;
            public ushort edidProductCodeId;
            public uint connectorInstance;
            /// <summary>
            /// Fixed 64-character inline buffer; a longer name is truncated by the marshaler.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string monitorFriendlyDeviceName;
            /// <summary>
            /// Fixed 128-character inline buffer for the device path.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string monitorDevicePath;
        }

        /// <summary>
        /// Native bit field wrapped as a single uint; individual flags must be masked out of value.
        /// </summary>
        public struct DISPLAYCONFIG_TARGET_DEVICE_NAME_FLAGS
        {
            public uint value;
        }

        /// <summary>
        /// One element of the mode array; infoType tells whether modeInfo holds a source or a
        /// target mode, and id is matched against path source ids.
        /// </summary>
        public struct DISPLAYCONFIG_MODE_INFO
        {
            public DISPLAYCONFIG_MODE_INFO_TYPE infoType;
            public uint id;
            public LUID adapterId;
            /// <summary>
            /// A union, so only the member that matches infoType holds meaningful data.
            /// </summary>
            public DISPLAYCONFIG_MODE_INFO_UNION modeInfo;
        }

        /// <summary>
        /// Explicit layout with both members at offset 0 reproduces the native union, so the two
        /// fields share the same bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct DISPLAYCONFIG_MODE_INFO_UNION
        {
            [FieldOffset(0)]
            public DISPLAYCONFIG_TARGET_MODE targetMode;
            [FieldOffset(0)]
            public DISPLAYCONFIG_SOURCE_MODE sourceMode;
        }

        /// <summary>
        /// Source mode: resolution in pixels, pixel format, and the top-left position of the source
        /// on the desktop.
        /// </summary>
        public struct DISPLAYCONFIG_SOURCE_MODE
        {
            public uint width;
            public uint height;
            public DISPLAYCONFIG_PIXELFORMAT pixelFormat;
            public POINTL position;
        }

        /// <summary>
        /// Target mode wraps only the video signal timing.
        /// </summary>
        public struct DISPLAYCONFIG_TARGET_MODE
        {
            public DISPLAYCONFIG_VIDEO_SIGNAL_INFO targetVideoSignalInfo;
        }

        /// <summary>
        /// Field order and types must match the native struct, because they determine the union's
        /// size and the stride of the mode array.
        /// </summary>
        public struct DISPLAYCONFIG_VIDEO_SIGNAL_INFO
        {
            public ulong pixelRate;
            public DISPLAYCONFIG_RATIONAL hSyncFreq;
            public DISPLAYCONFIG_RATIONAL vSyncFreq;
            public DISPLAYCONFIG_2DREGION activeSize;
            public DISPLAYCONFIG_2DREGION totalSize;

            public uint videoStandard;
            public DISPLAYCONFIG_SCANLINE_ORDERING scanLineOrdering;
        }

        /// <summary>
        ///     http://msdn.microsoft.com/en-us/library/windows/hardware/ff553461.aspx.
        /// </summary>
        public enum DISPLAYCONFIG_MODE_INFO_TYPE : uint
        {
            DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE = 1,

            DISPLAYCONFIG_MODE_INFO_TYPE_TARGET = 2,

            DISPLAYCONFIG_MODE_INFO_TYPE_FORCE_UINT32 = 0xFFFFFFFF
        }

        /// <summary>
        /// One active path linking a source to a target; sourceInfo.id is what relevant modes are
        /// matched against.
        /// </summary>
        public struct DISPLAYCONFIG_PATH_INFO
        {
            public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
            public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
            public uint flags;
        }

        /// <summary>
        /// Source half of a path; modeInfoIdx indexes into the mode array returned by the same
        /// query.
        /// </summary>
        public struct DISPLAYCONFIG_PATH_SOURCE_INFO
        {
            public LUID adapterId;
            public uint id;
            public uint modeInfoIdx;
            public uint statusFlags;
        }

        /// <summary>
        /// Target half of a path. Field order sets the marshaled layout, so every field must stay
        /// in place even if unused.
        /// </summary>
        public struct DISPLAYCONFIG_PATH_TARGET_INFO
        {
            public LUID adapterId;
            public uint id;

            public uint modeInfoIdx;
            /// <summary>
            /// Private fields still occupy their slots in the layout, keeping targetAvailable and
            /// statusFlags at their native offsets.
            /// </summary>
            private DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY outputTechnology;
            private DISPLAYCONFIG_ROTATION rotation;
            private DISPLAYCONFIG_SCALING scaling;
            private DISPLAYCONFIG_RATIONAL refreshRate;
            private DISPLAYCONFIG_SCANLINE_ORDERING scanLineOrdering;
            /// <summary>
            /// A bool in a marshaled struct defaults to a 4-byte Win32 BOOL, matching the native
            /// field size.
            /// </summary>
            public bool targetAvailable;
            public uint statusFlags;
        }

        /// <summary>
        /// Source pixel formats; NONGDI marks a format that GDI cannot draw to.
        /// </summary>
        public enum DISPLAYCONFIG_PIXELFORMAT : uint
        {
            DISPLAYCONFIG_PIXELFORMAT_8BPP = 1,
            DISPLAYCONFIG_PIXELFORMAT_16BPP = 2,
            DISPLAYCONFIG_PIXELFORMAT_24BPP = 3,
            DISPLAYCONFIG_PIXELFORMAT_32BPP = 4,
            DISPLAYCONFIG_PIXELFORMAT_NONGDI = 5,

            DISPLAYCONFIG_PIXELFORMAT_FORCE_UINT32 = 0xffffffff
        }
        
        /// <summary>
        /// Fraction used for rates and frequencies; the value is Numerator divided by Denominator.
        /// </summary>
        public struct DISPLAYCONFIG_RATIONAL
        {
            public uint Numerator;
            public uint Denominator;
        }

        /// <summary>
        ///     http://msdn.microsoft.com/en-us/library/windows/hardware/ff553468.aspx.
        /// </summary>
        public enum DISPLAYCONFIG_ROTATION : uint
        {
            DISPLAYCONFIG_ROTATION_IDENTITY = 1,
            DISPLAYCONFIG_ROTATION_ROTATE90 = 2,
            DISPLAYCONFIG_ROTATION_ROTATE180 = 3,
            DISPLAYCONFIG_ROTATION_ROTATE270 = 4,

            DISPLAYCONFIG_ROTATION_FORCE_UINT32 = 0xFFFFFFFF
        }

        /// <summary>
        ///     http://msdn.microsoft.com/en-us/library/windows/hardware/ff553469.aspx.
        /// </summary>
        public enum DISPLAYCONFIG_SCALING : uint
        {
            DISPLAYCONFIG_SCALING_IDENTITY = 1,
            DISPLAYCONFIG_SCALING_CENTERED = 2,
            DISPLAYCONFIG_SCALING_STRETCHED = 3,
            DISPLAYCONFIG_SCALING_ASPECTRATIOCENTEREDMAX = 4,
            DISPLAYCONFIG_SCALING_CUSTOM = 5,

            DISPLAYCONFIG_SCALING_PREFERRED = 128,

            DISPLAYCONFIG_SCALING_FORCE_UINT32 = 0xFFFFFFFF
        }

        /// <summary>
        ///     http://msdn.microsoft.com/en-us/library/windows/hardware/ff553470.aspx.
        /// </summary>
        public enum DISPLAYCONFIG_SCANLINE_ORDERING : uint
        {
            DISPLAYCONFIG_SCANLINE_ORDERING_UNSPECIFIED = 0,
            DISPLAYCONFIG_SCANLINE_ORDERING_PROGRESSIVE = 1,
            DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED = 2,
            DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED_UPPERFIELDFIRST = DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED,
            DISPLAYCONFIG_SCANLINE_ORDERING_INTERLACED_LOWERFIELDFIRST = 3,

            DISPLAYCONFIG_SCANLINE_ORDERING_FORCE_UINT32 = 0xFFFFFFFF
        }

        public enum DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY : uint
        {
            /// <summary>
            /// OTHER and FORCE_UINT32 share the value 0xFFFFFFFF, so the two names refer to one
            /// value.
            /// </summary>
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_OTHER = 0xFFFFFFFF,

            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_HD15 = 0,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SVIDEO = 1,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_COMPOSITE_VIDEO = 2,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_COMPONENT_VIDEO = 3,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DVI = 4,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_HDMI = 5,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_LVDS = 6,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_D_JPN = 8,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SDI = 9,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EXTERNAL = 10,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EMBEDDED = 11,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EXTERNAL = 12,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EMBEDDED = 13,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_SDTVDONGLE = 14,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_MIRACAST = 15,

            /// <summary>
            /// INTERNAL has the high bit set, and its value lies outside the range of the connector
            /// types listed above.
            /// </summary>
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL = 0x80000000,
            DISPLAYCONFIG_OUTPUT_TECHNOLOGY_FORCE_UINT32 = 0xFFFFFFFF
        }

        /// <summary>
        /// 64-bit locally unique adapter identifier split into a low unsigned half and a high
        /// signed half.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        /// <summary>
        /// Signed coordinates, so the desktop position can be negative.
        /// </summary>
        public struct POINTL
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// The QUERY_DEVICE_CONFIG_FLAGS enumeration lists the types of device information to retrieve in a call
        /// to GetDisplayConfigBufferSizes.
        /// </summary>
        /// <remarks>
        /// http://msdn.microsoft.com/en-gb/library/windows/hardware/ff569244(v=vs.85).aspx
        /// </remarks>
        public enum QUERY_DEVICE_CONFIG_FLAGS : uint
        {
            /// <summary>Retrieves paths for Windows source and target devices.</summary>
            QDC_ALL_PATHS = 0x0001,

            /// <summary>Retrieves paths for active Windows source and target devices.</summary>
            QDC_ONLY_ACTIVE_PATHS = 0x0002,

            /// <summary>Retrieves paths for Windows source and target devices that have been saved in the database.</summary>
            QDC_DATABASE_CURRENT = 0x0004
        }

        #endregion DllImports - Structures
    }
}
