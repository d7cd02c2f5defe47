/*
 * Sends commands and answers through the real-time sender, each to a single group. Most commands
 * go through ToDesktop, which adds the current user's id as the only argument so the desktop knows
 * which user group to answer. The two screens-identification toggles send no argument at all. The
 * notify methods pass one boolean under method names written as literals, and the web clients must
 * match those strings exactly.
 */
using System.Threading.Tasks;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Services.Interfaces;
using Maw.Services.Interfaces.Walls;

namespace Maw.Services.Walls
{
    /// <summary>
    /// Commands to a machine's desktop (its group is its physical address), which answers the user on the
    /// notify-user-* routes; the answers go on to the user's web clients (the user's group).
    /// </summary>
    public class WallManagementService : IWallManagementService
    {
        private readonly IRealTimeSender _sender;
        private readonly ICurrentUserDataService _currentUser;

        public WallManagementService(IRealTimeSender sender, ICurrentUserDataService currentUser)
        {
            _sender = sender;
            _currentUser = currentUser;
        }

        /// <summary>
        /// No user id travels with this command, so nothing in the message tells the desktop which
        /// user to answer.
        /// </summary>
        public Task TurnOnScreensIdentificationAsync(string physicalAddress) =>
            _sender.SendToGroupsAsync(new[] { physicalAddress }, SignalRApiConstants.TurnOnScreensIdentification);

        public Task TurnOffScreensIdentificationAsync(string physicalAddress) =>
            _sender.SendToGroupsAsync(new[] { physicalAddress }, SignalRApiConstants.TurnOffScreensIdentification);

        public Task RestartClientWithAdministratorRightsAsync(string physicalAddress) => ToDesktop(physicalAddress, SignalRApiConstants.RestartWithAdminRights);

        public Task StartDesktopClientRightsRecognitionAsync(string physicalAddress) => ToDesktop(physicalAddress, SignalRApiConstants.CheckIfClientIsRunningAsAdmin);

        public Task StartDesktopClientReadyForUsageValidationAsync(string physicalAddress) => ToDesktop(physicalAddress, SignalRApiConstants.CheckIfClientIsAbleForUsage);

        public Task ResetAsync(string physicalAddress) => ToDesktop(physicalAddress, SignalRApiConstants.Reset);

        public Task NotifyUserIsRunningAsAdminAsync(string userId, bool isRunningAsAdmin) =>
            _sender.SendToGroupsAsync(new[] { userId }, "NotifyUserIsRunningAsAdmin", isRunningAsAdmin);

        public Task NotifyUserIsClientRestartedAsync(string userId, bool isRestarted) =>
            _sender.SendToGroupsAsync(new[] { userId }, "NotifyUserIsClientRestarted", isRestarted);

        public Task NotifyUserIsClientReadyToUsageAsync(string userId, bool isContentRunning) =>
            _sender.SendToGroupsAsync(new[] { userId }, "NotifyUserIsClientReadyToUsage", isContentRunning);

        /// <summary>
        /// UserId is read on every call rather than stored in the constructor, so each command
        /// carries the id the current-user service gives at that moment.
        /// </summary>
        private Task ToDesktop(string physicalAddress, string method) =>
            _sender.SendToGroupsAsync(new[] { physicalAddress }, method, _currentUser.UserId.Value);
    }
}
