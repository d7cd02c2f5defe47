/*
 * Keeps a last-preset file and the registry's record of walls, mirror groups and extended monitors
 * in step, and applies new presets to both. When the file is missing, GetCurrentPreset builds it
 * from the registry, first moving any adjusted monitors into the extended group. It then moves
 * monitors that the registry places in walls or mirror groups, but the file does not, into the
 * extended group. The file and the registry are shared state for every public method, and most
 * paths read the registry, change it, then read it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Maw.Common.Domain.Models.WallsModels;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Interfaces;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Win32;
using System.Threading.Tasks;
using AldeLix.Walls.Constants;
using AldeLix.Walls.Managers;

namespace AldeLix.Walls.Services.SpaceWallServices
{
    public class SpaceWallPresetService : ISpaceWallPresetService, IPresetService
    {
        private readonly ISpaceWallRegistryService _registryService;

        public SpaceWallPresetService(IRegistryService registryService)
        {
            // Every method needs the given service to also implement ISpaceWallRegistryService;
            // the as cast leaves the field null otherwise, and each later call would then throw.
            _registryService = registryService as ISpaceWallRegistryService;
        }

        public Preset GetCurrentPreset()
        {
            // The registry seeds the file only when no last-preset file exists yet; otherwise the
            // file stays the source of truth.
            if (!PresetReaderWriter.LastPresetFileExists())
            {
                var presetFromRegistry = _registryService.GetPresetFromRegistry();
                if (DoesPresetContainAdjustedMonitorsGroupWithMonitors(presetFromRegistry))
                {
                    // Every wall and mirror-group monitor is moved to the extended group, and the
                    // registry is read again so the written file reflects that change.
                    var newExtendedMonitors = presetFromRegistry.Walls.SelectMany(wall => wall.Monitors)
                        .Concat(presetFromRegistry.MirrorGroups.SelectMany(mirrorGroup => mirrorGroup.Monitors))
                        .ToList();

                    SetAllMonitorsExtended(newExtendedMonitors);
                    presetFromRegistry = _registryService.GetPresetFromRegistry();
                }
                PresetReaderWriter.WriteLastPreset(presetFromRegistry);
            }

            // Runs on every call, even right after seeding, so monitors that appeared in the
            // registry since the file was written are pushed back to extended.
            SetPhantomMonitorsAsExtended();

            return PresetReaderWriter.ReadLastPreset();
        }

        private void SetPhantomMonitorsAsExtended()
        {
            var lastPreset = PresetReaderWriter.ReadLastPreset();
            var presetFromRegistry = _registryService.GetPresetFromRegistry();

            var registryAdjustedMonitors = presetFromRegistry.Walls.SelectMany(wall => wall.Monitors)
                                    .Concat(presetFromRegistry.MirrorGroups.SelectMany(mirror => mirror.Monitors));

            var lastPresetAdjustedMonitors = lastPreset.Walls.SelectMany(wall => wall.Monitors)
                                    .Concat(lastPreset.MirrorGroups.SelectMany(mirror => mirror.Monitors));

            // A phantom is a registry wall or mirror monitor whose MonitorHandler matches none in
            // the file; e.g. registry handlers 1 and 2 against file handler 1 make monitor 2 a
            // phantom.
            var phantomMonitors = registryAdjustedMonitors.Where(registryMonitor =>
                    lastPresetAdjustedMonitors.All(lastPresetMonitor => registryMonitor.MonitorHandler != lastPresetMonitor.MonitorHandler)).ToList();

            if (phantomMonitors.Count > 0)
            {
                SetAllMonitorsExtended(phantomMonitors);
                // After the move, the file's extended group and IsActive flags are refreshed from
                // the registry.
                UpdateActivityStatusOfMonitors();              
            }
        }

        private void SetAllMonitorsExtended(List<WallMonitor> phantomMonitors)
        {
            foreach (var monitor in phantomMonitors)
            {
                // Clearing WallIndex is what marks each monitor as extended before the group is
                // saved.
                monitor.WallIndex = null;
            }

            DeleteMonitorsFromWalls(phantomMonitors);
            _registryService.SaveExtendedGroup(phantomMonitors);
        }

        private bool DoesPresetContainAdjustedMonitorsGroupWithMonitors(Preset preset)
        {
            bool mirrorGroupsContainMonitors = DoesAdjustedMonitorsGroupContainMonitors(preset.MirrorGroups);
            return DoesAdjustedMonitorsGroupContainMonitors(preset.Walls) || mirrorGroupsContainMonitors;
        }

        private bool DoesAdjustedMonitorsGroupContainMonitors(IEnumerable<AdjustedMonitorsGroup> groups)
        {
            // True when at least one group holds a monitor; an empty group list gives false.
            return groups.Any(group => group.Monitors.Count > 0);
        }

        public void ApplyPreset(Preset preset)
        {
            // Order matters: display text and wall removal come before property changes and the
            // registry save, and the file is written only after the registry.
            SetMonitorIndexesInExtendedGroup(preset);
            DeleteMonitorsFromWalls(preset.ExtendedGroup.Monitors);
            ChangePresetProperties(preset);
            _registryService.SavePreset(preset);

            PresetReaderWriter.WriteLastPreset(preset);

            foreach (var wall in preset.Walls)
            {
                if (wall.Monitors.Count != 0)
                {
                    // Walls with monitors get an image chosen by calibration state and index;
                    // empty walls get the uncalibrated image without an index.
                    CalibrationHelper.SetBackgroundImage(wall.IsCalibrated, wall.WallIndex);
                }
                else
                {
                    CalibrationHelper.SetBackgroundImage(false);
                }
            }
        }

        public void UpdateActivityStatusOfMonitors()
        {
            var lastPreset = PresetReaderWriter.ReadLastPreset();
            if (lastPreset != null)
            {
                var presetFromRegistry = _registryService.GetPresetFromRegistry();

                // The extended group is replaced wholesale from the registry, while walls and
                // mirror groups keep the file's layout and only take IsActive.
                lastPreset.ExtendedGroup.Monitors = presetFromRegistry.ExtendedGroup.Monitors;
                UpdateGroupsActivity(lastPreset.Walls, presetFromRegistry, true);
                UpdateGroupsActivity(lastPreset.MirrorGroups, presetFromRegistry, false);

                PresetReaderWriter.WriteLastPreset(lastPreset);
            }           
        }

        /// <summary>
        /// Calibrates each non-empty wall over SignalR, deletes the file, moves all adjusted
        /// monitors to extended, removes wall keys, then writes the resulting registry state as the
        /// new file.
        /// </summary>
        public async Task SetAdjustedMonitorsAsExtended()
        {
            var presetFromRegistry = _registryService.GetPresetFromRegistry();

            await CalibrateAllWallsAsync(presetFromRegistry.Walls);
            PresetReaderWriter.DeleteLastPreset();

            var allAdjustedMonitors = presetFromRegistry.Walls.SelectMany(wall => wall.Monitors)
                .Concat(presetFromRegistry.MirrorGroups.SelectMany(mirrorGroup => mirrorGroup.Monitors))
                .ToList();

            SetAllMonitorsExtended(allAdjustedMonitors);
            RemoveAllWallsFromRegistry();

            presetFromRegistry = _registryService.GetPresetFromRegistry();
            PresetReaderWriter.WriteLastPreset(presetFromRegistry);
        }

        private async Task CalibrateAllWallsAsync(List<Wall> walls)
        {
            foreach (var wall in walls)
            {
                if(wall.Monitors != null && wall.Monitors.Count > 0)
                    await WallsSignalRInteractionManager.CalibrateWallAsync(wall);
            }
        }

        private void UpdateGroupsActivity(IEnumerable<AdjustedMonitorsGroup> groups, Preset presetFromRegistry, bool isWall)
        {
            foreach (var group in groups)
            {
                AdjustedMonitorsGroup foundGroup = null;
                if (isWall)
                {
                    // Groups are matched by WallIndex; SingleOrDefault throws if the registry has
                    // two groups with the same index, and file groups with no match are left
                    // unchanged.
                    foundGroup = presetFromRegistry.Walls.SingleOrDefault(vw => vw.WallIndex == group.WallIndex);
                }
                else
                {
                    foundGroup = presetFromRegistry.MirrorGroups.SingleOrDefault(vw => vw.WallIndex == group.WallIndex);
                }

                if (foundGroup != null)
                {
                    foreach (var monitor in group.Monitors)
                    {
                        // Monitors are matched by MonitorHandler within the matched group, with
                        // the same single-match rule.
                        var registryMonitor = foundGroup.Monitors.SingleOrDefault(mr => mr.MonitorHandler == monitor.MonitorHandler);
                        if (registryMonitor != null)
                            monitor.IsActive = registryMonitor.IsActive;
                    }
                }
            }
        }

        private void SetMonitorIndexesInExtendedGroup(Preset preset)
        {
            foreach (var monitor in preset.ExtendedGroup.Monitors)
            {
                // Extended monitors show their index as text, e.g. MonitorIndex 3 gives "3".
                monitor.DisplayText = monitor.MonitorIndex.ToString();
            }
        }

        public void DeleteMonitorsFromWalls(IEnumerable<WallMonitor> monitors)
        {
            foreach (var monitor in monitors)
            {
                _registryService.DeleteMonitorFromWall(monitor.ScreenName);
            }
        }

        /// <summary>
        /// Static and registry-free: it only rewrites the preset objects in place before they are
        /// saved.
        /// </summary>
        public static void ChangePresetProperties(Preset preset)
        {
            preset.ExtendedGroup.Monitors.ForEach(m => m.WallIndex = null);
            foreach (var wall in preset.Walls)
            {
                // Only aligned walls stamp their index and resolution onto their monitors;
                // monitors of unaligned walls keep their existing values.
                if (wall.IsAligned)
                {
                    foreach (var monitor in wall.Monitors)
                    {
                        monitor.WallIndex = wall.WallIndex;
                        monitor.Width = wall.ResolutionWidth;
                        monitor.Height = wall.ResolutionHeight;
                    }
                }
            }

            foreach (var mirror in preset.MirrorGroups)
            {
                // Mirror groups take their resolution as their width and height.
                mirror.Width = mirror.ResolutionWidth;
                mirror.Height = mirror.ResolutionHeight;
            }
        }

        private void RemoveAllWallsFromRegistry()
        {
            // The settings key is opened writable so subkeys can be deleted; if it is absent,
            // nothing is removed.
            using (var settingsRegKey = _registryService.GetLocalMachineRegistryKey().OpenSubKey(SpacedeskConstants.BaseSettingsKey, true))
            {
                if (settingsRegKey != null)
                {
                    string[] wallKeys = settingsRegKey?.GetSubKeyNames();
                    if (wallKeys != null)
                    {
                        // Every subkey whose name contains the wall-name constant is deleted with
                        // its whole tree, and a failure on one key is swallowed so the remaining
                        // keys are still tried.
                        foreach (var wall in Array.FindAll(wallKeys, wall => wall.Contains(SpacedeskConstants.WallName)))
                        {
                            try
                            {
                                settingsRegKey.DeleteSubKeyTree(wall);
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
        }

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
