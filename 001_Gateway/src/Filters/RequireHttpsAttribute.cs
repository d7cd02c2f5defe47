/*
 * Authorization filter that refuses plain-HTTP requests by setting a response, which ends the
 * pipeline before the action runs. GET requests are redirected to the HTTPS form of the same URL.
 * Every other method gets 404, and both cases carry a short HTML body.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Gateway.Filters
{
    public class RequireHttpsAttribute : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            HttpRequestMessage request = actionContext.Request;

            if (request.RequestUri.Scheme != Uri.UriSchemeHttps)
            {                
                string message = "<p>HTTPS is required!</p>";
                
                if (request.Method.Method == "GET")
                {
                    actionContext.Response = request.CreateResponse(HttpStatusCode.Found);
                    actionContext.Response.Content = new StringContent(message, Encoding.UTF8, "text/html");

                    UriBuilder url = new UriBuilder(request.RequestUri);
                    url.Scheme = Uri.UriSchemeHttps;
                    url.Port = 443;
                    actionContext.Response.Headers.Location = url.Uri;
                }
                else
                {
                    actionContext.Response = request.CreateResponse(HttpStatusCode.NotFound);
                    actionContext.Response.Content = new StringContent(message, Encoding.UTF8, "text/html");
                }
            }
            return;
        }
    }
}
