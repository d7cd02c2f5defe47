using System.Drawing.Imaging;
using System.Linq;

namespace Maw.Services.Helpers
{
    public static class ImageCompressHelper
    {
        /// <summary>True while a viewer shows a screen zoomed: snapshots are then sent at full quality.</summary>
        public static bool HasZoomed { get; set; }

        /// <summary>The installed encoder of the format, or null.</summary>
        public static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            return ImageCodecInfo.GetImageEncoders().FirstOrDefault(codec => codec.FormatID == format.Guid);
        }
    }
}
