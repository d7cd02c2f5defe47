using System.Threading.Tasks;
using Maw.Domain.Core.ViewModels.MonitorViewModels;
using Maw.Domain.Core.ViewModels.PdfPlaylistViewModels;

namespace Maw.Services.Interfaces
{
    public interface IPdfAssignerService
    {
        Task<object> GetMonitorsGroupedByTagsAsync();
        Task<object> GetRecentPdfFilesAsync();
        Task<object> GetAllPdfPlaylistsByCurrentUserAsync();
        Task<string> GetFileTitleByFileIdAsync(string id);
        Task<string> GetLocationNameByPhysicalAddressAsync(string physicalAddress);
        /// <summary>Downloads the material's PDF from SAP and returns where it was saved.</summary>
        Task<string> SAPApiDownloadFile(string material, string cell, string physicalAddress);
        Task<PdfAssignerSettings> GetSettings();
        Task<object> UploadPdfFileAsync();
        Task<bool> TestSAPConnection(string username, string password);
        Task UpdateSettings(PdfAssignerSettings settings);
        /// <summary>Rebuilds the tags' playlists; returns the monitors that could not be rebuilt.</summary>
        Task<object> RecreatePlaylistsForTagsAsync(UpdateMonitorsPlaylistViewModel model);
        Task<object> CreatePdfPlaylistAsync(CreatePdfPlaylistViewModel model);
        Task<object> UpdatePdfPlaylistAsync(int id, UpdatePdfPlaylistViewModel model);
        Task DeletePdfPlaylistAsync(int id);
    }
}
