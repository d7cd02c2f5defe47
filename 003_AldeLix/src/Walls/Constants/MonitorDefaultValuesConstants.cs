/*
 * Gives fallback monitor settings as read-only static integers: zero brightness, contrast, angle
 * and position, a 1920 by 1080 size, compression sub-sampling 2 and quality 70.
 */
namespace AldeLix.Walls.Constants
{
    public class MonitorDefaultValuesConstants
    {
        public static readonly int Brightness = 0;
        public static readonly int Contrast = 0;
        public static readonly int CompressionSubSampling = 2;
        public static readonly int CompressionQuality = 70;
        public static readonly int MonitorWidth = 1920;
        public static readonly int MonitorHeight = 1080;
        public static readonly int MonitorAngle = 0;
        public static readonly int MonitorLeftPosition = 0;
        public static readonly int MonitorTopPosition = 0;
    }
}
