/*
 * Fixed user-facing messages of the web side for expired or changed logins, missing permissions,
 * and a client installation that was not found.
 */
namespace Maw.Domain.Core.Constants.Web
{
    public static class ExceptionMessagesWebConstants
    {
        public const string AuthenticationExpired = "Authentication has expired; log in again.";
        public const string AccountChanged = "The account has changed; log in again.";
        public const string YouHaveNotPermissionToPerformAction = "You have no permission to perform this action.";
        public const string YouHaveNotPermissionToAccessMachine = "You have no permission to access this machine.";
        public const string ClientInstallationNotFound = "The client installation was not found.";
    }
}
