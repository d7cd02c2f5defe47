/*
 * Declares launcher storage and reads: save or delete one, upload its image or reset it to the
 * default, list launchers by machine or by company (all, generic or local), and read or save
 * feature settings.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Maw.Domain.Core.Entities;

namespace Maw.Services.Interfaces
{
    public interface ILauncherService
    {
        Task DeleteLauncher(int id);
        Task<Launcher> SetLauncherAsync(Launcher target);
        /// <summary>Saves the image uploaded with the request and returns its file name.</summary>
        Task<string> UploadLauncherImageAsync(HttpRequestMessage request);
        /// <summary>
        /// Returns a file name, as the upload does.
        /// </summary>
        Task<string> SetDefaultLauncherImageAsync(int launcherId);
        Task<List<Launcher>> GetLocalByMachineAsync(string physicalAddress);
        Task<object> GetAllLaunchersByCompanyAsync(int companyId);
        Task<object> GetAllGenericLaunchersByCompanyAsync(int companyId);
        Task<object> GetAllLocalLaunchersByCompanyAsync(int companyId);
        /// <summary>
        /// Features are looked up by launcher and by playlist item together.
        /// </summary>
        Task<object> GetLauncherFeaturesByLauncherIdAsync(int launcherId, int playlistItemId);
        Task SetLauncherFeaturesAsync(LauncherFeature target);
    }
}
