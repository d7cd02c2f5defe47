using System;
using System.IO;

namespace AldeLix.Constants
{
    public static class AdbConstants
    {
        /// <summary>The adb program: the name alone, found on PATH (adb.exe on Windows).</summary>
        public static readonly string AdbFileName = Environment.OSVersion.Platform == PlatformID.Win32NT ? "adb.exe" : "adb";

        /// <summary>Where the spacedesk viewer package downloaded from the gateway is kept before it is installed on devices.</summary>
        public static readonly string SpacedeskApkFile = Path.Combine(Path.GetTempPath(), "spacedesk.apk");

        /// <summary>Package name of the spacedesk viewer on the devices.</summary>
        public const string SpacedeskPackageName = "ph.spacedesk.beta";

        /// <summary>Where the viewer keeps its configuration on the device.</summary>
        public const string SpacedeskConfigurationPath = "/sdcard/spacedesk/config.json";

        public const int AdbTcpPort = 5555;
    }
}
