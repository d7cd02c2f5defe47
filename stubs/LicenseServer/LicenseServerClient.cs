// Stand-in for the maker's licence server (see README): it refuses every activation.
using System.Threading.Tasks;

namespace LicenseServer
{
    /// <summary>
    /// Stand-in for the maker's licence server, which checks licence keys and signed licence files and knows the
    /// activated servers. It cannot be had here, so it refuses every key and every file, and knows no activation.
    /// </summary>
    public class LicenseServerClient
    {
        public Task<bool> ActivateAsync(string serverId, string licenseKey) => Task.FromResult(false);

        public bool ActivateWithFile(string serverId, byte[] licenseFile) => false;

        public bool IsActivated(string serverId) => false;
    }
}
