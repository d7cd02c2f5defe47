/*
 * Holds the download location and local folder paths for a platform-tools package as static
 * read-only strings, so all callers share one set of values.
 */
namespace MAWWEB.CustomAction.Constants
{
    public static class AdbConstants
    {
        public static readonly string LatestAdbToolUrl = @"https://downloads.example/download/ADB/platform-tools_r30.0.4-windows.zip";
        public static readonly string AdbFileName = @" C:\Apps\platform-tools_r30.0.4-windows\platform-tools\";
        public static readonly string AdbInstallationFileName = @" C:\Apps\platform-tools_r30.0.4-windows\";
    }
}
