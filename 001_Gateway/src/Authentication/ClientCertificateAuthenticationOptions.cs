/*
 * Sets "X.509" as the authentication type for client certificate authentication options.
 */
using Microsoft.Owin.Security;

namespace Gateway.Authentication
{
    public class ClientCertificateAuthenticationOptions : AuthenticationOptions
    {
        public ClientCertificateAuthenticationOptions() : base("X.509") { }
    }
}
