/*
 * Forwards wall commands to a machine's group, converting each view model to its Common model
 * before sending.
 */
using System.Threading.Tasks;
using Maw.Common.Domain.Models.WallsModels;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.ViewModels.WallsViewModels.WallMonitorViewModels;
using Maw.Domain.Core.ViewModels.WallsViewModels.WallViewModels;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Services.Interfaces.Walls;

namespace Maw.Services.Walls
{
    public class SpaceWallManagementService : ISpaceWallManagementService
    {
        private readonly IRealTimeSender _sender;

        public SpaceWallManagementService(IRealTimeSender sender)
        {
            _sender = sender;
        }

        /// <summary>
        /// The machine receives a MonitorAdjustment rather than the view model; the view model's
        /// cast does the conversion.
        /// </summary>
        public Task AdjustMonitorAsync(string physicalAddress, MonitorAdjustmentViewModel monitorAdjustment) =>
            _sender.SendToGroupsAsync(new[] { physicalAddress }, SignalRApiConstants.ApplyMonitorAdjustment, (MonitorAdjustment)monitorAdjustment);

        /// <summary>
        /// Calibration goes the same way: the view model is cast to Wall and sent to the group
        /// named by the address.
        /// </summary>
        public Task CalibrateWallAsync(string physicalAddress, WallCalibrationViewModel wallCalibration) =>
            _sender.SendToGroupsAsync(new[] { physicalAddress }, SignalRApiConstants.CalibrateWall, (Wall)wallCalibration);
    }
}
