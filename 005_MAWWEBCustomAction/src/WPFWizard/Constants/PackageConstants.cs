namespace MAWWEB.WPFWizard.Constants
{
    public static class PackageConstants
    {
        /// <summary>Display name under which the OSBASE display driver is registered as installed.</summary>
        public static readonly string OSBaseDriverRegistryName = "OSBASE";
    }
}
