/*
 * Applies each value of a MonitorAdjustment to one monitor in two places: the registry, through
 * the injected registry service, and that monitor's entry in the last saved preset. The preset is
 * read once, changed in memory and written back once after every property is handled. Properties
 * are found by reflection, so each property name serves as both the registry value name and the
 * preset property name.
 */
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Maw.Common.Domain.Models.WallsModels;
using AldeLix.Walls.Helpers;
using AldeLix.Walls.Interfaces;

namespace AldeLix.Walls.Services.SpaceWallServices
{
    public class MonitorAdjustmentService : IMonitorAdjustmentService
    {


        private readonly ISpaceWallRegistryService _registryService;

        public MonitorAdjustmentService(ISpaceWallRegistryService registryService)
        {
            _registryService = registryService;
        }

        public async Task ApplyMonitorAdjustmentAsync(MonitorAdjustment monitorAdjustment, CancellationToken cancellationToken)
        {


            // Every public property except the monitor handle counts as an adjustment, so a new
            // property on MonitorAdjustment is applied with no change here.
            var adjustmentProperties = monitorAdjustment.GetType().GetProperties()
                .Where(p => p.Name != "MonitorHandler");

            var preset = PresetReaderWriter.ReadLastPreset();

            foreach (var property in adjustmentProperties)
            {
                // A cancellation stops the loop before WriteLastPreset, so values already sent to
                // the registry are not saved in the preset.
                cancellationToken.ThrowIfCancellationRequested();
                await ApplyAdjustmentAsync(preset, monitorAdjustment.MonitorHandler, property.Name,
                    property.GetValue(monitorAdjustment));
            }

            PresetReaderWriter.WriteLastPreset(preset);
        }

        private async Task ApplyAdjustmentAsync(Preset preset, string monitorId, string adjustmentName, object adjustment)
        {
            _registryService.SetDwordToMonitor(monitorId, adjustmentName, adjustment);
            await SavePropertyToPresetAsync(preset, monitorId, adjustmentName, adjustment);
        }

        private async Task SavePropertyToPresetAsync(Preset preset, string monitorId, string adjustmentName, object adjustment)
        {
            var monitor = preset.GetMonitorByMonitorHandler(monitorId);
            await SavePropertyByPropertyNameAsync(monitor, adjustmentName, adjustment);
        }

        private async Task SavePropertyByPropertyNameAsync(object obj, string propertyName, object value)
        {
            await Task.Run(() =>
            {
                PropertyInfo propertyInfo = obj.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                // A preset monitor with no public writable property of that name is left unchanged
                // without error, while the registry write has already happened.
                if (propertyInfo != null && propertyInfo.CanWrite)
                {
                    propertyInfo.SetValue(obj, value, null);
                }
            });

        }


    }
}
