using System.Collections.Concurrent;
using System.Drawing;
using Maw.Domain.Core.Common.MonitorKey;

namespace Maw.Services
{
    /// <summary>
    /// Keeps the last snapshot of each screen in memory, keyed by the screen's MonitorKey string.
    /// </summary>
    public sealed class ImageCacheService
    {
        private readonly ConcurrentDictionary<string, Image> _images = new ConcurrentDictionary<string, Image>();

        private ImageCacheService()
        {
        }

        public static ImageCacheService Instance { get; } = new ImageCacheService();

        /// <summary>Stores the screen's snapshot in place of the previous one and returns its key.</summary>
        public string SetImage(string machinePhysicalAddress, string screenId, int screenIndex, Bitmap image)
        {
            var key = MonitorKey.CreateFormattedString(machinePhysicalAddress, screenId);
            // The previous image is not disposed: a request may still be encoding it.
            _images[key] = image;
            return key;
        }

        /// <summary>The last snapshot stored under the key, or null.</summary>
        public Image GetImage(string key)
        {
            return key != null && _images.TryGetValue(key, out var image) ? image : null;
        }
    }
}
