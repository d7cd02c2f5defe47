using System;
using System.IO;

namespace Maw.Services.Helpers
{
    public static class PathHelper
    {
        /// <summary>The folder of generated OSBase licence files, under the application's folder; made when missing.</summary>
        public static string GetPathToOSBaseFolder()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OSBase");
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
