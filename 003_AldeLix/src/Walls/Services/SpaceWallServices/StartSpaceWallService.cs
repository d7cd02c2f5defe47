/*
 * Prepares the registry and the external display service when the wall starts. The steps run in
 * order: main subkeys, the disconnect delay, a one-time service restart when the display-settings
 * flag is unset, an endless background check, and finally the monitors' activity status.
 */
using System.Threading;
using System.Threading.Tasks;
using AldeLix.Walls.Constants;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Interfaces;

namespace AldeLix.Walls.Services.SpaceWallServices
{
    public class StartSpaceWallService : IStartWallService
    {
        private readonly ISpaceWallPresetService _spaceWallPresetService;

        public StartSpaceWallService(ISpaceWallPresetService spaceWallPresetService)
        {
            _spaceWallPresetService = spaceWallPresetService;
        }

        public void OnStart()
        {
            SpaceWallRegistryService.CreateMainSubKeys();
            SpaceWallRegistryService.SetVideoWallDisconnectDelay();
            RestartSpacedeskIfDisplaySettingsCleared();
            StartPeriodicallyEnablingVideoWall();

            _spaceWallPresetService.UpdateActivityStatusOfMonitors();
        }

        private void StartPeriodicallyEnablingVideoWall()
        {
            Task.Run(() =>
            {
                while (true)
                {

                    // Runs forever on a pool thread, and each pass waits first. Whenever the
                    // checked registry key is missing, the video wall is marked enabled and the
                    // last preset is deleted.
                    Thread.Sleep(ValueConstants.DelayBetweenEnablingVideoWall);
                    if (!SpaceWallRegistryService.IsSpacedeskRegistryKeyExist())
                    {
                        SpaceWallRegistryService.IsVideoWallEnabled = true;
                        PresetReaderWriter.DeleteLastPreset();
                    }

                }
            });
        }

        public void RestartSpacedeskIfDisplaySettingsCleared()
        {
            if (!SpaceWallRegistryService.IsDisplaySettingsSet)
            {
                PresetReaderWriter.DeleteLastPreset();
                SpaceWallRegistryService.CreateMainSubKeys();
                SpaceWallRegistryService.SetVideoWallDisconnectDelay();
                // The flag is set before the restart, so later starts skip this block.
                SpaceWallRegistryService.IsDisplaySettingsSet = true;
                WindowsServiceHelper.RestartService(ValueConstants.SpacedeskServiceName);
            }
        }


    }
}
