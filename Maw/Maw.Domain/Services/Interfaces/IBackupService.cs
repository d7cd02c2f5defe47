using System.Threading.Tasks;

namespace Maw.Services.Interfaces
{
    public interface IBackupService
    {
        /// <summary>Writes an archive of the data and returns its file name.</summary>
        Task<string> CreateDataArchiveAsync(bool isMediaIncluded, string password);
        Task<string> GetFullPathToBackupExportFileAsync(string fileName);
        Task ImportDataFromBackupFile(string password);
        Task ClearExportBackupFolder();
    }
}
