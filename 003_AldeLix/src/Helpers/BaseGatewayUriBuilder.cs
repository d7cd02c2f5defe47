using System;
using AldeLix.Services.Singletones.SettingsService;

namespace AldeLix.Helpers
{
    /// <summary>The gateway's base address from the settings, e.g. "http://127.0.0.1:8080", without a trailing slash.</summary>
    public static class BaseGatewayUriBuilder
    {
        public static string Build()
        {
            return Build(SettingsService.Instance.Config);
        }

        public static string Build(AppSettings config)
        {
            var uri = new UriBuilder
            {
                Scheme = config.UseHttpsConnection ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                Host = config.GatewayIp,
                // Port 0 (not set) leaves the scheme's default port.
                Port = config.GatewayPort > 0 ? config.GatewayPort : -1
            };
            return uri.Uri.GetLeftPart(UriPartial.Authority);
        }
    }
}
