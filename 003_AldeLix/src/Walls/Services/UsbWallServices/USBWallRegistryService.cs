/*
 * Stores and restores a display layout preset in the local-machine registry. Under the DeviceMap
 * key, each screen name holds one DWORD whose value marks the screen as extended, mirrored or part
 * of a wall, and a screen may also have a subkey of placement values. Construction checks that
 * screens exist, opens or creates the base, IDisplay and DeviceMap keys, and reads the quality
 * value. Reading builds walls from WDisplay subkeys first, then sorts each current screen by
 * decoding its device-map value. Saving clears the device-map values and writes the extended,
 * mirror and wall entries in that order. The key handles are static, so every instance shares and
 * overwrites them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using log4net;
using Maw.Common.Domain.Enums.Walls;
using Maw.Common.Domain.Models.WallsModels;
using Microsoft.Win32;
using AldeLix.Helpers;
using AldeLix.Walls.Constants;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Interfaces;
using AldeLix.Walls.WinApi.Implementations;

namespace AldeLix.Walls.Services.UsbWallServices
{
    /// <summary>
    /// This service is for working with the system registry, specifically to save the data for the logical operation of the program
    /// </summary>
    public class USBWallRegistryService : IUSBWallRegistryService, IRegistryService
    {
        #region Fields

        /// <summary>
        /// The logger for logging messages and errors
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Properties

        /// <summary>
        /// The base key of the program in the registry
        /// </summary>
        public static RegistryKey OsBaseRegistryKey { get; set; }

        /// <summary>
        /// The "DeviceMap" key in the registry
        /// </summary>
        private static RegistryKey DeviceMap { get; set; }

        /// <summary>
        /// The "MDisplay" key in the registry
        /// </summary>
        private static RegistryKey MDisplay { get; set; }

        /// <summary>
        /// The "WDisplay" key in the registry
        /// </summary>
        private static RegistryKey WDisplay { get; set; }

        /// <summary>
        /// The "IDisplay" key in the registry
        /// </summary>
        private static RegistryKey IDisplay { get; set; }

        /// <summary>
        /// The "HKEY_LOCAL_MACHINE" key in the registry
        /// </summary>
        private static RegistryKey HKeyLocalMachine { get; set; }

        /// <summary>
        /// The quality value stored in the registry
        /// </summary>
        public int Quality { get; set; }

        #region Constructor

        /// <summary>
        /// Service to work with registry
        /// </summary>
        public USBWallRegistryService()
        {
            // The screen check runs first, so a machine without screens throws
            // InvalidOperationException before any registry key is opened or created.
            ValidateScreenListIsNotEmpty();
            // CreateRegistryKeys must run before SetQualityFromRegistry, which reads from
            // IDisplay. Because the keys are static, building a new instance reopens them for
            // every other instance as well.
            CreateRegistryKeys();
            SetQualityFromRegistry();

            // HKeyLocalMachine uses the same 32/64-bit view choice as CreateOsBaseRegistryKey, so
            // SaveExtendedGroup reaches the same base key that the other methods use. Only
            // SaveExtendedGroup reads this handle.
            if (Environment.Is64BitOperatingSystem)
                HKeyLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            else
                HKeyLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        }

        #endregion

        #endregion

        #region Public Methods

        /// <summary>
        /// Read the registry and create a preset
        /// </summary>
        /// <returns>Created preset</returns>
        public Preset GetPresetFromRegistry()
        {
            // Any failure while reading is logged and rethrown as a plain Exception with the
            // GetPresetError message and the cause as InnerException.
            try
            {
                var preset = new Preset
                {
                    Quality = Quality
                };

                // Walls must be added before monitors. AddMonitorToWalls looks up a monitor's wall
                // by GroupId, and a monitor whose wall is absent is only logged and dropped.
                AddWallsToPreset(preset);
                AddMonitorsToPreset(preset);

                return preset;
            }
            catch (Exception exception)
            {
                _logger.Error(ErrorMessageConstants.GetPresetError, exception);
                throw new Exception(ErrorMessageConstants.GetPresetError, exception);
            }
        }

        /// <summary>
        /// Deletes the device and wall keys from the registry
        /// </summary>
        public void DeleteAllDevicesAndWalls()
        {
            // All device-map values go first. Each value is the stored type code of one screen, so
            // afterwards no screen keeps a code.
            var deviceMapValueNames = DeviceMap.GetValueNames().ToList();
            foreach (var name in deviceMapValueNames)
            {
                DeviceMap.DeleteValue(name);
            }

            // DeviceMap subkeys hold per-screen placement values. DeleteSubKey removes a subkey
            // only when it has no subkeys of its own and throws otherwise.
            var keyNames = DeviceMap.GetSubKeyNames().ToList();
            foreach (var name in keyNames)
            {
                DeviceMap.DeleteSubKey(name);
            }

            // MDisplay and WDisplay stay null until a mirror or wall layout is saved; then they
            // hold nothing to delete.
            var mirrorNames = MDisplay?.GetValueNames().ToList() ?? new List<string>();
            foreach (var mirrorName in mirrorNames)
            {
                MDisplay.DeleteValue(mirrorName);
            }

            var wallValueNames = WDisplay?.GetValueNames().ToList() ?? new List<string>();

            foreach (var name in wallValueNames)
            {
                WDisplay.DeleteValue(name);
            }

            // Wall subkeys are removed last. The match is case-sensitive and may occur anywhere in
            // the name, and subkeys with other names are kept.
            var subKeyNamesToDelete = WDisplay?.GetSubKeyNames().Where(t => t.Contains("Wall")).ToList() ?? new List<string>();
            foreach (var subKeyName in subKeyNamesToDelete)
            {
                WDisplay.DeleteSubKey(subKeyName);
            }
        }

        /// <summary>
        /// Saves the extended monitors.
        /// </summary>
        /// <param name="extendedMonitors">The extended monitors.</param>
        /// <exception cref="System.Exception"></exception>
        public void SaveExtendedGroup(List<WallMonitor> extendedMonitors)
        {
            // No monitor value is written here. When the list holds at least one monitor, every
            // WDisplay subkey whose name contains WallName is deleted with its whole tree, and the
            // values of WDisplay itself stay. A null or empty list does nothing.
            _logger.Info(InfoMessageConstants.SaveExtendedGroupStarted);
            try
            {
                if (extendedMonitors != null && extendedMonitors.Any())
                {
                    // The key is opened by full path through HKeyLocalMachine rather than through
                    // the static WDisplay, and the using block closes this handle. A missing
                    // WDisplay key opens as null and is skipped.
                    using (var wDisplay = HKeyLocalMachine.OpenSubKey(OsBaseConstants.BaseRegistryKey + "\\" + OsBaseConstants.WDisplayKeyName, true))
                    {
                        if (wDisplay != null)
                        {
                            var walls = wDisplay?.GetSubKeyNames()?.Where(wall => wall.Contains(OsBaseConstants.WallName)).ToList();

                            foreach (var wall in walls)
                            {
                                // The false argument makes DeleteSubKeyTree return quietly if the
                                // subkey is already gone when it is deleted.
                                wDisplay.DeleteSubKeyTree(wall, false);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors are logged and rethrown, wrapped in a plain Exception that carries the
                // SaveExtendedGroupError message.
                _logger.Error(ErrorMessageConstants.SaveExtendedGroupError, exception);
                throw new Exception(ErrorMessageConstants.SaveExtendedGroupError, exception);
            }
        }

        /// <summary>
        /// Sets each monitor's DisplayText to the key of the screen whose value equals its
        /// ScreenName. A monitor with no matching screen gets the default pair from FirstOrDefault,
        /// so its text becomes "0".
        /// </summary>
        public void SetDisplayTextForExtendedMonitors(IReadOnlyList<WallMonitor> wallMonitors)
        {
            USBWallScreensHelper.RetrieveScreens();
            var screenList = USBWallScreensHelper.ScreensList;
            for (var i = 0; i < wallMonitors.Count; i++)
            {
                var wallMonitor = wallMonitors[i];
                var screen = screenList.FirstOrDefault(x => x.Value == wallMonitors[i].ScreenName);
                wallMonitor.DisplayText = screen.Key.ToString();
            }
        }

        /// <summary>
        /// Saves the preset.
        /// </summary>
        /// <param name="preset">The preset.</param>
        public void SavePreset(Preset preset)
        {
            // Quality is stored in IDisplay first. Then every device-map value is cleared, so a
            // screen that has left all groups keeps no stale type code.
            Quality = (int)preset.Quality;
            IDisplay.SetValue(OsBaseConstants.QualityKeyName, Quality);
            DeleteDeviceMapValues();
            // Extended, mirror and wall codes are written in this order. A screen name that
            // appears in more than one group keeps the value of the last write, so a wall code
            // replaces a mirror code, and a mirror code replaces 0.
            SaveExtendedMonitors(preset.ExtendedGroup.Monitors);
            SaveMirrorMonitors(preset.MirrorGroups.SelectMany(group => group.Monitors).ToList());
            SaveWallMonitors(preset.Walls);
        }

        /// <summary>
        /// Sets the monitor identifier mapping value in registry.
        /// </summary>
        /// <param name="monitor">The monitor.</param>
        public void SetMonitorIdMappingValue(WallMonitor monitor)
        {
            // The device-map value named after the screen is its stored type code, rendered as a
            // signed decimal string. A stored 5 gives "5", and a wall code written as 0x80002093
            // comes back as the DWORD's signed form, "-2147475309". A screen with no value leaves
            // IdMappingValue unchanged.
            var deviceIdForMonitor = DeviceMap.GetValue(monitor.ScreenName);
            if (deviceIdForMonitor != null)
            {
                monitor.IdMappingValue = Convert.ToInt64(deviceIdForMonitor).ToString();
            }
        }

        /// <summary>
        /// Deletes all registry sub key values.
        /// </summary>
        /// <param name="registryKey">The registry key.</param>
        public void DeleteAllRegistrySubKeyValues(RegistryKey registryKey)
        {
            // Clears values recursively but never deletes a key. Every value of this key is
            // removed, then each subkey is opened writable and cleared the same way. A subkey
            // named LicenseKeysRegistryName is skipped with its whole tree, so its values survive,
            // and a subkey that cannot be opened is passed over.
            var subKeyNames = registryKey.GetSubKeyNames();
            foreach (var valueName in registryKey.GetValueNames())
            {
                registryKey.DeleteValue(valueName);
            }

            foreach (var keyName in subKeyNames)
            {
                if (keyName != ValueConstants.LicenseKeysRegistryName)
                {
                    var subKey = registryKey.OpenSubKey(keyName, true);
                    if (subKey != null)
                    {
                        DeleteAllRegistrySubKeyValues(subKey);
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the monitors count from registry.
        /// </summary>
        public int GetMonitorsCountFromRegistry()
        {
            // IDisplay and DeviceMap are reopened so that the count reflects the registry as it is
            // now. If IDisplay is missing, DeviceMap keeps its earlier handle and that key is
            // counted. The result counts DeviceMap subkeys, which SaveWallMonitors creates for
            // monitors of walls that are not aligned, not device-map values.
            IDisplay = OsBaseRegistryKey.OpenSubKey(OsBaseConstants.IDisplayKeyName, true);
            if (IDisplay != null)
            {
                DeviceMap = IDisplay.OpenSubKey(OsBaseConstants.DeviceMapKeyName, true);
            }
            return DeviceMap.SubKeyCount;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Retrieves the mirror group number.
        /// </summary>
        /// <param name="monitorTypeIdentifier">The monitor type identifier.</param>
        /// <returns>The group number from the monitor type identifier</returns>
        private static int GetMirrorGroupNumber(string monitorTypeIdentifier)
        {
            // The text is the hex form of a device-map value. The characters given by
            // FirstCharIndex and FirstCharCount are cut off, and the rest is read as the mirror
            // group number.
            monitorTypeIdentifier = monitorTypeIdentifier.Remove(OsBaseConstants.FirstCharIndex, OsBaseConstants.FirstCharCount);
            // A rest that is zero, or that does not parse as hex (TryParse then leaves 0), is
            // replaced by the text of ZeroType, which the final conversion reads back as hex.
            int.TryParse(monitorTypeIdentifier, NumberStyles.HexNumber, null, out var intVal);
            if (intVal == OsBaseConstants.ZeroType)
            {
                monitorTypeIdentifier = OsBaseConstants.ZeroType.ToString();
            }
            else
            {
                // The step i--, i++ leaves i at 0. Each pass therefore looks at the first
                // character and cuts at FirstCharIndex while that character is '0', stopping at
                // the first other digit; "00A3", for example, is cut down to "A3" and read as 163.
                for (var i = 0; i < monitorTypeIdentifier.Length; i--, i++)
                {
                    if (monitorTypeIdentifier[i] != '0')
                    {
                        break;
                    }

                    monitorTypeIdentifier = monitorTypeIdentifier.Remove(OsBaseConstants.FirstCharIndex, OsBaseConstants.FirstCharCount);
                }
            }

            return Convert.ToInt32(monitorTypeIdentifier, 16);
        }

        /// <summary>
        /// Adds the monitor to wall.
        /// </summary>
        /// <param name="preset">The preset.</param>
        /// <param name="monitorTypeIdentifier">The monitor type identifier.</param>
        /// <param name="screen">The screen.</param>
        /// <param name="idMappingValue">The identifier mapping value.</param>
        private void AddMonitorToWalls(Preset preset, string monitorTypeIdentifier, KeyValuePair<int, string> screen, string idMappingValue)
        {
            // The wall code is read back from its hex text in the layout that
            // CreateWallDisplayNames composes. The last digit is the group id and the two digits
            // before it are the screen's position in the wall, so a text ending in "0A3" gives
            // groupId 3 and screenIndex 10.
            var groupId = Convert.ToInt32(monitorTypeIdentifier.Substring(monitorTypeIdentifier.Length - 1), 16);
            var screenIndex = Convert.ToInt32(monitorTypeIdentifier.Substring(monitorTypeIdentifier.Length - 3, 2), 16);
            var wallForTheMonitor = preset.Walls.FirstOrDefault(wall => wall.GroupId == groupId);
            if (wallForTheMonitor == null)
            {
                _logger.WarnFormat("wDisplay group ({0}) not found for screen index {1}!", groupId, screenIndex);
                return;
            }

            // Column and row follow row-major order. With 4 columns, index 10 gives column 10 % 4
            // = 2 and row ceil(11 / 4) - 1 = 2. A wall with 0 columns leaves both null, which also
            // avoids dividing by zero.
            var columnIndex = wallForTheMonitor.Columns == 0 ? (int?)null : screenIndex % wallForTheMonitor.Columns;
            var rowIndex = wallForTheMonitor.Columns == 0 ? (int?)null : (int)Math.Ceiling((screenIndex + 1) / (double)wallForTheMonitor.Columns) - 1;
            // The letter is 'A' plus the group id modulo MonitorsInGroupCount, and the number is
            // the one-based position. A remainder of 3 with index 10 gives "W-D11".
            var displayText = string.Format("W-{0}{1}", (char)(65 + (groupId % OsBaseConstants.MonitorsInGroupCount)), screenIndex + 1);
            // Rotation is a single character of the code compared with RotationCharacter.
            // CreateWallDisplayNames writes '2' at the fifth hex digit for a rotated monitor.
            var monitorRotationProperty = monitorTypeIdentifier[OsBaseConstants.RotationCharacterIndex] == OsBaseConstants.RotationCharacter;
            var wallMonitor = new WallMonitor
            {
                DisplayText = displayText,
                MonitorHandler = screen.Key.ToString(),
                ScreenName = screen.Value,
                FunctionType = FunctionType.Wall,
                IdMappingValue = idMappingValue,
                GroupId = groupId,
                IsRotated = monitorRotationProperty,
                Column = columnIndex,
                Row = rowIndex,
                IsActive = true
            };
           
            // Placement values from the monitor's own DeviceMap subkey are applied before the
            // monitor joins its wall. Finding any of them marks the whole wall as not aligned.
            SetWallMonitorPropertiesFromRegistry(wallMonitor, wallForTheMonitor);
            preset.Walls.Single(wall => wall.GroupId == groupId).Monitors.Add(wallMonitor);
        }

        /// <summary>
        /// Sets the wall monitor dimensions and position from the registry.
        /// </summary>
        /// <param name="monitor">The monitor.</param>
        /// <param name="wallForTheMonitor">The wall of the monitor.</param>
        private void SetWallMonitorPropertiesFromRegistry(WallMonitor monitor, Wall wallForTheMonitor)
        {
            // A DeviceMap subkey named after the screen is what SaveWallMonitors creates for
            // monitors of non-aligned walls. Without one, the monitor keeps its default placement
            // and the wall stays aligned.
            var subKey = DeviceMap.GetSubKeyNames().SingleOrDefault(key => key == monitor.ScreenName);
            if (subKey != null)
            {
                var eachScreen = DeviceMap.OpenSubKey(subKey);
                
                ValidationHelper.ValidateItemIsNotNull(
                    eachScreen,
                    string.Format(ErrorMessageConstants.OpeningRegistryKeyError, subKey),
                    "SetWallMonitorPropertiesFromRegistry");

                // Each of the five values is optional and parsed as hex text. Any one present sets
                // hasOwnPlacement, while a missing or unparsable value leaves that monitor
                // property untouched.
                var hasOwnPlacement = false;

                if (int.TryParse(GetValueFromRegistryByKeyAndSubKeyName(eachScreen, OsBaseConstants.Width), NumberStyles.HexNumber, null, out var width))
                {
                    monitor.Width = width;
                    hasOwnPlacement = true;
                }

                if (int.TryParse(GetValueFromRegistryByKeyAndSubKeyName(eachScreen, OsBaseConstants.Height), NumberStyles.HexNumber, null, out var height))
                {
                    monitor.Height = height;
                    hasOwnPlacement = true;
                }

                if (int.TryParse(GetValueFromRegistryByKeyAndSubKeyName(eachScreen, OsBaseConstants.Rotation), NumberStyles.HexNumber, null, out var angle))
                {
                    monitor.Angle = angle;
                    hasOwnPlacement = true;
                }

                if (int.TryParse(GetValueFromRegistryByKeyAndSubKeyName(eachScreen, OsBaseConstants.OriginX), NumberStyles.HexNumber, null, out var left))
                {
                    monitor.LeftPosition = left;
                    hasOwnPlacement = true;
                }

                if (int.TryParse(GetValueFromRegistryByKeyAndSubKeyName(eachScreen, OsBaseConstants.OriginY), NumberStyles.HexNumber, null, out var top))
                {
                    monitor.TopPosition = top;
                    hasOwnPlacement = true;
                }

                // One placed monitor is enough to clear IsAligned for its wall. SaveWallMonitors
                // then writes placement values for every monitor of that wall.
                if (hasOwnPlacement)
                {
                    wallForTheMonitor.IsAligned = false;
                }

                // The subkey was opened read-only and is closed once all five values are read.
                eachScreen.Close();
            }
        }

        /// <summary>
        /// Adds the monitor to mirror group.
        /// </summary>
        /// <param name="preset">The preset.</param>
        /// <param name="groupId">The group identifier.</param>
        /// <param name="screen">The screen.</param>
        /// <param name="idMappingValue">The identifier mapping value.</param>
        private void AddMonitorToMirrorGroup(Preset preset, int groupId, KeyValuePair<int, string> screen, string idMappingValue)
        {
            // The count starts from the monitors already read into each group, so the monitors of
            // a group are numbered 1, 2, ... in the order they are read.
            var monitorCountPerGroup = preset.MirrorGroups.ToDictionary(group => group.GroupId, group => group.Monitors.Count);

            // The count starts from the monitors already read into each group. A group id not yet
            // present starts at 1, and a group already holding one monitor goes to 2.
            if (!monitorCountPerGroup.ContainsKey(groupId))
            {
                monitorCountPerGroup[groupId] = 1;
            }
            else
            {
                monitorCountPerGroup[groupId]++;
            }

            // With groupId 2 and a remainder of 2 the letter is 'C', so the second monitor of that
            // group reads "M-C2".
            var displayText = string.Format("M-{0}{1}", (char)(65 + (groupId % OsBaseConstants.MonitorsInGroupCount)), monitorCountPerGroup[groupId]);

            var wallMonitor = new WallMonitor
            {
                DisplayText = displayText,
                MonitorHandler = screen.Key.ToString(),
                ScreenName = screen.Value,
                FunctionType = FunctionType.Mirror,
                IdMappingValue = idMappingValue,
                GroupId = groupId,
                IsActive = true
            };

            // A group is created here only when its id is missing, so this method never adds a
            // second group with the same id. ToDictionary above and Single below both rely on
            // that.
            if (preset.MirrorGroups.All(mirrorGroup => mirrorGroup.GroupId != groupId))
            {
                preset.MirrorGroups.Add(new MirrorGroup
                {
                    GroupId = groupId
                });
            }

            preset.MirrorGroups.Single(mirrorGroup => mirrorGroup.GroupId == groupId).Monitors.Add(wallMonitor);
        }

        /// <summary>
        /// Adds the monitor to extended group.
        /// </summary>
        /// <param name="preset">The preset.</param>
        /// <param name="screenId">The screen identifier.</param>
        /// <param name="screen">The screen.</param>
        private void AddMonitorToExtendedGroup(Preset preset, string screenId, KeyValuePair<int, string> screen)
        {
            // The given screen id serves as both display text and handler. Extended monitors get
            // no group id and no mapping value.
            var extendedDisplayText = screenId;

            var extendedMonitor = new WallMonitor
            {
                DisplayText = extendedDisplayText,
                MonitorHandler = screenId,
                ScreenName = screen.Value,
                FunctionType = FunctionType.Extended,
                IsActive = true
            };
            preset.ExtendedGroup.Monitors.Add(extendedMonitor);
        }

        /// <summary>
        /// Gets the index of the device.
        /// </summary>
        /// <param name="screenName">Name of the screen.</param>
        /// <param name="deviceNames">The device names.</param>
        private int GetDeviceIndex(string screenName, IList<string> deviceNames)
        {
            // An exact match on the screen name is tried first. Failing that, the name with
            // TrailingZeros appended is tried, and the result of that second lookup is returned as
            // is.
            var index = deviceNames.IndexOf(screenName);

            if (index == OsBaseConstants.NotExistingIndex)
            {
                index = deviceNames.IndexOf(screenName + OsBaseConstants.TrailingZeros);
            }

            return index;
        }

        /// <summary>
        /// Adds the walls to preset.
        /// </summary>
        /// <param name="preset">The preset.</param>
        private void AddWallsToPreset(Preset preset)
        {
            // Each wall's GroupId is its position in the list from GetWallsProperties, and
            // AddMonitorToWalls matches a monitor's group digit against it. A wall subkey that was
            // missing and skipped shifts the positions of the walls after it. Every wall starts
            // aligned until one of its monitors turns out to have its own placement.
            var allWallProperties = GetWallsProperties();

            for (var i = 0; i < allWallProperties.Count; i++)
            {
                var wallPropertyDetail = allWallProperties.ElementAt(i);
                var wall = new Wall
                {
                    BeselCorrectionHeight = wallPropertyDetail[OsBaseConstants.BezelHeight],
                    BeselCorrectionWidth = wallPropertyDetail[OsBaseConstants.BezelWidth],
                    ResolutionHeight = wallPropertyDetail[OsBaseConstants.WallDisplayHeight],
                    ResolutionWidth = wallPropertyDetail[OsBaseConstants.WallDisplayWidth],
                    Columns = wallPropertyDetail[OsBaseConstants.WallDisplayCol],
                    Rows = wallPropertyDetail[OsBaseConstants.WallDisplayRow],
                    GroupId = i,
                    IsAligned = true
                };

                preset.Walls.Add(wall);
            }
        }

        /// <summary>
        /// Gets the walls properties.
        /// </summary>
        private static List<Dictionary<string, int>> GetWallsProperties()
        {
            // The wall count is read from WDisplay as hex text. With no WDisplay key, no count
            // value or an unparsable count, wallCount stays 0 and an empty list is returned.
            var allWallProperties = new List<Dictionary<string, int>>();
            var wallCount = 0;

            if (WDisplay != null)
            {
                int.TryParse(GetValueFromRegistryByKeyAndSubKeyName(WDisplay, OsBaseConstants.WallCountKeyName), NumberStyles.HexNumber, null, out wallCount);
            }

            for (var i = 0; i < wallCount; i++)
            {
                // Wall subkeys are looked up by WallKeyName formatted with 0 to count - 1. A
                // missing one is logged and left out, so the list can be shorter than the count.
                var eachWallName = string.Format(OsBaseConstants.WallKeyName, i);
                var eachWall = WDisplay?.OpenSubKey(eachWallName);

                if (eachWall != null)
                {
                    var wallProperties = new Dictionary<string, int>();

                    foreach (var eachProperty in OsBaseConstants.WallPropertyNames)
                    {
                        // A missing property is read as 0, because the failed parse leaves 0. A
                        // value that cannot be parsed as hex also becomes 0, so every wall
                        // dictionary holds every property name.
                        int.TryParse(GetValueFromRegistryByKeyAndSubKeyName(eachWall, eachProperty), NumberStyles.HexNumber, null, out var propertyValue);
                        wallProperties.Add(eachProperty, propertyValue);
                    }

                    allWallProperties.Add(wallProperties);
                }
                else
                {
                    _logger.WarnFormat("Subkey {0} not exist!", eachWallName);
                }
            }

            return allWallProperties;
        }

        /// <summary>
        /// Gets the value from registry by key and sub key name.
        /// </summary>
        /// <param name="registryKey">The registry key.</param>
        /// <param name="name">The name.</param>
        /// <returns>The value from the registry formatted as a string</returns>
        private static string GetValueFromRegistryByKeyAndSubKeyName(RegistryKey registryKey, string name)
        {
            // Values come back as strings in DwordToStringFormat, and callers parse them as hex. A
            // missing value gives null, which does not parse.
            var value = registryKey.GetValue(name);
            // Convert.ToInt64 takes the Int32 that a DWORD value returns, and it also takes a
            // string value holding a decimal number. A binary value makes the conversion throw.
            return value == null ? null : Convert.ToInt64(value).ToString(OsBaseConstants.DwordToStringFormat);
        }

        /// <summary>
        /// Creates the registry keys.
        /// </summary>
        private void CreateRegistryKeys()
        {
            // The base key must exist before its subkeys are opened. IDisplay and DeviceMap are
            // opened writable or created, because both reading and saving need them.
            CreateOsBaseRegistryKey();
            IDisplay = OsBaseRegistryKey.OpenSubKey(OsBaseConstants.IDisplayKeyName, true);

            if (IDisplay == null)
            {
                IDisplay = OsBaseRegistryKey.CreateSubKey(OsBaseConstants.IDisplayKeyName);
            }

            DeviceMap = IDisplay.OpenSubKey(OsBaseConstants.DeviceMapKeyName, true);
            if (DeviceMap == null)
            {
                DeviceMap = IDisplay.CreateSubKey(OsBaseConstants.DeviceMapKeyName);
            }

            // MDisplay and WDisplay are only opened here. They stay null until SaveMirrorMonitors
            // or SaveWallMonitors creates them.
            MDisplay = OpenOsBaseRegistrySubKey(OsBaseConstants.MDisplayKeyName);
            WDisplay = OpenOsBaseRegistrySubKey(OsBaseConstants.WDisplayKeyName);
        }

        /// <summary>
        /// Validates the screen list is not empty.
        /// </summary>
        /// <exception cref="System.InvalidOperationException"></exception>
        private void ValidateScreenListIsNotEmpty()
        {
            USBWallScreensHelper.RetrieveScreens();
            if (!USBWallScreensHelper.ScreensList.Any())
            {
                // With no screen present, construction fails with the NoActiveDevices message.
                throw new InvalidOperationException(ErrorMessageConstants.NoActiveDevices);
            }
        }

        /// <summary>
        /// Creates the os base registry key.
        /// </summary>
        private void CreateOsBaseRegistryKey()
        {
            RegistryKey key;
            // The 64-bit view is chosen on a 64-bit OS so that a 32-bit process reads and writes
            // the same key as a 64-bit one, instead of the redirected WOW6432Node copy.
            if (Environment.Is64BitOperatingSystem)
            {
                key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }

            // The base key is opened writable, or created when missing; a key returned by
            // CreateSubKey is also writable.
            OsBaseRegistryKey = key.OpenSubKey(OsBaseConstants.BaseRegistryKey, true);
            if (OsBaseRegistryKey == null)
            {
                OsBaseRegistryKey = key.CreateSubKey(OsBaseConstants.BaseRegistryKey);
            }
        }

        /// <summary>
        /// Opens the os base registry sub key.
        /// </summary>
        /// <param name="subKeyName">Name of the sub key.</param>
        private RegistryKey OpenOsBaseRegistrySubKey(string subKeyName)
        {
            return OsBaseRegistryKey.OpenSubKey(subKeyName, true);
        }

        /// <summary>
        /// Sets the quality from registry.
        /// </summary>
        private void SetQualityFromRegistry()
        {
            // A missing quality value falls back to QualityDefaultValue. A stored value that
            // Convert.ToInt32 cannot handle throws here, during construction.
            Quality = Convert.ToInt32(IDisplay.GetValue(OsBaseConstants.QualityKeyName, OsBaseConstants.QualityDefaultValue));
        }

        /// <summary>
        /// Saves the wall monitors.
        /// </summary>
        /// <param name="walls">The walls.</param>
        private void SaveWallMonitors(IList<Wall> walls)
        {
            // WDisplay is created, or opened if it exists, only when at least one wall has
            // monitors. The count written is walls.Count, which includes walls without monitors.
            if (walls != null && walls.Any(wall => wall.Monitors.Any()))
            {
                WDisplay = OsBaseRegistryKey.CreateSubKey(OsBaseConstants.WDisplayKeyName);
                ValidationHelper.ValidateItemIsNotNull(
                    WDisplay,
                    string.Format(ErrorMessageConstants.OpeningRegistryKeyError, OsBaseConstants.WDisplayKeyName),
                    "SaveWallMonitors");

                WDisplay.SetValue(
                    OsBaseConstants.WallCountKeyName,
                    walls.Count,
                    RegistryValueKind.DWord);

                // CreateWallDisplayNames yields one list of screen codes for each wall whose
                // Monitors is not null. The loop walks those lists by index together with walls.
                var wallDisplayNames = CreateWallDisplayNames(walls);

                for (var index = 0; index < wallDisplayNames.Count; index++)
                {
                    var wallSubKeyName = string.Format(OsBaseConstants.WallKeyName, index);
                    // For each wall, three things are written in turn: its settings subkey, the
                    // screen codes in DeviceMap, and the placement subkeys of its monitors.
                    SetWallSubKeyValues(wallSubKeyName, walls[index]);
                    SetScreenNameValues(wallDisplayNames[index]);
                    SaveWallMonitors(walls[index]);
                }

                // Placement subkeys of screens that are no longer in any wall are removed
                // afterwards.
                DeleteNotExistingMonitorsFromRegistry(walls);
            }
            else
            {
                // When no wall has monitors, placement subkeys are removed first (all of them when
                // walls is null). Then the wall subkeys are removed and the count is reset.
                DeleteNotExistingMonitorsFromRegistry(walls);
                DeleteNotExistingWallsFromRegistry(walls);
            }
        }

        /// <summary>
        /// Deletes the not existing walls from registry.
        /// </summary>
        /// <param name="walls">The walls.</param>
        private void DeleteNotExistingWallsFromRegistry(IEnumerable<Wall> walls)
        {
            // Subkey names are lowercased before the prefix test, so WallKeyPrefix matches
            // regardless of case only when the prefix itself is lowercase.
            var wDisplay = OsBaseRegistryKey.OpenSubKey(OsBaseConstants.WDisplayKeyName, true);
            if (wDisplay != null)
            {
                foreach (var subKeyName in wDisplay.GetSubKeyNames().Where(keyName => keyName.ToLower().StartsWith(OsBaseConstants.WallKeyPrefix)))
                {
                    wDisplay.DeleteSubKey(subKeyName);
                }

                // This runs only from the branch where no wall has monitors, so for a non-null
                // list the count is 0. Passing an int stores the value as a DWORD.
                var wallCount = walls.Where(wall => wall.Monitors.Any())
                    .GroupBy(wall => wall.GroupId).Count();

                wDisplay.SetValue(OsBaseConstants.WallCountKeyName, wallCount);
                wDisplay.Close();
            }
        }

        /// <summary>
        /// Deletes the not existing monitors from registry.
        /// </summary>
        /// <param name="walls">The walls.</param>
        private void DeleteNotExistingMonitorsFromRegistry(IList<Wall> walls)
        {
            // A placement subkey is kept only if some monitor of some wall has its screen name.
            // With walls null, every DeviceMap subkey is deleted. GetSubKeyNames returns an array,
            // so deleting keys while the filter runs does not disturb the list being walked.
            var keyNamesToDelete = walls != null ? (DeviceMap.GetSubKeyNames()
                .Where(keyName => walls.SelectMany(wall => wall.Monitors)
                .All(monitor => monitor.ScreenName != keyName))) : DeviceMap.GetSubKeyNames();

                foreach (var keyname in keyNamesToDelete)
                {
                    DeviceMap.DeleteSubKey(keyname);
                }
        }
        
        /// <summary>
        /// Saves the wall monitors.
        /// </summary>
        /// <param name="wall">The wall.</param>
        private void SaveWallMonitors(Wall wall)
        {
            // Screens are matched by name, the same key that SetWallMonitorPropertiesFromRegistry
            // reads. For an aligned wall, an existing subkey loses its five values and no subkey
            // is created. For a non-aligned wall, the subkey is created if needed and all five
            // values are written.
            foreach (var monitor in wall.Monitors)
            {
                var monitorKey = DeviceMap.OpenSubKey(monitor.ScreenName, true);

                if (monitorKey == null && !wall.IsAligned)
                {
                    monitorKey = DeviceMap.CreateSubKey(monitor.ScreenName);
                }

                if (monitorKey != null)
                {
                    if (wall.IsAligned)
                    {
                        DeleteMonitorValues(monitorKey);
                    }
                    else
                    {
                        SetMonitorValues(monitorKey, monitor);
                    }

                    monitorKey.Close();
                }
            }
        }

        /// <summary>
        /// Sets the monitor values.
        /// </summary>
        /// <param name="monitorKey">The monitor key.</param>
        /// <param name="monitor">The monitor.</param>
        private void SetMonitorValues(RegistryKey monitorKey, WallMonitor monitor)
        {
            // All five values are written as DWORDs, so the read side can parse each one back from
            // its hex text.
            monitorKey.SetValue(
                OsBaseConstants.Width,
                monitor.Width,
                RegistryValueKind.DWord);
            monitorKey.SetValue(
                OsBaseConstants.Height,
                monitor.Height,
                RegistryValueKind.DWord);
            monitorKey.SetValue(
                OsBaseConstants.Rotation,
                monitor.Angle,
                RegistryValueKind.DWord);
            monitorKey.SetValue(
                OsBaseConstants.OriginX,
                monitor.LeftPosition,
                RegistryValueKind.DWord);
            monitorKey.SetValue(
                OsBaseConstants.OriginY,
                monitor.TopPosition,
                RegistryValueKind.DWord);
        }

        /// <summary>
        /// Deletes the monitor values.
        /// </summary>
        /// <param name="monitorKey">The monitor key.</param>
        private void DeleteMonitorValues(RegistryKey monitorKey)
        {
            // The false argument lets a missing value pass without an exception, so a partly
            // written subkey is still cleared.
            monitorKey.DeleteValue(OsBaseConstants.Width, false);
            monitorKey.DeleteValue(OsBaseConstants.Height, false);
            monitorKey.DeleteValue(OsBaseConstants.Rotation, false);
            monitorKey.DeleteValue(OsBaseConstants.OriginX, false);
            monitorKey.DeleteValue(OsBaseConstants.OriginY, false);
        }

        /// <summary>
        /// Sets the wall sub key values.
        /// </summary>
        /// <param name="wallSubKeyName">Name of the wall sub key.</param>
        /// <param name="wall">The wall.</param>
        private void SetWallSubKeyValues(string wallSubKeyName, Wall wall)
        {
            // The wall subkey is opened writable, or created with read-write access to its
            // subtree. Nine values are written, and AddWallsToPreset reads six of them back.
            var wallSubKey = WDisplay.OpenSubKey(wallSubKeyName, true);

            if (wallSubKey == null)
            {
                wallSubKey = WDisplay.CreateSubKey(wallSubKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
            }

            ValidationHelper.ValidateItemIsNotNull(
                wallSubKey,
                string.Format(ErrorMessageConstants.OpeningRegistryKeyError, wallSubKeyName),
                "SetWallSubKeyValues");

            wallSubKey.SetValue(OsBaseConstants.WallDisplayHeight, wall.ResolutionHeight, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.WallDisplayWidth, wall.ResolutionWidth, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.WallDisplayCol, wall.Columns, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.WallDisplayRow, wall.Rows, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.BezelWidth, wall.BeselCorrectionWidth, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.BezelHeight, wall.BeselCorrectionHeight, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.WallWidth, wall.Width, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.WallAngle, wall.WallAngle, RegistryValueKind.DWord);
            wallSubKey.SetValue(OsBaseConstants.WallHeight, wall.Height, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Sets the screen name values.
        /// </summary>
        /// <param name="screenNameValues">The screen name values.</param>
        private void SetScreenNameValues(IEnumerable<KeyValuePair<string, uint>> screenNameValues)
        {
            foreach (var screenNameValue in screenNameValues)
            {
                // The unsigned code is cast to int to be stored as a DWORD. Codes of 0x80000000
                // and above become negative ints with the same bits, so 0x80002093 is stored as
                // -2147475309.
                DeviceMap.SetValue(screenNameValue.Key, (int)screenNameValue.Value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Creates the name of the wall display.
        /// </summary>
        /// <param name="walls">The walls.</param>
        private static List<List<KeyValuePair<string, uint>>> CreateWallDisplayNames(IEnumerable<Wall> walls)
        {
            // Each code is eight hex digits: "8000", then '2' for a rotated monitor or '0', then
            // the two-digit position in the wall, then one digit of group id. A rotated monitor at
            // column 1, row 2 of a 4-column wall in group 3 has position 1 + 2 * 4 = 9, so its
            // code is "80002093".
            var screenNameValuesOfAllWalls = new List<List<KeyValuePair<string, uint>>>();
            try
            {
                foreach (var wall in walls.Where(wall => wall.Monitors != null))
                {
                    var screenNameValues = new List<KeyValuePair<string, uint>>();
                    foreach (var monitor in wall.Monitors)
                    {
                        // GroupId.Value throws for a monitor without a group id. The catch below
                        // logs the error and rethrows it unchanged.
                        var monitorGroupId = (uint)monitor.GroupId.Value;
                        // A monitor without a column or a row takes its index in the wall's
                        // monitor list as its position.
                        var monitorWallDisplayIndex =
                            monitor.Column == null || monitor.Row == null
                                ? wall.Monitors.IndexOf(monitor)
                                : (int)(monitor.Column + (monitor.Row * wall.Columns));

                        // X2 gives at least two upper-case hex digits, and only the first two are
                        // copied into the code.
                        var monitorInformation = ((uint)monitorWallDisplayIndex).ToString("X2");
                        var monitorInformationString = string.Join(string.Empty,
                            new[]
                            {
                                    "8",
                                    "0",
                                    "0",
                                    "0",
                                    monitor.IsRotated ? "2" : "0",
                                    monitorInformation[0].ToString(),
                                    monitorInformation[1].ToString(),
                                    monitorGroupId.ToString("X1")
                            });
                        screenNameValues.Add(
                            new KeyValuePair<string, uint>(
                                monitor.ScreenName,
                                Convert.ToUInt32(monitorInformationString, 16)));
                    }

                    screenNameValuesOfAllWalls.Add(screenNameValues);
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception.Message, exception);
                throw;
            }

            return screenNameValuesOfAllWalls;
        }

        /// <summary>
        /// Saves the mirror monitors.
        /// </summary>
        /// <param name="monitors">The monitors.</param>
        private void SaveMirrorMonitors(IList<WallMonitor> monitors)
        {
            // MDisplay is created, or opened, only when there are mirror monitors. Its screen
            // count is the number of distinct group ids, and a null id counts as one group.
            if (monitors != null && monitors.Any())
            {
                MDisplay = OsBaseRegistryKey.CreateSubKey(OsBaseConstants.MDisplayKeyName);
                ValidationHelper.ValidateItemIsNotNull(
                    MDisplay,
                    string.Format(ErrorMessageConstants.OpeningRegistryKeyError, OsBaseConstants.MDisplayKeyName),
                    "SaveMirrorMonitors");

                var groupCount = monitors.GroupBy(monitor => monitor.GroupId).Count();

                MDisplay.SetValue(OsBaseConstants.ScreenCountKeyName, groupCount, RegistryValueKind.DWord);

                // Each monitor with a group id gets the DeviceMap value BaseGroupId + id. One
                // without a group id is only logged, so it stays without a code after the earlier
                // clearing.
                foreach (var monitor in monitors)
                {
                    if (monitor.GroupId != null)
                    {
                        var groupMirrorNumber = GetMirrorGroupNumberFormat(monitor.GroupId.Value);
                        DeviceMap.SetValue(monitor.ScreenName, groupMirrorNumber, RegistryValueKind.DWord);
                    }
                    else
                    {
                        _logger.Error("Failed to retrieve group id of monitor " + monitor.ScreenName);
                    }
                }
            }
            else
            {
                // Without mirror monitors, only the screen count value is removed from MDisplay.
                DeleteNotExistingMirrorGroupsFromRegistry();
            }
        }

        /// <summary>
        /// Deletes the not existing mirror groups from registry.
        /// </summary>
        private void DeleteNotExistingMirrorGroupsFromRegistry()
        {
            // The static MDisplay only shows that the key existed. A fresh writable handle is
            // opened for the deletion and closed afterwards.
            if (MDisplay != null)
            {
                var mDisplay = OsBaseRegistryKey.OpenSubKey(OsBaseConstants.MDisplayKeyName, true);
                ValidationHelper.ValidateItemIsNotNull(
                    mDisplay,
                    string.Format(ErrorMessageConstants.OpeningRegistryKeyError, OsBaseConstants.MDisplayKeyName),
                    "DeleteNotExistingMirrorGroupsFromRegistry");

                if (mDisplay.GetValue(OsBaseConstants.ScreenCountKeyName) != null)
                {
                    mDisplay.DeleteValue(OsBaseConstants.ScreenCountKeyName);
                }

                mDisplay.Close();
            }
        }

        /// <summary>
        /// Gets the mirror group number format.
        /// </summary>
        /// <param name="groupId">The group identifier.</param>
        private uint GetMirrorGroupNumberFormat(int groupId)
        {
            // The reading side passes the hex text of this value to GetMirrorGroupNumber to get
            // the group back.
            return OsBaseConstants.BaseGroupId + (uint)groupId;
        }

        /// <summary>
        /// Saves the extended monitors.
        /// </summary>
        /// <param name="monitors">The monitors.</param>
        private void SaveExtendedMonitors(IList<WallMonitor> monitors)
        {
            // Extended screens are marked with the value 0.
            if (monitors != null && monitors.Any())
            {
                foreach (var monitor in monitors)
                {
                    DeviceMap.SetValue(monitor.ScreenName, 0, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Adds the monitors to preset.
        /// </summary>
        /// <param name="preset">The preset.</param>
        private void AddMonitorsToPreset(Preset preset)
        {
            // Each screen present now is looked up by name among the device-map value names. A
            // screen with a stored value is routed by its code; one without is added to the
            // extended group under its screen key. The lookup in deviceIdentifiers only logs
            // whether the decimal code is known and changes nothing.
            var deviceIdentifiers = Win32ApiHelper.GetPositionsAndWindowsIdsByScreenNumber();

            USBWallScreensHelper.RetrieveScreens();
            var screenList = USBWallScreensHelper.ScreensList;
            var deviceNames = DeviceMap.GetValueNames().ToList();

            foreach (var screen in screenList)
            {
                var screenId = screen.Key.ToString();
                var screenName = screen.Value;
                var index = GetDeviceIndex(screenName, deviceNames);
                if (index != OsBaseConstants.NotExistingIndex)
                {
                    // The same stored value is used twice. Here it becomes a signed decimal string
                    // for IdMappingValue; below, through an int cast, it becomes the hex text of
                    // the type code.
                    var idMappingValue = Convert.ToInt64(DeviceMap.GetValue(deviceNames[index])).ToString();

                    if (deviceIdentifiers.ContainsKey(idMappingValue))
                    {
                        _logger.InfoFormat("Windows ID {0} is set for {1}.", screenId, idMappingValue);
                    }
                    else
                    {
                        _logger.WarnFormat("Windows ID not found for {0}!", idMappingValue);
                    }

                    // The int cast keeps a wall code such as -2147475309 in its 32-bit form before
                    // DwordToStringFormat renders it.
                    var monitorTypeIdentifier = ((int)Convert.ToInt64(DeviceMap.GetValue(deviceNames[index]))).ToString(OsBaseConstants.DwordToStringFormat);
                    AddMonitorToGroup(preset, monitorTypeIdentifier, screen, idMappingValue);
                }
                else
                {
                    // A screen with no stored value becomes an extended monitor, identified by its
                    // screen key.
                    _logger.Info("errror for screen " + screenId);
                    AddMonitorToExtendedGroup(preset, screenId, screen);
                }
            }
        }

        /// <summary>
        /// Adds the monitor to group.
        /// </summary>
        /// <param name="preset">The preset.</param>
        /// <param name="monitorTypeIdentifier">The monitor type identifier.</param>
        /// <param name="screen">The screen.</param>
        /// <param name="idMappingValue">The identifier mapping value.</param>
        private void AddMonitorToGroup(Preset preset, string monitorTypeIdentifier, KeyValuePair<int, string> screen, string idMappingValue)
        {
            // A code whose text is shorter than MinWallOrMirrorGroupLength is treated as extended,
            // with the decimal mapping value plus 2 as its id; a mapping value of "5" gives "7".
            if (monitorTypeIdentifier.Length < OsBaseConstants.MinWallOrMirrorGroupLength)
            {
                AddMonitorToExtendedGroup(preset, (int.Parse(idMappingValue) + 2).ToString(), screen);
                return;
            }

            // The first character selects mirror or wall. A code whose first character matches
            // neither is added to no group, and the screen is left out of the preset.
            if (monitorTypeIdentifier[0] == OsBaseConstants.MirrorTypeCharacter)
            {
                var groupId = GetMirrorGroupNumber(monitorTypeIdentifier);
                AddMonitorToMirrorGroup(preset, groupId, screen, idMappingValue);
            }

            if (monitorTypeIdentifier[0] == OsBaseConstants.WallTypeCharacter)
            {
                AddMonitorToWalls(preset, monitorTypeIdentifier, screen, idMappingValue);
            }
        }

        /// <summary>
        /// Deletes the device map values.
        /// </summary>
        private void DeleteDeviceMapValues()
        {
            // Only values are removed. Placement subkeys stay and are pruned later by
            // DeleteNotExistingMonitorsFromRegistry.
            var valueNames = DeviceMap.GetValueNames().ToList();

            foreach (var valueName in valueNames)
            {
                DeviceMap.DeleteValue(valueName);
            }
        }
        #endregion
    }
}
