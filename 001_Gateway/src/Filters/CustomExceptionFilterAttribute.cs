/*
 * Exception filter that logs every unhandled action exception and replaces it with a JSON response
 * carrying only the exception message. The status code is chosen from the exception's type, and
 * any type not listed falls through to 500.
 */
using Maw.Domain.Core.Exceptions;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http.Filters;
using ILog = log4net.ILog;
using LogManager = log4net.LogManager;

namespace Gateway.Filters
{
    public class CustomExceptionFilterAttribute : System.Web.Http.Filters.ExceptionFilterAttribute
    {
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        public override void OnException(HttpActionExecutedContext context)
        {
            log.Error(context.Exception);

            var statusCode = HttpStatusCode.InternalServerError;
            // Checks run top to bottom and use is, so subclasses match their base type.
            // ArgumentOutOfRangeException gives 400, and ObjectDisposedException, which derives
            // from InvalidOperationException, gives 405.
            if (context.Exception is ArgumentNullException || context.Exception is ArgumentException || context.Exception is AccessRestrictedException)
                statusCode = HttpStatusCode.BadRequest;
            else if (context.Exception is FileNotFoundException || context.Exception is RecordNotFoundException)
                statusCode = HttpStatusCode.Gone;
            else if (context.Exception is InvalidOperationException)
                statusCode = HttpStatusCode.MethodNotAllowed;
            else if (context.Exception is NotImplementedException)
                statusCode = HttpStatusCode.NotImplemented;
            else if (context.Exception is NotSupportedException)
                statusCode = HttpStatusCode.NotImplemented;
            else if (context.Exception is UnauthorizedAccessException)
                statusCode = HttpStatusCode.Unauthorized;
            else if (context.Exception is AccessForbiddenException)
                statusCode = HttpStatusCode.Forbidden;

            // The anonymous object serializes as {"Message": ...}. For example, an
            // UnauthorizedAccessException yields 401 with its text as the message.
            context.Response = context.Request.CreateResponse(statusCode, new { context.Exception.Message });
        }
    }
}
