/*
 * Web API authorization filter that adds a session check on top of the standard role and user
 * check. Once the base check has run for an authenticated claims identity, it reads the UserId and
 * LoggedOn claims. It then asks IUserDapperService whether that user must log in again and rejects
 * the request if so. Authenticated callers who fail the base check get AccessForbiddenException
 * instead of a 401 challenge.
 */
using Maw.Domain.Core.Constants.Web;
using Maw.Services.Interfaces;
using Microsoft.AspNet.Identity;
using System;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Web.Http;
using System.Web.Http.Controllers;
using ILog = log4net.ILog;
using LogManager = log4net.LogManager;

namespace Gateway.Filters
{
    internal class CustomAuthorizeAttribute : AuthorizeAttribute
    {
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            base.OnAuthorization(actionContext);

            // Anonymous callers are left with whatever result the base check produced.
            if (!actionContext.RequestContext.Principal.Identity.IsAuthenticated) return;

            var claimsIdentity = actionContext.RequestContext.Principal.Identity as ClaimsIdentity;
            if (claimsIdentity == null) return;

            var userId = claimsIdentity.Claims.FirstOrDefault(x => x.Type == "UserId")?.Value; // user id
            string loggedOn = claimsIdentity.Claims.FirstOrDefault(x => x.Type == "LoggedOn")?.Value; // logon date

            DateTime dateLoggedOn;
            // A LoggedOn claim that is missing or unparsable fails TryParse, so such a token is
            // refused as expired.
            if (!DateTime.TryParse(loggedOn, out dateLoggedOn)) throw new UnauthorizedAccessException(ExceptionMessagesWebConstants.AuthenticationExpired);

            // We check if the role is still valid on his claim
            if (userId != null && ((IUserDapperService)GlobalConfiguration.Configuration.DependencyResolver.GetService(typeof(IUserDapperService))).CheckIfUserMustRelogin(userId, dateLoggedOn))
            {
                throw new UnauthorizedAccessException(ExceptionMessagesWebConstants.AccountChanged);
            }
        }

        protected override void HandleUnauthorizedRequest(HttpActionContext ctx)
        {
            if (!ctx.RequestContext.Principal.Identity.IsAuthenticated)
            {
                base.HandleUnauthorizedRequest(ctx);
            }
            else
            {
                // CustomExceptionFilterAttribute maps this exception type to 403 Forbidden, which
                // keeps 401 for callers who are not signed in.
                throw new Maw.Domain.Core.Exceptions.AccessForbiddenException(ExceptionMessagesWebConstants.YouHaveNotPermissionToPerformAction);
            }
        }
    }
}
