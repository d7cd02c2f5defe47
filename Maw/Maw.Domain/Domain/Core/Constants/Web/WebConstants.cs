/*
 * Header values for file downloads: a Content-Disposition of "attachment" and a CORS header that
 * exposes Content-Disposition so browser scripts can read it.
 */
namespace Maw.Domain.Core.Constants.Web
{
    /// <summary>
    /// Header values of file downloads.
    /// </summary>
    public static class WebConstants
    {
        public const string ContentDispositionHeaderValue = "attachment";
        public const string AccessControlHeaderName = "Access-Control-Expose-Headers";
        public const string AccessControlHeaderValue = "Content-Disposition";
        public const string PlainTextContentHeader = "text/plain";
    }
}
