/*
 * Reads and writes per-monitor and per-group display settings under a fixed HKLM settings key,
 * turning registry subkeys into WallMonitor, Wall and MirrorGroup models and back. Loading runs
 * GetPresetFromRegistry → GetMonitorsFromRegistry, which pairs each monitor subkey with a number
 * taken from the connectors key by GetMonitorsWithIndexes, then sorts monitors by WallIndex range
 * into the extended group, walls or mirror groups. Saving runs SavePreset → SaveExtendedGroup and
 * SaveMonitorGroups, which write group keys and then each monitor's values through SaveMonitor.
 * Members share one static HKLM base key opened in the static constructor, and the static flags
 * are read and written directly as values on the settings key.
 */
using log4net;
using Maw.Common.Domain.Models.WallsModels;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using WindowsDisplayAPI;
using AldeLix.Walls.Constants;
using AldeLix.Walls.Interfaces;
using AldeLix.Walls.Models;
using System.Threading.Tasks;
using AldeLix.Walls.WinApi.Structs;
using System.IO;
using AldeLix.Walls.Helpers;
using AldeLix.Helpers;

namespace AldeLix.Walls.Services.SpaceWallServices
{
    public class SpaceWallRegistryService : ISpaceWallRegistryService, IRegistryService
    {
        private static readonly ILog _logger;

        /// <summary>
        /// Runs once, before the first use of the type. HKeyLocalMachine must be assigned before
        /// IsVideoWallEnabled is set, because the setter opens its key from it. Setting the flag
        /// here writes 1 to the settings key on first use, creating that key and restarting the
        /// service if the key is missing.
        /// </summary>
        static SpaceWallRegistryService()
        {
            _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            // The 64-bit view is chosen on 64-bit Windows so that a 32-bit process reads the same
            // keys as native tools instead of the WOW6432Node redirected ones.
            HKeyLocalMachine = Environment.Is64BitOperatingSystem ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

            IsVideoWallEnabled = true;
        }

        private static RegistryKey HKeyLocalMachine { get; set; }

        /// <summary>
        /// Hands out the shared static key; disposing it would close the key that every other
        /// member here opens subkeys from.
        /// </summary>
        public RegistryKey GetLocalMachineRegistryKey()
        {
            return HKeyLocalMachine;
        }

        /// <summary>
        /// Gets preset from registry.
        /// </summary>
        /// <returns>Preset</returns>
        public Preset GetPresetFromRegistry()
        {
            try
            {
                // Throws, wrapped below, if the settings key or any monitor subkey list is
                // missing, so an empty preset is never returned for an absent registry.
                var monitorsFromRegistry = this.GetMonitorsFromRegistry();

                var preset = new Preset();

                // Monitors with no stored WallIndex form the extended group; they are not
                // considered again by the loop, since both range checks are false for a null
                // index.
                var pairedMonitors = monitorsFromRegistry
                    .Where(monitor => !monitor.WallIndex.HasValue)
                    .ToList();

                preset.ExtendedGroup.Monitors.AddRange(pairedMonitors);

                // A monitor whose WallIndex falls in neither the wall nor the mirror range is left
                // out of the preset entirely.
                foreach (var monitor in monitorsFromRegistry)
                {
                    bool isMapInWall = this.CheckIfMonitorBelongToWall(monitor);
                    bool isMapInMirror = this.CheckIfMonitorBelongToMirrorGroup(monitor);

                    if (isMapInWall)
                    {
                        // Groups are created lazily, one per distinct WallIndex, so
                        // SingleOrDefault never finds two matches. For example, monitors with
                        // indexes 5, 5 and 6 in the wall range give two walls, the first with two
                        // monitors.
                        var wall = preset.Walls.SingleOrDefault(wall => wall.WallIndex == monitor.WallIndex);
                        if (wall != null)
                        {
                            wall.Monitors.Add(monitor);
                        }
                        else
                        {
                            var newWall = new Wall
                            {
                                WallIndex = monitor.WallIndex.Value,
                                Monitors = new List<WallMonitor> { monitor }
                            };

                            preset.Walls.Add(newWall);
                        }
                    }
                    else if (isMapInMirror)
                    {
                        // Same grouping as for walls, but over the mirror index range and into
                        // MirrorGroups.
                        var mirror = preset.MirrorGroups.SingleOrDefault(wall => wall.WallIndex == monitor.WallIndex);
                        if (mirror != null)
                        {
                            mirror.Monitors.Add(monitor);
                        }
                        else
                        {
                            var newWall = new MirrorGroup
                            {
                                WallIndex = monitor.WallIndex.Value,
                                Monitors = new List<WallMonitor> { monitor }
                            };

                            preset.MirrorGroups.Add(newWall);
                        }
                    }
                }

                return preset;
            }
            catch (Exception e)
            {
                _logger.Error(ErrorMessageConstants.GetPresetError, e);
                throw new Exception(ErrorMessageConstants.GetPresetError, e);
            }
        }

        /// <summary>
        /// Saves all entities from preset to registry.
        /// </summary>
        /// <param name="preset">Preset.</param>
        public void SavePreset(Preset preset)
        {
            // Order is extended group, then mirror groups, then walls; a failure in one step stops
            // the later ones and is rethrown wrapped in a new exception with the preset error
            // message.
            _logger.Info(InfoMessageConstants.SavePresetStarted);

            try
            {
                SaveExtendedGroup(preset.ExtendedGroup.Monitors);
                SaveMonitorGroups(preset.MirrorGroups);
                SaveMonitorGroups(preset.Walls);
            }
            catch (Exception e)
            {
                _logger.Error(ErrorMessageConstants.SavePresetError, e);
                throw new Exception(ErrorMessageConstants.SavePresetError, e);
            }

            _logger.Info(InfoMessageConstants.SavePresetFinished);
        }

        public static bool IsDisplaySettingsSet
        {
            get
            {
                // A missing settings key reads as false, since a null int? never equals the
                // indicator.
                using (RegistryKey key = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey, false))
                {
                    var isDisplaySettingsSet = (int?)key?.GetValue(SpacedeskConstants.DisplaySettingsWasSet) == SpacedeskConstants.DisplaySettingsWasSetIndicator;
                    return isDisplaySettingsSet;
                }
            }

            set
            {
                // Opens the settings key for writing, or creates it if absent; the bool is stored
                // as 1 or 0.
                var key = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey, true) ??
                              HKeyLocalMachine.CreateSubKey(SpacedeskConstants.BaseSettingsKey, true);
                key.SetValue(SpacedeskConstants.DisplaySettingsWasSet, Convert.ToInt32(value));
                key.Close();
            }
        }



        /// <summary>
        /// Set the delay to wait before disconnect 
        /// </summary>
        public static void SetVideoWallDisconnectDelay()
        {
            _logger.Error("triggered SetVideoWallDisconnectDelay method");

            // Writes -1 under the settings key, creating the key first when it does not exist.
            var key = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey, true) ??
                              HKeyLocalMachine.CreateSubKey(SpacedeskConstants.BaseSettingsKey, true);

            key.SetValue(SpacedeskConstants.VideoWallDisconnectDelay, -1);
            key.Close();
        }

        /// <summary>
        /// Create main sub keys - Adapter0 if not exists
        /// </summary>
        public static void CreateMainSubKeys()
        {
            _logger.Error("triggered SetVideoWallDisconnectDelay CreateMainSubKeys");

            // Only the key's presence is checked; the key opened or created here is closed again.
            var key = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.ConnectorsAdapter0Key);
            if (key == null)
            {
                HKeyLocalMachine.CreateSubKey(SpacedeskConstants.ConnectorsAdapter0Key).Close();
            }
            key?.Close();
        }

        /// <summary>
        /// Saves the extended group to registry.
        /// </summary>
        /// <param name="extendedMonitors">Extended monitors collection.</param>
        public void SaveExtendedGroup(List<WallMonitor> extendedMonitors)
        {
            _logger.Info(InfoMessageConstants.SaveExtendedGroupStarted);

            try
            {
                // Null or empty input writes nothing and still logs the finished message.
                if (extendedMonitors != null && extendedMonitors.Any() )
                {
                    using (RegistryKey key = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey, true))
                    {
                        ValidationHelper.ValidateItemIsNotNull(key, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, SpacedeskConstants.BaseSettingsKey), "SaveExtendedGroup");
                        foreach (var monitor in extendedMonitors)
                        {
                            // Clearing rotation and origin makes SaveMonitor skip those values, so
                            // extended monitors keep whatever rotation and origin are already
                            // stored; these are also cleared on the caller's objects.
                            monitor.Angle = null;
                            monitor.LeftPosition = null;
                            monitor.TopPosition = null;
                            
                            Task.Delay(10);
                            // Each monitor's subkey must already exist under the settings key;
                            // SaveMonitor opens it and does not create it.
                            this.SaveMonitor(monitor, key);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(ErrorMessageConstants.SaveExtendedGroupError, e);
                throw new Exception(ErrorMessageConstants.SaveExtendedGroupError, e);
            }

            _logger.Info(InfoMessageConstants.SaveExtendedGroupFinished);
        }


        public void SaveMonitorGroups(IEnumerable<AdjustedMonitorsGroup> monitorGroups)
        {
            _logger.Info(InfoMessageConstants.SaveMonitorGroupsStarted);
            int monitorsCount=0;
            try
            {
                // Total monitor count across all groups; when it is zero nothing is written, even
                // if groups exist.
                foreach (var g in monitorGroups)
                {
                    monitorsCount += g.Monitors.Count();
                }
                if (monitorGroups != null && monitorGroups.Any() && monitorsCount!=0)
                {
                    using (RegistryKey key = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey, true))
                    {
                        ValidationHelper.ValidateItemIsNotNull(key, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, SpacedeskConstants.BaseSettingsKey), "SaveMonitorGroups");
                        
                        foreach (var monitorsGroup in monitorGroups)
                        {
                            // Fixed pauses make saving slow in proportion to size: two groups of
                            // four monitors take at least 2×300 + 8×100 = 1400 ms.
                            System.Threading.Thread.Sleep(300);
                            // The group key is written before its monitors' values.
                            this.SaveMonitorsGroup(monitorsGroup, key);

                            foreach (var monitor in monitorsGroup.Monitors)
                            {
                                System.Threading.Thread.Sleep(100);
                                this.SaveMonitor(monitor, key);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(ErrorMessageConstants.SaveMonitorGroupsError, e);
                throw new Exception(ErrorMessageConstants.SaveMonitorGroupsError, e);
            }

            _logger.Info(InfoMessageConstants.SaveMonitorGroupsFinished);
        }

        public List<WallIdentifier> GetVideoWallIdentifiers()
        {
            List<WallIdentifier> wallIdentifiers = new List<WallIdentifier>();
            var wallNumbers = new List<int>();
            // Picks the first run of digits in a subkey name as the wall number.
            var regex = new Regex(@"\d+");

            RegistryKey rk = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey, false);
            ValidationHelper.ValidateItemIsNotNull(rk, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, SpacedeskConstants.BaseSettingsKey), "GetVideoWallIdentifiers");

            string[] subKeyNames = rk?.GetSubKeyNames();
            rk?.Close();

            if (subKeyNames != null)
            {
                // Only subkey names containing the wall name are treated as walls; a matching name
                // with no digits makes int.Parse throw.
                foreach (string wall in Array.FindAll(subKeyNames, wall => wall.Contains(SpacedeskConstants.WallName)))
                {
                    int number = int.Parse(regex.Match(wall).Value);
                    // Numbers below the minimum wall index are ignored, so mirror-range groups are
                    // not reported here.
                    if (number >= ValueConstants.MinWallIndex)
                    {
                        wallNumbers.Add(number);
                    }
                }
            }
            _logger.Error(string.Format("wallNumbers count: {0}", wallNumbers.Count));
            
            foreach (int wallNumber in wallNumbers)
            {
                // Builds the nested path settings\<wall name><number>\<wall info> with
                // Path.Combine, which uses a backslash separator as registry paths do on Windows.
                string subKey = Path.Combine(SpacedeskConstants.BaseSettingsKey, $"{SpacedeskConstants.WallName}{wallNumber}", SpacedeskConstants.WallInfo);
                RegistryKey wallVolatileKey = HKeyLocalMachine.OpenSubKey(subKey, false);
                ValidationHelper.ValidateItemIsNotNull(wallVolatileKey, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, subKey), "GetVideoWallIdentifiers");

                string videoPresentTargetID = wallVolatileKey?.GetValue(SpacedeskConstants.VideoPresentTargetKey)?.ToString();
                wallVolatileKey?.Close();

                // Walls without a video present target value are skipped rather than reported with
                // a null UID.
                if (videoPresentTargetID != null)
                {
                    wallIdentifiers.Add(new WallIdentifier { UID = videoPresentTargetID, WallIndex = wallNumber });
                }
            }
            _logger.Error(string.Format("wallIdentifiers count: {0}", wallIdentifiers.Count));
            return wallIdentifiers;
        }

        public List<IdentityScreenModel> GetScreensDetails()
        {
            IDictionary<string, int> monitorsWithIndexes = this.GetMonitorsWithIndexes();
            var list = new List<IdentityScreenModel>();

            // The GDI primary display is excluded, so only secondary displays can be matched to
            // registry monitors.
            var allDisplays = Display.GetDisplays().Where(d => !d.IsGDIPrimary).ToList();
            using (RegistryKey rk = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey))
            {
                if (rk != null)
                {
                    foreach (var display in allDisplays)
                    {
                        string name = display.DisplayName;
                        // Extracts the text "UID" plus digits from the device path, or an empty
                        // string when the path has none; IsScreenValid compares it with each
                        // subkey's target ID.
                        string uId = Regex.Match(display.DevicePath, @"(UID)\d+").ToString();

                        // Every subkey under settings is tried against each display, including
                        // wall keys; the first subkey that passes IsScreenValid claims the
                        // display's name, and later candidates fail the display-name check.
                        foreach (string subKeyName in rk.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = rk.OpenSubKey(subKeyName))
                            {
                                // Client description is split on whitespace and its last token
                                // kept, e.g. "abc def" gives "def".
                                string clientIp = subKey.GetValue(MonitorFieldNamesConstants.ClientDescription)?.ToString().Split()?.Last();

                                using (RegistryKey volatileKey = subKey.OpenSubKey(SpacedeskConstants.VolatileSubKey, false))
                                {
                                    if (volatileKey != null)
                                    {
                                        string videoPresentTargetID =
                                            volatileKey.GetValue(MonitorFieldNamesConstants.VideoPresentTargetID)?.ToString();

                                        if (this.IsScreenValid(videoPresentTargetID, clientIp, list, name, uId))
                                        {
                                            try
                                            {
                                                // A subkey with no entry in the connector map throws
                                                // KeyNotFoundException here; it is logged and the
                                                // screen is skipped rather than aborting the scan.
                                                list.Add(new IdentityScreenModel { Index = monitorsWithIndexes[subKeyName], ClientIp = clientIp, DisplayName = name });
                                            }
                                            catch (Exception e)
                                            {
                                                _logger.Error(ErrorMessageConstants.GetMonitorsFromRegistryError, e);
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// A screen is accepted only if it has a target ID, its client IP and display name are not
        /// already in the list, and the display's UID text equals "UID" plus that ID or the ID is
        /// "0". For example, an ID of 4352 matches a device path containing "UID4352".
        /// </summary>
        private bool IsScreenValid(string videoPresentTargetId, string clientIp, List<IdentityScreenModel> spaceDScreens, string displayName, string uId)
        {
            return videoPresentTargetId != null && !spaceDScreens.Any(s => s.ClientIp == clientIp) && !spaceDScreens.Any(s => s.DisplayName == displayName) && (uId == $"UID{videoPresentTargetId}" || videoPresentTargetId == "0");
        }

        /// <summary>
        /// Save single monitors group to registry.
        /// </summary>
        /// <param name="group">Monitors group.</param>
        /// <param name="settingsKey">Registry key to save group.</param>
        private void SaveMonitorsGroup(AdjustedMonitorsGroup group, RegistryKey settingsKey)
        {
            // Group keys are created volatile, so the registry drops them on reboot; CreateSubKey
            // opens the key instead if it already exists.
            using (var groupKey = settingsKey.CreateSubKey(
                $"{WallFieldNamesConstants.WallName}{group.WallIndex}", true, RegistryOptions.Volatile))
            {
                groupKey.SetValue(WallFieldNamesConstants.Width, group.Width);
                groupKey.SetValue(WallFieldNamesConstants.Height, group.Height);
            }
        }

        /// <summary>
        /// Save single monitor to registry.
        /// </summary>
        /// <param name="monitor">Monitor to save.</param>
        /// <param name="settingsKey">Registry key to save monitor.</param>
        private void SaveMonitor(WallMonitor monitor, RegistryKey settingsKey)
        {
            // The monitor's subkey is opened by ScreenName and never created; the null-conditional
            // writes below do nothing when it is absent.
            using (RegistryKey subKey = settingsKey.OpenSubKey(monitor.ScreenName, true))
            {
                ValidationHelper.ValidateItemIsNotNull(subKey, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, monitor.ScreenName), "SaveMonitor");


                // Unset size, brightness, contrast and compression values are written as defaults,
                // so every save overwrites these six values.
                subKey?.SetValue(MonitorFieldNamesConstants.Width, monitor.Width ?? MonitorDefaultValuesConstants.MonitorWidth);
                subKey?.SetValue(MonitorFieldNamesConstants.Height, monitor.Height ?? MonitorDefaultValuesConstants.MonitorHeight);

                // Rotation and origin are written only when set; a null leaves any stored value in
                // place rather than deleting it.
                if (monitor.Angle.HasValue)
                {
                    subKey?.SetValue(MonitorFieldNamesConstants.Rotation, monitor.Angle);
                }

                if (monitor.LeftPosition.HasValue)
                {
                    subKey?.SetValue(MonitorFieldNamesConstants.OriginX, monitor.LeftPosition);
                }

                if (monitor.TopPosition.HasValue)
                {
                    subKey?.SetValue(MonitorFieldNamesConstants.OriginY, monitor.TopPosition);
                }

                subKey?.SetValue(MonitorFieldNamesConstants.Brightness, monitor.Brightness ?? MonitorDefaultValuesConstants.Brightness);
                subKey?.SetValue(MonitorFieldNamesConstants.Contrast, monitor.Contrast ?? MonitorDefaultValuesConstants.Contrast);
                subKey?.SetValue(MonitorFieldNamesConstants.CompressionSubSampling, monitor.CompressionSubSampling ?? MonitorDefaultValuesConstants.CompressionSubSampling);
                subKey?.SetValue(MonitorFieldNamesConstants.CompressionQuality, monitor.CompressionQuality ?? MonitorDefaultValuesConstants.CompressionQuality);

                // A null WallIndex never clears a stored index; the value is rewritten only when
                // it differs from what is stored. Removal is done by DeleteMonitorFromWall.
                if (monitor.WallIndex != null)
                {
                    int? wallIndex = (int?)subKey?.GetValue(MonitorFieldNamesConstants.WallIndex);
                    if (wallIndex != monitor.WallIndex)
                    {
                        subKey?.SetValue(MonitorFieldNamesConstants.WallIndex, monitor.WallIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Checks if monitor belongs to any mirror group.
        /// </summary>
        /// <param name="wallMonitor">Monitor to check.</param>
        private bool CheckIfMonitorBelongToMirrorGroup(WallMonitor wallMonitor)
            => wallMonitor.WallIndex >= ValueConstants.MinMirrorIndex &&
                wallMonitor.WallIndex <= ValueConstants.MaxMirrorIndex;

        /// <summary>
        /// Checks if monitor belongs to any wall.
        /// </summary>
        /// <param name="wallMonitor">Monitor to check.</param>
        private bool CheckIfMonitorBelongToWall(WallMonitor wallMonitor)
            => wallMonitor.WallIndex >= ValueConstants.MinWallIndex &&
                wallMonitor.WallIndex <= ValueConstants.MaxWallIndex;

        /// <summary>
        /// Gets monitors from registry.
        /// </summary>
        /// <returns>Monitors collection.</returns>
        private List<WallMonitor> GetMonitorsFromRegistry()
        {
            _logger.Info(InfoMessageConstants.GetMonitorsFromRegistryStarted);

            try
            {
                IDictionary<string, int> monitorsWithIndexes = this.GetMonitorsWithIndexes();

                var monitors = new List<WallMonitor>();

                using (RegistryKey rk = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey))
                {
                    ValidationHelper.ValidateItemIsNotNull(rk, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, SpacedeskConstants.BaseSettingsKey), "GetMonitorsFromRegistry");
                    // Every subkey whose name lacks the wall name is taken as a monitor; an empty
                    // result is passed to the validation helper under the name monitorsNames.
                    var monitorsNames = rk?.GetSubKeyNames().Where(subKeyName => !subKeyName.Contains(SpacedeskConstants.WallName)).ToList();
                    ValidationHelper.ValidateCollectionFromRegistryIsNotNullOrEmpty(monitorsNames, "monitorsNames", "GetMonitorsFromRegistry");

                    foreach (var monitorName in monitorsNames)
                    {
                        using (RegistryKey subKey = rk?.OpenSubKey(monitorName))
                        using (RegistryKey volatileKey = subKey?.OpenSubKey(SpacedeskConstants.VolatileSubKey))
                        {
                            // A missing volatile key or value converts to 0 via
                            // Convert.ToInt32(null), so such a monitor is active only if 0 equals
                            // the connected indicator.
                            bool isClientConnected = Convert.ToInt32(volatileKey?.GetValue(MonitorFieldNamesConstants.ClientConnected)) ==
                                                     SpacedeskConstants.MonitorConnectedIndicator;

                            // These casts expect DWORD values; a missing value gives null, and a
                            // value stored as another type throws InvalidCastException.
                            var wallIndex = (int?)subKey?.GetValue(MonitorFieldNamesConstants.WallIndex);
                            var brightness = (int?)subKey?.GetValue(MonitorFieldNamesConstants.Brightness);
                            var contrast = (int?)subKey?.GetValue(MonitorFieldNamesConstants.Contrast);
                            var compressionSubSampling = (int?)subKey?.GetValue(MonitorFieldNamesConstants.CompressionSubSampling);
                            var compressionQuality = (int?)subKey?.GetValue(MonitorFieldNamesConstants.CompressionQuality);

                            var clientIp = subKey?.GetValue(MonitorFieldNamesConstants.ClientDescription)?.ToString().Split().Last();

                            // Monitors with no connector mapping get MonitorIndex -1 and display
                            // text "-1".
                            monitors.Add(new WallMonitor
                            {
                                MonitorHandler = monitorName,
                                IsActive = isClientConnected,
                                ScreenName = monitorName,
                                MonitorIndex = monitorsWithIndexes.ContainsKey(monitorName) ? monitorsWithIndexes[monitorName] : (int?)-1,
                                DisplayText = monitorsWithIndexes.ContainsKey(monitorName) ? monitorsWithIndexes[monitorName].ToString() : "-1",
                                WallIndex = wallIndex,
                                Brightness = brightness,
                                Contrast = contrast,
                                CompressionSubSampling = compressionSubSampling,
                                CompressionQuality = compressionQuality,
                                ClientIP = clientIp
                            });
                        }
                    }
                }

                _logger.Info(InfoMessageConstants.GetMonitorsFromRegistryFinished);

                return monitors;
            }
            catch (Exception e)
            {
                _logger.Error(ErrorMessageConstants.GetMonitorsFromRegistryError, e);
                throw new Exception(ErrorMessageConstants.GetMonitorsFromRegistryError, e);
            }
        }

        public void DeleteMonitorFromWall(string monitorName)
        {
            using (RegistryKey subKey = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey + "\\" + monitorName, true))
            {
                ValidationHelper.ValidateItemIsNotNull(subKey, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, monitorName), "DeleteMonitorFromWall");

                // Each of rotation, origin and wall index is deleted only if present, since
                // DeleteValue throws for a missing value.
                if (subKey?.GetValue(MonitorFieldNamesConstants.OriginX) != null)
                {
                    subKey.DeleteValue(MonitorFieldNamesConstants.OriginX);
                }

                if (subKey?.GetValue(MonitorFieldNamesConstants.OriginY) != null)
                {
                    subKey.DeleteValue(MonitorFieldNamesConstants.OriginY);
                }

                if (subKey?.GetValue(MonitorFieldNamesConstants.Rotation) != null)
                {
                    subKey.DeleteValue(MonitorFieldNamesConstants.Rotation);
                }

                if (subKey?.GetValue(MonitorFieldNamesConstants.WallIndex) != null)
                {
                    subKey.DeleteValue(MonitorFieldNamesConstants.WallIndex);
                    // Pauses a second after removing the wall index, and 10 ms in every case,
                    // before the key is closed.
                    System.Threading.Thread.Sleep(1000);
                }

                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Gets monitors with indexes.
        /// </summary>
        /// <returns>Monitors indexes.</returns>
        private IDictionary<string, int> GetMonitorsWithIndexes()
        {
            IDictionary<string, int> dict = new Dictionary<string, int>();

            using (RegistryKey rk = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.ConnectorsAdapter0Key))
            {
                ValidationHelper.ValidateItemIsNotNull(rk, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, SpacedeskConstants.ConnectorsAdapter0Key), "GetMonitorsWithIndexes");
                // Only value names containing "ClientDeviceID" are used; each such value holds the
                // monitor subkey name connected on that connector.
                IEnumerable<string> clientDeviceIds = rk?.GetValueNames().Where(vn => vn.Contains("ClientDeviceID"));
                ValidationHelper.ValidateCollectionFromRegistryIsNotNullOrEmpty(clientDeviceIds, "clientDeviceIds", "GetMonitorsWithIndexes");

                foreach (string clientDeviceId in clientDeviceIds)
                {
                    string monitorName = rk?.GetValue(clientDeviceId).ToString();

                    Match match = Regex.Match(clientDeviceId, @"Connector(.*)_ClientDeviceID");
                    // The number between "Connector" and "_ClientDeviceID" is subtracted from 16:
                    // "Connector3_ClientDeviceID" gives index 13. A non-numeric middle makes
                    // int.Parse throw.
                    int monitorIndex = 16 - int.Parse(match.Groups[1].Value);

                    // Keyed by monitor name, so two connectors naming the same monitor make Add
                    // throw.
                    dict.Add(monitorName, monitorIndex);
                }
            }

            return dict;
        }

        /// <summary>
        /// Gets or sets Video Wall enabled value.
        /// </summary>
        public static bool IsVideoWallEnabled
        {
            get
            {
                using (RegistryKey key = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey, false))
                {
                    ValidationHelper.ValidateItemIsNotNull(key, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, SpacedeskConstants.BaseSettingsKey), "IsVideoWallEnabled");
                    // A missing value reads as null and so as false; only the exact indicator
                    // value counts as enabled.
                    var isVideoWallEnabled = (int?)key?.GetValue(SpacedeskConstants.VideoWallEnabled) == SpacedeskConstants.VideoWallEnabledIndicator;
                    return isVideoWallEnabled;
                }
            }

            set
            {
                // If the settings key has to be created, the service is restarted before the flag
                // is written, and the flag is written as 1 or 0.
                RegistryKey key = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey, true);
                if (key == null)
                {
                    key = HKeyLocalMachine.CreateSubKey(SpacedeskConstants.BaseSettingsKey, true);
                    WindowsServiceHelper.RestartService(ValueConstants.SpacedeskServiceName);
                }

                key.SetValue(SpacedeskConstants.VideoWallEnabled, Convert.ToInt32(value));
                key.Close();
            }
        }

        public static bool IsSpacedeskRegistryKeyExist()
        {
            // Opened writable, so the answer reflects whether the key can be opened for writing as
            // well as whether it exists.
            using (RegistryKey key = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey, true))
            {
                if (key == null)
                {
                    return false;
                }
                return true;
            }
        }


        /// <summary>
        /// Despite the name, the value kind is inferred by SetValue from the runtime type of value:
        /// an int becomes a DWORD, a string a string value.
        /// </summary>
        public void SetDwordToMonitor(string monitorName, string valueName, object value)
        {
            try
            {
                using (RegistryKey subKey = HKeyLocalMachine.OpenSubKey(SpacedeskConstants.BaseSettingsKey + "\\" + monitorName, true))
                {
                    ValidationHelper.ValidateItemIsNotNull(subKey, string.Format(ErrorMessageConstants.OpeningRegistryKeyError, monitorName), "SetDwordToMonitor");
                    subKey?.SetValue(valueName, value);
                }
            }
            catch(Exception e)
            {
                // Only the message is logged; the original exception is rethrown with its stack
                // trace kept.
                _logger.Error(e.Message);
                throw;
            }
        }
    }
}
