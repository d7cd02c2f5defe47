using System;
using System.Configuration;
using System.Net;
using System.Text.RegularExpressions;

namespace Gateway.UtilityMethods
{
    /// <summary>
    /// The length of a YouTube video, read from the "lengthSeconds" of its watch page. The site's address is the
    /// appSetting "YoutubeUrl" (https://www.youtube.com when unset).
    /// </summary>
    public static class YoutubeHelper
    {
        private static readonly Regex VideoId = new Regex(@"(?:youtu\.be/|[?&]v=|/embed/|/shorts/)([A-Za-z0-9_-]{11})");
        private static readonly Regex LengthSeconds = new Regex(@"""lengthSeconds"":""(\d+)""");

        public static TimeSpan GetYoutubeVideoDuration(string videoUrl)
        {
            var id = VideoId.Match(videoUrl ?? string.Empty);
            if (!id.Success) throw new ArgumentException("Not a YouTube video address: " + videoUrl);
            string site = ConfigurationManager.AppSettings["YoutubeUrl"];
            if (string.IsNullOrEmpty(site)) site = "https://www.youtube.com";
            using (var client = new WebClient())
            {
                var length = LengthSeconds.Match(client.DownloadString(site.TrimEnd('/') + "/watch?v=" + id.Groups[1].Value));
                if (!length.Success) throw new ArgumentException("The video has no length: " + videoUrl);
                return TimeSpan.FromSeconds(int.Parse(length.Groups[1].Value));
            }
        }
    }
}
