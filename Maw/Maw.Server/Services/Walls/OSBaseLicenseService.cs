using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.ViewModels.WallsViewModels.OSBaseViewModels;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Services.Helpers;
using Maw.Services.Interfaces;
using Maw.Services.Interfaces.Walls;

namespace Maw.Services.Walls
{
    /// <summary>
    /// The OSBase key file round trip with the desktop: the desktop is asked for its device keys, posts them back, and
    /// the server writes them into a .reg file (the keys as reported: no licence key is made) that the web user is
    /// told to download; on activation the desktop downloads that file and writes it into its registry.
    /// </summary>
    public class OSBaseLicenseService : IOSBaseLicenseService
    {
        public const string DownloadOSBaseLicenseFile = "DownloadOSBaseLicenseFile";

        // The desktop keeps the keys under HKLM\SOFTWARE\OSBASE\DeviceKeys (003 OsBaseConstants, ValueConstants).
        private const string DeviceKeysRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\OSBASE\DeviceKeys";

        private readonly IRealTimeSender _realTimeSender;
        private readonly ICurrentUserDataService _currentUser;

        public OSBaseLicenseService(IRealTimeSender realTimeSender, ICurrentUserDataService currentUser)
        {
            _realTimeSender = realTimeSender;
            _currentUser = currentUser;
        }

        public Task GenerateOsBaseKeysAsync(string physicalAddress)
        {
            return _realTimeSender.SendToGroupsAsync(new[] { physicalAddress }, SignalRApiConstants.GenerateOSBaseLicenseFile, physicalAddress, _currentUser.UserId.Value);
        }

        public Task<string> GenerateOsBaseLicenseFileAsync(GenerateOSBaseLicenseFileViewModel model)
        {
            string fileName = Path.GetFileName(model?.FileName ?? string.Empty);
            if (fileName.Length == 0 || model.Keys == null || model.Keys.Count == 0) throw new ArgumentException("The file name and the device keys are needed");
            var file = new StringBuilder("Windows Registry Editor Version 5.00\r\n\r\n[" + DeviceKeysRegistryKey + "]\r\n");
            for (int i = 0; i < model.Keys.Count; i++)
                file.Append($"\"Key{i + 1}\"=\"{model.Keys[i].Trim()}\"\r\n");
            File.WriteAllText(Path.Combine(PathHelper.GetPathToOSBaseFolder(), fileName), file.ToString());
            return Task.FromResult(fileName);
        }

        public Task CallFrontEndToDownloadLicenseFileAsync(string fileName)
        {
            return _realTimeSender.SendToGroupsAsync(new[] { _currentUser.UserId.Value }, DownloadOSBaseLicenseFile, fileName);
        }

        public Task ActivateLicenseFileAsync(string physicalAddress)
        {
            string fileName = string.Format(DesktopConstants.OSBaseLicenseFileName, physicalAddress);
            if (!File.Exists(Path.Combine(PathHelper.GetPathToOSBaseFolder(), fileName))) throw new FileNotFoundException("No OSBase key file for " + physicalAddress, fileName);
            return _realTimeSender.SendToGroupsAsync(new[] { physicalAddress }, SignalRApiConstants.ActivateLicenseFile, fileName, _currentUser.UserId.Value);
        }
    }
}
