/*
 * Declares monitor tag reads (grouped by users, for one user, by id or by monitor key), tag
 * create, update and delete, and assigning a tag to a monitor or removing it.
 */
using System.Threading.Tasks;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Domain.Core.ViewModels.MonitorTagViewModels;

namespace Maw.Services.Interfaces
{
    public interface IMonitorTagService
    {
        Task<object> GetAllMonitorTagsGroupedByUsersAsync();
        Task<object> GetAllMonitorTagsByUserAsync();
        Task<object> GetMonitorTagByIdAsync(int id);
        Task<object> GetMonitorTagsByMonitorKeyAsync(MonitorKey monitorKey);
        Task<object> CreateMonitorTagAsync(CreateMonitorTagViewModel model);
        Task<object> UpdateMonitorTagAsync(UpdateMonitorTagViewModel model);
        Task DeleteMonitorTagAsync(int id);
        Task AssignMonitorTagToMonitorAsync(AssignMonitorTagViewModel model);
        /// <summary>
        /// Removal takes the same model as assignment.
        /// </summary>
        Task UnAssignMonitorTagFromMonitorAsync(AssignMonitorTagViewModel model);
    }
}
