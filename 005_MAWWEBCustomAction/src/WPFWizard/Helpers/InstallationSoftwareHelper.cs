using System;
using Microsoft.Win32;

namespace MAWWEB.WPFWizard.Helpers
{
    public static class InstallationSoftwareHelper
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// True when Programs and Features lists a product whose display name starts with the given name, in the
        /// 64-bit or the 32-bit view of the registry.
        /// </summary>
        public static bool IsApplicationInstalled(string applicationName)
        {
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey uninstall = machine.OpenSubKey(UninstallKey))
                {
                    if (uninstall == null)
                        continue;
                    foreach (string productKey in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey product = uninstall.OpenSubKey(productKey))
                        {
                            if (product?.GetValue("DisplayName") is string displayName &&
                                displayName.StartsWith(applicationName, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
