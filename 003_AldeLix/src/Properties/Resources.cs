using System.Drawing;
using System.Resources;

namespace AldeLix.Properties
{
    /// <summary>The agent's images (Resources.resx; blank placeholders).</summary>
    internal static class Resources
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager =>
            resourceManager ?? (resourceManager = new ResourceManager("AldeLix.Properties.Resources", typeof(Resources).Assembly));

        internal static Icon favicon => (Icon)ResourceManager.GetObject("favicon");
    }
}
