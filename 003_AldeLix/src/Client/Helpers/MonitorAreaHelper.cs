using System.Drawing;

namespace Client.Helpers
{
    public class MonitorAreaHelper
    {
        /// <summary>
        /// Width and height come in as text and go through int.Parse, so a null, non-numeric or
        /// out-of-range string throws instead of yielding an empty rectangle.
        /// </summary>
        public static Rectangle CreateRectangle(int x, int y, string width, string height)
        {
            return new Rectangle(x, y, int.Parse(width), int.Parse(height));
        }
    }
}
