/*
 * Runs the driver's screen-list tool with "/screens", reads all of its output, and parses each
 * line into a Windows screen number and a driver screen name. Results go into a new dictionary
 * that replaces ScreensList only at the end, so readers never see it half built. ScreensList is
 * empty until RetrieveScreens has run. If anything throws, the error is logged and whatever was
 * parsed before the failure becomes the list, which may be empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using AldeLix.Walls.Constants;
using log4net;

namespace AldeLix.Walls.Helpers
{
    /// <summary>
    /// The screens of the OSBASE driver: Windows screen number to the driver's screen name, as
    /// the driver's GetDeviceList tool lists them ("number name" per line, with /screens).
    /// </summary>
    public static class USBWallScreensHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(USBWallScreensHelper));

        /// <summary>
        /// Empty until RetrieveScreens runs; after that, each call replaces the whole dictionary.
        /// </summary>
        public static Dictionary<int, string> ScreensList { get; private set; } = new Dictionary<int, string>();

        public static void RetrieveScreens()
        {
            var screens = new Dictionary<int, string>();
            try
            {
                var tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, OsBaseConstants.ScreenListReaderExe);
                // A copy of the tool beside the application's base directory is used first;
                // otherwise the bare file name goes to Process.Start.
                var startInfo = new ProcessStartInfo(File.Exists(tool) ? tool : OsBaseConstants.ScreenListReaderExe, "/screens")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(startInfo))
                {
                    // The output is read to the end before WaitForExit; waiting first can stall
                    // once the redirected pipe fills.
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Splits at most once, on a space or tab, so a name keeps its inner
                        // spaces: "1 Screen A" gives 1 and "Screen A".
                        var parts = line.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 2 && int.TryParse(parts[0], out var number))
                        {
                            // Uses the indexer, so a repeated number keeps the last name listed.
                            screens[number] = parts[1].Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("The screens of the USB wall driver could not be listed", ex);
            }
            ScreensList = screens;
        }
    }
}
