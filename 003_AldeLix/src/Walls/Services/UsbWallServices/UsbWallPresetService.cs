/*
 * Keeps a saved last-preset file (through PresetReaderWriter) in step with the USB wall preset
 * stored in the registry, and applies new presets. GetCurrentPreset is the entry point. When the
 * file exists, it copies registry display indexes onto the file's extended monitors. When it
 * doesn't, it seeds the file from the registry, moves stray wall and mirror monitors to the
 * extended group, and reapplies when counts disagree. ApplyPreset saves to the registry, restarts
 * a service or stops a process chosen by OS base version, then relabels monitors before writing
 * the file.
 */
using log4net;
using AldeLix.Walls.Constants;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Interfaces;
using Maw.Common.Domain.Enums.Walls;
using Maw.Common.Domain.Models.WallsModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AldeLix.Walls.WinApi.Implementations;

namespace AldeLix.Walls.Services.UsbWallServices
{
    public class UsbWallPresetService : IUSBWallPresetService, IPresetService
    {
        /// <summary>
        /// Every registry read and write in this class goes through this reference, taken from the
        /// injected service with an `as` cast.
        /// </summary>
        private readonly IUSBWallRegistryService _registryService;
        /// <summary>
        /// Flipped on each ApplyPreset call, so its value alternates from one apply to the next.
        /// </summary>
        private bool _applyPresetCheck;
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public UsbWallPresetService(IRegistryService registryService)
        {
            _registryService = registryService as IUSBWallRegistryService;
            // Runs the first-use restart when the service is constructed, before any preset call.
            Init();
        }

        public Preset GetCurrentPreset()
        {
            var isLatestPresetFileExists = PresetReaderWriter.LastPresetFileExists();
            var presetFromRegistry = _registryService.GetPresetFromRegistry();

            if (isLatestPresetFileExists)
            {
                var lastPreset = PresetReaderWriter.ReadLastPreset();
                // Overwrites the file's extended-monitor display texts with registry values
                // matched by screen name, then saves the file so it carries them.
                FixExtendedMonitorsIndexes(lastPreset.ExtendedGroup.Monitors, presetFromRegistry.ExtendedGroup.Monitors);
                PresetReaderWriter.WriteLastPreset(lastPreset);
            }
            else
            {
                var monitorsInRegistryCount = 0;

                // With no file, any monitors the registry still holds in walls or mirror groups
                // are moved to the extended group. The registry is then read again, so the file is
                // seeded with the cleared groups.
                if (DoesPresetContainAdjustedMonitorsGroupWithMonitors(presetFromRegistry))
                {
                    var regDataAdjustedMonitors =
                        presetFromRegistry.Walls.SelectMany(wall => wall.Monitors).Concat(
                            presetFromRegistry.MirrorGroups.SelectMany(mirrorGroup => mirrorGroup.Monitors)).ToList();

                    SetAllMonitorsExtended(regDataAdjustedMonitors);
                    presetFromRegistry = _registryService.GetPresetFromRegistry();
                }

                PresetReaderWriter.WriteLastPreset(presetFromRegistry);
                // Runs after the write above because it compares the registry against the file
                // just written.
                SetPhantomMonitorsAsExtended();
                monitorsInRegistryCount = _registryService.GetMonitorsCountFromRegistry();

                // When the extended group's size differs from the registry's monitor count, the
                // file preset is reapplied so the registry is rewritten from it.
                if (presetFromRegistry.ExtendedGroup.Monitors.Count != monitorsInRegistryCount)
                {
                    var preset = PresetReaderWriter.ReadLastPreset();
                    ApplyPreset(preset);
                }

                // If the file written above is now found, this nested call takes the repair
                // branch. Its result is discarded and the file is read again below.
                GetCurrentPreset();
            }

            return PresetReaderWriter.ReadLastPreset();
        }

        public void ApplyPreset(Preset preset)
        {
            // The registry is saved before the restart so the restarted component sees the new
            // values. FinalizeApply edits the preset's display texts before it is written to the
            // file.
            _registryService.SavePreset(preset);
            Win32ApiHelper.ResetDisplayPositionsCache();
            _applyPresetCheck = !_applyPresetCheck;
            ApplyRegistryChanges();
            FinalizeApply(preset);
            PresetReaderWriter.WriteLastPreset(preset);
        }

        public void ApplyRegistryChanges()
        {
            var osBaseVersion = OsBaseHelper.GetAppVersion();

            // Only V3_4 (service restart) and V3_5 (process stop) act; any other version returns
            // without doing anything.
            switch (osBaseVersion)
            {
                case OSBASEVersionType.V3_4:
                    {
                        WindowsServiceHelper.RestartService(ValueConstants.DdmgrServiceName);
                        break;
                    }
                case OSBASEVersionType.V3_5:
                    {
                        WindowsServiceHelper.StopProcess(ValueConstants.WudfhostServiceName);
                        break;
                    }
            }
        }

        public async Task SetAdjustedMonitorsAsExtended()
        {
            // Clearing both the file and the registry's devices and walls makes the next
            // GetCurrentPreset take the no-file branch and rebuild from the registry.
            PresetReaderWriter.DeleteLastPreset();
            _registryService.DeleteAllDevicesAndWalls();
            ApplyRegistryChanges();
        }

        public void UpdateActivityStatusOfMonitors()
        {
            var presetFromJson = PresetReaderWriter.ReadLastPreset();

            if (presetFromJson != null)
            {
                var presetFromRegistry = _registryService.GetPresetFromRegistry();
                // Extended monitors are replaced wholesale from the registry. Wall and mirror
                // monitors keep their file data and only take IsActive from the registry.
                presetFromJson.ExtendedGroup.Monitors = presetFromRegistry.ExtendedGroup.Monitors;
                UpdateGroupsActivity(presetFromJson.Walls, presetFromRegistry.Walls);
                UpdateGroupsActivity(presetFromJson.MirrorGroups, presetFromRegistry.MirrorGroups);
                PresetReaderWriter.WriteLastPreset(presetFromJson);
            }
        }

        private void Init()
        {
            // The flag is cleared even when the restart fails; the failure is only logged.
            if (OsBaseConstants.CheckIfFirstTimeUsage)
            {
                if (OsBaseHelper.CheckIsAppInstalled())
                {
                    try
                    {
                        WindowsServiceHelper.RestartService(ValueConstants.DdmgrServiceName);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Failed to Restart Ddmgr Service: ", ex);
                    }
                }

                OsBaseConstants.CheckIfFirstTimeUsage = false;
            }
        }

        private void ResetDisplayTextForMonitorsInWalls(List<Wall> walls)
        {
            foreach (var monitor in walls.SelectMany(wall => wall.Monitors).ToList())
            {
                // Letter comes from the wall's position in the list, offset from 65 ('A') and
                // wrapped by MonitorsInGroupCount. The number is MonitorHandler plus one. Example:
                // the second wall (position 1) with MonitorHandler 0 gives "W-B1" when
                // MonitorsInGroupCount exceeds 1.
                var wallPosition = walls.FindIndex(wall => wall.GroupId == monitor.GroupId);
                var monitorIndex = Convert.ToInt32(monitor.MonitorHandler);
                monitor.DisplayText = $"W-{(char)(65 + wallPosition % OsBaseConstants.MonitorsInGroupCount)}{monitorIndex + 1}";
            }
        }

        private void FinalizeApply(Preset preset)
        {
            // Waits two seconds after the registry changes are triggered before writing mapping
            // values and relabelling.
            Thread.Sleep(2000);
            RefreshMonitorsInExtendedGroup(preset.ExtendedGroup);
            ResetDisplayTextForMonitorsInMirrorGroups(preset.MirrorGroups);
            ResetDisplayTextForMonitorsInWalls(preset.Walls);
        }

        private void RefreshMonitorsInExtendedGroup(ExtendedGroup extendedGroup)
        {
            foreach (var monitor in extendedGroup.Monitors)
            {
                // Writes one ID-mapping registry value per extended monitor.
                _registryService.SetMonitorIdMappingValue(monitor);
            }
        }

        private void ResetDisplayTextForMonitorsInMirrorGroups(IEnumerable<MirrorGroup> mirrorGroups)
        {
            var monitors = mirrorGroups.SelectMany(mirrorGroup => mirrorGroup.Monitors);
            // Per-GroupId counters start at 1, so monitors are numbered in the order they appear.
            // Example: two monitors in group 2 become "M-C1" and "M-C2" when MonitorsInGroupCount
            // exceeds 2. Monitors without a GroupId keep their text.
            var nextNumberInGroup = new Dictionary<int, int>();

            foreach (var monitor in monitors)
            {
                if (monitor.GroupId.HasValue)
                {
                    if (!nextNumberInGroup.ContainsKey(monitor.GroupId.Value))
                    {
                        nextNumberInGroup[monitor.GroupId.Value] = 1;
                    }

                    monitor.DisplayText = $"M-{(char)(65 + monitor.GroupId.Value % OsBaseConstants.MonitorsInGroupCount)}" +
                                          $"{nextNumberInGroup[monitor.GroupId.Value]}";
                    nextNumberInGroup[monitor.GroupId.Value]++;
                }
            }
        }

        private bool DoesPresetContainAdjustedMonitorsGroupWithMonitors(Preset preset)
        {
            var mirrorGroups = DoesAdjustedMonitorsGroupContainMonitors(preset.MirrorGroups);
            var walls = DoesAdjustedMonitorsGroupContainMonitors(preset.Walls);

            return walls || mirrorGroups;
        }

        private bool DoesAdjustedMonitorsGroupContainMonitors(IEnumerable<AdjustedMonitorsGroup> groups)
        {
            // An empty group list, or one whose groups are all empty, yields false.
            return groups.Any(group => group.Monitors.Count > 0);
        }

        private void FixExtendedMonitorsIndexes(IEnumerable<WallMonitor> filePresetMonitors, 
            IEnumerable<WallMonitor> registryPresetExtendedMonitors)
        {
            var maxRetryTimes = 0;

            // Retries while any registry extended monitor's display text parses below 1, up to
            // MaxLoopCountForRetrieveScreensProcess passes. Each pass refreshes screens, waits 50
            // ms and re-reads the registry. It copies new texts by screen name and keeps the old
            // text when no match is found.
            while (registryPresetExtendedMonitors.Any(x => int.Parse(x.DisplayText) < 1) && 
                   maxRetryTimes < OsBaseConstants.MaxLoopCountForRetrieveScreensProcess)
            {
                USBWallScreensHelper.RetrieveScreens();
                maxRetryTimes++;
                Thread.Sleep(50);
                var registryPreset = _registryService.GetPresetFromRegistry(); 

                foreach (var extendedMonitor in registryPresetExtendedMonitors)
                {
                    extendedMonitor.DisplayText = 
                        registryPreset.ExtendedGroup.Monitors
                            .FirstOrDefault(x => x.ScreenName == extendedMonitor.ScreenName)?.DisplayText ??
                        extendedMonitor.DisplayText;
                }
            }

            // File monitors take the registry text for the same screen name; a screen absent from
            // the registry gets null.
            foreach (var monitor in filePresetMonitors)
            {
                monitor.DisplayText =
                    registryPresetExtendedMonitors?.FirstOrDefault(x => x.ScreenName == monitor.ScreenName)?.DisplayText;
            }
        }

        private void UpdateGroupsActivity(IEnumerable<AdjustedMonitorsGroup> groupsFromJson, IEnumerable<AdjustedMonitorsGroup> groupsFromRegistry)
        {
            foreach (var groupFromJson in groupsFromJson)
            {
                var correspondingGroupInRegistry =
                    groupsFromRegistry.SingleOrDefault(gr => gr.GroupId == groupFromJson.GroupId);

                if (correspondingGroupInRegistry != null)
                {
                    foreach (var monitorFromJson in groupFromJson.Monitors)
                    {
                        var correspondingMonitorInRegistry = correspondingGroupInRegistry.Monitors.SingleOrDefault(
                            mr => mr.ScreenName == monitorFromJson.ScreenName);

                        // A monitor missing from the matching registry group is marked inactive.
                        monitorFromJson.IsActive = correspondingMonitorInRegistry?.IsActive ?? false;
                    }
                }
                else
                {
                    // A group that no longer exists in the registry has all its monitors marked
                    // inactive.
                    foreach (var monitor in groupFromJson.Monitors)
                    {
                        monitor.IsActive = false;
                    }
                }
            }
        }

        private void SetAllMonitorsExtended(List<WallMonitor> phantomMonitors)
        {
            foreach (var monitor in phantomMonitors)
            {
                // Clearing WallIndex detaches each monitor from its wall before the list is saved
                // as the extended group.
                monitor.WallIndex = null;
            }

            _registryService.SaveExtendedGroup(phantomMonitors);
        }

        private void SetPhantomMonitorsAsExtended()
        {
            var lastSavedPreset = PresetReaderWriter.ReadLastPreset();
            var registryPreset = _registryService.GetPresetFromRegistry();
            var registryAdjustedMonitors = registryPreset.Walls.SelectMany(wall => wall.Monitors).
                Concat(registryPreset.MirrorGroups.SelectMany(mirror => mirror.Monitors));
            var lastPresetAdjustedMonitors = lastSavedPreset.Walls.SelectMany(
                    wall => wall.Monitors).Concat(lastSavedPreset.MirrorGroups.SelectMany(
                mirror => mirror.Monitors));
            // A registry wall or mirror monitor counts as phantom when its MonitorHandler matches
            // no adjusted monitor in the saved file. Example: registry handlers 0 and 3 with file
            // handlers 0 and 1 leave only handler 3.
            var phantomMonitors = registryAdjustedMonitors.Where(registryMonitor =>
                lastPresetAdjustedMonitors.All(lastPresetMonitor =>
                    registryMonitor.MonitorHandler != lastPresetMonitor.MonitorHandler)).ToList();

            if (phantomMonitors.Count > 0)
            {
                SetAllMonitorsExtended(phantomMonitors);
                // After phantoms move to the extended group, the file's activity flags are
                // refreshed from the registry.
                UpdateActivityStatusOfMonitors();
            }
        }
    }
}
