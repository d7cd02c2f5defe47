namespace Maw.Common.Domain.Enums
{
    /// <summary>
    /// Kind of a message shown to the web user; sent as its int value. Warning is the same value as WARNING.
    /// </summary>
    public enum ApplicationNotificationTypes
    {
        SUCCESS,
        WARNING,
        DANGER,
        Warning = WARNING
    }
}
