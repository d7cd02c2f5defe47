/*
 * Declares licence status, activation by key or by uploaded file, an XML request document built
 * from a model, and reads of the licence info and allowed features.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Linq;
using Maw.Domain.Core.ViewModels.LicenseViewModels;

namespace Maw.Services.Interfaces
{
    public interface ILicenseService
    {
        Task<LicenseStatusViewModel> GetLicenseStatusAsync(bool flag);
        Task<bool> ActivateLicenseByKeyAsync(string licenseKey);
        /// <summary>Activates with the licence file uploaded with the current request.</summary>
        bool ActivateLicenseByFile();
        /// <summary>
        /// The request comes back as an XDocument, not as text.
        /// </summary>
        XDocument GenerateLicenseRequest(CreateLicenseRequestViewModel model);
        object GetLicenseInfo();
        List<string> GetAllowedFeatures();
    }
}
