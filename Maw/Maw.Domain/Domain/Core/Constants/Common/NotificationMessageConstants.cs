namespace Maw.Domain.Core.Constants.Common
{
    /// <summary>
    /// Messages sent to the web user about a machine; {0} is the machine's location name.
    /// </summary>
    public static class NotificationMessageConstants
    {
        public const string SuccessfulApply = "The preset was applied on {0}.";
        public const string SuccessfulReset = "The monitors of {0} were reset.";
    }
}
