namespace Maw.Domain.Core.RealtimeInteraction.Notifications
{
    /// <summary>
    /// Result of an ADB command on a machine, for the web user who asked for it.
    /// </summary>
    public class AdbNotification
    {
        public string UserId { get; set; }

        /// <summary>The SignalR name of the command that produced the result.</summary>
        public string Sender { get; set; }

        public object Message { get; set; }

        public string Error { get; set; }

        public string PhysicalAddress { get; set; }
    }
}
