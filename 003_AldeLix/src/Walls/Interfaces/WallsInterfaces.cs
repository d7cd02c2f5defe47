/*
 * Contracts through which the wall code reads and writes its walls, monitors and presets.
 * IRegistryService is the common registry part. ISpaceWallRegistryService and
 * IUSBWallRegistryService add the calls that are specific to each driver. The preset, start,
 * adjustment and identification services are separate interfaces, so a caller depends only on the
 * calls it uses. The asynchronous members return Task, and ApplyMonitorAdjustmentAsync also
 * accepts a CancellationToken.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AldeLix.Walls.Models;
using AldeLix.Walls.WinApi.Structs;
using Maw.Common.Domain.Models.WallsModels;
using Microsoft.Win32;

namespace AldeLix.Walls.Interfaces
{
    /// <summary>Where a wall driver keeps its walls and monitors (the registry).</summary>
    public interface IRegistryService
    {
        Preset GetPresetFromRegistry();
        void SavePreset(Preset preset);
        void SaveExtendedGroup(List<WallMonitor> extendedMonitors);
    }

    /// <summary>
    /// Registry calls for the SpaceWall driver: monitor groups, removing one monitor from a wall,
    /// per-monitor DWORD values and wall identifiers.
    /// </summary>
    public interface ISpaceWallRegistryService : IRegistryService
    {
        void SaveMonitorGroups(IEnumerable<AdjustedMonitorsGroup> monitorGroups);
        void DeleteMonitorFromWall(string monitorName);
        RegistryKey GetLocalMachineRegistryKey();
        List<IdentityScreenModel> GetScreensDetails();
        /// <summary>
        /// The value is typed as object, so this contract does not restrict which values callers
        /// pass.
        /// </summary>
        void SetDwordToMonitor(string monitorName, string valueName, object value);
        List<WallIdentifier> GetVideoWallIdentifiers();
    }

    /// <summary>
    /// Registry calls for the USB wall driver: monitor count, clearing all devices and walls, ID
    /// mapping values and display texts.
    /// </summary>
    public interface IUSBWallRegistryService : IRegistryService
    {
        int GetMonitorsCountFromRegistry();
        void DeleteAllDevicesAndWalls();
        void SetMonitorIdMappingValue(WallMonitor monitor);
        void SetDisplayTextForExtendedMonitors(IReadOnlyList<WallMonitor> wallMonitors);
        void DeleteAllRegistrySubKeyValues(RegistryKey registryKey);
    }

    /// <summary>The walls of this machine as a preset: read, applied, reset.</summary>
    public interface IPresetService
    {
        Preset GetCurrentPreset();
        void ApplyPreset(Preset preset);
        Task SetAdjustedMonitorsAsExtended();
    }

    public interface ISpaceWallPresetService
    {
        /// <summary>
        /// Has the same signature as the member of IUSBWallPresetService, but the two interfaces
        /// are unrelated types.
        /// </summary>
        void UpdateActivityStatusOfMonitors();
        void DeleteMonitorsFromWalls(IEnumerable<WallMonitor> monitors);
    }

    public interface IUSBWallPresetService
    {
        void UpdateActivityStatusOfMonitors();
        void ApplyRegistryChanges();
    }

    public interface IStartWallService
    {
        void OnStart();
    }

    public interface IMonitorAdjustmentService
    {
        Task ApplyMonitorAdjustmentAsync(MonitorAdjustment monitorAdjustment, CancellationToken cancellationToken);
    }

    public interface IScreenIdentifierService
    {
        /// <summary>
        /// TurnOnIdentifyScreens and TurnOffIdentifyScreens form an on and off pair.
        /// </summary>
        void TurnOnIdentifyScreens();
        void TurnOffIdentifyScreens();
    }
}
