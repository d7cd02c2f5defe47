using System;
using System.Globalization;
using System.IO;
using Maw.Common.Domain.Enums.Licensing;

namespace Maw.Common.Licensing
{
    /// <summary>
    /// Keeps the date on which a product's trial period started, one file per product under
    /// CommonApplicationData. The first date stays: installing again does not restart the trial.
    /// </summary>
    public static class LicenseManager
    {
        internal static string StoreFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies", "Licensing");

        /// <summary>Records now (UTC) as the start of the trial, unless a start is already recorded.</summary>
        public static void SetCurrentDate(SoftwareTypes softwareType)
        {
            if (GetStartDate(softwareType) != null)
            {
                return;
            }
            Directory.CreateDirectory(StoreFolder);
            File.WriteAllText(GetStorePath(softwareType), DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }

        /// <summary>The recorded start of the trial (UTC), or null when none is recorded.</summary>
        public static DateTime? GetStartDate(SoftwareTypes softwareType)
        {
            var path = GetStorePath(softwareType);
            if (!File.Exists(path))
            {
                return null;
            }
            return DateTime.ParseExact(File.ReadAllText(path).Trim(), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        private static string GetStorePath(SoftwareTypes softwareType)
        {
            return Path.Combine(StoreFolder, softwareType + ".trial");
        }
    }
}
