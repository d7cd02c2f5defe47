/*
 * Contract for checking an X509 client certificate and returning a handler-defined validation
 * result.
 */
using System.Security.Cryptography.X509Certificates;

namespace Gateway.Authentication
{
    public interface IClientCertificateValidator
    {
        ClientCertificateAuthenticationHandler.ClientCertificateValidationResult Validate(X509Certificate2 certificate);
    }
}
