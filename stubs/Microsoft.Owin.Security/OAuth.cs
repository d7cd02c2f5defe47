// Stand-in for Katana's Microsoft.Owin.Security.OAuth (not served): an OAuth 2 authorization server that answers
// the resource-owner password grant at its token endpoint through an IOAuthAuthorizationServerProvider and issues
// protected bearer tickets, and bearer authentication that turns such a ticket back into the request's user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin.Security.DataProtection;
using Newtonsoft.Json;
using Owin;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerOptions : AuthenticationOptions
    {
        public OAuthAuthorizationServerOptions() : base("Bearer")
        {
            AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(20);
        }

        public PathString TokenEndpointPath { get; set; }

        public bool AllowInsecureHttp { get; set; }

        public TimeSpan AccessTokenExpireTimeSpan { get; set; }

        public IOAuthAuthorizationServerProvider Provider { get; set; }

        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
    }

    public interface IOAuthAuthorizationServerProvider
    {
        Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context);

        Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context);

        Task TokenEndpoint(OAuthTokenEndpointContext context);
    }

    public class OAuthAuthorizationServerProvider : IOAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context) => Task.FromResult(0);

        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context) => Task.FromResult(0);

        public virtual Task TokenEndpoint(OAuthTokenEndpointContext context) => Task.FromResult(0);
    }

    public abstract class BaseOAuthContext
    {
        protected BaseOAuthContext(IOwinContext context, OAuthAuthorizationServerOptions options)
        {
            OwinContext = context;
            Options = options;
        }

        public IOwinContext OwinContext { get; private set; }

        public OAuthAuthorizationServerOptions Options { get; private set; }

        public IOwinRequest Request => OwinContext.Request;

        public IOwinResponse Response => OwinContext.Response;

        public bool IsValidated { get; private set; }

        public bool HasError { get; private set; }

        public string Error { get; private set; }

        public string ErrorDescription { get; private set; }

        public virtual bool Validated()
        {
            IsValidated = true;
            HasError = false;
            return true;
        }

        public void Rejected()
        {
            IsValidated = false;
            HasError = false;
        }

        public void SetError(string error) => SetError(error, null);

        public void SetError(string error, string errorDescription)
        {
            Error = error;
            ErrorDescription = errorDescription;
            Rejected();
            HasError = true;
        }
    }

    public class OAuthValidateClientAuthenticationContext : BaseOAuthContext
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context, OAuthAuthorizationServerOptions options, IReadableStringCollection parameters)
            : base(context, options)
        {
            Parameters = parameters;
            ClientId = parameters.Get("client_id");
        }

        public IReadableStringCollection Parameters { get; private set; }

        public string ClientId { get; private set; }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseOAuthContext
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext context, OAuthAuthorizationServerOptions options, string clientId, string userName, string password, IList<string> scope)
            : base(context, options)
        {
            ClientId = clientId;
            UserName = userName;
            Password = password;
            Scope = scope;
        }

        public string ClientId { get; private set; }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        public IList<string> Scope { get; private set; }

        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            return ticket != null && Validated();
        }

        public bool Validated(ClaimsIdentity identity) => Validated(new AuthenticationTicket(identity, new AuthenticationProperties()));
    }

    public class OAuthTokenEndpointContext : BaseOAuthContext
    {
        public OAuthTokenEndpointContext(IOwinContext context, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket)
            : base(context, options)
        {
            Identity = ticket.Identity;
            Properties = ticket.Properties;
            AdditionalResponseParameters = new Dictionary<string, object>(StringComparer.Ordinal);
            TokenIssued = true;
        }

        public ClaimsIdentity Identity { get; private set; }

        public AuthenticationProperties Properties { get; private set; }

        public IDictionary<string, object> AdditionalResponseParameters { get; private set; }

        public bool TokenIssued { get; set; }
    }

    /// <summary>Answers POST requests to the token endpoint; every other request goes on down the pipeline.</summary>
    public class OAuthAuthorizationServerMiddleware : OwinMiddleware
    {
        private readonly OAuthAuthorizationServerOptions _options;

        public OAuthAuthorizationServerMiddleware(OwinMiddleware next, OAuthAuthorizationServerOptions options) : base(next)
        {
            _options = options;
            if (_options.Provider == null) _options.Provider = new OAuthAuthorizationServerProvider();
        }

        public override async Task Invoke(IOwinContext context)
        {
            if (!context.Request.Path.Equals(_options.TokenEndpointPath, StringComparison.OrdinalIgnoreCase)
                || (!_options.AllowInsecureHttp && !context.Request.IsSecure))
            {
                await Next.Invoke(context);
                return;
            }
            if (!string.Equals(context.Request.Method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                await WriteError(context, "invalid_request", null);
                return;
            }

            IFormCollection form = await context.Request.ReadFormAsync();
            var clientContext = new OAuthValidateClientAuthenticationContext(context, _options, form);
            await _options.Provider.ValidateClientAuthentication(clientContext);
            if (!clientContext.IsValidated)
            {
                await WriteError(context, clientContext.Error ?? "invalid_client", clientContext.ErrorDescription);
                return;
            }

            string grantType = form.Get("grant_type");
            if (string.IsNullOrEmpty(grantType))
            {
                await WriteError(context, "invalid_request", null);
                return;
            }
            // Only the resource-owner password grant is answered. Katana's server also hands
            // authorization_code, refresh_token, client_credentials and custom grants to its
            // provider, while this stub answers them all with unsupported_grant_type.
            if (grantType != "password")
            {
                await WriteError(context, "unsupported_grant_type", null);
                return;
            }

            var scope = new List<string>((form.Get("scope") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            var grantContext = new OAuthGrantResourceOwnerCredentialsContext(context, _options, clientContext.ClientId, form.Get("username"), form.Get("password"), scope);
            await _options.Provider.GrantResourceOwnerCredentials(grantContext);
            if (!grantContext.IsValidated)
            {
                await WriteError(context, grantContext.HasError ? grantContext.Error : "invalid_grant", grantContext.ErrorDescription);
                return;
            }

            var ticket = grantContext.Ticket;
            DateTimeOffset issued = DateTimeOffset.UtcNow;
            ticket.Properties.IssuedUtc = issued;
            ticket.Properties.ExpiresUtc = issued.Add(_options.AccessTokenExpireTimeSpan);

            var endpointContext = new OAuthTokenEndpointContext(context, _options, ticket);
            await _options.Provider.TokenEndpoint(endpointContext);
            if (!endpointContext.TokenIssued)
            {
                await WriteError(context, "invalid_grant", null);
                return;
            }

            // No refresh_token is ever written, because this stub has no refresh token provider.
            // Katana adds one to the response when its RefreshTokenProvider creates it.
            string accessToken = _options.AccessTokenFormat.Protect(new AuthenticationTicket(endpointContext.Identity, endpointContext.Properties));
            var body = new StringWriter();
            using (var json = new JsonTextWriter(body))
            {
                json.WriteStartObject();
                json.WritePropertyName("access_token");
                json.WriteValue(accessToken);
                json.WritePropertyName("token_type");
                json.WriteValue("bearer");
                json.WritePropertyName("expires_in");
                json.WriteValue((long)_options.AccessTokenExpireTimeSpan.TotalSeconds);
                foreach (var parameter in endpointContext.AdditionalResponseParameters)
                {
                    json.WritePropertyName(parameter.Key);
                    json.WriteValue(parameter.Value);
                }
                json.WriteEndObject();
            }
            await WriteJson(context, 200, body.ToString());
        }

        private static Task WriteError(IOwinContext context, string error, string description)
        {
            var body = new Dictionary<string, string> { { "error", error } };
            if (description != null) body["error_description"] = description;
            return WriteJson(context, 400, JsonConvert.SerializeObject(body));
        }

        private static Task WriteJson(IOwinContext context, int status, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json;charset=UTF-8";
            context.Response.ContentLength = bytes.Length;
            context.Response.Headers.Set("Cache-Control", "no-cache");
            context.Response.Headers.Set("Pragma", "no-cache");
            context.Response.Headers.Set("Expires", "-1");
            return context.Response.WriteAsync(bytes);
        }
    }

    public class OAuthRequestTokenContext
    {
        public OAuthRequestTokenContext(IOwinContext context, string token)
        {
            OwinContext = context;
            Token = token;
        }

        public IOwinContext OwinContext { get; private set; }

        public IOwinRequest Request => OwinContext.Request;

        public string Token { get; set; }
    }

    public interface IOAuthBearerAuthenticationProvider
    {
        Task RequestToken(OAuthRequestTokenContext context);
    }

    public class OAuthBearerAuthenticationProvider : IOAuthBearerAuthenticationProvider
    {
        public Func<OAuthRequestTokenContext, Task> OnRequestToken { get; set; } = context => Task.FromResult(0);

        public virtual Task RequestToken(OAuthRequestTokenContext context) => OnRequestToken(context);
    }

    public class OAuthBearerAuthenticationOptions : AuthenticationOptions
    {
        public OAuthBearerAuthenticationOptions() : base("Bearer") { }

        public IOAuthBearerAuthenticationProvider Provider { get; set; }

        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
    }

    /// <summary>Reads the bearer token (the Authorization header, or what the provider finds), and when it unprotects
    /// to a ticket that has not expired, makes its identity the request's user.</summary>
    public class OAuthBearerAuthenticationMiddleware : OwinMiddleware
    {
        private readonly OAuthBearerAuthenticationOptions _options;

        public OAuthBearerAuthenticationMiddleware(OwinMiddleware next, OAuthBearerAuthenticationOptions options) : base(next)
        {
            _options = options;
            if (_options.Provider == null) _options.Provider = new OAuthBearerAuthenticationProvider();
        }

        public override async Task Invoke(IOwinContext context)
        {
            string token = null;
            string authorization = context.Request.Headers.Get("Authorization");
            if (!string.IsNullOrEmpty(authorization) && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                token = authorization.Substring("Bearer ".Length).Trim();

            var requestContext = new OAuthRequestTokenContext(context, token);
            await _options.Provider.RequestToken(requestContext);
            if (!string.IsNullOrEmpty(requestContext.Token))
            {
                var ticket = _options.AccessTokenFormat.Unprotect(requestContext.Token);
                // Katana's bearer provider also gets a ValidateIdentity call that can still reject
                // the ticket, and this stub has no such step. The identity also replaces the
                // request's user whatever the AuthenticationMode, even Passive. Katana's handler
                // acts on its own only in Active mode, and it adds the identity to the existing
                // user instead of replacing it.
                if (ticket != null && (!ticket.Properties.ExpiresUtc.HasValue || ticket.Properties.ExpiresUtc.Value > DateTimeOffset.UtcNow))
                    context.Request.User = new ClaimsPrincipal(ticket.Identity);
            }
            // Nothing runs after the rest of the pipeline, so a 401 response gets no
            // "WWW-Authenticate: Bearer" challenge, which Katana's bearer handler adds in Active
            // mode.
            await Next.Invoke(context);
        }
    }
}

namespace Owin
{
    using Microsoft.Owin.Security;
    using Microsoft.Owin.Security.DataProtection;
    using Microsoft.Owin.Security.OAuth;

    public static class OAuthAuthorizationServerExtensions
    {
        private static readonly string[] AccessTokenPurpose = { "Microsoft.Owin.Security.OAuth", "Access_Token", "v1" };

        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            if (options.AccessTokenFormat == null)
                options.AccessTokenFormat = new TicketDataFormat(app.CreateDataProtector(AccessTokenPurpose));
            return app.Use(typeof(OAuthAuthorizationServerMiddleware), options);
        }

        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            if (options.AccessTokenFormat == null)
                options.AccessTokenFormat = new TicketDataFormat(app.CreateDataProtector(AccessTokenPurpose));
            return app.Use(typeof(OAuthBearerAuthenticationMiddleware), options);
        }
    }
}
