namespace Maw.Domain.Core.Constants.Common
{
    /// <summary>
    /// Positions in an OSBase licence file: key lines are "[path]", value lines are "name"="value".
    /// </summary>
    public static class OSBaseLicenseContants
    {
        // Substring(1, Length - 2) drops the square brackets around a key path.
        public const int LicenseFileFirstIndexToRemoveSquareBrackets = 1;
        public const int LicenseFileSecondIndexToRemoveSquareBrackets = 2;
        public const int LicenseLineValuesCount = 2;
        public const int LicenseFileRegistryEntryNameIndex = 0;
        public const int LicenseFileRegistryEntryValueIndex = 1;
    }
}
