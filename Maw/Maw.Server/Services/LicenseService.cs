using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using LicenseServer;
using Maw.Common.Domain.Enums.Licensing;
using Maw.Common.Licensing;
using Maw.Domain.Core.ViewModels.LicenseViewModels;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Services.Interfaces;

namespace Maw.Services
{
    /// <summary>
    /// The server's licence: the trial runs from the start date that the installer records (LicenseManager) for
    /// <see cref="TrialPeriod"/>; activation, by key or by licence file, is the licence server's to grant. Past the
    /// trial and without activation, the evaluation restriction applies: no feature is allowed, and the status check
    /// tells the web clients (TriggerEvaluationRestriction).
    /// </summary>
    public class LicenseService : ILicenseService
    {
        /// <summary>The trial's length (inference: no length is stated anywhere).</summary>
        public static readonly TimeSpan TrialPeriod = TimeSpan.FromDays(30);

        public const string TriggerEvaluationRestriction = "TriggerEvaluationRestriction";

        /// <summary>The features of the web client that a licence or the trial allows.</summary>
        public static readonly string[] Features = { "Playlists", "Schedules", "Monitors", "Launchers", "Walls", "Adb", "PdfAssigner", "RemoteControl", "Backups" };

        private readonly LicenseServerClient _licenseServer = new LicenseServerClient();
        private readonly IRealTimeSender _realTimeSender;

        public LicenseService(IRealTimeSender realTimeSender)
        {
            _realTimeSender = realTimeSender;
        }

        /// <summary>This server's identity towards the licence server: a hash of the machine's name.</summary>
        public static string ServerId
        {
            get
            {
                using (var sha = SHA256.Create())
                    return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)).Take(10).Select(b => b.ToString("X2")));
            }
        }

        public async Task<LicenseStatusViewModel> GetLicenseStatusAsync(bool notifyWebWhenRestricted)
        {
            var status = GetStatus();
            if (status.IsEvaluationRestricted && notifyWebWhenRestricted)
                await _realTimeSender.SendToGroupsAsync(new[] { "Web" }, TriggerEvaluationRestriction);
            return status;
        }

        public async Task<bool> ActivateLicenseByKeyAsync(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey)) throw new ArgumentException("The licence key is empty");
            return await _licenseServer.ActivateAsync(ServerId, licenseKey.Trim());
        }

        public bool ActivateLicenseByFile()
        {
            var files = HttpContext.Current.Request.Files;
            if (files.Count == 0 || files[0].ContentLength == 0) throw new ArgumentException("The licence file was lost");
            var content = new byte[files[0].ContentLength];
            files[0].InputStream.Read(content, 0, content.Length);
            return _licenseServer.ActivateWithFile(ServerId, content);
        }

        /// <summary>The offline activation request that the licence server answers with a licence file.</summary>
        public XDocument GenerateLicenseRequest(CreateLicenseRequestViewModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            var status = GetStatus();
            return new XDocument(new XElement("LicenseRequest",
                new XElement("Product", SoftwareTypes.Maw),
                new XElement("ServerId", ServerId),
                new XElement("CompanyName", model.CompanyName),
                new XElement("Email", model.Email),
                new XElement("TrialStartDate", status.TrialStartDate),
                new XElement("RequestDate", DateTime.UtcNow)));
        }

        public object GetLicenseInfo()
        {
            var status = GetStatus();
            return new { Product = SoftwareTypes.Maw.ToString(), ServerId, status.IsLicensed, status.IsTrial, status.TrialStartDate, status.TrialEndDate };
        }

        public List<string> GetAllowedFeatures()
        {
            return GetStatus().IsEvaluationRestricted ? new List<string>() : Features.ToList();
        }

        private LicenseStatusViewModel GetStatus()
        {
            DateTime? start = LicenseManager.GetStartDate(SoftwareTypes.Maw);
            var status = new LicenseStatusViewModel
            {
                IsLicensed = _licenseServer.IsActivated(ServerId),
                TrialStartDate = start,
                TrialEndDate = start + TrialPeriod,
            };
            status.IsTrial = !status.IsLicensed && start <= DateTime.UtcNow && DateTime.UtcNow < status.TrialEndDate;
            status.IsEvaluationRestricted = !status.IsLicensed && !status.IsTrial;
            return status;
        }
    }
}
