// Stand-in for Katana's Microsoft.Owin.Security data protection (not served): the provider and protector that
// SignalR, ASP.NET Identity's token provider and the OAuth ticket format use, over the framework's DPAPI
// (ProtectedData, which Mono implements with a per-user key pair).
using System;
using System.Security.Cryptography;
using System.Text;
using Owin;

namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);

        byte[] Unprotect(byte[] protectedData);
    }

    public interface IDataProtectionProvider
    {
        IDataProtector Create(params string[] purposes);
    }

    public class DpapiDataProtectionProvider : IDataProtectionProvider
    {
        private readonly string _appName;

        public DpapiDataProtectionProvider() : this(AppDomain.CurrentDomain.FriendlyName) { }

        public DpapiDataProtectionProvider(string appName)
        {
            _appName = appName ?? "";
        }

        public IDataProtector Create(params string[] purposes) => new DpapiDataProtector(_appName, purposes);
    }

    internal class DpapiDataProtector : IDataProtector
    {
        private readonly byte[] _entropy;

        public DpapiDataProtector(string appName, string[] purposes)
        {
            // The app name and purposes become DPAPI entropy joined by "|", as in "app|p1|p2".
            // Katana instead wraps the framework's DpapiDataProtector with the app name, a fixed
            // primary purpose and these purposes, so data protected by one cannot be unprotected
            // by the other.
            _entropy = Encoding.UTF8.GetBytes(appName + "|" + string.Join("|", purposes ?? new string[0]));
        }

        public byte[] Protect(byte[] userData) => ProtectedData.Protect(userData, _entropy, DataProtectionScope.CurrentUser);

        public byte[] Unprotect(byte[] protectedData) => ProtectedData.Unprotect(protectedData, _entropy, DataProtectionScope.CurrentUser);
    }

    public static class AppBuilderExtensions
    {
        private const string ProviderKey = "security.DataProtectionProvider";

        public static void SetDataProtectionProvider(this IAppBuilder app, IDataProtectionProvider dataProtectionProvider)
        {
            app.Properties[ProviderKey] = dataProtectionProvider;
        }

        public static IDataProtectionProvider GetDataProtectionProvider(this IAppBuilder app)
        {
            return app.Properties.TryGetValue(ProviderKey, out object value) ? value as IDataProtectionProvider : null;
        }

        public static IDataProtector CreateDataProtector(this IAppBuilder app, params string[] purposes)
        {
            var provider = app.GetDataProtectionProvider();
            if (provider == null)
            {
                app.Properties.TryGetValue("host.AppName", out object appName);
                provider = new DpapiDataProtectionProvider(appName as string);
            }
            return provider.Create(purposes);
        }
    }
}
