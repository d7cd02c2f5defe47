/*
 * Declares two wall operations on a machine: adjusting one monitor and calibrating the whole wall,
 * each with its own model.
 */
using System.Threading.Tasks;
using Maw.Domain.Core.ViewModels.WallsViewModels.WallMonitorViewModels;
using Maw.Domain.Core.ViewModels.WallsViewModels.WallViewModels;

namespace Maw.Services.Interfaces.Walls
{
    public interface ISpaceWallManagementService
    {
        Task AdjustMonitorAsync(string physicalAddress, MonitorAdjustmentViewModel monitorAdjustment);
        Task CalibrateWallAsync(string physicalAddress, WallCalibrationViewModel wallCalibration);
    }
}
