/*
 * Declares wall presets per machine: start package creation, refresh, send a preset to a user,
 * apply a preset, create one or many, read by id or by machine, delete, and rename.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Maw.Domain.Core.ViewModels.WallsViewModels.PresetViewModels;

namespace Maw.Services.Interfaces.Walls
{
    public interface IPresetService
    {
        /// <summary>
        /// Preset work is keyed by the machine's physical address, and user notifications by user
        /// id.
        /// </summary>
        Task StartPresetPackageCreationAsync(string physicalAddress);
        Task RefreshPresetAsync(string physicalAddress);
        Task NotifyUserWithPresetAsync(string userId, PresetViewModel preset);
        Task ApplyPresetAsync(string physicalAddress, PresetViewModel preset);
        Task<object> CreatePresetAsync(CreatePresetViewModel model);
        Task<object> CreatePresetsAsync(IEnumerable<CreatePresetViewModel> models);
        Task<object> GetPresetById(int id);
        Task<object> GetPresetsByMachine(string physicalAddress);
        Task DeletePresetByIdAsync(int id);
        Task UpdatePresetTitleAsync(int id, string title);
    }
}
