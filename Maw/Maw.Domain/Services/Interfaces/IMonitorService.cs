/*
 * Declares monitor reads for the current user, playlist assignment with or without playing,
 * registration of a machine's new monitors, and per-monitor settings: title, start options, image
 * resolution, screen identification and fullscreen.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.ViewModels.MonitorViewModels;

namespace Maw.Services.Interfaces
{
    public interface IMonitorService
    {
        Task<List<Monitor>> GetActiveMonitorsByUserAsync();
        Task<object> GetMonitorsByCurrentUserAsync();
        Task AssignPlaylistToMonitorsAsync(PluralAssignment assignments);
        /// <summary>
        /// Takes the same input as the assignment above.
        /// </summary>
        Task AssignPlaylistToMonitorsAndPlayAsync(PluralAssignment assignments);
        Task RegisterNewMonitorsAsync(Machine machine);
        Task AddActualMonitorsAsync(IEnumerable<Maw.Common.Domain.Models.MonitorModels.AddActualMonitorsInput> monitors);
        Task UpdateMonitorTitleAsync(UpdateMonitorTitleViewModel model);
        Task UpdateMonitorStartOptionsAsync(UpdateMonitorStartOptionsViewModel model);
        Task EnableIdentifyScreensAsync(MonitorKey[] keys);
        /// <summary>
        /// Disabling takes no keys, unlike enabling.
        /// </summary>
        Task DisableIdentifyScreensAsync();
        Task ChangeImageResolutionAsync(UpdateMonitorImageResolutionViewModel model, bool isToDecreaseResolutionForScreensExceptFullScreen);
        Task ResetImageResolutionAsync(IEnumerable<ResetMonitorImageResolutionViewModel> models);
        Task ConnectedToWebMonitorGroupAsync(List<string> machineAddresses);
        /// <summary>
        /// Fullscreen is set per monitor, named by machine address and monitor handler.
        /// </summary>
        Task SetFullscreen(string machinePhysicalAddress, string monitorHandler, bool isFullscreen);
        Task<object> GetFullscreenAsync();
    }
}
