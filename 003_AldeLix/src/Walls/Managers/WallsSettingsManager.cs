/*
 * Detects which wall driver is available on the machine and builds the matching set of services,
 * which the rest of the client reads through the getters. SetupWallSettings must run before the
 * getters are useful. Until then, and whenever it finds no driver, the services are null and the
 * application name is the no-wall value. All state sits in static fields, so one setup serves
 * every caller until the next setup replaces it.
 */
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Interfaces;
using AldeLix.Walls.Services.SpaceWallServices;
using AldeLix.Walls.Services.UsbWallServices;
using AldeLix.Walls.Constants;

namespace AldeLix.Walls.Managers
{
    public static class WallsSettingsManager
    {
        private static IPresetService _presetService;
        private static IRegistryService _registryService;
        private static IStartWallService _startWallService;
        private static IMonitorAdjustmentService _monitorAdjustmentService;
        private static IScreenIdentifierService _screenIdentifierService;
        private static string _applicationName = ValueConstants.NoWallApplicationName;

        /// <summary>
        /// Spacedesk takes priority: when its service is running, an installed OSBase is ignored.
        /// The Spacedesk branch builds the registry service first because the preset and monitor
        /// adjustment services receive it, and the preset service before the start service, which
        /// receives it. OnStart runs only after every field is assigned.
        /// </summary>
        public static void SetupWallSettings()
        {
            var isSpacedeskRunning = SpacedeskHelper.IsSpacedeskServiceRunning();
            var isOSBaseInstalled = OsBaseHelper.CheckIsAppInstalled();

            if (isSpacedeskRunning)
            {
                PresetReaderWriter.SetPresetFilePath(ValueConstants.SpaceWallProfilesFolder);
                _registryService = new SpaceWallRegistryService();
                _presetService = new SpaceWallPresetService(_registryService);
                // The as-cast passes null if the preset service does not implement
                // ISpaceWallPresetService.
                _startWallService = new StartSpaceWallService(_presetService as ISpaceWallPresetService);
                _screenIdentifierService = new SpaceWallScreenIdentifierService();
                _monitorAdjustmentService = new MonitorAdjustmentService(_registryService as ISpaceWallRegistryService);
                _applicationName = ValueConstants.SpaceWallApplicationName;
                _startWallService.OnStart();
            }
            else if (isOSBaseInstalled)
            {
                // The preset file path is pointed at the USB profiles folder before the services
                // are created, so preset reads and writes use that folder.
                PresetReaderWriter.SetPresetFilePath(ValueConstants.USBWallProfilesFolder);
                _registryService = new USBWallRegistryService();
                _presetService = new UsbWallPresetService(_registryService);
                _applicationName = ValueConstants.UsbWallApplicationName;
                _screenIdentifierService = new UsbWallScreenIdentifierService();
            }
            else
            {
                _applicationName = ValueConstants.NoWallApplicationName;
                _presetService = null;
                _registryService = null;
                _startWallService = null;
                _screenIdentifierService = null;
                _monitorAdjustmentService = null;
            }
        }

        public static IPresetService GetPresetService()
        {
            return _presetService;
        }

        public static IMonitorAdjustmentService GetMonitorAdjustmentService()
        {
            return _monitorAdjustmentService;
        }

        public static IRegistryService GetRegistryService()
        {
            return _registryService;
        }

        public static string GetApplicationName()
        {
            return _applicationName;
        }

        public static IScreenIdentifierService GetScreenIdentifierService()
        {
            return _screenIdentifierService;
        }
    }
}
