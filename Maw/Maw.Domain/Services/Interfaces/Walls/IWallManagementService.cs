/*
 * Declares the wall setup steps on a machine: screen identification on and off, restarting the
 * agent with administrator rights, rights and readiness checks, and a reset, with user
 * notifications that each carry one bool result.
 */
using System.Threading.Tasks;

namespace Maw.Services.Interfaces.Walls
{
    public interface IWallManagementService
    {
        Task TurnOnScreensIdentificationAsync(string physicalAddress);
        Task TurnOffScreensIdentificationAsync(string physicalAddress);
        Task RestartClientWithAdministratorRightsAsync(string physicalAddress);
        Task StartDesktopClientRightsRecognitionAsync(string physicalAddress);
        /// <summary>
        /// Each Notify method sends one flag to one user by id.
        /// </summary>
        Task NotifyUserIsRunningAsAdminAsync(string userId, bool isRunningAsAdmin);
        Task NotifyUserIsClientRestartedAsync(string userId, bool isRestarted);
        Task StartDesktopClientReadyForUsageValidationAsync(string physicalAddress);
        Task NotifyUserIsClientReadyToUsageAsync(string userId, bool isContentRunning);
        Task ResetAsync(string physicalAddress);
    }
}
