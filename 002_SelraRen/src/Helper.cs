/*
 * These static helpers classify display entries and prepare them for the embedded browser.
 * GetMediaType treats anything not starting with "http" as a file and returns its extension.
 * FixUrl and GenerateJavaScript build on that result. IsValidWebURL decides whether an entry is a
 * web page, and the browser forms use it to choose between a plain load and a load followed by a
 * sizing script. GenerateHtml writes a grid page that shows several entries in iframes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using log4net;

namespace SelraRen
{
    public static class Helper
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        //Some URLs need a scheme or viewer options before the Chrome WebBrowser Control loads them
        public static string FixUrl(string url)
        {
            string type = GetMediaType(url);
            if (type == "pdf")
            {
                // Viewer options go in the fragment, hiding the toolbar, status bar and scrollbar
                // and fitting the page width; for example a.pdf becomes
                // a.pdf#toolbar=0&statusbar=0&view=fitH,100&scrollbar=0.
                url += "#toolbar=0&statusbar=0&view=fitH,100&scrollbar=0";
            }
            // A PDF address starting with "www" gets the scheme too.
            if (url.StartsWith("www.ynet.co.il"))
            {
                url = "https://" + url;
            }
            else if (url.StartsWith("www"))
            {
                url = "https://" + url;
            }

            return url;
        }

        /// <summary>
        /// Builds a script that picks the first video, img or embed element and sets its height and
        /// width in pixels. For example, a.png at 960 by 540 gives var el =
        /// document.querySelector('img');el.height = 540; el.width = 960;. An entry with no
        /// extension, or one starting with http, gives an empty string, which callers treat as no
        /// script.
        /// </summary>
        public static string GenerateJavaScript(string url, int width, int height)
        {
            string type = GetMediaType(url);
            if (type.Length > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append($"var el = document.querySelector('");
                // Extensions are matched exactly, so only the lower-case forms listed here choose
                // a selector.
                switch (type)
                {
                    case "webm":
                        sb.Append($"video");
                        break;
                    case "jpeg":
                    case "png":
                    case "jpg":
                    case "gif":
                        sb.Append($"img");
                        break;
                    case "pdf":
                        sb.Append($"embed");
                        break;
                }
                sb.Append($"');el.height = {height}; el.width = {width};");
                return sb.ToString();
            }
            return string.Empty;

        }

        /// <summary>
        /// Get if URL is File or WebSite URL
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string GetMediaType(string url)
        {
            try
            {
                // Trailing whitespace, such as a newline read from the content file, is cut first
                // so the extension is read cleanly.
                url = url.TrimEnd();

                if (!url.StartsWith("http"))
                {
                    return Path.GetExtension(url).Trim('.');
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Logs the failing entry and rethrows, so the caller's own catch block still sees
                // the error.
                var message = "GetMediaType method exception: " + ex.Message + " url used: \"" + url + "\"";
                _logger.Error(message);
                throw (ex);
            }
        }

        /// <summary>
        /// Generates HTML Page which splits given urls equally an screen
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string GenerateHtml(string[] data)
        {
            // Every call writes the same page.html in the content folder, so each grid overwrites
            // the previous one.
            string fPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies", "ChromeLauncherFiles", "page.html");
            // Each cell is half the width. With three or more entries, cells are half height,
            // giving a two-by-two grid; with one or two entries they are full height and sit side
            // by side.
            int height = data.Length > 2 ? 50 : 100;

            //If page.html does not Exists, Creates one
            if (!File.Exists(fPath))
            {
                if (!Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies", "ChromeLauncherFiles")))
                {
                    Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies", "ChromeLauncherFiles"));
                }
                // Dispose closes the handle from File.Create at once, so WriteAllText below can
                // open the file.
                File.Create(fPath).Dispose();
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("<html>");
            sb.Append($@"<head>
                            <meta http-equiv='Content-Type' content='text/html;charset=utf-8'>
                            <meta name = 'robots' content = 'noindex, follow' >
                        </head> ");
            sb.Append("<body style='width:100%;padding:0;margin:0;'>");
            foreach (string url in data)
            {
                sb.Append($"<div style='float:left;width:50%;height:{height}%'>");
                // Entries go into src as given, without FixUrl.
                sb.Append($"<iframe style='width:100%;height:100%' src='{url}' frameborder=0 scrolling='no'></iframe>");
                sb.Append("</div>");
            }
            sb.Append("</body>");

            File.WriteAllText(fPath, sb.ToString());

            return fPath;
        }

        /// <summary>
        /// Checks whether the string is a valid url or not
        /// </summary>
        /// <param name="url">string to check</param>
        /// <returns>bool</returns>
        public static bool IsValidWebURL(string url)
        {
            //append http:// to the url where user forgot to specify protocol
            int dotIndex = url.IndexOf(".");

            if (dotIndex > -1 && !url.Contains("@"))
            {
                int colIndex = url.IndexOf(":");
                int slashIndex = url.IndexOf("/");

                if ((colIndex == -1 || dotIndex < colIndex) && (slashIndex == -1 || dotIndex < slashIndex))
                {
                    url = "http://" + url;
                }
            }

            // Only absolute http or https URIs count, so a local path such as C:\a.png parses as a
            // file URI and returns false.
            var isWebUrl = Uri.TryCreate(url, UriKind.Absolute, out Uri uriResult)
                && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);

            return isWebUrl;
        }

    }
}
