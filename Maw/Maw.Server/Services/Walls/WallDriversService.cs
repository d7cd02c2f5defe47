/*
 * Sends walls-application messages through the real-time sender, each to a single named group. The
 * recognition request goes to the group named by the machine's physical address. It carries the
 * current user's id, so the answer can later be sent to that user. The two notify methods pass one
 * value to the group named by the user id.
 */
using System.Threading.Tasks;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Services.Interfaces;
using Maw.Services.Interfaces.Walls;

namespace Maw.Services.Walls
{
    public class WallDriversService : IWallDriversService
    {
        private readonly IRealTimeSender _sender;
        private readonly ICurrentUserDataService _currentUser;

        public WallDriversService(IRealTimeSender sender, ICurrentUserDataService currentUser)
        {
            _sender = sender;
            _currentUser = currentUser;
        }

        public Task StartWallsApplicationNameRecognitionAsync(string physicalAddress) =>
            _sender.SendToGroupsAsync(new[] { physicalAddress }, SignalRApiConstants.RecognizeWallsApplication, _currentUser.UserId.Value);

        /// <summary>
        /// The client method name is a literal here, not a SignalRApiConstants value as in the
        /// request above, so receiving clients must use this exact string.
        /// </summary>
        public Task NotifyUserWithApplicationNameAsync(string applicationName, string userId) =>
            _sender.SendToGroupsAsync(new[] { userId }, "NotifyUserWithApplicationName", applicationName);

        public Task NotifyUserOSBaseStateAsync(string userId, bool isRunning) =>
            _sender.SendToGroupsAsync(new[] { userId }, "NotifyUserOSBaseState", isRunning);
    }
}
