using System;

namespace Maw.Domain.Core.ViewModels.LicenseViewModels
{
    public class LicenseStatusViewModel
    {
        public bool IsLicensed { get; set; }

        /// <summary>The trial has started and not ended.</summary>
        public bool IsTrial { get; set; }

        public DateTime? TrialStartDate { get; set; }

        public DateTime? TrialEndDate { get; set; }

        /// <summary>Neither licensed nor in the trial: the evaluation restriction applies.</summary>
        public bool IsEvaluationRestricted { get; set; }
    }

    /// <summary>Who asks for the licence, written into the offline licence request.</summary>
    public class CreateLicenseRequestViewModel
    {
        public string CompanyName { get; set; }

        public string Email { get; set; }
    }
}
