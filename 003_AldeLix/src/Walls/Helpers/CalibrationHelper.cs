using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AldeLix.DraroLio.Util;
using AldeLix.Walls.Constants;
using Microsoft.Win32;

namespace AldeLix.Walls.Helpers
{
    /// <summary>
    /// The desktop background of a wall: a numbered grid while the wall is not calibrated, so the
    /// monitors can be lined up, and the user's own wallpaper again once it is.
    /// </summary>
    public static class CalibrationHelper
    {
        private const uint SPIF_UPDATEINIFILE = 0x01;
        private const uint SPIF_SENDCHANGE = 0x02;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, string pvParam, uint fWinIni);

        private static string SavedWallpaperPath => Path.Combine(DirectoryHelper.GetAppDataPath(), "wallpaper.txt");

        /// <param name="isCalibrated">the wall is lined up: the user's wallpaper comes back</param>
        /// <param name="wallIndex">the wall whose number the grid shows</param>
        /// <param name="keepUserWallpaper">remember the current wallpaper before the grid replaces it</param>
        public static void SetBackgroundImage(bool isCalibrated, int? wallIndex = null, bool keepUserWallpaper = true)
        {
            if (isCalibrated)
            {
                if (File.Exists(SavedWallpaperPath))
                {
                    SetWallpaper(File.ReadAllText(SavedWallpaperPath));
                }
                return;
            }

            if (keepUserWallpaper || !File.Exists(SavedWallpaperPath))
            {
                var current = GetCurrentWallpaper();
                if (!string.IsNullOrEmpty(current) && !current.StartsWith(DirectoryHelper.GetAppDataPath()))
                {
                    DirectoryHelper.EnsurePath(DirectoryHelper.GetAppDataPath());
                    File.WriteAllText(SavedWallpaperPath, current);
                }
            }
            SetWallpaper(DrawCalibrationGrid(wallIndex));
        }

        private static string GetCurrentWallpaper()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(SpacedeskConstants.WallPaperKey))
            {
                return key?.GetValue("BackgroundHistoryPath0") as string;
            }
        }

        private static void SetWallpaper(string path)
        {
            SystemParametersInfo(SpacedeskConstants.SPI_SETDESKWALLPAPER, 0, path, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
        }

        /// <summary>A grid of 100-pixel squares over the whole desktop with the wall's number in the middle, saved as a file.</summary>
        private static string DrawCalibrationGrid(int? wallIndex)
        {
            var bounds = SystemInformation.VirtualScreen;
            var path = Path.Combine(DirectoryHelper.GetAppDataPath(), $"calibration{wallIndex}.bmp");
            DirectoryHelper.EnsurePath(DirectoryHelper.GetAppDataPath());
            using (var image = new Bitmap(Math.Max(1, bounds.Width), Math.Max(1, bounds.Height)))
            using (var g = Graphics.FromImage(image))
            using (var pen = new Pen(Color.White, 1))
            {
                g.Clear(Color.Black);
                for (var x = 0; x < image.Width; x += 100) g.DrawLine(pen, x, 0, x, image.Height);
                for (var y = 0; y < image.Height; y += 100) g.DrawLine(pen, 0, y, image.Width, y);
                if (wallIndex.HasValue)
                {
                    using (var font = new Font(FontFamily.GenericSansSerif, 72F))
                    {
                        g.DrawString(wallIndex.Value.ToString(), font, Brushes.White, image.Width / 2f, image.Height / 2f);
                    }
                }
                image.Save(path, ImageFormat.Bmp);
            }
            return path;
        }
    }
}
