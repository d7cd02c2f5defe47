/*
 * Carries a text message addressed to one user by id.
 */
namespace Maw.Domain.Core.RealtimeInteraction.Notifications
{
    public class Notification
    {
        public string UserId { get; set; }

        public string Message { get; set; }
    }
}
