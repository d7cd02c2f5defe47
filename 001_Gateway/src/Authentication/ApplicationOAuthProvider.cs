/*
 * Issues OAuth bearer tokens for the resource-owner password flow against ASP.NET Identity users.
 * GrantResourceOwnerCredentials looks the user up by name and password. It rejects unknown,
 * disabled or inactive accounts, and in admin-only mode any account without the Administrator
 * role, then builds an identity of user and role claims. The roles and user id are also stored as
 * ticket properties, which TokenEndpoint copies into the token response so the caller receives
 * them next to the token. Any exception during the grant is logged and reported as a database
 * connection error.
 */
using Gateway.Hubs;
using Gateway.MappingProfiles;
using Gateway.Util;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Entities;
using Maw.Services.Interfaces;
using Maw.Web.Data;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using static Gateway.MappingProfiles.EntityToViewModelMappingProfile;
using Maw.Services.Interfaces.Walls;
using System.Linq.Expressions;
using Maw.Services.Interfaces.Security;
using Gateway.Hubs.Realtime;

namespace Gateway.Authentication
{
    public class ApplicationOAuthProvider : OAuthAuthorizationServerProvider, IAuthAuthorizationServerProviderCommonEdition, IAuthAuthorizationServerProviderDesktopEdition
    {
        private readonly log4net.ILog _log;

        /// <summary>
        /// When true, only users holding the Administrator role receive a token.
        /// </summary>
        private readonly bool _onlyAdminAllowed;

        public ApplicationOAuthProvider(log4net.ILog log, bool onlyAdminAllowed)
        {
            _log = log;
            _onlyAdminAllowed = onlyAdminAllowed;
        }

        public override async Task ValidateClientAuthentication(
            OAuthValidateClientAuthenticationContext context)
        {
            // Marks the client as validated without reading a client id or secret, which lets the
            // token request continue to the credential grant.
            context.Validated();
        }

        public override async Task GrantResourceOwnerCredentials(
            OAuthGrantResourceOwnerCredentialsContext context)
        {
            try
            {
                context.OwinContext.Response.Headers["Access-Control-Allow-Origin"] = "*";
                context.OwinContext.Response.Headers.Add("Access-Control-Allow-Private-Network", new[] { "*" });

                using (var userManager = new UserManager<ApplicationUser>(
                    new UserStore<ApplicationUser>(new ApplicationDbContext())))
                {
                    // FindAsync returns null both for an unknown name and for a wrong password, so
                    // the two cases share one error.
                    ApplicationUser user = await userManager.FindAsync(context.UserName, context.Password);

                    if (user == null)
                    {
                        context.SetError("unknown_user");
                        return;
                    }

                    // The checks run in a fixed order, so a disabled account reports
                    // disabled_account even if it is also inactive.
                    if (user.AccountStatus == Maw.Domain.Core.Enumerations.AccountStatus.Disabled)
                    {
                        context.SetError("disabled_account");
                        return;
                    }

                    if (!user.IsActive)
                    {
                        context.SetError("deleted_user");
                        return;
                    }

                    var claims = new List<Claim>
                    {
                        new Claim("UserId", user.Id),
                        new Claim("Email", user.Email),
                        new Claim("LoggedOn", DateTime.Now.ToString()),
                    };

                    var roles = userManager.GetRoles(user.Id).ToList();
                    roles.ForEach((role) =>
                    {
                        claims.Add(new Claim(ClaimTypes.Role, role));
                    });

                    // This check comes after the account checks, so an unknown or disabled user
                    // still gets its specific error.
                    if (_onlyAdminAllowed && !roles.Contains("Administrator"))
                    {
                        context.SetError("You don't have permission to login");
                        return;
                    }

                    var properties = new Dictionary<string, string>();
                    // Roles are joined with commas, e.g. Administrator and Editor become
                    // "Administrator,Editor"; a user with no roles gets an empty string.
                    properties.Add("roles", String.Join(",", roles));
                    properties.Add("UserId", user.Id);
                    
                    var authenticationTicket = new AuthenticationTicket(
                        new ClaimsIdentity(claims, context.Options.AuthenticationType), new AuthenticationProperties(properties));
                    
                    context.Validated(authenticationTicket);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                _log.Error(ReportErrorMessages.UnableToConnectToDatabaseEngine);
                context.SetError(ReportErrorMessages.UnableToConnectToDatabaseEngine);
            }
        }

        public override Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            foreach (var property in context.Properties.Dictionary)
            {
                // Each ticket property, such as roles and UserId, becomes an extra top-level field
                // of the token JSON.
                context.AdditionalResponseParameters.Add(property.Key, property.Value);
            }

            return Task.FromResult<object>(null);
        }
    }
}
