using System.Threading.Tasks;
using Maw.Domain.Core.ViewModels.WallsViewModels.OSBaseViewModels;

namespace Maw.Services.Interfaces.Walls
{
    public interface IOSBaseLicenseService
    {
        Task GenerateOsBaseKeysAsync(string physicalAddress);
        /// <summary>Writes the licence file for the keys and returns its file name.</summary>
        Task<string> GenerateOsBaseLicenseFileAsync(GenerateOSBaseLicenseFileViewModel model);
        Task CallFrontEndToDownloadLicenseFileAsync(string fileName);
        Task ActivateLicenseFileAsync(string physicalAddress);
    }
}
