using System;
using System.Net;

namespace Maw.Common.Helpers
{
    public static class HttpHelper
    {
        /// <summary>The address probed for internet access.</summary>
        public static string InternetProbeUrl { get; set; } = "http://www.google.com";

        /// <summary>True when the probe address answers within five seconds.</summary>
        public static bool CheckInternetConnection()
        {
            try
            {
                var request = WebRequest.Create(InternetProbeUrl);
                request.Method = "HEAD";
                request.Timeout = 5000;
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // The server answered, with an error status: the connection itself works.
                ex.Response.Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
