/*
 * Sends messages through the real-time sender: a message to the caller's own group of web
 * sessions, and a relaunch command to the groups named by the given physical addresses.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Maw.Common.Domain.Enums;
using Maw.Domain.Core.Constants.Desktop;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Services.Interfaces;

namespace Maw.Services
{
    public class ApplicationService : IApplicationService
    {
        // Web client method (the web client is not part of this repository).
        public const string NotifyUserWithMessage = "NotifyUserWithMessage";

        private readonly ICurrentUserDataService _currentUser;
        private readonly IRealTimeSender _sender;

        public ApplicationService(ICurrentUserDataService currentUser, IRealTimeSender sender)
        {
            _currentUser = currentUser;
            _sender = sender;
        }

        /// <summary>Shows an agent's message to its user's web sessions.</summary>
        public Task NotifyUserWithMessageAsync(string message, ApplicationNotificationTypes type) =>
            _sender.SendToGroupsAsync(new[] { _currentUser.UserId.Value }, NotifyUserWithMessage, message, type);

        public void RelaunchAldeLix(List<string> physicalAddresses) =>
            _sender.SendToGroupsAsync(physicalAddresses, SignalRApiConstants.RelaunchAldeLix).GetAwaiter().GetResult();
    }
}
