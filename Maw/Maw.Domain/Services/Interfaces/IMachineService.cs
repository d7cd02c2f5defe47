/*
 * Declares machine reads by company or by owner, pushes of desktop errors and info to web users,
 * the sync package a machine fetches, updates of title, location and primary flag, and stopping
 * every playlist on a machine.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Maw.Domain.Core.RealtimeInteraction.Notifications;
using Maw.Domain.Core.ViewModels.LauncherViewModels;
using Maw.Domain.Core.ViewModels.MachineViewModels;

namespace Maw.Services.Interfaces
{
    public interface IMachineService
    {
        Task<object> GetMachinesByCompanyAsync(int companyId);
        Task<object> GetActiveMachinesByOwnerAsync();
        Task NotifyWebLocalDataFetchedAsync(string contextId, List<LocalLauncherViewModel> launchers);
        /// <summary>
        /// A monitor error names the machine and the monitor handler, while a machine error names
        /// only the machine.
        /// </summary>
        Task NotifyWebAboutMonitorErrorOnDesktopAsync(string physicalAddress, string monitorHandler, ErrorReport report);
        Task NotifyWebAboutMachineErrorOnDesktopAsync(string physicalAddress, ErrorReport report);
        Task NotifyWebUserWithInfoAsync(Notification notification);
        /// <summary>
        /// Returns a typed MachineSynchPackage instead of an untyped object.
        /// </summary>
        Task<MachineSynchPackage> GetSynchDataAsync(string physicalAddress);
        Task UpdateMachineTitleAsync(MachineTitleReportViewModel model);
        Task<string> GetLocationNameByPhysicalAddressAsync(string physicalAddress);
        Task UpdateMachineShowPrimaryFlagAsync(MachineShowPrimaryFlagViewModel model);
        Task SetUserLocationAsync(UpdateUserLocationViewModel model);
        Task<object> GetUserLocationAsync(string userId);
        Task StopAllPlaylists(string physicalAddress);
    }
}
