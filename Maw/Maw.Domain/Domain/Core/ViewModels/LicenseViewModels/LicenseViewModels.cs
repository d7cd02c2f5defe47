namespace Maw.Domain.Core.ViewModels.LicenseViewModels
{
    public class LicenseStatusViewModel
    {
    }

    public class CreateLicenseRequestViewModel
    {
    }
}
